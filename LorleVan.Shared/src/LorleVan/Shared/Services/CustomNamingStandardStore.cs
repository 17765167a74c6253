using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace LorleVan.Shared.Services
{
    /// <summary>A naming format the user wrote: a template of tokens such as [Name1].</summary>
    public sealed class CustomNamingStandard
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("template")] public string Template { get; set; }
        [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)] public string Description { get; set; }
    }

    /// <summary>The user's naming formats, kept in a JSON file under the roaming application data folder.</summary>
    public sealed class CustomNamingStandardStore
    {
        private readonly string _path;
        // Read once, so the same objects are handed out on every read (a list selection keeps working).
        private readonly List<CustomNamingStandard> _items;

        public CustomNamingStandardStore(string path = null)
        {
            _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxlaZo", "custom-naming-standards.json");
            _items = Load();
        }

        public IReadOnlyList<CustomNamingStandard> All => _items;

        /// <summary>Null when valid, else "name_required", "template_required" or "name_taken" (built-in or another format).</summary>
        public string Validate(string name, string template, List<string> builtInNames, string editingName)
        {
            if (string.IsNullOrWhiteSpace(name)) return "name_required";
            if (string.IsNullOrWhiteSpace(template)) return "template_required";
            name = name.Trim();
            bool taken = (builtInNames ?? new List<string>()).Contains(name, StringComparer.OrdinalIgnoreCase)
                || _items.Any(s => Same(s.Name, name) && !Same(s.Name, editingName));
            return taken ? "name_taken" : null;
        }

        public void Add(CustomNamingStandard standard)
        {
            if (_items.Any(s => Same(s.Name, standard.Name))) throw new InvalidOperationException("A naming format with this name exists.");
            _items.Add(standard);
            Write();
        }

        public void Update(string existingName, CustomNamingStandard standard)
        {
            int index = _items.FindIndex(s => Same(s.Name, existingName));
            if (index < 0) _items.Add(standard); else _items[index] = standard;
            Write();
        }

        public void Delete(string name)
        {
            if (_items.RemoveAll(s => Same(s.Name, name)) > 0) Write();
        }

        private static bool Same(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

        private List<CustomNamingStandard> Load()
        {
            // A missing or unreadable file reads as no custom formats.
            try { return File.Exists(_path) ? JsonConvert.DeserializeObject<List<CustomNamingStandard>>(File.ReadAllText(_path)) ?? new List<CustomNamingStandard>() : new List<CustomNamingStandard>(); }
            catch (Exception) { return new List<CustomNamingStandard>(); }
        }

        private void Write()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, JsonConvert.SerializeObject(_items, Formatting.Indented));
        }
    }
}
