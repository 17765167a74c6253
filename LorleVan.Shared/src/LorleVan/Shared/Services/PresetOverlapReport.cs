/*
 * Result of an overlap analysis over presets: analyzed and matched counts, the overlaps found, and
 * names of presets that were empty or invalid; those two lists are get-only, so callers fill them
 * rather than replace them.
 */
using System.Collections.Generic;
using Autodesk.Navisworks.Api;
using LorleVan.Shared.SearchSets;

namespace LorleVan.Shared.Services
{
    public sealed class PresetOverlapReport
    {
        public int AnalyzedCount { get; set; }
        public int MatchedCount { get; set; }
        public List<PresetOverlap> Overlaps { get; set; } = new List<PresetOverlap>();

        public List<string> EmptyPresets { get; } = new List<string>();
        public List<string> InvalidPresets { get; } = new List<string>();

        /// <summary>
        /// Internal working data: sets of integer item ids, with a lookup from those ids back to
        /// model items.
        /// </summary>
        internal List<HashSet<int>> ItemSets { get; set; }
        internal Dictionary<int, ModelItem> ItemsById { get; set; }
    }
}
