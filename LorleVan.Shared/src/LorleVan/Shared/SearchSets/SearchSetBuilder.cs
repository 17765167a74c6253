/*
 * Turns a SearchSetDefinition into a Navisworks Search in one of two ways. Unpinned definitions
 * become one search over a selection scope, with each condition group added in turn. When any
 * group is pinned to a model source or level, the exact-assignment path runs instead. It resolves
 * each distinct scope to a source root or level, puts them all in the search's selection, and adds
 * each distinct condition set once. That path throws if the definition needs more than one search
 * or if a source or level can't be found. ToCondition does the shared translation of each
 * condition, and the internal helpers reuse the same source lookup for single-group roots and for
 * older source-only definitions.
 */
using Autodesk.Navisworks.Api;
using LorleVan.Shared.Grouping;
using LorleVan.Shared.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SearchLocations = Autodesk.Navisworks.Api.SearchLocations;

namespace LorleVan.Shared.SearchSets
{
    public static class SearchSetBuilder
    {
        /// <summary>
        /// Display names are always included here, so conditions that have internal names still
        /// carry their display names too.
        /// </summary>
        public static Search BuildSearch(SearchSetDefinition def, Document doc)
        {
            return BuildSearch(def, doc, includeDisplayNames: true);
        }

        /// <summary>
        /// One pinned group is enough to send the whole definition to the exact-assignment path. A
        /// null definition builds a select-all, descendants-and-self search with no conditions.
        /// </summary>
        public static Search BuildSearch(SearchSetDefinition def, Document doc, bool includeDisplayNames)
        {
            // Groups pinned to a model source or level need the exact assignment search.
            // Otherwise each condition group is appended to the scope search; groups are ORed.
            if (def != null && (def.Groups?.Any(g => g.WholeSource || !string.IsNullOrWhiteSpace(g.SourceId)
                || !string.IsNullOrWhiteSpace(g.LevelIdentity)) ?? false))
                return BuildExactAssignmentSearch(def, doc, includeDisplayNames);

            Search search = BuildScopeSearch(def?.Scope, doc);

            foreach (SearchConditionGroup group in def?.Groups ?? new List<SearchConditionGroup>()) {
                List<SearchCondition> items = (group?.GetActiveConditions() ?? new List<SearchConditionDef>())
                    .Select(c => ToCondition(c, includeDisplayNames)).ToList();
                // Groups with no active conditions are dropped, so they never add an empty group
                // to the search.
                if (items.Count > 0)
                    search.SearchConditions.AddGroup(items);
            }
            return search;
        }

        private static Search BuildExactAssignmentSearch(SearchSetDefinition def, Document doc, bool includeDisplayNames)
        {
            // Unlike the scope path, which falls back to select-all when doc is null, this path
            // needs the document to enumerate model sources.
            if (doc == null) throw new ArgumentNullException(nameof(doc));

            // One Search can carry only one Locations depth, so only a single dynamic search
            // is accepted here.
            Search dynamicSearch = TryBuildDynamicAssignmentSearch(def, doc, includeDisplayNames);
            if (dynamicSearch != null) return dynamicSearch;
            throw new InvalidOperationException("This search spans model branches with different filters. Create it through Coordination Setup so the branch filters remain linked and dynamic.");
        }

        private static Search TryBuildDynamicAssignmentSearch(SearchSetDefinition def, Document doc, bool includeDisplayNames)
        {
            List<SearchConditionGroup> groups = def.Groups;
            // A null return makes BuildExactAssignmentSearch throw its error that the search spans
            // model branches with different filters.
            if (!AssignmentSearchPlan.CanUseSingleSearch(def)) return null;

            ModelItemCollection selection = new ModelItemCollection();
            List<Services.ContextModelPublishService.ContextSourceModel> sources =
                Services.ContextModelPublishService.EnumerateSourceModels(doc);
            // All branches share one Locations depth; each distinct scope contributes its
            // source root or level to the selection.
            foreach (SearchConditionGroup group in groups
                .GroupBy(AssignmentSearchPlan.ScopeKey)
                .Select(g => g.First())) {
                // Only the first group for each scope key is resolved, so groups that share a
                // source or level add their scope to the selection once.
                Services.ContextModelPublishService.ContextSourceModel source = ResolveSource(group, sources);
                if (source?.Root == null)
                    throw new InvalidOperationException("An assigned source is missing. Rescan before materializing search sets.");

                ModelItem scope;
                // The level is looked for among the direct children of the source root only,
                // matched by level identity ignoring case. If no child matches, scope stays null
                // and the next check throws.
                if (!string.IsNullOrWhiteSpace(group.LevelIdentity)) {
                    scope = source.Root.Children.FirstOrDefault(item =>
                        string.Equals(NavisworksAssignmentContext.GetLevelIdentity(item),
                            group.LevelIdentity, StringComparison.OrdinalIgnoreCase));
                } else if (!group.WholeSource) {
                    // Besides the source root, select its plain leaf children directly.
                    foreach (ModelItem leaf in source.Root.Children.Where(x => !x.Children.Any())) {
                        // The Contains check keeps the selection free of repeats when the same
                        // source is reached through more than one scope.
                        if (!selection.Contains(leaf)) selection.Add(leaf);
                    }
                    scope = source.Root;
                } else scope = source.Root;
                if (scope == null)
                    throw new InvalidOperationException("An assigned level is missing. Rescan before materializing search sets.");
                if (!selection.Contains(scope)) selection.Add(scope);
            }

            Search dynamicSearch = new Search();
            // The depth comes from groups[0] alone and is applied to every item in the selection.
            dynamicSearch.Locations = AssignmentSearchPlan.IncludesDescendants(groups[0])
                ? SearchLocations.DescendantsAndSelf
                : SearchLocations.Self;
            dynamicSearch.Selection.CopyFrom(selection);
            // Groups are deduplicated by the JSON form of their active conditions. For example,
            // three sources that each filter on Category = Walls add one condition group, not
            // three, because the selection already holds all three scopes.
            foreach (SearchConditionGroup group in groups
                .GroupBy(g => JsonConvert.SerializeObject(g.GetActiveConditions()))
                .Select(g => g.First()))
                dynamicSearch.SearchConditions.AddGroup(group.GetActiveConditions()
                    .Select(c => ToCondition(c, includeDisplayNames)).ToList());
            return dynamicSearch;
        }

        /// <summary>
        /// Resolves a single group to the item its search starts from: the source root, or the
        /// child level with a matching identity. A missing source or level throws instead of
        /// returning null.
        /// </summary>
        internal static ModelItem ResolveScopedRoot(SearchConditionGroup group, Document doc)
        {
            List<Services.ContextModelPublishService.ContextSourceModel> sources =
                Services.ContextModelPublishService.EnumerateSourceModels(doc);
            Services.ContextModelPublishService.ContextSourceModel source = ResolveSource(group, sources);
            if (source?.Root == null) throw new InvalidOperationException("The preset's model source is missing from this federation.");
            if (string.IsNullOrWhiteSpace(group.LevelIdentity)) return source.Root;

            ModelItem level = source.Root.Children.FirstOrDefault(item =>
                string.Equals(NavisworksAssignmentContext.GetLevelIdentity(item), group.LevelIdentity, StringComparison.OrdinalIgnoreCase));
            if (level == null) throw new InvalidOperationException("The preset's source level is missing from this federation.");
            return level;
        }

        private static Services.ContextModelPublishService.ContextSourceModel ResolveSource(
            SearchConditionGroup group, List<Services.ContextModelPublishService.ContextSourceModel> sources)
        {
            // An exact ordinal match on source identity wins first, and the source name is
            // consulted only when no identity matches.
            Services.ContextModelPublishService.ContextSourceModel byId = sources.FirstOrDefault(
                x => string.Equals(NavisworksAssignmentContext.GetSourceIdentity(x.Root), group.SourceId, StringComparison.Ordinal));
            if (byId != null) return byId;
            if (string.IsNullOrWhiteSpace(group.SourceName)) return null;

            List<Services.ContextModelPublishService.ContextSourceModel> byName = sources
                .Where(x => string.Equals(x.Name, group.SourceName, StringComparison.OrdinalIgnoreCase)).ToList();
            // A name shared by several sources is refused rather than picking one silently.
            if (byName.Count > 1)
                throw new InvalidOperationException("Several model sources match '" + group.SourceName + "'. Choose the intended source in this federation before creating sets.");
            // At this point byName holds zero or one entries, so this yields null when nothing
            // matched.
            return byName.SingleOrDefault();
        }

        /// <summary>
        /// Returns null unless every group is non-null, has a SourceId, has no LevelIdentity, isn't
        /// WholeSource, and all groups share one active condition set. The caller can then choose
        /// another route.
        /// </summary>
        internal static Search TryBuildLegacySourceScopeSearch(
            SearchSetDefinition def, Document doc)
        {
            List<SearchConditionGroup> groups = def?.Groups;
            if (groups == null || groups.Count == 0 || groups.Any(g => g == null
                || string.IsNullOrWhiteSpace(g.SourceId) || !string.IsNullOrWhiteSpace(g.LevelIdentity) || g.WholeSource))
                return null;
            // Only source-scoped groups that share one identical condition set qualify.
            if (!AssignmentSearchPlan.CanUseSingleSearch(def)
                || groups.Select(g => JsonConvert.SerializeObject(g.GetActiveConditions())).Distinct().Count() != 1)
                return null;

            List<Services.ContextModelPublishService.ContextSourceModel> sources =
                Services.ContextModelPublishService.EnumerateSourceModels(doc);
            ModelItemCollection selection = new ModelItemCollection();
            foreach (SearchConditionGroup group in groups
                .GroupBy(AssignmentSearchPlan.ScopeKey).Select(g => g.First())) {
                // Sources are matched here only by identity, with no fallback to the source name
                // as in ResolveSource.
                ModelItem candidate = sources.FirstOrDefault(x =>
                    NavisworksAssignmentContext.GetSourceIdentity(x.Root) == group.SourceId)?.Root;
                // A source holding geometry with a level identity is not widened to the whole source.
                if (candidate == null || candidate.DescendantsAndSelf.Any(x => x.HasGeometry
                    && !string.IsNullOrWhiteSpace(NavisworksAssignmentContext.GetLevelIdentity(x))))
                    return null;
                // Each qualifying source root is selected whole, because the search below reaches
                // its descendants.
                if (!selection.Contains(candidate)) selection.Add(candidate);
            }

            // The depth is fixed at DescendantsAndSelf, the conditions come from groups[0] because
            // every group's set was checked identical, and display names are left out.
            Search scoped = new Search { Locations = SearchLocations.DescendantsAndSelf };
            scoped.Selection.CopyFrom(selection);
            scoped.SearchConditions.AddGroup(groups[0].GetActiveConditions()
                .Select(c => ToCondition(c, false)).ToList());
            return scoped;
        }

        /// <summary>
        /// Only a CurrentSelection scope with a document copies the user's selected items. A null
        /// scope, a null document or any other kind selects everything. With no scope, the depth
        /// defaults to descendants-and-self and pruning is off.
        /// </summary>
        public static Search BuildScopeSearch(SearchScopeDef scope, Document doc)
        {
            Search search = new Search();
            if (scope != null && scope.Kind == SearchScopeKind.CurrentSelection && doc != null)
                search.Selection.CopyFrom(doc.CurrentSelection.SelectedItems);
            else
                search.Selection.SelectAll();

            search.Locations = MapDepth(scope?.Depth ?? SearchLocationDepth.SelfAndDescendants);
            search.PruneBelowMatch = scope?.PruneBelowMatch ?? false;
            return search;
        }

        /// <summary>
        /// Self and Descendants map one to one, and any other value, including SelfAndDescendants,
        /// becomes DescendantsAndSelf.
        /// </summary>
        private static SearchLocations MapDepth(SearchLocationDepth depth)
        {
            switch (depth)
            {
                case SearchLocationDepth.Self: return SearchLocations.Self;
                case SearchLocationDepth.Descendants: return SearchLocations.Descendants;
                default: return SearchLocations.DescendantsAndSelf;
            }
        }

        private static SearchCondition ToCondition(SearchConditionDef c, bool includeDisplayNames)
        {
            // Internal names are used only when both the internal category and the internal
            // property are non-blank. Otherwise the property is matched by its display names.
            SearchCondition cond = string.IsNullOrWhiteSpace(c.InternalCategory) || string.IsNullOrWhiteSpace(c.InternalProperty)
                ? SearchCondition.HasPropertyByDisplayName(c.Category, c.Property)
                : SearchCondition.HasPropertyByName(c.InternalCategory, c.InternalProperty);
            // Rebuilding with NamedConstant pairs each internal name with its display name and
            // keeps the options, comparison and value of the condition just created.
            if (includeDisplayNames
                && !string.IsNullOrWhiteSpace(c.InternalCategory)
                && !string.IsNullOrWhiteSpace(c.InternalProperty))
                cond = new SearchCondition(
                    new NamedConstant(c.InternalCategory, c.Category),
                    new NamedConstant(c.InternalProperty, c.Property),
                    cond.Options, cond.Comparison, cond.Value);

            switch (c.Operator)
            {
                // Existence tests return at once, so IgnoreCase is never applied to them, and
                // NotDefined is the negated Defined test.
                case SearchOperator.Defined: return cond;
                case SearchOperator.NotDefined: return cond.Negate();
                // The value is parsed from its display string, so the comparison uses the
                // property's own type rather than raw text.
                case SearchOperator.Equals: cond = cond.EqualValue(VariantData.FromDisplayString(c.Value)); break;
                case SearchOperator.NotEquals:
                    cond = cond.CompareWith(SearchConditionComparison.NotEqual, VariantData.FromDisplayString(c.Value));
                    break;
                case SearchOperator.Contains: cond = cond.DisplayStringContains(c.Value); break;
                case SearchOperator.Wildcard: cond = cond.DisplayStringWildcard(c.Value); break;
                // Ordered comparisons always compare against a double from NumericVariant,
                // whatever the text was.
                case SearchOperator.GreaterThan: cond = cond.CompareWith(SearchConditionComparison.GreaterThan, NumericVariant(c.Value)); break;
                case SearchOperator.GreaterThanOrEqual: cond = cond.CompareWith(SearchConditionComparison.GreaterThanOrEqual, NumericVariant(c.Value)); break;
                case SearchOperator.LessThan: cond = cond.CompareWith(SearchConditionComparison.LessThan, NumericVariant(c.Value)); break;
                case SearchOperator.LessThanOrEqual: cond = cond.CompareWith(SearchConditionComparison.LessThanOrEqual, NumericVariant(c.Value)); break;
                default: throw new ArgumentOutOfRangeException(nameof(c.Operator), c.Operator, "Unhandled SearchOperator");
            }
            // Case folding is added only for operators that SearchOperatorInfo.IsNumeric doesn't
            // report as numeric.
            if (c.IgnoreCase && !SearchOperatorInfo.IsNumeric(c.Operator)) cond = cond.IgnoreStringValueCase();
            return cond;
        }

        private static VariantData NumericVariant(string value)
        {
            double number;
            // Parsing uses the invariant culture, so "2.5" gives 2.5, while "abc", an empty string
            // or null gives 0.
            return VariantData.FromDouble(double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out number) ? number : 0d);
        }
    }
}
