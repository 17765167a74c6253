/*
 * Turns scanned class and discipline readings into a sorted class inventory, and expands
 * per-source mappings against that inventory. Build first merges identical raw tuples and sums
 * their counts. It stops if the number of unique tuples passes a ceiling, then regroups them by
 * segmented class and discipline and keeps each merged tuple as a variant of its entry. Segment
 * supplies the split rule for both keys, and Join builds the ordinal composite keys with a
 * unit-separator character. ExpandRawSourceAliases reads the variants of a built inventory, and
 * TryReadClass guards a traversal so each item is read at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorleVan.Shared.Models;

namespace LorleVan.Shared.Services
{
    /// <summary>
    /// One raw reading of an item's class and discipline; Count is how many items produced it, and
    /// counts are summed when identical readings are merged.
    /// </summary>
    public sealed class CoordinationRawInventoryTuple
    {
        public string SourceId { get; set; }
        public string SourceValue { get; set; }
        public string RawClass { get; set; }
        public string RawDiscipline { get; set; }
        public string ResolvedDiscipline { get; set; }
        public string SourceLabel { get; set; }
        public string LevelIdentity { get; set; }
        public PropertyKey LevelProperty { get; set; }
        public string LevelValue { get; set; }
        public ModelAssignmentProvenance AssignmentProvenance { get; set; }
        /// <summary>
        /// Starts at 1 so a reading added without a count still weighs as one item.
        /// </summary>
        public int Count { get; set; } = 1;
    }

    /// <summary>
    /// Deterministically groups exact audit tuples into class inventory entries,
    /// keeping the raw tuples of each entry as its variants.
    /// </summary>
    public static class CoordinationInventoryAccumulator
    {
        /// <summary>
        /// Entries come out ordered by class and then discipline, and variants are ordered by
        /// source, level, value, raw class and raw discipline.
        /// </summary>
        public static List<CoordinationClassInventoryEntry> Build(
            IEnumerable<CoordinationRawInventoryTuple> tuples,
            SegmentRule classSegment,
            SegmentRule disciplineSegment,
            int ceiling = 10000)
        {
            // Tuples missing a source id or raw class are dropped. The key covers eight text
            // fields, so LevelProperty and AssignmentProvenance are taken from the first tuple of
            // each group. A null field and an empty field produce the same key.
            var exactTuples = (tuples ?? Enumerable.Empty<CoordinationRawInventoryTuple>())
                .Where(x => !string.IsNullOrWhiteSpace(x.SourceId) && !string.IsNullOrWhiteSpace(x.RawClass))
                .GroupBy(x => Join(x.SourceId, x.SourceValue, x.RawClass, x.RawDiscipline, x.SourceLabel, x.LevelIdentity, x.LevelValue, x.ResolvedDiscipline), StringComparer.Ordinal)
                .Select(group =>
                {
                    var first = group.First();
                    // Counts below 1 are raised to 1 before summing, so two identical tuples with
                    // counts 0 and 3 merge into one with count 4.
                    return new CoordinationRawInventoryTuple
                    {
                        SourceId = first.SourceId,
                        SourceValue = first.SourceValue,
                        RawClass = first.RawClass,
                        RawDiscipline = first.RawDiscipline,
                        ResolvedDiscipline = first.ResolvedDiscipline,
                        SourceLabel = first.SourceLabel,
                        LevelIdentity = first.LevelIdentity,
                        LevelProperty = first.LevelProperty,
                        LevelValue = first.LevelValue,
                        AssignmentProvenance = first.AssignmentProvenance,
                        Count = group.Sum(x => Math.Max(1, x.Count))
                    };
                }).ToList();

            // The ceiling counts merged unique tuples, not raw items; with the default of 10000,
            // the 10001st distinct combination aborts the build.
            if (exactTuples.Count > ceiling)
                throw new InvalidOperationException(string.Format(
                    "The scan found more than {0:N0} unique class/discipline combinations. Choose a coarser class property.", ceiling));

            // Tuples without an assignment provenance use their segmented raw discipline, and
            // tuples with one use ResolvedDiscipline as it is. Example: raw class "A-Wall" under a
            // rule taking the last "-" part, with raw discipline "Arch" and no provenance, gives
            // the key "Wall" and "Arch" joined by the separator.
            return exactTuples.GroupBy(x => Join(
                    Segment(x.RawClass, classSegment),
                    x.AssignmentProvenance == null ? Segment(x.RawDiscipline, disciplineSegment) : x.ResolvedDiscipline), StringComparer.Ordinal)
                .Select(group =>
                {
                    // Splitting only at the first separator recovers class and discipline. An
                    // empty discipline part, as from "Wall" joined with an empty string, becomes
                    // null for both Discipline and MatchDiscipline.
                    var parts = group.Key.Split(new[] { '\u001F' }, 2);
                    // Each entry starts selected, takes the first non-null provenance among its
                    // tuples, and gets the sum of their merged counts. Variants that tie on all
                    // five sort keys keep their input order, because LINQ ordering is stable.
                    // Entries whose segmented class is blank are removed after grouping, and a
                    // null discipline sorts before any named one under ordinal comparison.
                    return new CoordinationClassInventoryEntry
                {
                    AssignmentProvenance = group.Select(x => x.AssignmentProvenance).FirstOrDefault(x => x != null),
                    ClassName = parts[0],
                    Discipline = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null,
                    MatchDiscipline = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null,
                    Count = group.Sum(x => x.Count),
                    Selected = true,
                    Variants = group.OrderBy(x => x.SourceId, StringComparer.Ordinal)
                        .ThenBy(x => x.LevelIdentity, StringComparer.Ordinal)
                        .ThenBy(x => x.SourceValue, StringComparer.Ordinal)
                        .ThenBy(x => x.RawClass, StringComparer.Ordinal)
                        .ThenBy(x => x.RawDiscipline, StringComparer.Ordinal)
                        .Select(x => new CoordinationInventoryVariant
                        {
                            SourceId = x.SourceId,
                            SourceValue = x.SourceValue,
                            RawClass = x.RawClass,
                            RawDiscipline = x.RawDiscipline,
                            ResolvedDiscipline = x.ResolvedDiscipline,
                            SourceLabel = x.SourceLabel,
                            LevelIdentity = x.LevelIdentity,
                            LevelProperty = x.LevelProperty,
                            LevelValue = x.LevelValue,
                            AssignmentProvenance = x.AssignmentProvenance,
                            Count = x.Count
                        }).ToList()
                    };
                })
                .Where(x => !string.IsNullOrWhiteSpace(x.ClassName))
                .OrderBy(x => x.ClassName, StringComparer.Ordinal)
                .ThenBy(x => x.MatchDiscipline, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>Apply a split rule to a raw property value.</summary>
        public static string Segment(string raw, SegmentRule rule)
        {
            // Blank input always yields an empty string, which Build then drops as a blank class.
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            // With no rule or no delimiter, the whole value is used, trimmed.
            if (rule == null || string.IsNullOrEmpty(rule.Delimiter)) return raw.Trim();
            var parts = raw.Split(new[] { rule.Delimiter }, StringSplitOptions.None);
            // PartIndex counts from the start, or from the last part when FromEnd is set. For
            // example, "A-B-C" split on "-" with PartIndex 0 and FromEnd gives i = 3 - 1 - 0 = 2,
            // so the result is "C".
            int i = rule.FromEnd ? parts.Length - 1 - rule.PartIndex : rule.PartIndex;
            // An index outside the parts falls back to the whole trimmed value instead of failing;
            // "A-B" with PartIndex 5 returns "A-B".
            return i < 0 || i >= parts.Length ? raw.Trim() : parts[i].Trim();
        }

        /// <summary>
        /// Materialize one mapping per exact source value under a configured expert rule.
        /// </summary>
        public static List<PerSourceMapping> ExpandRawSourceAliases(
            IEnumerable<PerSourceMapping> configured,
            IEnumerable<CoordinationClassInventoryEntry> inventory)
        {
            // Collects, for each source id, the distinct source values seen in the inventory
            // variants. The case-insensitive Distinct keeps the first spelling, so "Arch" and
            // "ARCH" yield one value.
            var valuesBySource = (inventory ?? Enumerable.Empty<CoordinationClassInventoryEntry>())
                .SelectMany(x => (x.Variants ?? new List<CoordinationInventoryVariant>()))
                .Where(x => !string.IsNullOrWhiteSpace(x.SourceId) && !string.IsNullOrWhiteSpace(x.SourceValue))
                .GroupBy(x => x.SourceId, StringComparer.Ordinal)
                .ToDictionary(x => x.Key, x => x.Select(v => v.SourceValue).Distinct(StringComparer.OrdinalIgnoreCase).ToList(), StringComparer.Ordinal);

            var result = new List<PerSourceMapping>();
            // A configured mapping whose source appears in the inventory is replaced by one copy
            // per collected value, each carrying that value plus the mapping's class and
            // discipline properties. Mappings with a blank or unseen source id pass through
            // unchanged. For example, a mapping for source S with values "Arch" and "MEP" becomes
            // two mappings.
            foreach (var map in configured ?? Enumerable.Empty<PerSourceMapping>())
            {
                if (!string.IsNullOrWhiteSpace(map.SourceId) && valuesBySource.TryGetValue(map.SourceId, out var values))
                    result.AddRange(values.Select(value => new PerSourceMapping
                    {
                        SourceId = map.SourceId,
                        SourceValue = value,
                        ClassProperty = map.ClassProperty,
                        DisciplineProperty = map.DisciplineProperty
                    }));
                else
                    result.Add(map);
            }
            return result;
        }

        /// <summary>
        /// Null values join as empty strings; Build splits on the same separator character to
        /// recover class and discipline.
        /// </summary>
        static string Join(params string[] values)
            => string.Join("\u001F", (values ?? new string[0]).Select(x => x ?? string.Empty));
    }

    public static class CoordinationInventoryTargetPolicy
    {
        /// <summary>
        /// Returns true only for a non-null item that is not the root, was not already in seen, and
        /// has a non-blank class. The item is added to seen before its class is read, so an item
        /// with a blank class is still skipped on later visits. A null set makes every call return
        /// false.
        /// </summary>
        public static bool TryReadClass<T>(T item, T sourceRoot, Func<T, string> readClass, ISet<T> seen, out string rawClass)
            where T : class
        {
            rawClass = null;
            if (item == null || item.Equals(sourceRoot) || seen == null || !seen.Add(item)) return false;
            rawClass = readClass(item);
            return !string.IsNullOrWhiteSpace(rawClass);
        }
    }
}
