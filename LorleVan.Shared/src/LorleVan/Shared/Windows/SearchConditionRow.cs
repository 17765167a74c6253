/*
 * Backs one editable search condition made of a category, property, operator and value, where the
 * grid-location pseudo-category switches the row to matching a grid component. A category change
 * clears the value and suggestions, then rebuilds Properties and Operators, which for grid
 * location offer only Equals. Suggestions are loaded on demand, from the location callback or from
 * NavMethods. FromDef depends on the order of its property assignments so that the stored value
 * outlives the clearing done by the category and property setters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LorleVan.Shared.Grouping;
using LorleVan.Shared.Localization;
using LorleVan.Shared.SearchSets;
using LorleVan.Shared.Navisworks;

namespace LorleVan.Shared.Windows
{
    public sealed class SearchConditionRow : INotifyPropertyChanged
    {
        private readonly IReadOnlyDictionary<string, List<string>> _propsByCategory;
        private readonly Func<GridComponent, List<string>> _locationValues;
        private string _selectedCategory;
        private string _selectedProperty;
        private SearchOperator _selectedOperator;
        private bool _showAndConnector;
        private string _value;
        /// <summary>
        /// The location label comes from a search-set key; the three component labels share their
        /// keys with the grouping editor.
        /// </summary>
        private readonly string _locationCategory = LocalizationHelper.GetString("SearchSet_ModelLocation");
        private readonly string _level = LocalizationHelper.GetString("ClashGrouping_LocationLevel");
        private readonly string _grid = LocalizationHelper.GetString("ClashGrouping_LocationGrid");
        private readonly string _gridLevel = LocalizationHelper.GetString("ClashGrouping_LocationGridLevel");
        private List<string> _properties = new List<string>();

        public SearchConditionRow(IReadOnlyDictionary<string, List<string>> propsByCategory, Func<GridComponent, List<string>> locationValues = null)
        {
            _propsByCategory = propsByCategory ?? new Dictionary<string, List<string>>();
            _locationValues = locationValues;
            // Location is always first; a map key equal to its label is dropped so it is not
            // listed twice, and the rest are sorted case-insensitively.
            Categories = new[] { _locationCategory }
                .Concat(_propsByCategory.Keys.Where(k => !string.Equals(k, _locationCategory, StringComparison.Ordinal))
                    .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)).ToList();
            // No category is selected yet, so this lists every SearchOperator value.
            RefreshOperators();
        }

        public List<string> Categories { get; }
        public List<EnumChoice> Operators { get; private set; }
        public bool IsGridLocation => string.Equals(SelectedCategory, _locationCategory, StringComparison.Ordinal);
        public bool IsValueEditable => !IsGridLocation;

        public string SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                // Reassigning the same category is a no-op and keeps the value; a real change
                // clears Value and suggestions before Properties and Operators are rebuilt.
                if (string.Equals(_selectedCategory, value, StringComparison.Ordinal)) return;
                _selectedCategory = value;
                Value = null;
                ValueSuggestions = new List<string>();
                Raise(nameof(SelectedCategory));
                Raise(nameof(IsGridLocation));
                Raise(nameof(IsValueEditable));
                RefreshProperties();
                RefreshOperators();
            }
        }

        public List<string> Properties { get => _properties; private set { _properties = value; Raise(nameof(Properties)); } }
        public string SelectedProperty
        {
            get => _selectedProperty;
            set
            {
                if (string.Equals(_selectedProperty, value, StringComparison.Ordinal)) return;
                _selectedProperty = value;
                // A new property makes the old value and suggestions meaningless, so both are
                // cleared.
                Value = null;
                ValueSuggestions = new List<string>();
                Raise(nameof(SelectedProperty));
            }
        }
        public SearchOperator SelectedOperator { get => _selectedOperator; set { _selectedOperator = value; Raise(nameof(SelectedOperator)); Raise(nameof(RequiresValue)); } }

        /// <summary>
        /// New conditions start included.
        /// </summary>
        private bool _isIncluded = true;
        public bool IsIncluded
        {
            get => _isIncluded;
            set
            {
                if (_isIncluded == value) return;
                _isIncluded = value;
                Raise(nameof(IsIncluded));
            }
        }
        public bool ShowAndConnector
        {
            get => _showAndConnector;
            set
            {
                if (_showAndConnector == value) return;
                _showAndConnector = value;
                Raise(nameof(ShowAndConnector));
            }
        }
        public bool IgnoreCase { get; set; } = true;
        public string Value { get => _value; set { if (string.Equals(_value, value, StringComparison.Ordinal)) return; _value = value; Raise(nameof(Value)); } }

        private List<string> _valueSuggestions = new List<string>();
        public List<string> ValueSuggestions { get => _valueSuggestions; private set { _valueSuggestions = value; Raise(nameof(ValueSuggestions)); } }

        public void LoadValueSuggestions()
        {
            if (string.IsNullOrWhiteSpace(SelectedCategory) || string.IsNullOrWhiteSpace(SelectedProperty)) return;
            if (IsGridLocation)
            {
                // A missing callback gives an empty list, which WithCurrentValue then combines
                // with the current Value.
                var suggestions = _locationValues?.Invoke(ToGridComponent(SelectedProperty)) ?? new List<string>();
                ValueSuggestions = SearchConditionChoiceList.WithCurrentValue(suggestions, Value);
            }
            else
            {
                ValueSuggestions = NavMethods.GetUniquePropertyValues(SelectedCategory, SelectedProperty, 1000);
            }
        }

        public bool RequiresValue => SearchOperatorInfo.RequiresValue(_selectedOperator);

        /// <summary>
        /// Grid-location rows save the component parsed from the property label, with null category
        /// and property; element rows save category and property, with GridComponent fixed to
        /// GridLevel.
        /// </summary>
        public SearchConditionDef ToDef()
        {
            return new SearchConditionDef
            {
                IsEnabled = IsIncluded,
                Source = IsGridLocation ? SearchConditionSource.GridLocation : SearchConditionSource.ElementProperty,
                GridComponent = IsGridLocation ? ToGridComponent(SelectedProperty) : GridComponent.GridLevel,
                Category = IsGridLocation ? null : SelectedCategory,
                Property = IsGridLocation ? null : SelectedProperty,
                Operator = SelectedOperator,
                Value = Value,
                IgnoreCase = IgnoreCase
            };
        }

        public static SearchConditionRow FromDef(SearchConditionDef def, IReadOnlyDictionary<string, List<string>> propsByCategory, Func<GridComponent, List<string>> locationValues = null)
        {
            // Assignment order matters: SelectedCategory and SelectedProperty both clear Value, so
            // Value comes last. For grid location the category setter forces Equals, but
            // def.Operator is assigned afterwards and wins.
            var row = new SearchConditionRow(propsByCategory, locationValues) { IsIncluded = def.IsEnabled, SelectedCategory = def.IsGridLocation ? LocalizationHelper.GetString("SearchSet_ModelLocation") : def.Category, SelectedProperty = def.IsGridLocation ? GridComponentLabel(def.GridComponent) : def.Property, SelectedOperator = def.Operator, Value = def.Value, IgnoreCase = def.IgnoreCase };
            if (row.IsGridLocation)
                row.ValueSuggestions = SearchConditionChoiceList.WithCurrentValue(null, row.Value);
            return row;
        }

        private void RefreshProperties()
        {
            if (IsGridLocation)
            {
                Properties = new List<string> { _level, _grid, _gridLevel };
                // Keeps a valid component selected: when the current property is not one of the
                // three labels, Level is chosen, and that setter clears Value again.
                if (!Properties.Contains(SelectedProperty))
                    SelectedProperty = Properties[0];
                return;
            }
            List<string> props;
            // Element categories keep SelectedProperty even when the new list lacks it; a null or
            // unknown category gives an empty list.
            Properties = _selectedCategory != null && _propsByCategory.TryGetValue(_selectedCategory, out props)
                ? props.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>();
        }

        private void RefreshOperators()
        {
            // Grid location offers and forces only Equals; other categories list every
            // SearchOperator with its symbol, and an Equals forced earlier stays selected.
            var operators = IsGridLocation ? new[] { SearchOperator.Equals } : (IEnumerable<SearchOperator>)Enum.GetValues(typeof(SearchOperator)).Cast<SearchOperator>();
            Operators = operators.Select(op => new EnumChoice { Value = op, Display = SearchOperatorInfo.Symbol(op) }).ToList();
            if (IsGridLocation)
                SelectedOperator = SearchOperator.Equals;
            // Operators has a private auto-setter that raises nothing, so the change is announced
            // here.
            Raise(nameof(Operators));
        }

        /// <summary>
        /// Unrecognised labels, null included, map to Level, whereas GroupingRuleRow falls back to
        /// GridLevel.
        /// </summary>
        private GridComponent ToGridComponent(string label)
        {
            if (string.Equals(label, _grid, StringComparison.Ordinal)) return GridComponent.Grid;
            if (string.Equals(label, _gridLevel, StringComparison.Ordinal)) return GridComponent.GridLevel;
            return GridComponent.Level;
        }

        /// <summary>
        /// Static so FromDef can build the label before the row exists; it uses the same keys as
        /// the instance label fields.
        /// </summary>
        private static string GridComponentLabel(GridComponent component)
        {
            switch (component)
            {
                case GridComponent.Grid: return LocalizationHelper.GetString("ClashGrouping_LocationGrid");
                case GridComponent.GridLevel: return LocalizationHelper.GetString("ClashGrouping_LocationGridLevel");
                default: return LocalizationHelper.GetString("ClashGrouping_LocationLevel");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
