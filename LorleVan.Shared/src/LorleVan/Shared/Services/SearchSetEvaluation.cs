/*
 * Finds the model items of a search-set definition. Definitions without grid-location conditions
 * go straight to a native search and keep their search. Otherwise each active condition group
 * gathers candidates from its property conditions or scope, locates each candidate by the centre
 * of its bounding box on the document's grid system, and keeps those that pass every location
 * condition. The groups' results are then merged without repeats. DiscoverValues uses the same
 * candidates and location to list the values a location condition could test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Navisworks.Api;
using LorleVan.Shared.Grouping;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.SearchSets;

namespace LorleVan.Shared.Services
{
    /// <summary>A dynamic search set keeps its search; a computed one is saved as the items it found.</summary>
    public enum SearchSetMaterializationType { DynamicSearchSet, StaticSelectionSet }

    /// <summary>
    /// MaterializationType defaults to DynamicSearchSet, the first enum value, which the native
    /// path of Evaluate relies on because it never sets it.
    /// </summary>
    public sealed class SearchSetEvaluationResult
    {
        public ModelItemCollection Items { get; set; } = new ModelItemCollection();
        public SearchSetMaterializationType MaterializationType { get; set; }
        /// <summary>Items a grid-location condition had to judge but that have no location.</summary>
        public int UnlocatableItemCount { get; set; }
        public string GridSystemName { get; set; }
        public bool Cancelled { get; set; }
    }

    /// <summary>
    /// Merges per-group matches: duplicates are removed by ModelItem's default equality, and null
    /// lists and null items are dropped.
    /// </summary>
    public static class ComputedSearchSetComposer
    {
        /// <summary>All items of the lists, each once, in first-seen order.</summary>
        public static IEnumerable<ModelItem> UnionDistinct(List<IEnumerable<ModelItem>> lists) =>
            (lists ?? new List<IEnumerable<ModelItem>>()).Where(l => l != null).SelectMany(l => l).Where(i => i != null).Distinct();
    }

    /// <summary>
    /// Finds the items of a search-set definition. Property conditions run as a native search;
    /// grid-location conditions are judged item by item from the centre of each item's box on the
    /// active grid system, which makes the set a static selection.
    /// </summary>
    public sealed class SearchSetEvaluator
    {
        public SearchSetEvaluationResult Evaluate(SearchSetDefinition def, Document doc, Action<int, int, string> progress, Func<bool> cancelled)
        {
            if (def == null) throw new ArgumentNullException(nameof(def));
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            // The native path gives no progress, checks no cancellation, and leaves GridSystemName
            // null and UnlocatableItemCount zero.
            if (!def.RequiresComputedEvaluation)
                return new SearchSetEvaluationResult { Items = SearchSetBuilder.BuildSearch(def, doc).FindAll(doc, false) };
            var result = new SearchSetEvaluationResult { MaterializationType = SearchSetMaterializationType.StaticSelectionSet };
            // When no grid system resolves, Locate returns null for every item, so every candidate
            // of a group with location conditions counts as unlocatable and none match.
            var system = GridLocationResolver.ResolveSystem(doc);
            result.GridSystemName = system?.DisplayName;
            // A set, so an item that cannot be located in two groups counts once.
            var unlocatable = new HashSet<ModelItem>();
            var found = new List<IEnumerable<ModelItem>>();
            // Groups that are null or have no active conditions are skipped; with none left, the
            // result is an empty static selection.
            foreach (var group in (def.Groups ?? new List<SearchConditionGroup>()).Where(g => g != null && g.GetActiveConditions().Count > 0))
            {
                var active = group.GetActiveConditions();
                var locationConditions = active.Where(c => c.IsGridLocation).ToList();
                // Candidates receives only the property conditions; location conditions are judged
                // below, one item at a time.
                var candidates = Candidates(def, group, active.Where(c => !c.IsGridLocation).ToList(), doc);
                var matched = new List<ModelItem>();
                for (int i = 0; i < candidates.Count; i++)
                {
                    // Cancelling checks every item and returns a fresh result with no items, so
                    // matches already found in earlier groups are dropped.
                    if (cancelled != null && cancelled()) return new SearchSetEvaluationResult { Cancelled = true, GridSystemName = result.GridSystemName };
                    // Reports at item 0, 200, 400 and so on, so there is no call with the final
                    // count.
                    if (i % 200 == 0) progress?.Invoke(i, candidates.Count, "Locating items");
                    // When the group has no location conditions, parts stays null. All over the
                    // empty list is then true without running the lambda, so every candidate
                    // matches and parts is never dereferenced.
                    var parts = locationConditions.Count == 0 ? null : Locate(system, candidates[i]);
                    if (locationConditions.Count > 0 && parts == null) { unlocatable.Add(candidates[i]); continue; }
                    // Each condition formats the location for its own grid component, so one
                    // condition can test the level and another the grid reference. All must pass
                    // within a group.
                    if (locationConditions.All(c => Matches(c, GridLocationValueFormatter.Format(parts.Level, parts.GridRef, c.GridComponent))))
                        matched.Add(candidates[i]);
                }
                // One list per group, so groups combine as alternatives: an item found by any
                // group is in the set.
                found.Add(matched);
            }
            result.Items.AddRange(ComputedSearchSetComposer.UnionDistinct(found));
            result.UnlocatableItemCount = unlocatable.Count;
            return result;
        }

        /// <summary>The distinct location values (sorted) of the items the definition's scope and property conditions find.</summary>
        public SearchSetEvaluationResult DiscoverValues(GridComponent component, SearchSetDefinition baseDefinition, Document doc,
            Action<int, int, string> progress, Func<bool> cancelled, out List<string> values)
        {
            values = new List<string>();
            var system = GridLocationResolver.ResolveSystem(doc);
            var result = new SearchSetEvaluationResult { MaterializationType = SearchSetMaterializationType.StaticSelectionSet, GridSystemName = system?.DisplayName };
            // A null definition yields no groups, and Candidates then falls back to every model
            // root, because both group and scope are null.
            var groups = (baseDefinition?.Groups ?? new List<SearchConditionGroup>()).Where(g => g != null && g.GetActiveConditions().Count > 0).ToList();
            // With groups present, the candidates are the union of what each group's property
            // conditions find; location conditions are ignored, so the values cover everything
            // they could test.
            var candidates = groups.Count == 0
                ? Candidates(baseDefinition, null, new List<SearchConditionDef>(), doc)
                : ComputedSearchSetComposer.UnionDistinct(groups.Select(g => (IEnumerable<ModelItem>)Candidates(baseDefinition, g,
                    g.GetActiveConditions().Where(c => !c.IsGridLocation).ToList(), doc)).ToList()).ToList();
            // Case-insensitive, so "A1" and "a1" give one value, spelled as first seen.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < candidates.Count; i++)
            {
                // Cancelling clears the values found so far as well as the items.
                if (cancelled != null && cancelled()) { values = new List<string>(); return new SearchSetEvaluationResult { Cancelled = true }; }
                if (i % 200 == 0) progress?.Invoke(i, candidates.Count, "Locating items");
                var parts = Locate(system, candidates[i]);
                // Items of the result holds only located candidates; the candidate lists are
                // already distinct, so this count does not repeat items.
                if (parts == null) { result.UnlocatableItemCount++; continue; }
                result.Items.Add(candidates[i]);
                var value = GridLocationValueFormatter.Format(parts.Level, parts.GridRef, component);
                // A null formatted value keeps the item in Items but adds no value.
                if (value != null && seen.Add(value)) values.Add(value);
            }
            values.Sort(StringComparer.CurrentCultureIgnoreCase);
            return result;
        }

        /// <summary>Items the scope and the group's property conditions find; with none, every item with geometry in scope.</summary>
        private static List<ModelItem> Candidates(SearchSetDefinition def, SearchConditionGroup group, List<SearchConditionDef> propertyConditions, Document doc)
        {
            // Only DiscoverValues with no groups passes a null group, and it also passes no
            // conditions, so group is non-null in this branch.
            if (propertyConditions.Count > 0)
            {
                // A one-group copy that keeps the group's source, level and whole-source fields,
                // so the native search is limited the same way the group is.
                var narrowed = new SearchSetDefinition
                {
                    Name = def.Name, Scope = def.Scope,
                    Groups = { new SearchConditionGroup { SourceId = group.SourceId, SourceName = group.SourceName, LevelIdentity = group.LevelIdentity, WholeSource = group.WholeSource, Conditions = propertyConditions } }
                };
                // This branch keeps items with geometry; the scope branch below also leaves out
                // hidden items.
                return SearchSetBuilder.BuildSearch(narrowed, doc).FindAll(doc, false).Where(i => i.HasGeometry).ToList();
            }
            // A group tied to a source, level or whole source searches under its one scoped root.
            // Otherwise the search covers the current selection when the scope asks for it, else
            // every model root.
            IEnumerable<ModelItem> roots = group != null && (group.WholeSource || !string.IsNullOrWhiteSpace(group.SourceId) || !string.IsNullOrWhiteSpace(group.LevelIdentity))
                ? new[] { SearchSetBuilder.ResolveScopedRoot(group, doc) }
                : def?.Scope?.Kind == SearchScopeKind.CurrentSelection ? doc.CurrentSelection.SelectedItems : doc.Models.RootItems;
            return roots.Where(r => r != null).SelectMany(r => r.DescendantsAndSelf).Where(i => i.HasGeometry && !i.IsHidden).Distinct().ToList();
        }

        private static GridLocationParts Locate(GridSystem system, ModelItem item)
        {
            var box = item.BoundingBox();
            // An item without a bounding box, or with no grid system, is unlocatable; Resolve may
            // also return null, with the same effect.
            return system == null || box == null ? null : GridLocationResolver.Resolve(system, box.Center);
        }

        private static bool Matches(SearchConditionDef condition, string value)
        {
            // IgnoreCase applies to every operator, including the wildcard pattern.
            var comparison = condition.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            var wanted = condition.Value ?? string.Empty;
            switch (condition.Operator)
            {
                case SearchOperator.Defined: return value != null;
                case SearchOperator.NotDefined: return value == null;
                // Trims the wanted text but not the located value.
                case SearchOperator.Equals: return value != null && string.Equals(value, wanted.Trim(), comparison);
                // True for an item with no value, since a null value never equals the wanted text.
                case SearchOperator.NotEquals: return !string.Equals(value, wanted.Trim(), comparison);
                // The wanted text is not trimmed here, so surrounding spaces must appear in the
                // value.
                case SearchOperator.Contains: return value != null && value.IndexOf(wanted, comparison) >= 0;
                case SearchOperator.Wildcard:
                    // The whole value must match: "*" stands for any run and "?" for one
                    // character, and every other character is literal. For example, "L? A*"
                    // matches "L2 A-4" but not "L2 B-4".
                    return value != null && Regex.IsMatch(value, "^" + Regex.Escape(wanted).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                        condition.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
                // Operators not listed never match a location value.
                default: return false;
            }
        }
    }

    /// <summary>What creating a clash-test matrix did, with the tests it created or replaced.</summary>
    public sealed class ClashMatrixResult
    {
        public int Created { get; set; }
        public int Overwritten { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        public List<string> Errors { get; } = new List<string>();
        /// <summary>
        /// Get-only lists that are filled in place; AffectedTestIds lists created tests first, then
        /// replaced ones, each ID once.
        /// </summary>
        public List<Guid> CreatedTestIds { get; } = new List<Guid>();
        public List<Guid> OverwrittenTestIds { get; } = new List<Guid>();
        /// <summary>The created and the replaced tests, the ones worth reviewing and running.</summary>
        public List<Guid> AffectedTestIds => CreatedTestIds.Concat(OverwrittenTestIds).Distinct().ToList();
    }
}
