using IxlaZo.Shared.Models;

namespace LorleVan.Shared.Helpers
{
    /// <summary>
    /// Pure resolver — no global state, no I/O.
    /// Produces a single effective identifier-geometry by
    /// overlaying `overrideConfig` on top of `baseConfig`, field-by-field.
    ///
    /// Overlay rule: for each identifier slot, take the
    /// override's identifier if it is non-empty; otherwise inherit from
    /// base. An "empty" identifier is one with `IsEmpty() == true`.
    ///
    /// Null base + null override returns CreateDefault(string.Empty).
    /// Null base + real override returns a clone of override.
    /// Real base + null override returns a clone of base.
    /// Both non-null performs the field-level overlay described above.
    /// </summary>
    public static class PropertyMappingResolver
    {
        /// <summary>
        /// Resolve the effective <see cref="PropertyMappingConfig"/> for the
        /// validation window, given the discipline-level base config and the
        /// currently active phase override (or null when there is no active
        /// override).
        /// </summary>
        public static PropertyMappingConfig Resolve(
            PropertyMappingConfig baseConfig,
            PropertyMappingConfig overrideConfig)
        {
            if (baseConfig == null)
            {
                // With no base, a present override is cloned rather than returned, so callers can
                // edit the result without touching the override.
                return overrideConfig?.Clone() ?? PropertyMappingConfig.CreateDefault(string.Empty);
            }

            if (overrideConfig == null)
            {
                return baseConfig.Clone();
            }

            // Cloning base first keeps any non-identifier fields from base, so only the six
            // identifier slots can come from the override, and neither input is mutated.
            var effective = baseConfig.Clone();

            // Each slot is picked independently, so an override that fills only the category
            // identifier still inherits name, element id, layer level, type and discipline from
            // base.
            effective.SetNameIdentifier(Pick(overrideConfig.GetNameIdentifier(), baseConfig.GetNameIdentifier()));
            effective.SetElementIdIdentifier(Pick(overrideConfig.GetElementIdIdentifier(), baseConfig.GetElementIdIdentifier()));
            effective.SetCategoryIdentifier(Pick(overrideConfig.GetCategoryIdentifier(), baseConfig.GetCategoryIdentifier()));
            effective.SetLayerLevelIdentifier(Pick(overrideConfig.GetLayerLevelIdentifier(), baseConfig.GetLayerLevelIdentifier()));
            effective.SetTypeIdentifier(Pick(overrideConfig.GetTypeIdentifier(), baseConfig.GetTypeIdentifier()));
            effective.SetDisciplineIdentifier(Pick(overrideConfig.GetDisciplineIdentifier(), baseConfig.GetDisciplineIdentifier()));

            return effective;
        }

        /// <summary>
        /// Pick the override only when it carries non-blank content; otherwise
        /// return the base.
        /// </summary>
        private static PropertyIdentifier Pick(PropertyIdentifier over, PropertyIdentifier baseId)
        {
            // A null or empty override identifier never blanks a base value; the base identifier
            // is returned as is, even when it is itself null or empty.
            if (over == null || over.IsEmpty()) return baseId;
            return over;
        }
    }
}
