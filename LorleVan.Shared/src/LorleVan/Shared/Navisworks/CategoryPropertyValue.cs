namespace LorleVan.Shared.Navisworks
{
    /// <summary>A category/property/value found on model items, with the item's discipline.</summary>
    public sealed class CategoryPropertyValue
    {
        public string Category { get; set; }
        public string Property { get; set; }
        public string Value { get; set; }
        public string Discipline { get; set; }
    }
}
