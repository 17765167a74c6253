/*
 * Outcome of previewing a search set: the item count and items, how the set was materialized, how
 * many items could not be located, a grid system name, and whether the preview was cancelled.
 */
using Autodesk.Navisworks.Api;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.SearchSets;
using NLog;

namespace LorleVan.Shared.Services
{
    public sealed class SearchSetPreviewResult
    {
        public int Count { get; set; }
        public ModelItemCollection Items { get; set; }
        public SearchSetMaterializationType MaterializationType { get; set; }
        public int UnlocatableItemCount { get; set; }
        public string GridSystemName { get; set; }
        public bool Cancelled { get; set; }
    }
}
