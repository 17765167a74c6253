using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using LorleVan.Shared.Properties;

namespace LorleVan.Shared.Grouping
{
    using Settings = LorleVan.Shared.Properties.Settings;
    /// <summary>
    /// Persists named grouping presets as a single JSON dictionary in user settings.
    /// </summary>
    public static class GroupingPresetStore
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore
        };

        private static bool lastLoadFailed;

        /// <summary>
        /// Every saved preset keyed by name. Never returns null; a missing, blank, or corrupt
        /// store yields an empty dictionary.
        /// </summary>
        public static Dictionary<string, GroupingPreset> LoadAll()
        {
            try
            {
                lastLoadFailed = false;
                // Presets live in a single settings string, so every change rewrites the whole
                // store.
                string json = Settings.Default.ClashGroupingPresets;
                if (string.IsNullOrWhiteSpace(json))
                    return new Dictionary<string, GroupingPreset>(StringComparer.OrdinalIgnoreCase);

                var presets = JsonConvert.DeserializeObject<Dictionary<string, GroupingPreset>>(json, JsonSettings);
                // Re-wrapping with OrdinalIgnoreCase makes lookups case-insensitive. If the JSON
                // holds two names differing only in case, the copy throws and the catch returns an
                // empty store.
                return presets != null
                    ? new Dictionary<string, GroupingPreset>(presets, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, GroupingPreset>(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to load grouping presets");
                // Any load failure yields an empty store. Writes are skipped until a load
                // succeeds, so the stored presets are kept.
                lastLoadFailed = true;
                return new Dictionary<string, GroupingPreset>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Replaces the entire store. A null dictionary is stored as empty.
        /// </summary>
        public static void SaveAll(Dictionary<string, GroupingPreset> presets)
        {
            if (lastLoadFailed)
            {
                Logger.Error("Grouping presets not saved because the stored presets could not be loaded");
                return;
            }

            try
            {
                Settings.Default.ClashGroupingPresets = JsonConvert.SerializeObject(
                    presets ?? new Dictionary<string, GroupingPreset>(), JsonSettings);
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                // Save failures are logged and swallowed; callers get no signal that nothing
                // persisted.
                Logger.Error(ex, "Failed to save grouping presets");
            }
        }

        /// <summary>
        /// Adds or overwrites a preset keyed by its own <c>Name</c>. No-op for a null preset or a
        /// blank name.
        /// </summary>
        public static void Save(GroupingPreset preset)
        {
            if (preset == null || string.IsNullOrWhiteSpace(preset.Name))
                return;

            var all = LoadAll();
            // Case-insensitive keys mean saving "Walls" replaces an existing "walls". The stored
            // key keeps the casing of whichever Save came first.
            all[preset.Name] = preset;
            SaveAll(all);
        }

        /// <summary>
        /// Removes a preset by name. No-op when absent.
        /// </summary>
        public static void Delete(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return;

            var all = LoadAll();
            if (all.Remove(name))
                SaveAll(all);
        }

        /// <summary>
        /// Re-keys a preset, updating its embedded <c>Name</c> to match. No-op when the source
        /// name does not exist.
        /// </summary>
        public static void Rename(string oldName, string newName)
        {
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
                return;

            var all = LoadAll();
            // oldName matches case-insensitively.
            if (!all.TryGetValue(oldName, out GroupingPreset preset))
                return;

            all.Remove(oldName);
            // The preset object comes from a fresh load, so mutating it affects no caller's copy.
            preset.Name = newName;
            // An existing preset under newName, in any casing, is silently overwritten.
            all[newName] = preset;
            SaveAll(all);
        }

        /// <summary>
        /// Serializes a preset to a caller-supplied path.
        /// </summary>
        public static void ExportToFile(GroupingPreset preset, string path)
            => File.WriteAllText(path, JsonConvert.SerializeObject(preset, JsonSettings));

        /// <summary>
        /// Loads a preset from a caller-supplied path without saving it. Propagates
        /// <see cref="JsonException"/> and I/O exceptions to the caller.
        /// </summary>
        public static GroupingPreset ImportFromFile(string path)
            => JsonConvert.DeserializeObject<GroupingPreset>(File.ReadAllText(path), JsonSettings);
    }
}
