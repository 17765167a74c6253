using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.DocumentParts;
using LorleVan.Shared.Grouping;
using NLog;

namespace LorleVan.Shared.Helpers
{
    /// <summary>The level, grid reference and intersection node name at a 3D location.</summary>
    public sealed class GridLocationParts
    {
        public string? Level { get; set; }
        public string? GridRef { get; set; }
        public string? Node { get; set; }
    }

    /// <summary>
    /// Resolves a 3D location to its grid reference and level through the Navisworks grid API.
    /// Best-effort — a null system, a failed lookup, or a location that resolves to nothing all
    /// come back as null.
    /// </summary>
    public static class GridLocationResolver
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared across calls and documents without locking; it only suppresses repeated identical
        /// log lines.
        /// </summary>
        private static string? _lastLoggedChoice;

        /// <summary>
        /// Picks the grid system through <see cref="GridSystemPolicy"/> from the document's systems,
        /// flagging the active one. Null when the document holds no grid or the lookup fails. The
        /// choice is logged at Info whenever it differs from the last one logged.
        /// </summary>
        public static GridSystem? ResolveSystem(Document doc)
        {
            try
            {
                var grids = doc?.Grids;
                if (grids == null) return null;

                var systems = new List<GridSystem>();
                var candidates = new List<GridSystemCandidate>();
                GridSystem? active = null;
                try { active = grids.ActiveSystem; }
                catch (Exception ex) { Logger.Debug(ex, "Reading the active grid system failed"); }

                // A system counts as active by reference or value equality; when the document lists
                // no systems, the active one is the only candidate.
                foreach (var system in grids.Systems)
                {
                    if (system == null) continue;
                    systems.Add(system);
                    // Both reference and value equality are checked so the active flag holds even
                    // if the API returns a different wrapper for the same system.
                    bool same = ReferenceEquals(system, active) || Equals(system, active);
                    candidates.Add(Describe(system, same));
                }
                // Some documents expose an active system without listing it; it then becomes the
                // sole candidate.
                if (systems.Count == 0 && active != null)
                {
                    systems.Add(active);
                    candidates.Add(Describe(active, isActive: true));
                }

                int chosen = GridSystemPolicy.Choose(candidates);
                // A negative index from the policy means no candidate qualified, and is treated as
                // no grid.
                if (chosen < 0) return null;
                LogChoice(candidates, chosen);
                // systems and candidates are filled in step, so the chosen index addresses both.
                return systems[chosen];
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Resolving grid system failed");
                return null;
            }
        }

        /// <summary>
        /// Resolves a point: level and grid reference from the closest intersection node, the level
        /// falling back to <see cref="GridSystemPolicy.LevelAt"/> by elevation. Null when neither
        /// part resolves.
        /// </summary>
        public static GridLocationParts? Resolve(GridSystem? system, Point3D? center)
        {
            if (system == null || center == null) return null;
            try
            {
                GridIntersection? node = null;
                try { node = system.ClosestIntersection(center); }
                catch (Exception ex) { Logger.Debug(ex, "Grid intersection lookup failed"); }

                string? level = node?.Level?.DisplayName;
                string? nodeName = node?.DisplayName;
                // The normalized pair of line names is preferred; the node's own name covers a
                // node whose line names cannot be normalized.
                string? gridRef = node == null
                    ? null
                    : GridRefFormatter.Normalize(node.Line1?.DisplayName, node.Line2?.DisplayName) ?? nodeName;

                // Without a level from the intersection, pick one by elevation.
                if (string.IsNullOrWhiteSpace(level))
                    level = GridSystemPolicy.LevelAt(ReadLevels(system), center.Z, 1e-6);

                // A node name alone without a level or grid reference is not treated as a result.
                if (string.IsNullOrWhiteSpace(level) && string.IsNullOrWhiteSpace(gridRef)) return null;
                return new GridLocationParts { Level = level, GridRef = gridRef, Node = nodeName };
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Resolving grid location failed");
                return null;
            }
        }

        private static GridSystemCandidate Describe(GridSystem system, bool isActive)
        {
            var candidate = new GridSystemCandidate { IsActive = isActive };
            try { candidate.Name = system.DisplayName; } catch { }
            try
            {
                foreach (var l in system.Lines)
                    if (l != null) candidate.LineCount++;
            }
            catch (Exception ex) { Logger.Debug(ex, "Counting grid lines failed"); }

            try
            {
                foreach (var l in system.Levels)
                    if (l != null) candidate.LevelCount++;
            }
            catch (Exception ex) { Logger.Debug(ex, "Counting grid levels failed"); }
            return candidate;
        }

        private static IEnumerable<GridLevelCandidate> ReadLevels(GridSystem system)
        {
            var levels = new List<GridLevelCandidate>();
            try
            {
                foreach (var l in system.Levels)
                {
                    if (l == null) continue;
                    // A level whose name or elevation throws is skipped rather than ending the
                    // whole list.
                    try { levels.Add(new GridLevelCandidate(l.DisplayName, l.Elevation)); }
                    catch { }
                }
            }
            catch (Exception ex) { Logger.Debug(ex, "Reading grid levels failed"); }
            return levels;
        }

        private static void LogChoice(List<GridSystemCandidate> candidates, int chosen)
        {
            var others = new List<string>();
            for (int i = 0; i < candidates.Count; i++)
                if (i != chosen) others.Add(GridSystemPolicy.Describe(candidates[i]));
            string msg = "Grid location: using " + GridSystemPolicy.Describe(candidates[chosen])
                + (others.Count == 0 ? "" : "; also in the document: " + string.Join(", ", others));
            // Only a change from the previous message is logged; alternating between two systems
            // logs every time.
            if (msg == _lastLoggedChoice) return;
            _lastLoggedChoice = msg;
            Logger.Info(msg);
        }
    }
}
