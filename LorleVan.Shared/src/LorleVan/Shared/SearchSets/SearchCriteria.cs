/*
 * Data types for preset overlap results, plus helpers that decide whether the condition groups of
 * a search set definition can run as one search. ScopeKey builds a comparison key per group, and
 * CanUseSingleSearch compares groups by descendant inclusion, scope key and active conditions.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorleVan.Shared.SearchSets
{
    public sealed class PresetItemSet
    {
        public string Name { get; set; }
        public ISet<int> Items { get; set; }
    }

    public sealed class PresetOverlap
    {
        public int IndexA { get; set; }
        public int IndexB { get; set; }
        public string NameA { get; set; }
        public string NameB { get; set; }
        public int SharedCount { get; set; }
    }

    public static class AssignmentSearchPlan
    {
        public static string ScopeKey(SearchConditionGroup group)
            => ScopeKey(group.SourceId, group.LevelIdentity, group.WholeSource);

        /// <summary>
        /// Serializing the parts as a JSON array escapes them, so no source or level text can run
        /// into the next part. The level identity is lowercased, so "Level 2" and "LEVEL 2" match,
        /// and a whole-source key has three elements, so it never equals a level key.
        /// </summary>
        public static string ScopeKey(string sourceId, string levelIdentity, bool wholeSource)
            => JsonConvert.SerializeObject(wholeSource
                ? new[] { sourceId, "", "whole-source" }
                : new[] { sourceId, (levelIdentity ?? "").ToLowerInvariant() });

        public static bool IncludesDescendants(SearchConditionGroup group)
            => group.WholeSource || !string.IsNullOrWhiteSpace(group.LevelIdentity);

        /// <summary>
        /// Throws if any group is null, has no source, has no conditions, has inactive conditions,
        /// uses a grid-location condition, or sets both whole-source and a level. Returns false
        /// when groups mix descendant inclusion. When scopes differ, returns true only if every
        /// group has the same active conditions, compared as deduplicated, ordinally sorted JSON.
        /// </summary>
        public static bool CanUseSingleSearch(SearchSetDefinition definition)
        {
            var groups = definition?.Groups;
            if (groups == null || groups.Count == 0 || groups.Any(x => x == null
                || string.IsNullOrWhiteSpace(x.SourceId)
                || x.Conditions == null
                || x.Conditions.Count == 0
                || x.GetActiveConditions().Count != x.Conditions.Count
                || x.Conditions.Any(c => c.IsGridLocation)
                || (x.WholeSource && !string.IsNullOrWhiteSpace(x.LevelIdentity))))
                throw new InvalidOperationException(
                    "A source-scoped search has missing or invalid filters. Rescan the setup before creating search sets.");
            if (groups.Select(IncludesDescendants).Distinct().Count() != 1)
                return false;
            if (groups.Select(ScopeKey).Distinct(StringComparer.Ordinal).Count() != 1)
                return groups.Select(x =>
                    JsonConvert.SerializeObject(x.GetActiveConditions()
                        .Select(c => JsonConvert.SerializeObject(c)).Distinct().OrderBy(c => c, StringComparer.Ordinal)))
                    .Distinct(StringComparer.Ordinal).Count() == 1;
            return true;
        }
    }
}
