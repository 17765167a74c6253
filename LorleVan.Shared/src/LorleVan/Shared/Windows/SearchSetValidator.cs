using System.Collections.Generic;
using System.Linq;
using LorleVan.Shared.SearchSets;

namespace LorleVan.Shared.Windows
{
    public enum SearchSetValidationCode { MissingName, NoGroups, EmptyGroup, IncompleteCondition, NoEnabledConditions }

    /// <summary>One problem of a search set being edited; indexes are zero-based, -1 when not about a group or condition.</summary>
    public sealed class SearchSetValidationIssue
    {
        public SearchSetValidationCode Code { get; set; }
        public int GroupIndex { get; set; } = -1;
        public int ConditionIndex { get; set; } = -1;
    }

    public static class SearchSetValidator
    {
        /// <summary>
        /// Lists what keeps a definition from being saved: no name, no groups, a group without
        /// conditions, an included condition missing its property or value, or nothing included.
        /// Excluded conditions are not checked, so a half-filled row can be parked by unticking it.
        /// </summary>
        public static List<SearchSetValidationIssue> Validate(SearchSetDefinition def)
        {
            var issues = new List<SearchSetValidationIssue>();
            if (string.IsNullOrWhiteSpace(def?.Name)) issues.Add(new SearchSetValidationIssue { Code = SearchSetValidationCode.MissingName });
            var groups = def?.Groups ?? new List<SearchConditionGroup>();
            if (groups.Count == 0) { issues.Add(new SearchSetValidationIssue { Code = SearchSetValidationCode.NoGroups }); return issues; }
            bool anyEnabled = false;
            for (int g = 0; g < groups.Count; g++)
            {
                var conditions = groups[g]?.Conditions ?? new List<SearchConditionDef>();
                if (conditions.Count == 0) { issues.Add(new SearchSetValidationIssue { Code = SearchSetValidationCode.EmptyGroup, GroupIndex = g }); continue; }
                for (int c = 0; c < conditions.Count; c++)
                {
                    var condition = conditions[c];
                    if (condition == null || !condition.IsEnabled) continue;
                    anyEnabled = true;
                    bool missingProperty = !condition.IsGridLocation && (string.IsNullOrWhiteSpace(condition.Category) || string.IsNullOrWhiteSpace(condition.Property));
                    // A grid location is always compared for equality, so it always needs a value.
                    bool missingValue = (condition.IsGridLocation || SearchOperatorInfo.RequiresValue(condition.Operator)) && string.IsNullOrWhiteSpace(condition.Value);
                    if (missingProperty || missingValue)
                        issues.Add(new SearchSetValidationIssue { Code = SearchSetValidationCode.IncompleteCondition, GroupIndex = g, ConditionIndex = c });
                }
            }
            // Only reported when there are conditions and all are unticked; empty groups are reported above.
            if (!anyEnabled && groups.Any(x => x?.Conditions?.Count > 0))
                issues.Add(new SearchSetValidationIssue { Code = SearchSetValidationCode.NoEnabledConditions });
            return issues;
        }
    }
}
