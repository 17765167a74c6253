using System.Collections.Generic;
using System.Linq;

namespace LorleVan.Shared.Helpers
{
    public static class ClashModelItemValidation
    {
        /// <summary>
        /// The required names are the items' own string properties (Name, Layer, ElementId, …) a
        /// naming standard reads. A name is missing when the list is empty or any item leaves it
        /// blank, since a title describes every element of the clash.
        /// </summary>
        public static bool ValidateClashModelProperties<T>(this List<T> items, List<string> required, out List<string> missing)
        {
            missing = new List<string>();
            foreach (var name in (required ?? new List<string>()).Distinct())
            {
                var property = typeof(T).GetProperty(name);
                if (property == null || items == null || items.Count == 0
                    || items.Any(i => i == null || string.IsNullOrWhiteSpace(property.GetValue(i) as string)))
                    missing.Add(name);
            }
            return missing.Count == 0;
        }
    }
}
