using System;
using System.Collections.Generic;
using System.Linq;

namespace LorleVan.Shared.Services
{
    /// <summary>A triangle's centroid in plan, in world metres.</summary>
    public sealed class SpatialTriangle
    {
        public int Index { get; set; }
        public double CentroidXMetres { get; set; }
        public double CentroidYMetres { get; set; }
    }

    /// <summary>One plan cell of a band: its key and the Index values of its triangles.</summary>
    public sealed class ContextSpatialCell
    {
        public string SpatialKey { get; set; }
        public List<int> TriangleIndices { get; set; }
    }

    public static class ContextSpatialPartitioner
    {
        /// <summary>The current band may use all cells but one for each band still to come.</summary>
        public static int CellsAvailableToCurrentBand(int maxCells, int bandsRemaining) =>
            maxCells <= 0 ? 0 : Math.Max(1, maxCells - Math.Max(0, bandsRemaining));

        /// <summary>
        /// Splits triangles into plan cells of at most <paramref name="targetCellBytes"/> each: the
        /// largest cell is halved at the median of its wider side until every cell fits, no cell can
        /// be halved into two of at least <paramref name="minTrianglesPerCell"/>, or
        /// <paramref name="maxCells"/> is reached. Keys name the halving path ("s", "s0", "s01", …), so
        /// the same triangles always give the same cells.
        /// </summary>
        public static List<ContextSpatialCell> Partition(List<SpatialTriangle> triangles, long targetCellBytes, int minTrianglesPerCell, int maxCells)
        {
            var cells = new List<(string Key, List<SpatialTriangle> Items)>();
            if (triangles == null || triangles.Count == 0) return new List<ContextSpatialCell>();
            cells.Add(("s", triangles.OrderBy(t => t.Index).ToList()));
            long maxTriangles = Math.Max(1, targetCellBytes / ContextGlbBuilder.BytesPerTriangle);
            while (cells.Count < Math.Max(1, maxCells))
            {
                var split = cells.Where(c => c.Items.Count > maxTriangles && c.Items.Count >= 2L * Math.Max(1, minTrianglesPerCell))
                    .OrderByDescending(c => c.Items.Count).ThenBy(c => c.Key, StringComparer.Ordinal).FirstOrDefault();
                if (split.Items == null) break;
                bool alongX = Extent(split.Items, t => t.CentroidXMetres) >= Extent(split.Items, t => t.CentroidYMetres);
                var sorted = split.Items.OrderBy(t => alongX ? t.CentroidXMetres : t.CentroidYMetres).ThenBy(t => t.Index).ToList();
                int half = sorted.Count / 2;
                cells.Remove(split);
                cells.Add((split.Key + "0", sorted.Take(half).ToList()));
                cells.Add((split.Key + "1", sorted.Skip(half).ToList()));
            }
            return cells.OrderBy(c => c.Key, StringComparer.Ordinal)
                .Select(c => new ContextSpatialCell { SpatialKey = c.Key, TriangleIndices = c.Items.Select(t => t.Index).OrderBy(i => i).ToList() }).ToList();
        }

        private static double Extent(List<SpatialTriangle> items, Func<SpatialTriangle, double> axis) => items.Max(axis) - items.Min(axis);
    }
}
