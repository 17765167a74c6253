using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace IxlaZo.Shared.Models
{
    /// <summary>A model property named by its (display) category and property name.</summary>
    public class PropertyIdentifier
    {
        [JsonConstructor]
        public PropertyIdentifier(string category, string property)
        {
            Category = category;
            Property = property;
        }

        /// <summary>An empty identifier; a level override holding one inherits that field.</summary>
        public PropertyIdentifier() { }

        public string Category { get; }
        public string Property { get; }

        public bool IsValid() => !string.IsNullOrWhiteSpace(Category) && !string.IsNullOrWhiteSpace(Property);
        public bool IsEmpty() => string.IsNullOrWhiteSpace(Category) && string.IsNullOrWhiteSpace(Property);
        public override string ToString() => Category + "|" + Property;
    }

    /// <summary>
    /// Which model properties supply a clash element's name, element id, category, layer/level,
    /// type and discipline, for one model file (with per-level overrides). Category and property
    /// names are the host's display names, so a mapping belongs to the culture it was made in.
    /// </summary>
    public class PropertyMappingConfig
    {
        public string ModelFileName { get; set; }
        public string CultureName { get; set; }
        public PropertyIdentifier NameIdentifier { get; set; }
        public PropertyIdentifier ElementIdIdentifier { get; set; }
        public PropertyIdentifier CategoryIdentifier { get; set; }
        public PropertyIdentifier LayerLevelIdentifier { get; set; }
        public PropertyIdentifier TypeIdentifier { get; set; }
        public PropertyIdentifier DisciplineIdentifier { get; set; }
        /// <summary>Keyed by level name; null when the model has none.</summary>
        public Dictionary<string, PropertyMappingConfig> LevelOverrides { get; set; }

        /// <summary>An unmapped configuration for a model, in the current culture.</summary>
        public static PropertyMappingConfig CreateDefault(string modelFileName)
            => new PropertyMappingConfig { ModelFileName = modelFileName ?? string.Empty, CultureName = CultureInfo.CurrentCulture.Name };

        public PropertyIdentifier GetNameIdentifier() => NameIdentifier;
        public PropertyIdentifier GetElementIdIdentifier() => ElementIdIdentifier;
        public PropertyIdentifier GetCategoryIdentifier() => CategoryIdentifier;
        public PropertyIdentifier GetLayerLevelIdentifier() => LayerLevelIdentifier;
        public PropertyIdentifier GetTypeIdentifier() => TypeIdentifier;
        public PropertyIdentifier GetDisciplineIdentifier() => DisciplineIdentifier;
        public void SetNameIdentifier(PropertyIdentifier value) => NameIdentifier = value;
        public void SetElementIdIdentifier(PropertyIdentifier value) => ElementIdIdentifier = value;
        public void SetCategoryIdentifier(PropertyIdentifier value) => CategoryIdentifier = value;
        public void SetLayerLevelIdentifier(PropertyIdentifier value) => LayerLevelIdentifier = value;
        public void SetTypeIdentifier(PropertyIdentifier value) => TypeIdentifier = value;
        public void SetDisciplineIdentifier(PropertyIdentifier value) => DisciplineIdentifier = value;

        /// <summary>
        /// Mapped enough to build clash titles: name, element id, category, layer/level and type.
        /// The discipline may also come from the model-source assignment.
        /// </summary>
        public bool IsValid() => Set(NameIdentifier) && Set(ElementIdIdentifier) && Set(CategoryIdentifier)
            && Set(LayerLevelIdentifier) && Set(TypeIdentifier);

        public bool IsEmpty() => !Any(NameIdentifier) && !Any(ElementIdIdentifier) && !Any(CategoryIdentifier)
            && !Any(LayerLevelIdentifier) && !Any(TypeIdentifier) && !Any(DisciplineIdentifier);

        /// <summary>Mappings saved before the culture was recorded are taken as current.</summary>
        public bool IsValidForCurrentCulture()
            => string.IsNullOrEmpty(CultureName) || string.Equals(CultureName, CultureInfo.CurrentCulture.Name, StringComparison.OrdinalIgnoreCase);

        public PropertyMappingConfig Clone() => JsonConvert.DeserializeObject<PropertyMappingConfig>(JsonConvert.SerializeObject(this));

        private static bool Set(PropertyIdentifier id) => id != null && id.IsValid();
        private static bool Any(PropertyIdentifier id) => id != null && !id.IsEmpty();
    }
}
