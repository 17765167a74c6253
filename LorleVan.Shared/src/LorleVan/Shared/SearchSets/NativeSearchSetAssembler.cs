using System.Collections.Generic;
using System.Linq;
using LorleVan.Shared.Grouping;

namespace LorleVan.Shared.SearchSets
{
    /// <summary>One native condition as read, before it is kept or refused.</summary>
    public sealed class RawNativeCondition
    {
        public string Category { get; set; }
        public string Property { get; set; }
        public string InternalCategory { get; set; }
        public string InternalProperty { get; set; }
        /// <summary>The native "OR" marker: this condition opens a new group.</summary>
        public bool StartsGroup { get; set; }
        public bool IgnoreCase { get; set; }
        public SearchOperator? Operator { get; set; }
        public string Value { get; set; }
        /// <summary>Set when the condition has no equivalent; it is then dropped and reported.</summary>
        public string UnsupportedReason { get; set; }
    }

    public sealed class NativeSetImportReport
    {
        public List<string> DroppedConditions { get; } = new List<string>();
        public bool ScopeSimplified { get; set; }
    }

    public sealed class NativeSetImportResult
    {
        public SearchSetDefinition Definition { get; set; }
        public NativeSetImportReport Report { get; set; }
        public bool HasUsableConditions => Definition?.Groups?.Any(g => g != null && g.GetActiveConditions().Count > 0) == true;
    }

    public static class NativeSearchSetAssembler
    {
        /// <summary>
        /// Native conditions are ANDed until one starts a group, which ORs a new group. A refused
        /// condition still marks its group boundary, so the kept ones stay in their own groups.
        /// </summary>
        public static SearchSetDefinition Assemble(string name, SearchScopeDef scope, List<RawNativeCondition> raws, out NativeSetImportReport report)
        {
            report = new NativeSetImportReport();
            var groups = new List<SearchConditionGroup>();
            SearchConditionGroup current = null;
            foreach (var raw in raws ?? new List<RawNativeCondition>())
            {
                if (raw == null) continue;
                if (current == null || raw.StartsGroup) groups.Add(current = new SearchConditionGroup());
                if (raw.UnsupportedReason != null || !raw.Operator.HasValue)
                {
                    report.DroppedConditions.Add(raw.UnsupportedReason ?? raw.Category + " · " + raw.Property);
                    continue;
                }
                current.Conditions.Add(new SearchConditionDef
                {
                    Source = SearchConditionSource.ElementProperty, GridComponent = GridComponent.GridLevel,
                    Category = raw.Category, Property = raw.Property,
                    InternalCategory = raw.InternalCategory, InternalProperty = raw.InternalProperty,
                    Operator = raw.Operator.Value, Value = raw.Value, IgnoreCase = raw.IgnoreCase
                });
            }
            var def = new SearchSetDefinition
            {
                Scope = scope ?? new SearchScopeDef(),
                Groups = groups.Where(g => g.Conditions.Count > 0).ToList()
            };
            // A set without a name is named from its first condition, since presets are keyed by name.
            def.Name = string.IsNullOrWhiteSpace(name) ? SearchSetAutoNamer.Suggest(def) : name.Trim();
            return def;
        }
    }
}
