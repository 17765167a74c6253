using System;
using System.Collections.Generic;
using System.Linq;
using LorleVan.Shared.SearchSets;
using Newtonsoft.Json;

namespace LorleVan.Shared.Windows
{
    /// <summary>Tells whether the definition being edited differs from the last saved or loaded one.</summary>
    public sealed class SearchSetWorkshopPresenter
    {
        private string _clean;

        public void MarkClean(SearchSetDefinition def) => _clean = JsonConvert.SerializeObject(def);

        public bool IsDirty(SearchSetDefinition def) => !string.Equals(_clean, JsonConvert.SerializeObject(def), StringComparison.Ordinal);
    }

    /// <summary>The preset names the list shows: all names, narrowed by the search text (case-insensitive, anywhere in the name).</summary>
    public sealed class SearchSetPresetCatalogPresenter
    {
        private List<string> _names = new List<string>();
        private string _filter;

        public List<string> VisibleNames { get; private set; } = new List<string>();

        /// <summary>The filter is kept, so a refreshed list stays narrowed to what the user typed.</summary>
        public void SetNames(List<string> names) { _names = names ?? new List<string>(); Refresh(); }

        public void ApplyFilter(string text) { _filter = text?.Trim(); Refresh(); }

        private void Refresh() => VisibleNames = string.IsNullOrEmpty(_filter)
            ? _names.ToList()
            : _names.Where(n => n != null && n.IndexOf(_filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
    }

    public static class PresetPreviewPlanner
    {
        /// <summary>The presets behind the selected names, once each, in selection order; names no longer stored are skipped.</summary>
        public static List<SearchSetDefinition> ResolveSelectedDefinitions(Dictionary<string, SearchSetDefinition> presets, IEnumerable<string> names)
            => (names ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(n => n != null && presets != null && presets.TryGetValue(n, out var d) ? d : null)
                .Where(d => d != null).ToList();
    }

    public static class SearchConditionChoiceList
    {
        /// <summary>The suggestions with the current value added in front when missing, so a stored value stays selectable.</summary>
        public static List<string> WithCurrentValue(List<string> suggestions, string current)
        {
            var list = (suggestions ?? new List<string>()).ToList();
            if (!string.IsNullOrWhiteSpace(current) && !list.Contains(current, StringComparer.Ordinal)) list.Insert(0, current);
            return list;
        }
    }
}
