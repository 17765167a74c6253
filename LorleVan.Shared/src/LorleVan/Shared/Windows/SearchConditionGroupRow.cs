/*
 * Holds one group of search conditions together with an optional source scope, and converts a list
 * of such groups to and from a SearchSetDefinition. ToDefinition copies each group's scope fields
 * and calls ToDef on every condition. FromDefinition rebuilds each group through its setters and
 * each condition through SearchConditionRow.FromDef. Both directions hand every row the same
 * category map and location callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using LorleVan.Shared.Grouping;
using LorleVan.Shared.SearchSets;

namespace LorleVan.Shared.Windows
{
    public sealed class SearchConditionGroupRow : INotifyPropertyChanged
    {
        private readonly IReadOnlyDictionary<string, List<string>> _propsByCategory;
        /// <summary>
        /// Optional callback listing location values for a grid component; passed unchanged to
        /// every condition row this group creates.
        /// </summary>
        private readonly Func<GridComponent, List<string>> _locationValues;
        private string _sourceId;
        private string _sourceName;
        private string _levelIdentity;
        private bool _wholeSource;
        private bool _showOrDivider;

        public ObservableCollection<SearchConditionRow> Conditions { get; } = new ObservableCollection<SearchConditionRow>();

        public SearchConditionGroupRow(IReadOnlyDictionary<string, List<string>> propsByCategory, Func<GridComponent, List<string>> locationValues = null)
        {
            _propsByCategory = propsByCategory ?? new Dictionary<string, List<string>>();
            _locationValues = locationValues;
        }

        /// <summary>
        /// Each setter returns early on an ordinal-equal value, so a no-op raises nothing; a real
        /// change also re-raises IsSourceScoped and, where it depends on the field,
        /// SourceDisplayName.
        /// </summary>
        public string SourceId { get => _sourceId; set { if (string.Equals(_sourceId, value, StringComparison.Ordinal)) return; _sourceId = value; Raise(nameof(SourceId)); Raise(nameof(SourceDisplayName)); Raise(nameof(IsSourceScoped)); } }
        public string SourceName { get => _sourceName; set { if (string.Equals(_sourceName, value, StringComparison.Ordinal)) return; _sourceName = value; Raise(nameof(SourceName)); Raise(nameof(SourceDisplayName)); Raise(nameof(IsSourceScoped)); } }
        public string LevelIdentity { get => _levelIdentity; set { if (string.Equals(_levelIdentity, value, StringComparison.Ordinal)) return; _levelIdentity = value; Raise(nameof(LevelIdentity)); Raise(nameof(IsSourceScoped)); } }
        public bool WholeSource { get => _wholeSource; set { if (_wholeSource == value) return; _wholeSource = value; Raise(nameof(WholeSource)); Raise(nameof(IsSourceScoped)); } }
        /// <summary>
        /// True when the whole-source flag is set or any scope string is non-blank; a group with
        /// only LevelIdentity set still counts as scoped.
        /// </summary>
        public bool IsSourceScoped => WholeSource || !string.IsNullOrWhiteSpace(SourceId) || !string.IsNullOrWhiteSpace(SourceName) || !string.IsNullOrWhiteSpace(LevelIdentity);
        /// <summary>
        /// Falls back to SourceId when the name is blank, so it is null when both are unset.
        /// </summary>
        public string SourceDisplayName => !string.IsNullOrWhiteSpace(SourceName) ? SourceName : SourceId;
        public bool ShowOrDivider { get => _showOrDivider; set { if (_showOrDivider == value) return; _showOrDivider = value; Raise(nameof(ShowOrDivider)); } }
        /// <summary>A group is active when any of its conditions is included.</summary>
        public bool IsActive => Conditions != null && Conditions.Any(c => c != null && c.IsIncluded);
        public bool IsInactive => !IsActive;
        /// <summary>
        /// IsActive is not raised when conditions are added or their IsIncluded changes, so whoever
        /// toggles them calls this; an empty group is inactive.
        /// </summary>
        public void RefreshActiveState() { Raise(nameof(IsActive)); Raise(nameof(IsInactive)); }

        public SearchConditionRow AddCondition()
        {
            // New rows share this group's category map and location callback.
            var row = new SearchConditionRow(_propsByCategory, _locationValues);
            Conditions.Add(row);
            return row;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public static class SearchSetWindowModel
    {
        /// <summary>
        /// A null scope becomes a default SearchScopeDef and null groups an empty list;
        /// ShowOrDivider is not saved.
        /// </summary>
        public static SearchSetDefinition ToDefinition(string name, SearchScopeDef scope, IEnumerable<SearchConditionGroupRow> groups)
        {
            return new SearchSetDefinition
            {
                Name = name,
                Scope = scope ?? new SearchScopeDef(),
                Groups = (groups ?? Enumerable.Empty<SearchConditionGroupRow>()).Select(g => new SearchConditionGroup
                {
                    SourceId = g.SourceId,
                    SourceName = g.SourceName,
                    LevelIdentity = g.LevelIdentity,
                    WholeSource = g.WholeSource,
                    Conditions = g.Conditions.Select(c => c.ToDef()).ToList()
                }).ToList()
            };
        }

        public static List<SearchConditionGroupRow> FromDefinition(SearchSetDefinition def, IReadOnlyDictionary<string, List<string>> propsByCategory, Func<GridComponent, List<string>> locationValues = null)
        {
            var result = new List<SearchConditionGroupRow>();
            // Null group or condition lists in the definition load as empty.
            foreach (var group in def.Groups ?? new System.Collections.Generic.List<SearchConditionGroup>())
            {
                var row = new SearchConditionGroupRow(propsByCategory, locationValues) { SourceId = group.SourceId, SourceName = group.SourceName, LevelIdentity = group.LevelIdentity, WholeSource = group.WholeSource };
                foreach (var condition in group.Conditions ?? new System.Collections.Generic.List<SearchConditionDef>())
                    row.Conditions.Add(SearchConditionRow.FromDef(condition, propsByCategory, locationValues));
                result.Add(row);
            }
            return result;
        }
    }
}
