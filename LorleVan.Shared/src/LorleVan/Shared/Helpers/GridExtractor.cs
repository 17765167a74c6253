using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.DocumentParts;
using LorleVan.Shared.Models;
using NLog;

namespace LorleVan.Shared.Helpers
{
    /// <summary>
    /// Snapshots the Navisworks grid system into the upload DTO: every level (name + elevation in
    /// metres) and every grid line as a 2-vertex world-space segment.
    /// </summary>
    /// <remarks>
    /// Coordinates are converted from Navisworks API units to metres via <see cref="UnitConverter"/>.
    /// <para/>
    /// The grid lines sit in the system's own 2D plan frame; to land them in the model's world frame
    /// the extractor calibrates once per document: it probes the model bounds for grid intersections,
    /// pairs each intersection's <see cref="GridIntersection.Position"/> with the crossing of its two
    /// plan lines, and takes the Z offset from the node's <see cref="GridLevel"/>. If calibration fails
    /// the extractor falls back to the level elevations alone (lines omitted). Never throws; returns
    /// null when there is nothing to upload.
    /// </remarks>
    public static class GridExtractor
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>Safety net against pathological documents with thousands of grid lines.</summary>
        private const int MaxLineSegments = 600;

        /// <summary>
        /// Returns null when the document has no grid system, when the converter is null, when
        /// neither a level nor a line survives, or on any exception; any other result holds at
        /// least one level or one line segment.
        /// </summary>
        public static GridUpload? Extract(Document doc, UnitConverter units)
        {
            try
            {
                var timer = Stopwatch.StartNew();
                var system = ResolveSystem(doc);
                // A null converter is reported under the same "no grid system" message, so that
                // log line alone does not show which input was missing.
                if (system == null || units == null)
                {
                    Logger.Info("Grid extraction: no grid system in the document — nothing to upload");
                    return null;
                }

                var result = new GridUpload();

                Calibration? calibration = null;
                List<Line2D>? lines = null;
                try
                {
                    // The calibrated path handles only a world-Z-up system; otherwise lines stay
                    // null, no calibration is made, and the levels keep a zero Z offset.
                    if (IsWorldZUp(system))
                    {
                        lines = ReadLines2D(system);
                        if (lines.Count > 0)
                            calibration = CalibratePlanTransform(doc, system, lines);
                    }
                }
                catch (Exception ex)
                {
                    // The calibrated path is best-effort.
                    Logger.Warn(ex, "Grid calibration failed; falling back to raw level elevations, no lines");
                }

                // Every level elevation (and the lines) shifts by the calibrated plan-to-world Z offset.
                double zOffset = calibration?.ZOffsetDocUnits ?? 0.0;

                // Levels — GridLevel.Elevation is in Navisworks API units; the DTO wants metres.
                double? lowestElevationDocUnits = null;
                foreach (var level in system.Levels)
                {
                    if (level == null) continue;
                    try
                    {
                        // The calibrated offset moves each level from the grid's local datum into
                        // model Z; without a calibration, or when it found no level sample, the
                        // offset is 0 and the raw elevation is kept.
                        double elevation = level.Elevation + zOffset;
                        result.Levels.Add(new GridLevelUpload
                        {
                            Name = level.DisplayName,
                            Elevation = units.ToMeters(elevation)
                        });
                        // The lowest level is tracked in document units so the lines can sit on
                        // its plane; if every level throws, it stays null.
                        if (!lowestElevationDocUnits.HasValue || elevation < lowestElevationDocUnits.Value)
                            lowestElevationDocUnits = elevation;
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug(ex, "Skipping a grid level during extraction");
                    }
                }

                // Lines are emitted only when a transform fitted within tolerance; a failed or
                // skipped calibration still leaves the levels in the upload.
                if (calibration?.Transform != null && lines != null)
                {
                    try
                    {
                        // Lines sit at the lowest level's plane (the offset alone as fallback).
                        double lineZDocUnits = lowestElevationDocUnits ?? zOffset;
                        EmitLines(lines, calibration.Transform, units, result, lineZDocUnits);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(ex, "Grid line emission failed; uploading levels only");
                    }
                }

                // A system whose levels all failed and whose lines were skipped counts as nothing
                // to upload, not as an empty upload.
                if (result.Levels.Count == 0 && result.Lines.Count == 0)
                {
                    Logger.Info("Grid extraction: grid system '{0}' has no usable levels or lines",
                        SafeName(system));
                    return null;
                }

                Logger.Info("Grid extraction: {0} level(s), {1} line segment(s) from system '{2}' in {3} ms total",
                    result.Levels.Count, result.Lines.Count, SafeName(system), timer.ElapsedMilliseconds);

                return result;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Grid extraction failed");
                return null;
            }
        }

        private static GridSystem? ResolveSystem(Document doc) => GridLocationResolver.ResolveSystem(doc);

        private static string? SafeName(GridSystem? system)
        {
            try { return system != null ? system.DisplayName : null; }
            catch { return null; }
        }

        /// <summary>True when the grid system's up-direction is world Z (the only case the calibrated path handles).</summary>
        private static bool IsWorldZUp(GridSystem system)
        {
            try
            {
                var up = system.UpDirection;
                // A 0.999 threshold on |Z| lets slightly tilted up-vectors count as Z-up, and a
                // downward Z (-1) passes too. A null up-direction also counts as Z-up.
                if (up != null && Math.Abs(up.Z) < 0.999)
                {
                    Logger.Info("Grid extraction: grid system up-direction is not world Z — skipping lines");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Unreadable — assume world Z.
                Logger.Debug(ex, "Grid extraction: reading up-direction failed");
            }
            // The calibration's own fit check rejects the lines later if this assumption is wrong.
            return true;
        }

        private static void EmitLines(
            List<Line2D> lines, PlanTransform transform, UnitConverter units,
            GridUpload result, double lineZDocUnits)
        {
            double zMetres = units.ToMeters(lineZDocUnits);
            int emitted = 0;
            foreach (var line in lines)
            {
                string? label = line.Label;
                // A polyline of n points gives n-1 segments; an arc segment adds its midpoint, so
                // it becomes two straight chords.
                for (int i = 0; i + 1 < line.PolylinePoints.Count; i++)
                {
                    // The cap counts segments across all lines, so lines late in system order may
                    // be cut partway or dropped entirely once 600 are emitted.
                    if (emitted >= MaxLineSegments)
                    {
                        Logger.Info("Grid extraction: line segment cap ({0}) reached — clipping remaining segments",
                            MaxLineSegments);
                        return;
                    }
                    var a = transform.Apply(line.PolylinePoints[i]);
                    var b = transform.Apply(line.PolylinePoints[i + 1]);
                    // Polyline parts after the first carry no label.
                    result.Lines.Add(new GridLineUpload
                    {
                        Label = label,
                        Start = new[] { units.ToMeters(a[0]), units.ToMeters(a[1]), zMetres },
                        End = new[] { units.ToMeters(b[0]), units.ToMeters(b[1]), zMetres }
                    });
                    // Only the first segment of each line carries the label, so a consumer can
                    // tell where one grid line starts.
                    label = null;
                    emitted++;
                }
            }
        }

        private static List<Line2D> ReadLines2D(GridSystem system)
        {
            var lines = new List<Line2D>();
            foreach (var line in system.Lines)
            {
                if (line == null) continue;
                try
                {
                    var polyline = new List<double[]>();
                    double[]? supportA = null, supportB = null;
                    foreach (var segment in line.Segments)
                    {
                        if (segment == null) continue;
                        var start = segment.StartPoint;
                        var end = segment.EndPoint;
                        if (start == null || end == null) continue;

                        // Segments are assumed to chain end-to-start: only the very first start
                        // point is added, so a gap between segments is bridged by a straight edge.
                        if (polyline.Count == 0)
                            polyline.Add(new[] { start.X, start.Y });
                        if (segment.CurveType == GridSegmentCurveType.Arc && segment.MidPoint != null)
                            polyline.Add(new[] { segment.MidPoint.X, segment.MidPoint.Y });
                        polyline.Add(new[] { end.X, end.Y });

                        // The support line is the first usable segment's start and end, even for
                        // an arc, where it is the chord and not a tangent.
                        if (supportA == null)
                        {
                            supportA = new[] { start.X, start.Y };
                            supportB = new[] { end.X, end.Y };
                        }
                    }
                    // A line with no usable segment has fewer than two points and is dropped; it
                    // can then be neither emitted nor used for calibration.
                    if (polyline.Count < 2 || supportA == null) continue;

                    lines.Add(new Line2D
                    {
                        Label = line.DisplayName,
                        PolylinePoints = polyline,
                        SupportA = supportA,
                        SupportB = supportB!
                    });
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, "Skipping a grid line during extraction");
                }
            }
            return lines;
        }

        /// <summary>
        /// Solves the 2D plan → world transform from intersection data: each model
        /// <see cref="GridIntersection.Position"/> pairs with its two plan lines' intersection point.
        /// Candidate transforms are scored against every pair and the best fit wins when its
        /// error is within tolerance.
        /// </summary>
        private static Calibration? CalibratePlanTransform(Document doc, GridSystem system, List<Line2D> lines)
        {
            // Labels key the match between probed intersections and plan lines; when two lines
            // share a label, the first in system order wins and the rest cannot calibrate.
            var byLabel = new Dictionary<string, Line2D>(StringComparer.Ordinal);
            foreach (var l in lines)
                if (!string.IsNullOrEmpty(l.Label) && !byLabel.ContainsKey(l.Label))
                    byLabel.Add(l.Label!, l);
            if (byLabel.Count == 0) return null;

            var plan = new List<double[]>();     // plan points of each probed intersection (2D support intersection)
            var world = new List<double[]>();    // matching model Position X/Y
            var candidates = new List<PlanTransform>();
            var levelElevations = new List<double>(); // Position.Z − level.Elevation per intersection
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // The tolerance starts at 1e-6 and grows to 1e-4 of the largest probed |X| or |Y|;
            // e.g. a node at X=250000 allows a 25-unit error.
            double tol = 1e-6;
            int probed = 0;
            long closestIntersectionMs = 0;
            var calibrateTimer = Stopwatch.StartNew();

            foreach (var probe in BuildProbePoints(doc))
            {
                GridIntersection? isect = null;
                probed++;
                var probeTimer = Stopwatch.StartNew();
                // Up to 36 probes each call ClosestIntersection, which dominates the time; the
                // timing is logged separately for that reason.
                try { isect = system.ClosestIntersection(probe); }
                catch (Exception ex) { Logger.Debug(ex, "Grid extraction: ClosestIntersection probe failed"); }
                closestIntersectionMs += probeTimer.ElapsedMilliseconds;
                if (isect == null) continue;
                try
                {
                    var position = isect.Position;
                    var line1 = isect.Line1 != null ? isect.Line1.DisplayName : null;
                    var line2 = isect.Line2 != null ? isect.Line2.DisplayName : null;
                    if (position == null || line1 == null || line2 == null) continue;
                    // The key is ordered, so the pair "A|1" and "1|A" count as two nodes and could
                    // both be sampled.
                    if (!seen.Add(line1 + "|" + line2)) continue;   // one pair per intersection node
                    if (!byLabel.TryGetValue(line1, out var l1) || !byLabel.TryGetValue(line2, out var l2)) continue;
                    var p = IntersectSupportLines(l1, l2);
                    if (p == null) continue;

                    var w = new[] { position.X, position.Y };
                    plan.Add(p);
                    world.Add(w);
                    // The tolerance scales with coordinate magnitude so large survey-style
                    // coordinates are not rejected by round-off alone.
                    tol = Math.Max(tol, 1e-4 * Math.Max(Math.Abs(position.X), Math.Abs(position.Y)));

                    // Collect the per-node Z offset samples and take the median afterwards.
                    if (isect.Level != null)
                        levelElevations.Add(position.Z - isect.Level.Elevation);

                    // Direction candidates: each line's plan support direction paired with its world
                    // direction, in both parities, so a mirror reflection is covered too.
                    AddDirectionCandidates(candidates, Dir2D(l1), PlanDirection(isect.Line1Direction), p, w);
                    // Each usable line direction adds four candidates (two parities × two opposing
                    // angles), so the list grows with the number of nodes.
                    AddDirectionCandidates(candidates, Dir2D(l2), PlanDirection(isect.Line2Direction), p, w);
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, "Grid extraction: reading a probed intersection failed");
                }
            }

            Logger.Info("Grid extraction: probed {0} point(s), {1} ms in ClosestIntersection ({2} ms calibration total) -> {3} distinct intersection(s)",
                probed, closestIntersectionMs, calibrateTimer.ElapsedMilliseconds, world.Count);
            // With no matched node there is neither a Z sample nor a translation to solve, so
            // calibration fails and the lines are dropped.
            if (world.Count == 0) return null;

            // Calibrated z-offset = median of (Position.Z − level.Elevation); null when no level was
            // readable (the caller then keeps the raw local-frame elevations).
            double? zOffset = null;
            if (levelElevations.Count > 0)
            {
                levelElevations.Sort();
                // For an even count this takes the upper of the two middle samples; e.g. four
                // samples [0,2,3,9] give 3, and one outlier node cannot skew it.
                zOffset = levelElevations[levelElevations.Count / 2];
            }
            else
            {
                Logger.Info("Grid extraction: no level elevation available from probes — grid elevations left on the local datum");
            }

            // Candidates: identity, the translation from the first pair, the direction-pair routes,
            // and plain and mirrored rigid solves on the farthest-apart pair; best-fit scoring picks one.
            var all = new List<PlanTransform> { new PlanTransform() };
            // A pure translation from the first pair fits whenever the plan and world frames
            // differ only by an offset.
            all.Add(new PlanTransform { Tx = world[0][0] - plan[0][0], Ty = world[0][1] - plan[0][1] });
            all.AddRange(candidates);
            // The farthest-apart pair is chosen because a longer baseline gives the most stable
            // rotation; this is O(n²) in distinct nodes, at most 36.
            int c0 = 0, c1 = 0;
            double best = -1;
            for (int i = 0; i < world.Count; i++)
                for (int j = i + 1; j < world.Count; j++)
                {
                    double d = Dist2(world[i], world[j]);
                    if (d > best) { best = d; c0 = i; c1 = j; }
                }
            // best stays -1 with a single node and 0 when all nodes coincide; either way no rigid
            // solve is attempted.
            if (best > 0)
            {
                var solved = SolveRigid(plan[c0], plan[c1], world[c0], world[c1], mirror: false);
                if (solved != null) all.Add(solved);
                var solvedMirror = SolveRigid(plan[c0], plan[c1], world[c0], world[c1], mirror: true);
                if (solvedMirror != null) all.Add(solvedMirror);
            }

            PlanTransform? bestT = null;
            double bestErr = double.MaxValue;
            foreach (var t in all)
            {
                // The score is the worst single-axis residual over all pairs, so one bad node can
                // reject a transform that fits the rest.
                double err = MaxError(t, plan, world);
                if (err < bestErr) { bestErr = err; bestT = t; }
            }
            // Ties keep the earlier candidate, so identity and then the plain translation win over
            // rotated solutions of equal fit.
            if (bestT == null || bestErr > tol)
            {
                Logger.Info("Grid extraction: no plan transform fit the {0} probed intersection(s) (best error {1:0.##})",
                    world.Count, bestErr);
                return null;
            }
            Logger.Info("Grid extraction: plan frame calibrated from {0} intersection(s) (rot={1:0.###}rad, t=({2:0.##},{3:0.##}), mirror={4}, fitErr={5:0.##}, zOffset={6})",
                world.Count, Math.Atan2(bestT.Sin, bestT.Cos), bestT.Tx, bestT.Ty, bestT.Mirror, bestErr,
                zOffset.HasValue ? zOffset.Value.ToString("0.##") : "n/a");
            return new Calibration { Transform = bestT, ZOffsetDocUnits = zOffset };
        }

        /// <summary>Unit vector of a line's displayed support direction (SupportA → SupportB).</summary>
        private static double[]? Dir2D(Line2D line)
        {
            double dx = line.SupportB[0] - line.SupportA[0];
            double dy = line.SupportB[1] - line.SupportA[1];
            double n = Math.Sqrt(dx * dx + dy * dy);
            // Zero-length supports give no direction; the caller then skips that line's
            // candidates.
            if (n < 1e-9) return null;
            return new[] { dx / n, dy / n };
        }

        /// <summary>Plan (z≈0) part of a 3D direction vector, normalised; null when it is ~vertical.</summary>
        private static double[]? PlanDirection(UnitVector3D? v)
        {
            if (v == null) return null;
            double x = v.X, y = v.Y;
            double n = Math.Sqrt(x * x + y * y);
            // A near-vertical 3D direction has no usable plan part, so no candidate is built from
            // it.
            if (n < 1e-6) return null;
            return new[] { x / n, y / n };
        }

        /// <summary>
        /// Adds the transforms mapping plan direction <paramref name="d2"/> onto world direction
        /// <paramref name="w"/> (both signs/parities), each with its translation anchored so that the
        /// intersection point <paramref name="p2d"/> lands on <paramref name="world"/>.
        /// </summary>
        private static void AddDirectionCandidates(List<PlanTransform> sink, double[]? d2, double[]? w,
            double[] p2d, double[] world)
        {
            if (d2 == null || w == null) return;
            foreach (bool mirror in new[] { false, true })
            {
                // Mirroring the plan direction's X before measuring the angle matches Apply, which
                // mirrors X before rotating.
                double dx = mirror ? -d2[0] : d2[0];
                double dy = d2[1];
                double a = Math.Atan2(w[1], w[0]) - Math.Atan2(dy, dx);
                // The world direction's sign relative to the support direction is unknown, so both
                // a and a+π are tried; scoring picks the right one.
                foreach (double angle in new[] { a, a + Math.PI })
                {
                    var t = new PlanTransform
                    {
                        Cos = Math.Cos(angle),
                        Sin = Math.Sin(angle),
                        Mirror = mirror
                    };
                    // The translation is solved after rotation so this node maps exactly onto its
                    // world position; other nodes are checked by MaxError.
                    var q = t.Apply(p2d);
                    t.Tx = world[0] - q[0];
                    t.Ty = world[1] - q[1];
                    sink.Add(t);
                }
            }
        }

        private static double Dist2(double[] a, double[] b)
        {
            double dx = a[0] - b[0], dy = a[1] - b[1];
            return dx * dx + dy * dy;
        }

        private static double MaxError(PlanTransform t, List<double[]> from2D, List<double[]> toWorld)
        {
            double maxErr = 0;
            for (int i = 0; i < from2D.Count; i++)
            {
                var p = t.Apply(from2D[i]);
                maxErr = Math.Max(maxErr, Math.Max(Math.Abs(p[0] - toWorld[i][0]), Math.Abs(p[1] - toWorld[i][1])));
            }
            return maxErr;
        }

        /// <summary>
        /// A 6×6 XY mesh over the document bounding box at its mid-Z; the origin alone when the
        /// bounding box is unavailable.
        /// </summary>
        private static IEnumerable<Point3D> BuildProbePoints(Document doc)
        {
            BoundingBox3D? box = null;
            var boundingBoxTimer = Stopwatch.StartNew();
            try { box = doc.GetBoundingBox(true); }
            catch (Exception ex) { Logger.Debug(ex, "Grid extraction: document bounding box unavailable"); }
            Logger.Info("Grid extraction: doc.GetBoundingBox(true) took {0} ms", boundingBoxTimer.ElapsedMilliseconds);

            if (box == null || box.Min == null || box.Max == null)
            {
                // Without a bounding box, the single origin probe can yield at most one node; with
                // one node, only the first-pair translation and the direction candidates can fit.
                yield return new Point3D(0, 0, 0);
                yield break;
            }

            double midZ = (box.Min.Z + box.Max.Z) / 2.0;
            const int steps = 6;
            for (int i = 0; i < steps; i++)
            {
                // steps-1 divisions put the first and last samples on the box faces; e.g. a 0..100
                // span gives 0, 20, 40, 60, 80, 100.
                double x = box.Min.X + (i / (double)(steps - 1)) * (box.Max.X - box.Min.X);
                for (int j = 0; j < steps; j++)
                {
                    double y = box.Min.Y + (j / (double)(steps - 1)) * (box.Max.Y - box.Min.Y);
                    yield return new Point3D(x, y, midZ);
                }
            }
        }

        /// <summary>Intersection of the two lines' displayed support lines (SupportA→B), null when parallel.</summary>
        private static double[]? IntersectSupportLines(Line2D a, Line2D b)
        {
            double x1 = a.SupportA[0], y1 = a.SupportA[1];
            double dx1 = a.SupportB[0] - x1, dy1 = a.SupportB[1] - y1;
            double x3 = b.SupportA[0], y3 = b.SupportA[1];
            double dx2 = b.SupportB[0] - x3, dy2 = b.SupportB[1] - y3;

            double d = dx1 * dy2 - dy1 * dx2;
            double scale = Math.Max(Math.Abs(dx1) + Math.Abs(dy1), Math.Abs(dx2) + Math.Abs(dy2));
            // The threshold is relative to the squared direction lengths, so parallel detection
            // does not depend on the coordinate scale.
            if (Math.Abs(d) < 1e-12 * scale * scale) return null;

            double t = ((x3 - x1) * dy2 - (y3 - y1) * dx2) / d;
            return new[] { x1 + t * dx1, y1 + t * dy1 };
        }

        /// <summary>
        /// Solves rotation (cos, sin) + translation (no scale) aligning plan points a1,a2 with
        /// world points b1,b2, optionally after mirroring X. Null when the pair is coincident or the
        /// segment lengths disagree (a non-rigid transform).
        /// </summary>
        private static PlanTransform? SolveRigid(double[] a1, double[] a2, double[] b1, double[] b2, bool mirror)
        {
            double ax1 = mirror ? -a1[0] : a1[0];
            double ax2 = mirror ? -a2[0] : a2[0];
            double ddx = ax2 - ax1, ddy = a2[1] - a1[1];
            double edx = b2[0] - b1[0], edy = b2[1] - b1[1];

            double lenA = Math.Sqrt(ddx * ddx + ddy * ddy);
            double lenB = Math.Sqrt(edx * edx + edy * edy);
            if (lenA < 1e-9 || lenB < 1e-9) return null;
            // Reject non-rigid pairings (the transform is rigid + translation, no scale).
            if (Math.Abs(lenA - lenB) > 0.01 * Math.Max(lenA, lenB)) return null;

            // cos and sin are the normalised dot and cross products, so they form a proper
            // rotation when both lengths are non-zero.
            double cos = (ddx * edx + ddy * edy) / (lenA * lenB);
            double sin = (ddx * edy - ddy * edx) / (lenA * lenB);
            var t = new PlanTransform { Cos = cos, Sin = sin, Mirror = mirror };
            var rotated = t.Apply(a1);
            t.Tx = b1[0] - rotated[0];
            t.Ty = b1[1] - rotated[1];
            return t;
        }

        /// <summary>2D support line of one grid line as extracted from its segments.</summary>
        private sealed class Line2D
        {
            /// <summary>
            /// PolylinePoints, SupportA and SupportB are always set by ReadLines2D: at least two
            /// points, and both supports non-null.
            /// </summary>
            public string? Label;
            public List<double[]>? PolylinePoints;
            public double[]? SupportA;
            public double[]? SupportB;
        }

        /// <summary>
        /// Plan → world transform: optional mirror of X, then rotation, then translation.
        /// </summary>
        private sealed class PlanTransform
        {
            public double Cos = 1;
            public double Sin;
            public double Tx;
            public double Ty;
            public bool Mirror;

            public double[] Apply(double[] p)
            {
                // The mirror applies before rotation; SolveRigid and AddDirectionCandidates assume
                // this same order.
                double x = Mirror ? -p[0] : p[0];
                double y = p[1];
                return new[] { Cos * x - Sin * y + Tx, Sin * x + Cos * y + Ty };
            }
        }

        private sealed class Calibration
        {
            public PlanTransform? Transform;
            /// <summary>
            /// Null when no probe gave a level; Extract then uses a zero offset.
            /// </summary>
            public double? ZOffsetDocUnits;
        }
    }
}
