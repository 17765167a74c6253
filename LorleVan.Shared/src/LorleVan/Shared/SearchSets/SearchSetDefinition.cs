using System.Collections.Generic;
using System.Linq;
using LorleVan.Shared.Grouping;
using Newtonsoft.Json;

namespace LorleVan.Shared.SearchSets
{
    /// <summary>Where a search starts. The native reader's WholeModel is the window's EntireModel.</summary>
    public enum SearchScopeKind { EntireModel, CurrentSelection, WholeModel = EntireModel }

    public enum SearchLocationDepth { SelfAndDescendants, Self, Descendants }

    /// <summary>
    /// Equals comes first so a new condition starts on it. The native reader's Undefined is the
    /// builder's NotDefined (property absent).
    /// </summary>
    public enum SearchOperator
    {
        Equals, NotEquals, Contains, Wildcard, Defined, NotDefined,
        GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual,
        Undefined = NotDefined
    }

    /// <summary>An element property, or the clash-free grid location computed for each item.</summary>
    public enum SearchConditionSource { ElementProperty, GridLocation }

    /// <summary>What a clash matrix does with a test whose name already exists.</summary>
    public enum MatrixConflictMode { Skip, Overwrite }

    public static class SearchOperatorInfo
    {
        public static bool IsNumeric(SearchOperator op) => op == SearchOperator.GreaterThan || op == SearchOperator.GreaterThanOrEqual
            || op == SearchOperator.LessThan || op == SearchOperator.LessThanOrEqual;

        /// <summary>Only the presence tests stand without a value.</summary>
        public static bool RequiresValue(SearchOperator op) => op != SearchOperator.Defined && op != SearchOperator.NotDefined;

        public static string Symbol(SearchOperator op)
        {
            switch (op)
            {
                case SearchOperator.Equals: return "=";
                case SearchOperator.NotEquals: return "≠";
                case SearchOperator.Contains: return "contains";
                case SearchOperator.Wildcard: return "like";
                case SearchOperator.Defined: return "defined";
                case SearchOperator.NotDefined: return "not defined";
                case SearchOperator.GreaterThan: return ">";
                case SearchOperator.GreaterThanOrEqual: return "≥";
                case SearchOperator.LessThan: return "<";
                default: return "≤";
            }
        }
    }

    public sealed class SearchScopeDef
    {
        [JsonProperty("kind")] public SearchScopeKind Kind { get; set; }
        [JsonProperty("depth")] public SearchLocationDepth Depth { get; set; } = SearchLocationDepth.SelfAndDescendants;
        [JsonProperty("pruneBelowMatch")] public bool PruneBelowMatch { get; set; }
    }

    public sealed class SearchConditionDef
    {
        /// <summary>True unless saved otherwise, so a preset written without the flag keeps its conditions.</summary>
        [JsonProperty("isEnabled")] public bool IsEnabled { get; set; } = true;
        [JsonProperty("source")] public SearchConditionSource Source { get; set; }
        [JsonProperty("gridComponent")] public GridComponent GridComponent { get; set; } = GridComponent.GridLevel;
        [JsonProperty("category")] public string Category { get; set; }
        [JsonProperty("property")] public string Property { get; set; }
        [JsonProperty("internalCategory")] public string InternalCategory { get; set; }
        [JsonProperty("internalProperty")] public string InternalProperty { get; set; }
        [JsonProperty("operator")] public SearchOperator Operator { get; set; }
        [JsonProperty("value")] public string Value { get; set; }
        [JsonProperty("ignoreCase")] public bool IgnoreCase { get; set; }

        /// <summary>Grid-location conditions cannot be a native search; they are evaluated item by item.</summary>
        [JsonIgnore] public bool IsGridLocation => Source == SearchConditionSource.GridLocation;
    }

    /// <summary>Conditions inside a group are ANDed; a definition's groups are ORed.</summary>
    public sealed class SearchConditionGroup
    {
        [JsonProperty("sourceId")] public string SourceId { get; set; }
        [JsonProperty("sourceName")] public string SourceName { get; set; }
        [JsonProperty("levelIdentity")] public string LevelIdentity { get; set; }
        [JsonProperty("wholeSource")] public bool WholeSource { get; set; }
        [JsonProperty("conditions")] public List<SearchConditionDef> Conditions { get; set; } = new List<SearchConditionDef>();

        /// <summary>The enabled conditions in their order; never null.</summary>
        public List<SearchConditionDef> GetActiveConditions()
            => (Conditions ?? new List<SearchConditionDef>()).Where(c => c != null && c.IsEnabled).ToList();
    }

    public sealed class SearchSetDefinition
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("scope")] public SearchScopeDef Scope { get; set; } = new SearchScopeDef();
        [JsonProperty("groups")] public List<SearchConditionGroup> Groups { get; set; } = new List<SearchConditionGroup>();

        /// <summary>A set is written only with a name and at least one enabled condition.</summary>
        public bool IsValid() => !string.IsNullOrWhiteSpace(Name)
            && (Groups ?? new List<SearchConditionGroup>()).Any(g => g != null && g.GetActiveConditions().Count > 0);

        /// <summary>An enabled grid-location condition makes the set a static selection computed item by item.</summary>
        [JsonIgnore]
        public bool RequiresComputedEvaluation
            => (Groups ?? new List<SearchConditionGroup>()).Any(g => g != null && g.GetActiveConditions().Any(c => c.IsGridLocation));
    }
}
