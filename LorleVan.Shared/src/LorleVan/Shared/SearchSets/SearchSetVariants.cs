using System.Collections.Generic;

namespace LorleVan.Shared.SearchSets
{
    /// <summary>One selectable value of a split dimension.</summary>
    public sealed class ValueSplitChoice
    {
        public string Value { get; set; }
        public string SourceName { get; set; }
        public IReadOnlyList<string> SourceIds { get; set; }
    }

    /// <summary>One split dimension and its selectable values.</summary>
    public sealed class ValueSplitDimension
    {
        public string Label { get; set; }
        public bool IsModelSource { get; set; }
        public SearchConditionDef ConditionTemplate { get; set; }
        public IReadOnlyList<ValueSplitChoice> Choices { get; set; }
    }
}
