using System.Collections.Generic;
using System.Linq;
using IxlaZo.Shared.Models;

namespace LorleVan.Shared.Services
{
    public static class ClashModelItemExtensions
    {
        /// <summary>
        /// Lists the required properties (ClashModelItem property names such as "Name" or "Layer")
        /// that are empty on at least one item; true when none is.
        /// </summary>
        public static bool ValidateClashModelProperties(this List<ClashModelItem> items, List<string> required, out List<string> missing)
        {
            missing = (required ?? new List<string>()).Where(name =>
            {
                var property = typeof(ClashModelItem).GetProperty(name);
                return property != null && (items ?? new List<ClashModelItem>()).Any(item =>
                    item == null || string.IsNullOrWhiteSpace(property.GetValue(item)?.ToString()));
            }).ToList();
            return missing.Count == 0;
        }
    }
}
