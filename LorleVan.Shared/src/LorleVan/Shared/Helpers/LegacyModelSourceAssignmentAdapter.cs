using IxlaZo.Shared.Models;
using LorleVan.Shared.Models;

namespace LorleVan.Shared.Helpers
{
    /// <summary>Carries a per-model property mapping of the older configuration into a source assignment.</summary>
    public static class LegacyModelSourceAssignmentAdapter
    {
        /// <summary>Older identifiers name the category and property by their display names.</summary>
        public static PropertyKey ToPropertyKey(PropertyIdentifier identifier)
            => identifier == null ? null : new PropertyKey { Category = identifier.Category?.Trim(), Name = identifier.Property?.Trim() };
    }
}
