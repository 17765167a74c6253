namespace LorleVan.Shared.Windows
{
    /// <summary>What a grouping rule row groups by: an element property, the grid location, or a clash result field.</summary>
    public enum RuleKind { ElementProperty, GridLocation, ClashStatus, ClashDistance }
}
