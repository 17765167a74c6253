using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using LorleVan.Shared.ContextLibrary;
using LorleVan.Shared.Models;
using Newtonsoft.Json;

namespace LorleVan.Shared.Services
{
    /// <summary>A published source model in the context manifest.</summary>
    public sealed class ContextManifestSourceModel
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("fingerprint")] public string Fingerprint { get; set; }
        [JsonProperty("triangleCountOriginal")] public long TriangleCountOriginal { get; set; }
        [JsonProperty("triangleCountPublished")] public long TriangleCountPublished { get; set; }
        [JsonProperty("tileKeys")] public List<string> TileKeys { get; set; } = new List<string>();
        [JsonProperty("totalBytes")] public long TotalBytes { get; set; }
    }

    /// <summary>Which selected models are exported again, which keep their tiles, and which old tiles go.</summary>
    public sealed class ContextDiffPlan
    {
        public List<string> ModelsToExport { get; } = new List<string>();
        public List<string> UnchangedModels { get; } = new List<string>();
        public List<string> TileKeysToDelete { get; } = new List<string>();
    }

    public sealed class ContextFragmentInfo
    {
        public int Index { get; set; }
        public long TriangleCount { get; set; }
        public double BboxVolume { get; set; }
    }

    /// <summary>A grid level of the document.</summary>
    public sealed class ContextLevel
    {
        public string Name { get; set; }
        public double ElevationDocUnits { get; set; }
    }

    /// <summary>A height band of a model's tiles: from MinZ up to (not including) MaxZ, in document units.</summary>
    public sealed class ContextBand
    {
        public string Name { get; set; }
        public string Slug { get; set; }
        public double MinZ { get; set; }
        public double MaxZ { get; set; }
    }

    public static class ContextPublishPlanner
    {
        // Synthesized height bands: one per this many published triangles, at most MaxSyntheticBands.
        private const long TrianglesPerSyntheticBand = 250000;
        private const int MaxSyntheticBands = 16;

        /// <summary>A short stable hash of a source and its file stamp (32 hex characters, safe in names and paths).</summary>
        public static string Fingerprint(string basis, long length, long ticks) =>
            NativeContextIdentity.Hash(basis ?? "", length.ToString(CultureInfo.InvariantCulture), ticks.ToString(CultureInfo.InvariantCulture)).Substring(0, 32);

        /// <summary>
        /// A model keeps its published tiles when the old manifest has it under the same fingerprint;
        /// otherwise it is exported. Tiles of every old model that is exported again or no longer
        /// selected are deleted.
        /// </summary>
        public static ContextDiffPlan Diff(ContextManifest old, List<(string Name, string Fingerprint)> current)
        {
            var plan = new ContextDiffPlan();
            var oldModels = (old?.SourceModels ?? new List<ContextManifestSourceModel>()).Where(m => !string.IsNullOrEmpty(m.Name)).ToList();
            var oldByName = oldModels.GroupBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var (name, fingerprint) in current ?? new List<(string, string)>())
                (oldByName.TryGetValue(name, out var was) && !string.IsNullOrEmpty(fingerprint) && was.Fingerprint == fingerprint
                    ? plan.UnchangedModels : plan.ModelsToExport).Add(name);
            var kept = new HashSet<string>(plan.UnchangedModels, StringComparer.OrdinalIgnoreCase);
            plan.TileKeysToDelete.AddRange((old?.Tiles ?? new List<ContextManifestTile>()).Where(t => !kept.Contains(t.SourceModel ?? "")).Select(t => t.Key)
                .Concat(oldModels.Where(m => !kept.Contains(m.Name)).SelectMany(m => m.TileKeys ?? new List<string>()))
                .Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.Ordinal));
            return plan;
        }

        /// <summary>
        /// Splits a byte budget into triangle budgets per model. Models smaller than an even share get
        /// all their triangles; what they leave is shared by the rest in proportion to their size.
        /// </summary>
        public static Dictionary<string, long> AllocateBudget(List<(string Name, long Triangles)> models, long byteBudget)
        {
            var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            long left = Math.Max(0, byteBudget) / ContextGlbBuilder.BytesPerTriangle;
            var open = (models ?? new List<(string, long)>()).Where(m => m.Name != null).OrderBy(m => m.Triangles).ThenBy(m => m.Name, StringComparer.Ordinal).ToList();
            for (int i = 0; i < open.Count; i++)
            {
                long share = left / (open.Count - i), need = Math.Max(0, open[i].Triangles);
                // A model needing more than an even share gets a part of what is left in proportion to
                // its size among the models not yet served.
                long given = need <= share ? need : (long)((double)left * need / Math.Max(1, open.Skip(i).Sum(m => Math.Max(0, m.Triangles))));
                result[open[i].Name] = Math.Min(given, left);
                left -= result[open[i].Name];
            }
            return result;
        }

        /// <summary>
        /// Height bands from the grid levels (the lowest band reaches down and the highest up without
        /// limit); with no levels, equal slices of the model's height, more for heavier models.
        /// </summary>
        public static List<ContextBand> ChooseBands(List<ContextLevel> levels, double zMin, double zMax, long modelTriangles, long modelBudget)
        {
            var marks = (levels ?? new List<ContextLevel>()).Where(l => l != null && !double.IsNaN(l.ElevationDocUnits))
                .GroupBy(l => l.ElevationDocUnits).Select(g => g.First()).OrderBy(l => l.ElevationDocUnits).ToList();
            var bands = new List<ContextBand>();
            if (marks.Count > 0)
            {
                for (int i = 0; i < marks.Count; i++)
                    bands.Add(new ContextBand { Name = string.IsNullOrWhiteSpace(marks[i].Name) ? "Level " + (i + 1) : marks[i].Name,
                        Slug = "l" + i.ToString("00", CultureInfo.InvariantCulture) + "-" + Slug(marks[i].Name),
                        MinZ = i == 0 ? double.NegativeInfinity : marks[i].ElevationDocUnits,
                        MaxZ = i == marks.Count - 1 ? double.PositiveInfinity : marks[i + 1].ElevationDocUnits });
                return bands;
            }
            long published = Math.Max(0, Math.Min(modelTriangles, modelBudget));
            int count = zMax > zMin ? (int)Math.Max(1, Math.Min(MaxSyntheticBands, (published + TrianglesPerSyntheticBand - 1) / TrianglesPerSyntheticBand)) : 1;
            double step = (zMax - zMin) / count;
            for (int i = 0; i < count; i++)
                bands.Add(new ContextBand { Name = "Z" + (i + 1), Slug = "z" + i.ToString("00", CultureInfo.InvariantCulture),
                    MinZ = i == 0 ? double.NegativeInfinity : zMin + step * i, MaxZ = i == count - 1 ? double.PositiveInfinity : zMin + step * (i + 1) });
            return bands;
        }

        /// <summary>The band holding height z (bands as ChooseBands returns them, lowest first).</summary>
        public static ContextBand BandFor(List<ContextBand> bands, double z) => bands.FirstOrDefault(b => z < b.MaxZ) ?? bands.Last();

        /// <summary>A band's share of the model budget in proportion to its triangles.</summary>
        public static long PerBandBudget(long modelBudget, long bandTriangles, long modelTriangles) =>
            modelBudget <= 0 || bandTriangles <= 0 ? 0 : Math.Min(modelBudget, (long)((double)modelBudget * bandTriangles / Math.Max(1, modelTriangles)));

        /// <summary>
        /// The fragments to keep within a triangle budget: all when they fit, else the largest
        /// (by bounding volume) that fit, so small detail goes first. Indices come back in order.
        /// </summary>
        public static List<int> FitToBudget(List<ContextFragmentInfo> fragments, long budget)
        {
            var all = fragments ?? new List<ContextFragmentInfo>();
            if (all.Sum(f => f.TriangleCount) <= budget) return all.Select(f => f.Index).OrderBy(i => i).ToList();
            var keep = new List<int>(); long used = 0;
            foreach (var f in all.OrderByDescending(f => f.BboxVolume).ThenBy(f => f.Index))
                if (used + f.TriangleCount <= budget) { keep.Add(f.Index); used += f.TriangleCount; }
            keep.Sort();
            return keep;
        }

        /// <summary>The blob name of a tile; the same content of the same source version always gets the same name.</summary>
        public static string TileKey(string model, string bandSlug, string spatialKey, string fingerprint, string contentHash) =>
            string.Join(".", Slug(model), bandSlug, spatialKey, Short(fingerprint, 12), Short(contentHash, 16));

        private static string Short(string value, int length) => (value ?? "").Length > length ? value.Substring(0, length) : value ?? "";

        private static string Slug(string value)
        {
            var slug = Regex.Replace((value ?? "").ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
            return slug.Length == 0 ? "model" : slug.Length > 40 ? slug.Substring(0, 40).TrimEnd('-') : slug;
        }
    }
}
