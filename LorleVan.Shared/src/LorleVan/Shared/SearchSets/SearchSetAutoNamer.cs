/*
 * Builds a short readable name for a search set from its conditions. Active conditions from every
 * non-null group are flattened in order. Only the first is described, as its category, property or
 * grid part, then the operator symbol, then the value when the operator needs one. The count of
 * the remaining conditions is appended.
 */
using System.Linq;
using LorleVan.Shared.Grouping;

namespace LorleVan.Shared.SearchSets
{
    /// <summary>
    /// Suggests a search set name from its first filter condition, noting how many further
    /// conditions follow, or <see cref="Fallback"/> when there are none.
    /// </summary>
    public static class SearchSetAutoNamer
    {
        public const string Fallback = "Search Set";

        public static string Suggest(SearchSetDefinition def)
        {
            // A null definition or null Groups list yields no conditions, so the fallback name is
            // returned instead of throwing.
            var conditions = (def?.Groups ?? new System.Collections.Generic.List<SearchConditionGroup>())
                .Where(g => g != null)
                .SelectMany(g => g.GetActiveConditions())
                .ToList();

            if (conditions.Count == 0) return Fallback;

            string first = Describe(conditions[0]);
            // Example: three active conditions, the first Element Type = Wall, give "Element Type
            // = Wall (+2 more)".
            if (conditions.Count > 1)
                first += string.Format(" (+{0} more)", conditions.Count - 1);

            return first;
        }

        private static string Describe(SearchConditionDef c)
        {
            string what;
            if (c.IsGridLocation)
            {
                switch (c.GridComponent)
                {
                    case GridComponent.Grid: what = "Grid"; break;
                    case GridComponent.GridLevel: what = "Grid + Level"; break;
                    default: what = "Level"; break;
                }
            }
            else
            {
                // The property name is preferred, and the category is used only when the property
                // is blank.
                what = string.IsNullOrWhiteSpace(c.Property) ? c.Category : c.Property;
            }

            string op = SearchOperatorInfo.Symbol(c.Operator);
            // Operators without a value, such as an existence test, end the name at the symbol so
            // no trailing blank value appears.
            if (!SearchOperatorInfo.RequiresValue(c.Operator))
                return what + " " + op;

            return what + " " + op + " " + c.Value;
        }
    }
}
