using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using LorleVan.Shared.Models;

namespace LorleVan.Shared.Grouping
{
    /// <summary>
    /// A row-level predicate applied before grouping. All predicates are conjunctive and
    /// empty filters match everything.
    /// </summary>
    public sealed class GroupingFilter
    {
        /// <summary>
        /// Status whitelist. <c>null</c> and empty match every status.
        /// </summary>
        [JsonProperty("statuses", ItemConverterType = typeof(StringEnumConverter))]
        public List<ClashStatus> Statuses { get; set; }

        /// <summary>
        /// Minimum gap in metres. <c>null</c> disables the gate.
        /// </summary>
        [JsonProperty("minDistanceMeters")]
        public double? MinDistanceMeters { get; set; }

        /// <summary>
        /// Statuses and distance are the only predicates, so a filter with neither set passes every
        /// item and can be replaced by null.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty => (Statuses == null || Statuses.Count == 0) && !MinDistanceMeters.HasValue;

        /// <summary>
        /// Evaluates every predicate against a single result. Returns <c>false</c> for a null
        /// item.
        /// </summary>
        public bool Matches(GroupingClashItem item)
        {
            if (item == null)
                return false;

            // Status is checked first, so a status mismatch rejects the item before any distance
            // test runs.
            if (Statuses != null && Statuses.Count > 0 && !Statuses.Contains(item.Status))
                return false;

            // An item with no distance passes the distance gate, and an item exactly at the
            // minimum is kept because only a strictly smaller gap is rejected.
            if (MinDistanceMeters.HasValue && item.DistanceMeters.HasValue
                && item.DistanceMeters.Value < MinDistanceMeters.Value)
                return false;

            return true;
        }

        /// <summary>
        /// Null-safe convenience so callers holding an optional filter need not branch.
        /// </summary>
        public static bool Matches(GroupingFilter filter, GroupingClashItem item)
            => filter == null || filter.Matches(item);
    }
    /// <summary>
    /// Caches snapshots per test and grid-location flag, so reopening a test does not walk its
    /// results again. Entries never expire on their own; callers must invalidate after the test's
    /// results change.
    /// </summary>
    public sealed class GroupingSnapshotCache
    {
        public ClashGroupingAdapter.Snapshot Get(
            Autodesk.Navisworks.Api.Clash.ClashTest test,
            bool includeGridLocation,
            Action<int, int> onProgress = null)
        {
            // A null test gets a fresh empty snapshot that is never cached.
            if (test == null)
                return new ClashGroupingAdapter.Snapshot();

            var key = new Key { TestGuid = test.Guid, IncludeGridLocation = includeGridLocation };
            ClashGroupingAdapter.Snapshot cached;
            // A cache hit returns the same Snapshot instance each time, so a caller that mutates
            // its lists or dictionaries changes what later callers see. Progress is not reported
            // on a hit.
            if (_entries.TryGetValue(key, out cached))
                return cached;

            var fresh = ClashGroupingAdapter.SnapshotTest(test, includeGridLocation, onProgress);
            _entries[key] = fresh;
            return fresh;
        }

        public void Invalidate() => _entries.Clear();

        /// <summary>
        /// Drops both variants of one test, since results changed for the test regardless of
        /// whether grid location was captured.
        /// </summary>
        public void Invalidate(Autodesk.Navisworks.Api.Clash.ClashTest test)
        {
            if (test == null)
                return;
            _entries.Remove(new Key { TestGuid = test.Guid, IncludeGridLocation = true });
            _entries.Remove(new Key { TestGuid = test.Guid, IncludeGridLocation = false });
        }

        private readonly Dictionary<Key, ClashGroupingAdapter.Snapshot> _entries
            = new Dictionary<Key, ClashGroupingAdapter.Snapshot>();

        private struct Key : IEquatable<Key>
        {
            public Guid TestGuid;
            public bool IncludeGridLocation;

            public bool Equals(Key other)
                => TestGuid == other.TestGuid && IncludeGridLocation == other.IncludeGridLocation;

            public override bool Equals(object obj)
                => obj is Key k && Equals(k);

            /// <summary>
            /// Guid hash is multiplied by the prime 397 before mixing in the flag, so the two
            /// entries for one test land on different hashes.
            /// </summary>
            public override int GetHashCode()
                => unchecked(TestGuid.GetHashCode() * 397) ^ IncludeGridLocation.GetHashCode();
        }
    }
    /// <summary>
    /// Formats the two edges of a grid as <c>low-high</c>, placing non-numeric edges before
    /// numeric ones and otherwise comparing case-insensitively.
    /// </summary>
    public static class GridRefFormatter
    {
        /// <summary>
        /// <c>null</c> yields the other edge alone; two <c>null</c>s yield <c>null</c>.
        /// </summary>
        public static string Normalize(string line1, string line2)
        {
            string a = string.IsNullOrWhiteSpace(line1) ? null : line1.Trim();
            string b = string.IsNullOrWhiteSpace(line2) ? null : line2.Trim();
            if (a == null)
                return b;
            if (b == null)
                return a;
            // Ties resolve to a first, so equal edges yield "a-b" in argument order. For example,
            // ("3", "B") becomes "B-3" because the non-numeric edge sorts first.
            return Compare(a, b) <= 0 ? a + "-" + b : b + "-" + a;
        }

        private static int Compare(string x, string y)
        {
            bool xNumber = IsNumeric(x);
            bool yNumber = IsNumeric(y);
            // Any string parsing as a number sorts after every non-numeric one, whatever its
            // characters.
            if (xNumber != yNumber)
                return xNumber ? 1 : -1;

            int cmp = string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
            // Falls back to an ordinal comparison so that "a" and "A" still get a fixed order,
            // giving the same output for either argument order.
            return cmp != 0 ? cmp : string.CompareOrdinal(x, y);
        }

        /// <summary>
        /// NumberStyles.Any with the invariant culture also accepts forms like "1,000", "(5)" or
        /// "$3", which then count as numeric.
        /// </summary>
        private static bool IsNumeric(string s)
            => double.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// The slice of a navisworks <c>GridSystem</c> the grouping resolver reads. Kept free of the
    /// Navisworks API so system preference and level lookup are testable in isolation.
    /// </summary>
    public sealed class GridSystemCandidate
    {
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public int LineCount { get; set; }
        public int LevelCount { get; set; }
    }

    /// <summary>
    /// One grid level: a name and its elevation in the document's length unit.
    /// </summary>
    public struct GridLevelCandidate
    {
        public GridLevelCandidate(string name, double elevation)
        {
            Name = name;
            Elevation = elevation;
        }

        public string Name { get; }
        public double Elevation { get; }
    }

    /// <summary>
    /// Chooses the grid system a point is measured against and resolves which level a height
    /// lands on.
    /// </summary>
    public static class GridSystemPolicy
    {
        /// <summary>
        /// Index of the preferred system, or <c>-1</c> when there are none. A system that has both
        /// grid lines and levels beats one that has only one of the two, lines weighing more than
        /// levels; between systems with equal coverage the one marked active wins.
        /// </summary>
        public static int Choose(IReadOnlyList<GridSystemCandidate> candidates)
        {
            if (candidates == null || candidates.Count == 0)
                return -1;

            int best = -1;
            int bestScore = -1;
            bool bestActive = false;
            for (int i = 0; i < candidates.Count; i++)
            {
                GridSystemCandidate candidate = candidates[i];
                if (candidate == null)
                    continue;

                // Scores are 3 for lines and levels, 2 for lines only, 1 for levels only and 0 for
                // neither. For example, a lines-only system (2) beats a levels-only active one
                // (1).
                int score = (candidate.LineCount > 0 ? 2 : 0) + (candidate.LevelCount > 0 ? 1 : 0);
                // Among equal scores the first active candidate wins and later ones cannot
                // displace it; with no active one the earliest index is kept.
                if (score > bestScore || (score == bestScore && candidate.IsActive && !bestActive))
                {
                    best = i;
                    bestScore = score;
                    bestActive = candidate.IsActive;
                }
            }
            return best;
        }

        /// <summary>
        /// Name of the level a height falls in: the highest level at or below the height. A point
        /// below every level falls to the lowest one; <c>null</c> when the list is empty.
        /// </summary>
        /// <remarks>
        /// Cost is O(n) in the number of levels but allocation-free.
        /// </remarks>
        public static string LevelAt(IEnumerable<GridLevelCandidate> levels, double height,
            double tolerance = 1e-6)
        {
            // A NaN or infinite height returns null instead of falling to the lowest level.
            if (levels == null || double.IsNaN(height) || double.IsInfinity(height))
                return null;

            string atOrBelow = null;
            string lowest = null;
            double atOrBelowElevation = double.NegativeInfinity;
            double lowestElevation = double.PositiveInfinity;

            foreach (GridLevelCandidate level in levels)
            {
                // Nameless levels and NaN elevations are skipped entirely, so they are never
                // chosen as the lowest level either.
                if (string.IsNullOrWhiteSpace(level.Name) || double.IsNaN(level.Elevation))
                    continue;

                string name = level.Name.Trim();
                if (level.Elevation < lowestElevation)
                {
                    lowest = name;
                    lowestElevation = level.Elevation;
                }
                // The tolerance lets a height a hair below a level's elevation still count as on
                // that level. Its sign is discarded, so a negative tolerance widens the window the
                // same way.
                if (level.Elevation <= height + Math.Abs(tolerance)
                    && level.Elevation > atOrBelowElevation)
                {
                    atOrBelow = name;
                    atOrBelowElevation = level.Elevation;
                }
            }

            // When no level is at or below the height, the lowest named level is used, so a point
            // under the ground level still reports the bottom level.
            return atOrBelow ?? lowest;
        }

        /// <summary>Human-readable summary of the chosen system.</summary>
        public static string Describe(GridSystemCandidate candidate)
        {
            if (candidate == null)
                return "(none)";
            string name = string.IsNullOrWhiteSpace(candidate.Name) ? "(unnamed)" : candidate.Name;
            return $"{name} ({candidate.LineCount} lines, {candidate.LevelCount} levels"
                + (candidate.IsActive ? ", active" : string.Empty) + ")";
        }
    }

    /// <summary>
    /// Composes the grouping's single <c>GridLocation</c> value. Missing components are dropped
    /// rather than emitted as a partial string.
    /// </summary>
    public static class GridLocationValueFormatter
    {
        public static string Format(string level, string gridRef, GridComponent component)
        {
            string normalizedLevel = string.IsNullOrWhiteSpace(level) ? null : level.Trim();
            string normalizedRef = string.IsNullOrWhiteSpace(gridRef) ? null : gridRef.Trim();

            switch (component)
            {
                case GridComponent.Level:
                    return normalizedLevel;

                case GridComponent.Grid:
                    return normalizedRef;

                case GridComponent.GridLevel:
                    if (normalizedLevel != null && normalizedRef != null)
                        return normalizedLevel + " (" + normalizedRef + ")";
                    // When only one part is present it is returned alone, with no parentheses.
                    return normalizedLevel ?? normalizedRef;

                default:
                    // Unknown component values yield null, the same as having no location.
                    return null;
            }
        }
    }
}
