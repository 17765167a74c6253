using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IxlaZo.Shared.Models;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Models;
using Newtonsoft.Json;

namespace LorleVan.Shared.Windows
{
    /// <summary>
    /// Unsaved element mappings (per model file, with level overrides), kept apart from the saved
    /// settings until the source assignments are saved. Reads mirror PropertyMappingManager's
    /// LoadConfig/GetEffectiveConfig; the changed configs are what the caller then writes.
    /// </summary>
    public sealed class MappingElementDraft
    {
        private Dictionary<string, string> _saved;

        public MappingElementDraft(Dictionary<string, PropertyMappingConfig> configs)
        {
            Configs = new Dictionary<string, PropertyMappingConfig>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in configs ?? new Dictionary<string, PropertyMappingConfig>())
                if (pair.Value != null) Configs[pair.Key] = pair.Value.Clone();
            MarkSaved();
        }

        public Dictionary<string, PropertyMappingConfig> Configs { get; }

        /// <summary>The configs added or changed since the draft was made or last saved.</summary>
        public List<PropertyMappingConfig> ChangedConfigs => Configs
            .Where(p => !_saved.TryGetValue(p.Key, out var json) || json != JsonConvert.SerializeObject(p.Value))
            .Select(p => p.Value).ToList();

        public bool IsDirty => ChangedConfigs.Count > 0;

        public void MarkSaved() => _saved = Configs.ToDictionary(p => p.Key, p => JsonConvert.SerializeObject(p.Value), StringComparer.OrdinalIgnoreCase);

        /// <summary>The model's config, or an unmapped default when it has none.</summary>
        public PropertyMappingConfig Get(string modelFileName)
            => modelFileName != null && Configs.TryGetValue(modelFileName, out var config) ? config : PropertyMappingConfig.CreateDefault(modelFileName);

        public PropertyMappingConfig GetLevel(string modelFileName, string levelName)
        {
            if (string.IsNullOrWhiteSpace(levelName) || modelFileName == null || !Configs.TryGetValue(modelFileName, out var config) || config.LevelOverrides == null) return null;
            return config.LevelOverrides.TryGetValue(levelName, out var level) ? level : null;
        }

        /// <summary>The model's config overlaid by the level's override; the model's own config without a level.</summary>
        public PropertyMappingConfig Resolve(string modelFileName, string levelName)
            => string.IsNullOrWhiteSpace(levelName) ? Get(modelFileName) : PropertyMappingResolver.Resolve(Get(modelFileName), GetLevel(modelFileName, levelName));

        /// <summary>Stages a model's config; like SaveConfig, a config without level overrides keeps the staged ones.</summary>
        public void Save(PropertyMappingConfig config)
        {
            if (string.IsNullOrWhiteSpace(config?.ModelFileName)) return;
            var copy = config.Clone();
            if (copy.LevelOverrides == null && Configs.TryGetValue(copy.ModelFileName, out var existing)) copy.LevelOverrides = existing.LevelOverrides;
            Configs[copy.ModelFileName] = copy;
        }

        /// <summary>
        /// Stages or (null/empty value) removes a level override. A removal leaves an empty
        /// dictionary rather than null, so writing the config later does not bring back the
        /// saved overrides.
        /// </summary>
        public void SaveLevel(string modelFileName, string levelName, PropertyMappingConfig value)
        {
            if (string.IsNullOrWhiteSpace(modelFileName) || string.IsNullOrWhiteSpace(levelName)) return;
            if (!Configs.TryGetValue(modelFileName, out var config)) Configs[modelFileName] = config = PropertyMappingConfig.CreateDefault(modelFileName);
            config.LevelOverrides = config.LevelOverrides ?? new Dictionary<string, PropertyMappingConfig>();
            if (value == null || value.IsEmpty()) { config.LevelOverrides.Remove(levelName); return; }
            var copy = value.Clone();
            copy.ModelFileName = modelFileName;
            copy.CultureName = CultureInfo.CurrentCulture.Name;
            config.LevelOverrides[levelName] = copy;
        }
    }

    public static class MappingWorkbenchReadiness
    {
        /// <summary>True when the binding says how its label is supplied: explicitly none, a typed value, or a model property.</summary>
        public static bool HasBindingDefinition(ModelLabelBinding binding)
        {
            switch (binding?.Mode)
            {
                case ModelLabelBindingMode.None: return true;
                case ModelLabelBindingMode.TypedValue: return !string.IsNullOrWhiteSpace(binding.Value);
                case ModelLabelBindingMode.ModelProperty: return binding.Property != null && (!string.IsNullOrWhiteSpace(binding.Property.Name) || !string.IsNullOrWhiteSpace(binding.Property.InternalName));
                default: return false;
            }
        }

        /// <summary>A source is ready when its element mapping is complete and its confirmed assignment defines both label and discipline.</summary>
        public static bool IsReady(PropertyMappingConfig config, ModelSourceAssignment assignment)
            => config != null && config.IsValid() && assignment != null
               && HasBindingDefinition(assignment.SourceLabelBinding) && HasBindingDefinition(assignment.DisciplineBinding);
    }
}
