using Autodesk.Navisworks.Api;
using LorleVan.Shared.Localization;
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LorleVan.Shared.Helpers
{
    /// <summary>
    /// Reads and writes every model's mapping as one JSON dictionary in application settings, keyed
    /// by model file name. Level overrides are nested inside each model's entry, so every save
    /// rewrites the whole blob.
    /// </summary>
    public static class PropertyMappingManager
    {
        /// <summary>
        /// Loads all saved property mapping configurations from settings
        /// </summary>
        /// <returns>Dictionary of model file names to property mapping configurations</returns>
        public static Dictionary<string, IxlaZo.Shared.Models.PropertyMappingConfig> LoadAllConfigs()
        {
            // Any read or parse failure degrades to an empty set of configs, so a corrupt setting
            // behaves like a first run and does not throw.
            try
            {
                var json = global::LorleVan.Shared.Properties.Settings.Default.PropertyMappingConfig;

                if (string.IsNullOrWhiteSpace(json))
                {
                    Logger.Debug("No saved property mapping configurations found");
                    return new Dictionary<string, IxlaZo.Shared.Models.PropertyMappingConfig>(StringComparer.OrdinalIgnoreCase);
                }

                // A JSON literal "null" deserializes to null. The coalesce below turns that into
                // an empty dictionary.
                var configs = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, IxlaZo.Shared.Models.PropertyMappingConfig>>(json);
                Logger.Debug("Loaded {Count} property mapping configuration(s)", configs?.Count ?? 0);
                return configs ?? new Dictionary<string, IxlaZo.Shared.Models.PropertyMappingConfig>(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to load property mapping configurations, using empty dictionary");
                return new Dictionary<string, IxlaZo.Shared.Models.PropertyMappingConfig>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Loads the current property mapping configuration
        /// </summary>
        /// <param name="modelFileName">Name of the model file</param>
        /// <returns>Configuration for the specified model, or default if not found</returns>
        public static IxlaZo.Shared.Models.PropertyMappingConfig LoadConfig(string modelFileName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(modelFileName))
                {
                    Logger.Debug("No model file name provided, creating default config");
                    // A blank name still yields a default config rather than null, so callers
                    // never need a null check.
                    return IxlaZo.Shared.Models.PropertyMappingConfig.CreateDefault(modelFileName!);
                }

                // Try to load saved config for this specific model
                var allConfigs = LoadAllConfigs();
                if (allConfigs.TryGetValue(modelFileName, out var config))
                {
                    Logger.Debug("Loaded property mapping configuration for model: {ModelFile}", modelFileName);
                    return config;
                }

                Logger.Debug("No configuration found for model: {ModelFile}, creating default", modelFileName);
                return IxlaZo.Shared.Models.PropertyMappingConfig.CreateDefault(modelFileName);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to load property mapping configuration for model: {ModelFile}", modelFileName);
                return IxlaZo.Shared.Models.PropertyMappingConfig.CreateDefault(modelFileName!);
            }
        }

        /// <summary>
        /// Saves a property mapping configuration
        /// </summary>
        /// <param name="config">Configuration to save</param>
        public static void SaveConfig(IxlaZo.Shared.Models.PropertyMappingConfig config)
        {
            try
            {
                if (config == null)
                {
                    Logger.Warn("Attempted to save null property mapping configuration");
                    return;
                }

                if (string.IsNullOrWhiteSpace(config.ModelFileName))
                {
                    Logger.Warn("Configuration has no model file name, cannot save");
                    return;
                }

                // Ensure the culture is set to current culture when saving
                config.CultureName = CultureInfo.CurrentCulture.Name;

                // The whole settings blob is reloaded and rewritten, so each save keeps the other
                // models' entries and replaces only this model's key.
                var allConfigs = LoadAllConfigs();

                // Preserve any previously saved per-level overrides when the caller's config
                // carries none.
                if (config.LevelOverrides == null &&
                    allConfigs.TryGetValue(config.ModelFileName, out var existing))
                {
                    if (existing?.LevelOverrides != null)
                    {
                        config.LevelOverrides = existing.LevelOverrides;
                    }
                }

                allConfigs[config.ModelFileName] = config;

                var json = Newtonsoft.Json.JsonConvert.SerializeObject(allConfigs);
                global::LorleVan.Shared.Properties.Settings.Default.PropertyMappingConfig = json;
                global::LorleVan.Shared.Properties.Settings.Default.Save();

                Logger.Info("Saved property mapping configuration for model: {ModelFile} with culture: {Culture}",
                    config.ModelFileName, config.CultureName);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to save property mapping configuration");
            }
        }

        /// <summary>
        /// Loads a single level override (null if none exists for that source+level).
        /// </summary>
        public static IxlaZo.Shared.Models.PropertyMappingConfig? LoadLevelOverride(string sourceFileName, string levelName)
        {
            if (string.IsNullOrWhiteSpace(sourceFileName) || string.IsNullOrWhiteSpace(levelName))
            {
                return null;
            }

            var config = LoadConfig(sourceFileName);
            // Returns null both when the source has no overrides and when this level is absent.
            // LoadConfig supplies defaults for unknown sources, and those are expected to carry no
            // overrides.
            return config?.LevelOverrides != null && config.LevelOverrides.TryGetValue(levelName, out var ov)
                ? ov
                : null;
        }

        /// <summary>
        /// Resolves the full effective mapping config for a level:
        /// source mapping overlaid by the level override.
        /// Returns the source mapping unchanged when there is no level name or no overrides.
        /// </summary>
        public static IxlaZo.Shared.Models.PropertyMappingConfig? GetEffectiveConfig(string sourceFileName, string? levelName)
        {
            var config = LoadConfig(sourceFileName);
            // Nothing is overlaid when there is no level name or no override dictionary. The
            // loaded source config is returned as is.
            if (string.IsNullOrWhiteSpace(levelName) || config?.LevelOverrides == null)
            {
                return config;
            }

            // TryGetValue leaves ov null when the level has no entry, and the resolver then
            // receives a null override.
            config.LevelOverrides.TryGetValue(levelName, out var ov);
            return PropertyMappingResolver.Resolve(config, ov);
        }

        /// <summary>
        /// Saves/removes a single level override. Pass null or an empty override to remove one.
        /// Does NOT touch the stored source mapping.
        /// </summary>
        public static void SaveLevelOverride(string sourceFileName, string levelName, IxlaZo.Shared.Models.PropertyMappingConfig? overrideConfig)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sourceFileName) || string.IsNullOrWhiteSpace(levelName))
                {
                    Logger.Warn("SaveLevelOverride called without a source and level name");
                    return;
                }

                var allConfigs = LoadAllConfigs();

                // A null value stored under the key is treated like a missing key. Defaults are
                // persisted as the base so the override has a parent entry to live under.
                if (!allConfigs.TryGetValue(sourceFileName, out var sourceConfig) || sourceConfig == null)
                {
                    // No saved mapping for this source; persist defaults as the base.
                    sourceConfig = IxlaZo.Shared.Models.PropertyMappingConfig.CreateDefault(sourceFileName);
                    allConfigs[sourceFileName] = sourceConfig;
                }

                // An override that is null or reports IsEmpty() is treated as a removal, so saving
                // a blank override form deletes that level's entry instead of storing an empty
                // one.
                bool cleared = overrideConfig == null || overrideConfig.IsEmpty();
                if (cleared)
                {
                    sourceConfig.LevelOverrides?.Remove(levelName);
                    // An emptied dictionary is set back to null, so the stored source looks like
                    // one that never had overrides and SaveConfig's carry-over check treats it the
                    // same way.
                    if (sourceConfig.LevelOverrides != null && sourceConfig.LevelOverrides.Count == 0)
                    {
                        sourceConfig.LevelOverrides = null;
                    }
                }
                else
                {
                    if (sourceConfig.LevelOverrides == null)
                    {
                        sourceConfig.LevelOverrides = new Dictionary<string, IxlaZo.Shared.Models.PropertyMappingConfig>();
                    }

                    // Stamping the override with the source file name and current culture keeps it
                    // tied to its parent entry, whatever the caller filled in.
                    overrideConfig!.ModelFileName = sourceFileName;
                    overrideConfig.CultureName = CultureInfo.CurrentCulture.Name;
                    sourceConfig.LevelOverrides[levelName] = overrideConfig;
                }

                var json = Newtonsoft.Json.JsonConvert.SerializeObject(allConfigs);
                global::LorleVan.Shared.Properties.Settings.Default.PropertyMappingConfig = json;
                global::LorleVan.Shared.Properties.Settings.Default.Save();

                Logger.Info("Saved level override '{Level}' under source '{Source}' (cleared={Cleared})",
                    levelName, sourceFileName, cleared);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to save level override");
            }
        }

        /// <summary>
        /// Scans the current active document to find all available properties per category.
        /// </summary>
        /// <param name="maxItemsToScan">Deprecated - kept for backward compatibility, no longer used</param>
        /// <returns>Dictionary of category display name to list of property names</returns>
        public static Dictionary<string, List<string>> GetAvailablePropertiesFromDocument(int maxItemsToScan = 10)
        {
            // Uses cached scan results. The forceRefresh overload is needed to rescan after the
            // document changes.
            return global::LorleVan.Shared.Navisworks.NavMethods.GetAllAvailablePropertiesForCategorySelection(forceRefresh: false);
        }

        /// <summary>
        /// Scans the current active document to find all available properties per category, with optional cache refresh.
        /// </summary>
        /// <param name="forceRefresh">Whether to rescan the document instead of using cached results</param>
        /// <returns>Dictionary of category display name to list of property names</returns>
        public static Dictionary<string, List<string>> GetAvailablePropertiesFromDocument(bool forceRefresh)
        {
            return global::LorleVan.Shared.Navisworks.NavMethods.GetAllAvailablePropertiesForCategorySelection(forceRefresh);
        }

        /// <summary>
        /// Gets the property mapping configuration for a specific ModelItem
        /// </summary>
        /// <param name="item">The ModelItem to get configuration for</param>
        /// <returns>Configuration for the model the item belongs to, or default if not found</returns>
        public static IxlaZo.Shared.Models.PropertyMappingConfig GetConfigForModelItem(ModelItem item)
        {
            try
            {
                if (item == null)
                {
                    Logger.Warn("GetConfigForModelItem called with null item");
                    return IxlaZo.Shared.Models.PropertyMappingConfig.CreateDefault(string.Empty);
                }

                // Get the model file name from the ModelItem's source file
                var modelFileName = GetModelFileNameFromAncestry(item);
                Logger.Debug("GetConfigForModelItem - Detected file name from ancestry: '{DetectedFileName}'", modelFileName);

                // Without a source file name there is no key to look up, so the saved-config
                // fallback is used instead.
                if (string.IsNullOrWhiteSpace(modelFileName))
                {
                    Logger.Warn("Could not determine model file name from ModelItem ancestry");
                    // Try to match against saved configs
                    var matchedConfig = TryMatchAgainstSavedConfigs(item);
                    Logger.Debug("GetConfigForModelItem - TryMatchAgainstSavedConfigs returned config for model: '{ModelFile}', IsEmpty: {IsEmpty}",
                        matchedConfig?.ModelFileName ?? "null", matchedConfig?.IsEmpty() ?? true);
                    return matchedConfig;
                }

                // Try to load the configuration for this specific model
                var allConfigs = LoadAllConfigs();
                Logger.Debug("GetConfigForModelItem - Loaded {Count} configs from settings", allConfigs.Count);
                if (allConfigs.TryGetValue(modelFileName, out var config))
                {
                    // Check if config is valid for current culture
                    if (config.IsValidForCurrentCulture())
                    {
                        Logger.Debug("Using saved config for model: {ModelFile}", modelFileName);
                    }
                    else
                    {
                        Logger.Warn("Saved config for model {ModelFile} is from different culture ({SavedCulture} vs current {CurrentCulture})",
                            modelFileName, config.CultureName ?? "unknown", CultureInfo.CurrentCulture.Name);
                    }
                    // Configs from another culture are still used and only logged. Their category
                    // and property names may not match the localized names in this session.
                    return ApplyLevelOverride(config, item);
                }

                Logger.Warn("No property mapping configuration found for model: {ModelFile}. Using default configuration. Please configure property mappings in the Property Mapping tab.", modelFileName);
                Logger.Debug("GetConfigForModelItem - Available config keys: {Keys}", string.Join(", ", allConfigs.Keys));
                // An unknown model gets defaults keyed by its detected name, so a later SaveConfig
                // of that object lands under the right key.
                return IxlaZo.Shared.Models.PropertyMappingConfig.CreateDefault(modelFileName);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error getting config for ModelItem");
                return IxlaZo.Shared.Models.PropertyMappingConfig.CreateDefault(string.Empty);
            }
        }

        /// <summary>
        /// Overlays any per-level override onto the source config based on the item's
        /// level directly under the source root. Returns the base config unchanged when there are
        /// no overrides or no configured level.
        /// </summary>
        private static IxlaZo.Shared.Models.PropertyMappingConfig ApplyLevelOverride(
            IxlaZo.Shared.Models.PropertyMappingConfig baseConfig, ModelItem item)
        {
            try
            {
                // Both a null and an empty override dictionary skip the ancestry walk.
                if (baseConfig?.LevelOverrides == null || baseConfig.LevelOverrides.Count == 0)
                {
                    return baseConfig;
                }

                // The level is the model item directly below the source root for this item.
                var sourceRoot = NavisworksAssignmentContext.SourceRoot(item);
                // The level is taken as the ancestor whose parent is the source root, so an item
                // three levels deep still resolves to the top node under its source file. If the
                // item is itself the source root, no ancestor matches and the base config is
                // returned.
                var levelName = item.AncestorsAndSelf
                    .FirstOrDefault(x => x.Parent is not null && x.Parent.Equals(sourceRoot))?.DisplayName;

                if (string.IsNullOrWhiteSpace(levelName))
                {
                    return baseConfig;
                }

                if (baseConfig.LevelOverrides.TryGetValue(levelName, out var levelOverride) && levelOverride != null)
                {
                    Logger.Debug("Applying level override '{Level}' onto source base '{Source}'", levelName, baseConfig.ModelFileName);
                    return PropertyMappingResolver.Resolve(baseConfig, levelOverride);
                }

                return baseConfig;
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Error applying level override; falling back to base config");
                return baseConfig;
            }
        }

        /// <summary>
        /// Gets the model file name from a ModelItem by traversing up the ancestry chain
        /// </summary>
        /// <param name="item">The ModelItem to get the model file name from</param>
        /// <returns>The model file name, or empty string if not found</returns>
        private static string GetModelFileNameFromAncestry(ModelItem item)
        {
            try
            {
                if (item == null)
                {
                    return string.Empty;
                }

                // Only the recursive source-file lookup is used here. Blank or whitespace results
                // are normalised to an empty string for the caller's IsNullOrWhiteSpace check.
                var sourceFileName = global::LorleVan.Shared.Navisworks.NavMethods.GetSourceFileNameRecursive(item);
                if (!string.IsNullOrWhiteSpace(sourceFileName))
                {
                    return sourceFileName;
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Error getting model file name from ancestry");
                return string.Empty;
            }
        }

        /// <summary>
        /// Tries to match a ModelItem against saved configs when direct property lookup fails
        /// </summary>
        /// <param name="item">The ModelItem to match</param>
        /// <returns>Matched configuration or default if no match found</returns>
        private static IxlaZo.Shared.Models.PropertyMappingConfig TryMatchAgainstSavedConfigs(ModelItem item)
        {
            try
            {
                var allConfigs = LoadAllConfigs();
                if (allConfigs.Count == 0)
                {
                    Logger.Debug("No saved configs to match against");
                    return IxlaZo.Shared.Models.PropertyMappingConfig.CreateDefault(string.Empty);
                }

                Logger.Debug("Could not match ModelItem to any saved config");
                return IxlaZo.Shared.Models.PropertyMappingConfig.CreateDefault(string.Empty);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error trying to match ModelItem against saved configs");
                return IxlaZo.Shared.Models.PropertyMappingConfig.CreateDefault(string.Empty);
            }
        }

        /// <summary>
        /// Gets all model files currently in the Navisworks document
        /// </summary>
        /// <returns>List of model file names found in the document</returns>
        public static List<string> GetAllModelFilesFromDocument()
        {
            // The case-insensitive set removes names that differ only in case, for example "Arch"
            // and "ARCH".
            var modelFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var activeDoc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                if (activeDoc == null)
                {
                    Logger.Debug("No active document found");
                    return new List<string>();
                }

                var models = activeDoc.Models;
                if (models == null)
                {
                    Logger.Debug("No models found in document");
                    return new List<string>();
                }

                // Scan root items and their children
                var rootItems = models.RootItems.ToList();

                foreach (var rootItem in rootItems)
                {
                    // Use DisplayName from root item
                    var fileName = Path.GetFileNameWithoutExtension(rootItem.DisplayName);
                    if (!string.IsNullOrWhiteSpace(fileName))
                    {
                        modelFiles.Add(fileName);
                    }

                    // Also scan children for additional models
                    foreach (var child in rootItem.Children)
                    {
                        if (!string.IsNullOrWhiteSpace(child.DisplayName))
                        {
                            var childFileName = Path.GetFileNameWithoutExtension(child.DisplayName);
                            if (!string.IsNullOrWhiteSpace(childFileName))
                            {
                                modelFiles.Add(childFileName);
                            }
                        }
                    }
                }

                Logger.Debug("Found {ModelCount} unique model file(s) in document", modelFiles.Count);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error scanning for model files");
            }

            // The sorted list is returned even after an exception, so a partial scan still gives
            // whatever names were collected before the failure.
            return modelFiles.OrderBy(m => m).ToList();
        }

        /// <summary>
        /// Adds properties from a model item to the properties dictionary
        /// </summary>
        private static void AddPropertiesFromModelItem(ModelItem item, Dictionary<string, HashSet<string>> propertiesByCategory)
        {
            try
            {
                if (item?.PropertyCategories == null)
                {
                    return;
                }

                foreach (var category in item.PropertyCategories)
                {
                    var categoryName = category.DisplayName;
                    if (string.IsNullOrWhiteSpace(categoryName))
                        continue;

                    // Initialize category dictionary if it doesn't exist
                    if (!propertiesByCategory.ContainsKey(categoryName))
                    {
                        // Each category set is case-insensitive, so a property seen as "Name" on
                        // one item and "NAME" on another is recorded once.
                        propertiesByCategory[categoryName] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    }

                    // Add each property name to the category's set
                    foreach (var property in category.Properties)
                    {
                        if (!string.IsNullOrWhiteSpace(property.DisplayName))
                        {
                            propertiesByCategory[categoryName].Add(property.DisplayName);
                        }
                    }
                }
            }
            catch (NotSupportedException nex)
            {
                Logger.Debug(nex, "NotSupportedException extracting properties from ModelItem");
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Error extracting properties from ModelItem");
            }
        }

        /// <summary>
        /// Finds the best matching property from available properties for auto-detection
        /// </summary>
        /// <param name="propertiesByCategory">Available properties organized by category</param>
        /// <param name="propertyType">Type of property to find</param>
        /// <returns>Best matching property identifier or null if not found</returns>
        public static IxlaZo.Shared.Models.PropertyIdentifier? FindBestMatch(
            Dictionary<string, List<string>> propertiesByCategory,
            PropertyNameHelper.PropertyType propertyType)
        {
            try
            {
                // A null or empty input gives null, which callers store as "not mapped".
                if (propertiesByCategory == null || propertiesByCategory.Count == 0)
                {
                    return null;
                }

                // Get ALL localized names for this property type (from all supported languages)
                var expectedNames = PropertyNameHelper.GetAllLocalizedPropertyNames(propertyType);
                Logger.Debug("Finding best match for {PropertyType} using {Count} localized names across all languages",
                    propertyType, expectedNames.Length);
                Logger.Trace("Expected names for {PropertyType}: {Names}", propertyType, string.Join(", ", expectedNames));

                // Strategy 1: Exact case-insensitive match on localized name (tries all languages)
                foreach (var expectedName in expectedNames)
                {
                    foreach (var categoryEntry in propertiesByCategory)
                    {
                        var matchingProperty = categoryEntry.Value.FirstOrDefault(p =>
                            string.Equals(p, expectedName, StringComparison.OrdinalIgnoreCase));

                        if (matchingProperty != null)
                        {
                            Logger.Info("Found EXACT match for {PropertyType}: Category='{Category}' → Property='{Property}' (matched against expected name '{ExpectedName}')",
                                propertyType, categoryEntry.Key, matchingProperty, expectedName);
                            return new IxlaZo.Shared.Models.PropertyIdentifier(categoryEntry.Key, matchingProperty);
                        }
                    }
                }

                // Strategy 2: Partial match - check if property name contains our expected text (tries all languages)
                foreach (var expectedName in expectedNames)
                {
                    foreach (var categoryEntry in propertiesByCategory)
                    {
                        var partialMatch = categoryEntry.Value.FirstOrDefault(p =>
                            p.IndexOf(expectedName, StringComparison.OrdinalIgnoreCase) >= 0);

                        if (partialMatch != null)
                        {
                            Logger.Info("Found PARTIAL match for {PropertyType}: Category='{Category}' → Property='{Property}' (matched against expected name '{ExpectedName}')",
                                propertyType, categoryEntry.Key, partialMatch, expectedName);
                            return new IxlaZo.Shared.Models.PropertyIdentifier(categoryEntry.Key, partialMatch);
                        }
                    }
                }

                // Strategy 3: Reverse partial match - check if our expected text contains the property name (tries all languages)
                foreach (var expectedName in expectedNames)
                {
                    foreach (var categoryEntry in propertiesByCategory)
                    {
                        var reversePartialMatch = categoryEntry.Value.FirstOrDefault(p =>
                            expectedName.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0);

                        if (reversePartialMatch != null)
                        {
                            Logger.Info("Found REVERSE PARTIAL match for {PropertyType}: Category='{Category}' → Property='{Property}' (property found in expected name '{ExpectedName}')",
                                propertyType, categoryEntry.Key, reversePartialMatch, expectedName);
                            return new IxlaZo.Shared.Models.PropertyIdentifier(categoryEntry.Key, reversePartialMatch);
                        }
                    }
                }

                Logger.Warn("NO MATCH found for {PropertyType} - available categories: {Categories}",
                    propertyType, string.Join(", ", propertiesByCategory.Keys));
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error finding best match for property type: {PropertyType}", propertyType);
                return null;
            }
        }

        /// <summary>
        /// Auto-detects the best property mapping configuration for a model
        /// </summary>
        /// <param name="propertiesByCategory">Available properties organized by category</param>
        /// <param name="modelFileName">Name of the model file</param>
        /// <returns>Optimal property mapping configuration</returns>
        public static IxlaZo.Shared.Models.PropertyMappingConfig AutoDetectConfiguration(
            Dictionary<string, List<string>> propertiesByCategory,
            string modelFileName)
        {
            try
            {
                var config = new IxlaZo.Shared.Models.PropertyMappingConfig
                {
                    ModelFileName = modelFileName ?? string.Empty,
                    CultureName = CultureInfo.CurrentCulture.Name
                };

                // Find best matches for each required property type (uses all localized names)
                config.SetNameIdentifier(FindBestMatch(propertiesByCategory, PropertyNameHelper.PropertyType.ElementName));
                config.SetElementIdIdentifier(FindBestMatch(propertiesByCategory, PropertyNameHelper.PropertyType.ElementId));
                config.SetCategoryIdentifier(FindBestMatch(propertiesByCategory, PropertyNameHelper.PropertyType.ElementCategory));

                // Try Layer first, then Level as fallback
                var layerLevelMatch = FindBestMatch(propertiesByCategory, PropertyNameHelper.PropertyType.Layer)
                                    ?? FindBestMatch(propertiesByCategory, PropertyNameHelper.PropertyType.Level);
                config.SetLayerLevelIdentifier(layerLevelMatch);

                config.SetTypeIdentifier(FindBestMatch(propertiesByCategory, PropertyNameHelper.PropertyType.ElementType));

                // Source File -> Discipline carries this model's discipline identity
                config.SetDisciplineIdentifier(FindBestMatch(propertiesByCategory, PropertyNameHelper.PropertyType.SourceFile));

                Logger.Info("Auto-detected property configuration for model {ModelFile} with culture {Culture}: " +
                    "Name={Name}, ElementId={ElementId}, Category={Category}, LayerLevel={LayerLevel}, Type={Type}, Discipline={Discipline}",
                    modelFileName, config.CultureName,
                    config.GetNameIdentifier()?.ToString() ?? "null",
                    config.GetElementIdIdentifier()?.ToString() ?? "null",
                    config.GetCategoryIdentifier()?.ToString() ?? "null",
                    config.GetLayerLevelIdentifier()?.ToString() ?? "null",
                    config.GetTypeIdentifier()?.ToString() ?? "null",
                    config.GetDisciplineIdentifier()?.ToString() ?? "null");

                return config;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error auto-detecting property configuration for model: {ModelFile}", modelFileName);
                // On any failure the caller still gets a config for this model name, with defaults
                // instead of partial detection results.
                return IxlaZo.Shared.Models.PropertyMappingConfig.CreateDefault(modelFileName);
            }
        }

        /// <summary>
        /// Gets model file name from ModelItem with support for various item types and undetermined model items
        /// </summary>
        /// <param name="item">ModelItem to analyze</param>
        /// <param name="config">Optional property mapping configuration (not used)</param>
        /// <param name="findLocalizedProperty">Optional localized property lookup (not used)</param>
        /// <returns>Model file name, or empty string if not found</returns>
        public static string GetModelFileName(
            ModelItem item,
            IxlaZo.Shared.Models.PropertyMappingConfig? config = null,
            Func<ModelItem, PropertyNameHelper.PropertyType, DataProperty?>? findLocalizedProperty = null)
        {
            try
            {
                if (item == null)
                {
                    Logger.Trace("GetModelFileName called with null item");
                    return string.Empty;
                }

                var modelFileName = string.Empty;

                // 1. Look up the Source File Name from the item hierarchy
                modelFileName = global::LorleVan.Shared.Navisworks.NavMethods.GetSourceFileNameRecursive(item);

                if (!string.IsNullOrWhiteSpace(modelFileName))
                {
                    Logger.Debug("Found source file name: {FileName}", modelFileName);
                }
                else
                {
                    Logger.Debug("Could not find source file name in item hierarchy");
                }

                // == PRIORITY 1 == Ancestor ModelItem DisplayName (highest)
                Logger.Trace("GetModelFileName: Attempting PRIORITY 1 - ancestry lookup");
                // The walk goes from the root down. The first parentless ancestor with a non-empty
                // instance GUID and a non-blank display name becomes the file name.
                foreach (var ancestor in item.AncestorsAndSelf.Reverse())
                {
                    if (ancestor.InstanceGuid != Guid.Empty && ancestor.Parent == null)
                    {
                        modelFileName = ancestor.DisplayName ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(modelFileName))
                        {
                            Logger.Debug("GetModelFileName: SUCCESS via PRIORITY 1 (ancestry): '{FileName}'", modelFileName);
                            break;
                        }
                    }
                }

                // 2. Fallback: if no model name was found, or it is an NWD/NWF container name, use the Source File Name
                // property from the PropertyCategories (LcOaNodeSourceFile)
                bool isNavisworksContainer = !string.IsNullOrWhiteSpace(modelFileName) && (
                    modelFileName.EndsWith(".nwd", StringComparison.OrdinalIgnoreCase) ||
                    modelFileName.EndsWith(".nwf", StringComparison.OrdinalIgnoreCase));

                if ((string.IsNullOrWhiteSpace(modelFileName) ||
                    isNavisworksContainer) &&
                    item.PropertyCategories != null)
                {
                    try
                    {
                        // Lookup tries the display name first, then the internal names ("LcOaNode"
                        // and "LcOaNodeSourceFile"), so the match still works when the user
                        // interface language changes display names.
                        var objectCategory = item.PropertyCategories.FindCategoryByDisplayName("Item");
                        if (objectCategory == null)
                        {
                            foreach (var category in item.PropertyCategories)
                            {
                                if (category.Name == "LcOaNode")
                                {
                                    objectCategory = category;
                                    break;
                                }
                            }
                        }

                        if (objectCategory != null)
                        {
                            var sourceFileNameProperty = objectCategory.Properties.FindPropertyByDisplayName("Source File Name");
                            if (sourceFileNameProperty == null)
                            {
                                foreach (var prop in objectCategory.Properties)
                                {
                                    if (prop.Name == "LcOaNodeSourceFile")
                                    {
                                        sourceFileNameProperty = prop;
                                        break;
                                    }
                                }
                            }

                            if (sourceFileNameProperty != null && sourceFileNameProperty.Value != null)
                            {
                                // Display-string values are converted with ToDisplayString. Other
                                // value types fall back to ToString.
                                var propertyString = sourceFileNameProperty.Value.IsDisplayString
                                    ? sourceFileNameProperty.Value.ToDisplayString()
                                    : sourceFileNameProperty.Value.ToString();

                                if (!string.IsNullOrWhiteSpace(propertyString))
                                {
                                    // A full path is reduced to its file name, for example
                                    // "C:\\Models\\Arch.nwc" becomes "Arch.nwc". The extension is
                                    // kept here, unlike in GetAllModelFilesFromDocument.
                                    if (propertyString.Contains("\\") || propertyString.Contains("/"))
                                    {
                                        propertyString = global::System.IO.Path.GetFileName(propertyString);
                                    }

                                    // GetFileName returns an empty string for a path ending in a
                                    // separator, so this check avoids replacing the container name
                                    // with blank.
                                    if (!string.IsNullOrWhiteSpace(propertyString))
                                    {
                                        modelFileName = propertyString;
                                        Logger.Debug("GetModelFileName: SUCCESS via PRIORITY 2 (property fallback): '{FileName}'", modelFileName);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug(ex, "Error during property fallback search");
                    }
                }

                // Return the found model file name or empty string
                if (string.IsNullOrWhiteSpace(modelFileName))
                {
                    Logger.Debug("Could not determine model file name for ModelItem");
                }

                return modelFileName ?? string.Empty;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error extracting model file name from ModelItem");
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the first object ancestor of the item - the target that property extraction
        /// and conditional formatting evaluate against. Returns the item itself if no such
        /// ancestor is found, and null if the item is null.
        /// </summary>
        /// <param name="item">The item selected for property extraction (often the geometry leaf)</param>
        public static ModelItem? ResolveExtractionTarget(ModelItem item)
        {
            if (item == null)
            {
                return null;
            }

            try
            {
                // The first object ancestor is preferred because geometry leaves often carry no
                // useful properties. The item itself is used when no such ancestor exists or the
                // lookup throws.
                return item.FindFirstObjectAncestor() ?? item;
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "ResolveExtractionTarget failed; using item as-is");
                return item;
            }
        }

        /// <summary>
        /// Extracts a property value from a ModelItem based on property identifier
        /// by searching for the property in the specified category
        /// </summary>
        /// <param name="item">ModelItem to extract property from</param>
        /// <param name="propertyIdentifier">Category|Property pair</param>
        /// <returns>Property value as string, or empty string if not found</returns>
        public static string ExtractPropertyValue(ModelItem item, IxlaZo.Shared.Models.PropertyIdentifier propertyIdentifier)
        {
            // Invalid identifiers return an empty string without a search. An empty string
            // therefore means both "not found" and "not mapped".
            if (item == null || propertyIdentifier == null || !propertyIdentifier.IsValid())
            {
                return string.Empty;
            }
            try
            {
                DataProperty? dataProperty = null;

                // Primary: Search for property in specified category
                try
                {
                    dataProperty = FindPropertyByCategory(item, propertyIdentifier.Category, propertyIdentifier.Property);
                }
                catch (NotSupportedException nex)
                {
                    Logger.Debug(nex, "NotSupportedException finding property: {Category} → {Property}",
                        propertyIdentifier.Category, propertyIdentifier.Property);
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, "Error finding property: {Category} → {Property}",
                        propertyIdentifier.Category, propertyIdentifier.Property);
                }

                // Return property value if found
                if (dataProperty != null)
                {
                    try
                    {
                        // A null formatted value is returned as an empty string, to keep the
                        // non-null contract.
                        return ClashConversionHelper.FormatPropertyValue(dataProperty.Value) ?? string.Empty;
                    }
                    catch (NotSupportedException nex)
                    {
                        Logger.Debug(nex, "NotSupportedException reading property value: {Category} → {Property}",
                            propertyIdentifier.Category, propertyIdentifier.Property);
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug(ex, "Error reading property value: {Category} → {Property}",
                            propertyIdentifier.Category, propertyIdentifier.Property);
                    }
                }

                // No property found - return empty string (no error message)
                return string.Empty;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error extracting property value: {Category} → {Property}",
                    propertyIdentifier.Category, propertyIdentifier.Property);
                return string.Empty;
            }
        }

        /// <summary>
        /// Finds a property by searching within the category with the given display name
        /// </summary>
        private static DataProperty? FindPropertyByCategory(ModelItem item, string categoryName, string propertyName)
        {
            if (item?.PropertyCategories == null || string.IsNullOrWhiteSpace(categoryName) || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            try
            {
                // Find the matching category by display name
                foreach (var category in item.PropertyCategories)
                {
                    // Category and property names are compared case-insensitively against display
                    // names, so mappings saved under one casing still resolve. The first matching
                    // category wins even if a later category with the same display name holds the
                    // property.
                    if (string.Equals(category.DisplayName, categoryName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Search for property within this category
                        foreach (var property in category.Properties)
                        {
                            if (string.Equals(property.DisplayName, propertyName, StringComparison.OrdinalIgnoreCase))
                            {
                                Logger.Debug("Found property: Category={Category}, Property={Property}", categoryName, propertyName);
                                return property;
                            }
                        }
                    }
                }

                Logger.Debug("Property not found: Category={Category}, Property={Property}", categoryName, propertyName);
                return null;
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Error searching for property with category {Category} and property {Property}",
                    categoryName, propertyName);
                return null;
            }
        }

        /// <summary>
        /// [OBSOLETE] Legacy discovery by property name alone. Fragile: picks the first
        /// category across a list of category names that happens to contain the name. Kept
        /// only as a backward-compat fallback for saved configs missing category info.
        /// Prefer <see cref="FindPropertyByCategory"/>.
        /// </summary>
        [Obsolete("Use FindPropertyByCategory(ModelItem, string, string) instead")]
        private static DataProperty? FindPropertyByDisplayNameWithCategories(ModelItem item, string propertyIdentifier)
        {
            if (item?.PropertyCategories == null || string.IsNullOrWhiteSpace(propertyIdentifier))
            {
                return null;
            }

            try
            {
                // Check if propertyIdentifier is in "Category|Property" format
                var identifierSplit = propertyIdentifier.Split('|');
                if (identifierSplit.Length == 2)
                {
                    // Use new format - find property within specific category
                    return FindPropertyByCategory(item, identifierSplit[0], identifierSplit[1]);
                }

                // Backward compatibility: property name only (try common category names)
                var commonCategories = PropertyNameHelper.GetCommonCategoryNames();

                // Method 1: Try using Navisworks API method with common categories
                foreach (var categoryName in commonCategories)
                {
                    try
                    {
                        var property = item.PropertyCategories.FindPropertyByDisplayName(categoryName, propertyIdentifier);
                        if (property != null)
                        {
                            Logger.Debug("Found property using SDK method with common category: Category={Category}, Property={Property}",
                                categoryName, propertyIdentifier);
                            return property;
                        }
                    }
                    catch (Exception)
                    {
                        // Category doesn't exist or property not found in this category - continue to next
                        continue;
                    }
                }

                // Method 2: Backward compatibility - search in all categories for the property (first match)
                try
                {
                    // This is the last resort. It takes the first category, in document order,
                    // that has a property with this display name, compared case-insensitively.
                    foreach (PropertyCategory category in item.PropertyCategories)
                    {
                        var property = category.Properties.Cast<DataProperty>()
                            .FirstOrDefault(p => string.Equals(p.DisplayName, propertyIdentifier,
                                StringComparison.OrdinalIgnoreCase));
                        if (property != null)
                        {
                            Logger.Debug("Found property by direct name match: Property={Property}, Category={Category}",
                                propertyIdentifier, category.DisplayName);
                            return property;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, "Error searching for property by direct name: {PropertyName}", propertyIdentifier);
                }

                Logger.Debug("Property not found using backward compatibility search: {PropertyName}", propertyIdentifier);
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error finding property by display name with categories: {PropertyIdentifier}", propertyIdentifier);
                return null;
            }
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
