/*
 * Backs one row of the clash-grouping rules editor and converts the chosen category and property
 * to a GroupingRule and back. The row's kind is never stored: Kind is recomputed each time by
 * comparing the selected category and property strings, ordinally, with localized labels. Two
 * pseudo-categories, one for clash results and one for grid location, are listed ahead of the
 * model categories and switch the row out of element-property mode. Setting SelectedCategory
 * resets bucketing and rebuilds Properties, so ApplyRule assigns the category first, then the
 * property, then bucketing and bands.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LorleVan.Shared.Grouping;

namespace LorleVan.Shared.Windows
{
    /// <summary>One editable row of the clash-grouping rules editor: a model-element property
    /// rule (Category / Property / Side / Bucketing) or a clash-result rule (Source). The
    /// editor groups clashes by these.</summary>
    public sealed class GroupingRuleRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Maps a model category name to its property names; a null map is replaced by an empty
        /// one, so lookups never see null.
        /// </summary>
        private readonly IReadOnlyDictionary<string, List<string>> _propsByCategory;
        /// <summary>
        /// Labels resolved once here; Kind, RefreshProperties and the grid-component mappings match
        /// against these exact strings, case-sensitively.
        /// </summary>
        private readonly string _locationCategory;
        private readonly string _levelLabel, _gridLabel, _gridLevelLabel;
        private readonly string _clashCategory, _statusLabel, _distanceLabel;

        private string _selectedCategory;
        private string _selectedProperty;
        private BucketingMode _bucketing;
        private List<string> _properties = new List<string>();
        private List<NumericBand> _bands = new List<NumericBand>();

        public GroupingRuleRow(IReadOnlyDictionary<string, List<string>> propsByCategory)
        {
            _propsByCategory = propsByCategory ?? new Dictionary<string, List<string>>();
            _locationCategory = L("ClashGrouping_LocationCategory");
            _levelLabel = L("ClashGrouping_LocationLevel");
            _gridLabel = L("ClashGrouping_LocationGrid");
            _gridLevelLabel = L("ClashGrouping_LocationGridLevel");
            _clashCategory = L("ClashGrouping_ClashCategory");
            _statusLabel = L("ClashGrouping_ClashStatus");
            _distanceLabel = L("ClashGrouping_ClashDistance");
            // Each Insert goes at index 0, so the final order is the clash category, then
            // location, then model categories sorted case-insensitively; keys {Walls, doors} give
            // [clash, location, doors, Walls].
            var categories = _propsByCategory.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
            categories.Insert(0, _locationCategory);
            categories.Insert(0, _clashCategory);
            Categories = categories;
            SideChoices = new List<EnumChoice>
            {
                new EnumChoice { Value = GroupingSide.A, Display = L("ClashGrouping_SideA") },
                new EnumChoice { Value = GroupingSide.B, Display = L("ClashGrouping_SideB") },
                new EnumChoice { Value = GroupingSide.Pair, Display = L("ClashGrouping_SidePair") },
                new EnumChoice { Value = GroupingSide.Either, Display = L("ClashGrouping_SideEither") }
            };
            BucketingChoices = new List<EnumChoice>
            {
                new EnumChoice { Value = BucketingMode.Exact, Display = L("ClashGrouping_BucketExact") },
                new EnumChoice { Value = BucketingMode.Bands, Display = L("ClashGrouping_BucketBands") }
            };
        }

        public List<string> Categories { get; }
        public List<EnumChoice> SideChoices { get; }
        public List<EnumChoice> BucketingChoices { get; }

        /// <summary>
        /// A null or unknown category counts as an element property; under the clash category only
        /// the distance label gives ClashDistance, so any other property, null included, means
        /// ClashStatus.
        /// </summary>
        public RuleKind Kind
        {
            get
            {
                if (string.Equals(_selectedCategory, _locationCategory, StringComparison.Ordinal)) return RuleKind.GridLocation;
                if (string.Equals(_selectedCategory, _clashCategory, StringComparison.Ordinal))
                    return string.Equals(_selectedProperty, _distanceLabel, StringComparison.Ordinal)
                        ? RuleKind.ClashDistance
                        : RuleKind.ClashStatus;
                return RuleKind.ElementProperty;
            }
        }
        /// <summary>Side splits each clash into the fact at its A vs its B model — it only
        /// means something for element properties.</summary>
        public bool AllowsSide => Kind == RuleKind.ElementProperty;
        /// <summary>Exact/bands is offered only for element properties; clash distances always
        /// use bands, status and location always stay exact.</summary>
        public bool AllowsBucketing => Kind == RuleKind.ElementProperty;

        public string SelectedCategory
        {
            get => _selectedCategory;
            // No equality check, so reselecting a category still resets Bucketing. Kind is read
            // while the old property is still set: moving to the clash category with an element
            // property still selected gives ClashStatus and Exact until the property changes.
            set { _selectedCategory = value; Raise(nameof(SelectedCategory)); RaiseKindDependents(); Bucketing = Kind == RuleKind.ClashDistance ? BucketingMode.Bands : BucketingMode.Exact; RefreshProperties(); }
        }
        public List<string> Properties { get => _properties; private set { _properties = value; Raise(nameof(Properties)); } }
        public string SelectedProperty
        {
            get => _selectedProperty;
            // Picking the distance label under the clash category forces Bands; other picks leave
            // Bucketing as it is.
            set { _selectedProperty = value; Raise(nameof(SelectedProperty)); RaiseKindDependents(); if (Kind == RuleKind.ClashDistance) Bucketing = BucketingMode.Bands; }
        }
        /// <summary>
        /// Kind and the flags built on it have no backing field, so every category or property
        /// change must re-raise them for bindings to refresh.
        /// </summary>
        private void RaiseKindDependents() { Raise(nameof(Kind)); Raise(nameof(AllowsSide)); Raise(nameof(AllowsBucketing)); Raise(nameof(IsBands)); Raise(nameof(BandsSummary)); }
        /// <summary>
        /// Raises no notification; ToRule reads it only for element-property rows.
        /// </summary>
        public GroupingSide Side { get; set; }
        public BucketingMode Bucketing
        {
            get => _bucketing;
            set { _bucketing = value; Raise(nameof(Bucketing)); Raise(nameof(IsBands)); Raise(nameof(BandsSummary)); }
        }
        /// <summary>Bands only ever apply to numeric things — element properties and clash
        /// distances.</summary>
        public bool IsBands => _bucketing == BucketingMode.Bands && (Kind == RuleKind.ElementProperty || Kind == RuleKind.ClashDistance);
        /// <summary>
        /// A null assignment is stored as an empty list, so BandsSummary and ToRule never see null.
        /// </summary>
        public List<NumericBand> Bands { get => _bands; set { _bands = value ?? new List<NumericBand>(); Raise(nameof(BandsSummary)); } }
        /// <summary>
        /// Empty when not banded; with zero bands it shows the BandsAuto text, otherwise the count
        /// fills the format, e.g. 3 bands give the summary with 3.
        /// </summary>
        public string BandsSummary => IsBands
            ? (_bands.Count == 0 ? L("ClashGrouping_BandsAuto") : string.Format(L("ClashGrouping_BandsSummary"), _bands.Count))
            : string.Empty;

        public bool IsValid
        {
            get
            {
                // Grid location and the clash rules need only a field; element properties also
                // need a category.
                switch (Kind)
                {
                    case RuleKind.GridLocation:
                    case RuleKind.ClashStatus:
                    case RuleKind.ClashDistance:
                        // A clash-category row with a blank property still reads as ClashStatus,
                        // so this keeps it invalid until a field is picked.
                        return !string.IsNullOrWhiteSpace(SelectedProperty);
                    default:
                        return !string.IsNullOrWhiteSpace(SelectedCategory) && !string.IsNullOrWhiteSpace(SelectedProperty);
                }
            }
        }

        /// <summary>
        /// Copies only what the kind uses: status rules carry just the source, distance rules
        /// always carry Bands with the row's list, and element rules carry category, property,
        /// side, bucketing and bands.
        /// </summary>
        public GroupingRule ToRule()
        {
            switch (Kind)
            {
                case RuleKind.GridLocation:
                    return new GroupingRule { Source = GroupingSource.GridLevel, GridComponent = ToComponent(SelectedProperty) };
                case RuleKind.ClashStatus:
                    return new GroupingRule { Source = GroupingSource.ClashStatus };
                case RuleKind.ClashDistance:
                    return new GroupingRule { Source = GroupingSource.ClashDistance, Bucketing = BucketingMode.Bands, Bands = Bands };
                default:
                    return new GroupingRule { Category = SelectedCategory, Property = SelectedProperty, Side = Side, Bucketing = Bucketing, Bands = Bands };
            }
        }

        /// <summary>
        /// A null rule leaves the row unchanged; any Source not matched below is restored as an
        /// element-property rule.
        /// </summary>
        public void ApplyRule(GroupingRule rule)
        {
            if (rule == null) return;
            switch (rule.Source)
            {
                case GroupingSource.GridLevel:
                    SelectedCategory = _locationCategory;
                    SelectedProperty = ComponentLabel(rule.GridComponent);
                    break;
                case GroupingSource.ClashStatus:
                    SelectedCategory = _clashCategory;
                    SelectedProperty = _statusLabel;
                    break;
                case GroupingSource.ClashDistance:
                    SelectedCategory = _clashCategory;
                    SelectedProperty = _distanceLabel;
                    Bucketing = BucketingMode.Bands;
                    Bands = rule.Bands ?? new List<NumericBand>();
                    break;
                default:
                    SelectedCategory = rule.Category;
                    SelectedProperty = rule.Property;
                    Side = rule.Side;
                    Bucketing = rule.Bucketing;
                    Bands = rule.Bands ?? new List<NumericBand>();
                    break;
            }
        }

        /// <summary>
        /// Inverse of ComponentLabel; any label other than Level or Grid, null included, falls back
        /// to GridLevel.
        /// </summary>
        private GridComponent ToComponent(string label)
        {
            if (string.Equals(label, _levelLabel, StringComparison.Ordinal)) return GridComponent.Level;
            if (string.Equals(label, _gridLabel, StringComparison.Ordinal)) return GridComponent.Grid;
            return GridComponent.GridLevel;
        }

        private string ComponentLabel(GridComponent c)
        {
            switch (c)
            {
                case GridComponent.Level: return _levelLabel;
                case GridComponent.Grid: return _gridLabel;
                default: return _gridLevelLabel;
            }
        }

        /// <summary>
        /// Leaves SelectedProperty untouched; for a model category it builds a new sorted list from
        /// the map, or an empty list when the category is null or not a key.
        /// </summary>
        private void RefreshProperties()
        {
            if (Kind == RuleKind.GridLocation) { Properties = new List<string> { _levelLabel, _gridLabel, _gridLevelLabel }; return; }
            if (Kind == RuleKind.ClashStatus || Kind == RuleKind.ClashDistance) { Properties = new List<string> { _statusLabel, _distanceLabel }; return; }
            List<string> props;
            Properties = _selectedCategory != null && _propsByCategory.TryGetValue(_selectedCategory, out props)
                ? props.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>();
        }

        private static string L(string key) => Localization.LocalizationHelper.GetString(key);

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
