// Stand-in for the Navisworks host API's searches (Autodesk.Navisworks.Api): the host finds items by property
// conditions; here a search walks the in-memory model tree and tests each item's properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autodesk.Navisworks.Api
{
    [Flags]
    public enum SearchLocations { None = 0, Self = 1, Descendants = 2, DescendantsAndSelf = 3 }

    public enum SearchConditionComparison
    {
        Equal, NotEqual, Contains, HasPropertyName, DoesNotHavePropertyName, HasWildcardMatch, GreaterThan, GreaterThanOrEqual,
        LessThan, LessThanOrEqual, ExistsInCategory, DoesNotExistInCategory, SameTypeAs, DateTimeWithinTheLast, DateTimeWithinTheNext
    }

    [Flags]
    public enum SearchConditionOptions
    {
        None = 0, NegateCondition = 1, StartGroup = 2, IgnoreStringValueCase = 4, IgnoreCategoryName = 8,
        IgnoreCategoryDisplayName = 16, IgnorePropertyName = 32, IgnorePropertyDisplayName = 64
    }

    public class Search
    {
        public SearchLocations Locations { get; set; } = SearchLocations.DescendantsAndSelf;
        public bool PruneBelowMatch { get; set; }
        public SearchConditionCollection SearchConditions { get; private set; } = new SearchConditionCollection();
        public Selection Selection { get; private set; } = new Selection();

        internal Search Copy() => new Search { Locations = Locations, PruneBelowMatch = PruneBelowMatch, SearchConditions = SearchConditions.Copy(), Selection = Selection.Copy() };

        internal bool ValueEquals(Search o) => Locations == o.Locations && PruneBelowMatch == o.PruneBelowMatch
            && Selection.ValueEquals(o.Selection) && SearchConditions.Count == o.SearchConditions.Count
            && SearchConditions.Zip(o.SearchConditions, (a, b) => a.ValueEquals(b)).All(x => x);

        /// <summary>Runs the search over the document; hidden items only when asked.</summary>
        public ModelItemCollection FindAll(Document doc, bool searchHidden)
        {
            var found = new ModelItemCollection();
            found.AddRange(Evaluate(doc).Where(i => searchHidden || !i.AncestorsAndSelf.Any(a => a.IsHidden)));
            return found;
        }

        /// <summary>Items under the selection (at the search's locations) that meet any condition group.</summary>
        internal IEnumerable<ModelItem> Evaluate(Document doc, int depth = 0)
        {
            var found = new List<ModelItem>();
            void Walk(ModelItem item, bool isStart)
            {
                bool looked = (Locations & (isStart ? SearchLocations.Self : SearchLocations.Descendants)) != 0;
                bool match = looked && SearchConditions.Matches(item);
                if (match) found.Add(item);
                if ((Locations & SearchLocations.Descendants) != 0 && !(match && PruneBelowMatch))
                    foreach (var c in item.Children) Walk(c, false);
            }
            foreach (var start in Selection.Resolve(doc, depth)) Walk(start, true);
            return found.Distinct().ToList();
        }
    }

    /// <summary>Conditions in order; a condition flagged StartGroup begins a new group. Groups are ORed, a group's conditions ANDed.</summary>
    public class SearchConditionCollection : IEnumerable<SearchCondition>
    {
        private readonly List<SearchCondition> _items = new List<SearchCondition>();
        public int Count => _items.Count;
        public SearchCondition this[int index] => _items[index];

        public void AddGroup(IEnumerable<SearchCondition> conditions)
        {
            bool first = true;
            foreach (var c in conditions)
            {
                _items.Add(c.With(o => first ? o | SearchConditionOptions.StartGroup : o & ~SearchConditionOptions.StartGroup));
                first = false;
            }
        }

        internal SearchConditionCollection Copy() { var c = new SearchConditionCollection(); c._items.AddRange(_items); return c; }

        internal bool Matches(ModelItem item)
        {
            if (_items.Count == 0) return true;
            bool any = false, group = true;
            for (int i = 0; i < _items.Count; i++)
            {
                if (i > 0 && _items[i].Options.HasFlag(SearchConditionOptions.StartGroup)) { any |= group; group = true; }
                group = group && _items[i].Matches(item);
            }
            return any || group;
        }

        public IEnumerator<SearchCondition> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SearchCondition
    {
        public SearchCondition(NamedConstant category, NamedConstant property, SearchConditionOptions options, SearchConditionComparison comparison, VariantData value)
        {
            CategoryCombinedName = category; PropertyCombinedName = property; Options = options; Comparison = comparison; Value = value;
        }

        public NamedConstant CategoryCombinedName { get; }
        public NamedConstant PropertyCombinedName { get; }
        public SearchConditionOptions Options { get; }
        public SearchConditionComparison Comparison { get; }
        public VariantData Value { get; }

        public static SearchCondition HasPropertyByDisplayName(string category, string property) => new SearchCondition(
            new NamedConstant(category, category), new NamedConstant(property, property),
            SearchConditionOptions.IgnoreCategoryName | SearchConditionOptions.IgnorePropertyName, SearchConditionComparison.HasPropertyName, null);

        public static SearchCondition HasPropertyByName(string category, string property) => new SearchCondition(
            new NamedConstant(category, category), new NamedConstant(property, property),
            SearchConditionOptions.IgnoreCategoryDisplayName | SearchConditionOptions.IgnorePropertyDisplayName, SearchConditionComparison.HasPropertyName, null);

        public SearchCondition CompareWith(SearchConditionComparison comparison, VariantData value) => new SearchCondition(CategoryCombinedName, PropertyCombinedName, Options, comparison, value);
        public SearchCondition EqualValue(VariantData value) => CompareWith(SearchConditionComparison.Equal, value);
        public SearchCondition DisplayStringContains(string text) => CompareWith(SearchConditionComparison.Contains, VariantData.FromDisplayString(text));
        public SearchCondition DisplayStringWildcard(string pattern) => CompareWith(SearchConditionComparison.HasWildcardMatch, VariantData.FromDisplayString(pattern));
        public SearchCondition IgnoreStringValueCase() => With(o => o | SearchConditionOptions.IgnoreStringValueCase);
        public SearchCondition Negate() => With(o => o ^ SearchConditionOptions.NegateCondition);

        internal SearchCondition With(Func<SearchConditionOptions, SearchConditionOptions> change) => new SearchCondition(CategoryCombinedName, PropertyCombinedName, change(Options), Comparison, Value);

        internal bool ValueEquals(SearchCondition o) => Options == o.Options && Comparison == o.Comparison
            && CategoryCombinedName?.Name == o.CategoryCombinedName?.Name && CategoryCombinedName?.DisplayName == o.CategoryCombinedName?.DisplayName
            && PropertyCombinedName?.Name == o.PropertyCombinedName?.Name && PropertyCombinedName?.DisplayName == o.PropertyCombinedName?.DisplayName
            && Value?.DataType == o.Value?.DataType && Value?.ToString() == o.Value?.ToString();

        private bool Named(NamedConstant want, string name, string displayName, SearchConditionOptions ignoreName, SearchConditionOptions ignoreDisplay) =>
            (Options.HasFlag(ignoreName) || want?.Name == name) && (Options.HasFlag(ignoreDisplay) || want?.DisplayName == displayName);

        internal bool Matches(ModelItem item)
        {
            var cats = item.PropertyCategories.Where(c => Named(CategoryCombinedName, c.Name, c.DisplayName,
                SearchConditionOptions.IgnoreCategoryName, SearchConditionOptions.IgnoreCategoryDisplayName)).ToList();
            var props = cats.SelectMany(c => c.Properties).Where(p => Named(PropertyCombinedName, p.Name, p.DisplayName,
                SearchConditionOptions.IgnorePropertyName, SearchConditionOptions.IgnorePropertyDisplayName)).ToList();
            bool result;
            switch (Comparison)
            {
                case SearchConditionComparison.HasPropertyName: result = props.Count > 0; break;
                case SearchConditionComparison.DoesNotHavePropertyName: result = props.Count == 0; break;
                case SearchConditionComparison.ExistsInCategory: result = cats.Count > 0; break;
                case SearchConditionComparison.DoesNotExistInCategory: result = cats.Count == 0; break;
                default: result = props.Any(p => p.Value != null && Compare(p.Value)); break;
            }
            return Options.HasFlag(SearchConditionOptions.NegateCondition) ? !result : result;
        }

        private bool Compare(VariantData v)
        {
            var cmp = Options.HasFlag(SearchConditionOptions.IgnoreStringValueCase) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            string have = v.ToString(), want = Value?.ToString() ?? string.Empty;
            bool numbers = v.IsNumber && Value != null && (Value.IsNumber || double.TryParse(want, NumberStyles.Any, CultureInfo.InvariantCulture, out _));
            double a = numbers ? v.ToDouble() : 0, b = numbers ? double.Parse(want, NumberStyles.Any, CultureInfo.InvariantCulture) : 0;
            switch (Comparison)
            {
                case SearchConditionComparison.Equal: return numbers ? a == b : string.Equals(have, want, cmp);
                case SearchConditionComparison.NotEqual: return numbers ? a != b : !string.Equals(have, want, cmp);
                case SearchConditionComparison.Contains: return have.IndexOf(want, cmp) >= 0;
                case SearchConditionComparison.HasWildcardMatch:
                    return Regex.IsMatch(have, "^" + Regex.Escape(want).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                        cmp == StringComparison.OrdinalIgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
                case SearchConditionComparison.GreaterThan: return numbers && a > b;
                case SearchConditionComparison.GreaterThanOrEqual: return numbers && a >= b;
                case SearchConditionComparison.LessThan: return numbers && a < b;
                case SearchConditionComparison.LessThanOrEqual: return numbers && a <= b;
                case SearchConditionComparison.SameTypeAs: return Value != null && v.DataType == Value.DataType;
                // DateTimeWithinTheLast and DateTimeWithinTheNext fall through to this branch.
                // Here they always give false, while the host tests the property's date against
                // the given span.
                default: return false;
            }
        }
    }
}
