/*
 * Provides static helpers for editing a matrix extraction mapping and the class inventory that a
 * scan produces. It hashes only the scan-relevant mapping fields, and it converts between
 * one-based displayed segment part numbers and zero-based indexes. It also carries saved inventory
 * choices onto a freshly scanned inventory, matching entries across lists by a key built from
 * class name plus match discipline. Inventory methods change the current entries in place. Entries
 * whose discipline was reviewed, on the entry or any of its variants, keep their Discipline
 * through the restore and bulk-apply helpers.
 */
using LorleVan.Shared.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LorleVan.Shared.Services
{
    public static class CoordinationMappingEditor
    {
        public static string ScanMappingHash(MatrixExtractionMapping mapping)
        {
            // Hashes an anonymous object of just these five fields, so edits to any other mapping
            // field leave the hash unchanged. The null-conditional accesses mean a null mapping
            // builds an object with all-null members instead of throwing.
            return CoordinationDefinitionHash.ForObject(new
            {
                mapping?.SourceAssignments,
                mapping?.SourceProperty,
                mapping?.PerSource,
                mapping?.ClassSegment,
                mapping?.DisciplineSegment
            });
        }
        public static SegmentRule CreateSegmentRule(string separator, string displayedPartNumber)
        {
            // A null or empty separator yields no rule at all.
            if (string.IsNullOrEmpty(separator)) return null;
            // Unparsable, zero or negative input falls back to part 1, so "3" gives PartIndex 2,
            // while "0", "-2" and "abc" all give PartIndex 0.
            if (!int.TryParse(displayedPartNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out var part) || part < 1) part = 1;
            return new SegmentRule { Delimiter = separator, PartIndex = part - 1 };
        }

        public static string DisplayPartNumber(SegmentRule segment)
        {
            // Inverse of CreateSegmentRule: PartIndex 2 displays as "3", and a null segment
            // displays "1", matching the parse fallback.
            return ((segment?.PartIndex ?? 0) + 1).ToString(CultureInfo.InvariantCulture);
        }

        public static PropertyKey CopyForTarget(PropertyKey source, Func<string, string, PropertyKey> targetResolver)
        {
            // The key is re-resolved by category and name through the resolver rather than reused.
            // A null source returns null before the resolver is even checked.
            if (source == null) return null;
            if (targetResolver == null) throw new ArgumentNullException(nameof(targetResolver));
            return targetResolver(source.Category, source.Name);
        }

        public static IReadOnlyList<T> SelectedTargets<T>(
            IEnumerable<T> candidates,
            T template,
            Func<T, bool> isSelected) where T : class
        {
            if (candidates == null) throw new ArgumentNullException(nameof(candidates));
            if (isSelected == null) throw new ArgumentNullException(nameof(isSelected));
            // Excludes nulls and the template itself by reference, so an equal but distinct object
            // is still returned. A null template excludes nothing. ToList runs isSelected once per
            // candidate instead of on every enumeration.
            return candidates.Where(candidate => candidate != null && !ReferenceEquals(candidate, template) && isSelected(candidate)).ToList();
        }

        public static bool ShouldStartInventoryScan(bool isInventoryStep, int inventoryCount, bool isScanning)
        {
            // Returns false while a scan is running or once any inventory entry exists, so
            // re-entering the step does not rescan.
            return isInventoryStep && inventoryCount == 0 && !isScanning;
        }

        public static void RestoreInventoryChoices(
            IEnumerable<CoordinationClassInventoryEntry> current,
            IEnumerable<CoordinationClassInventoryEntry> saved)
        {
            // GroupBy then First keeps the first saved entry per endpoint key, so duplicate keys
            // do not make ToDictionary throw.
            var savedByEndpoint = (saved ?? Enumerable.Empty<CoordinationClassInventoryEntry>())
                .GroupBy(x => EndpointKey(x.ClassName, x.MatchDiscipline), StringComparer.Ordinal)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.Ordinal);
            foreach (var item in current ?? Enumerable.Empty<CoordinationClassInventoryEntry>())
            {
                // Current entries with no saved counterpart keep their scanned values.
                if (!savedByEndpoint.TryGetValue(EndpointKey(item.ClassName, item.MatchDiscipline), out var choice)) continue;
                // A reviewed discipline is kept as is. Otherwise a blank saved discipline falls
                // back to the scanned match discipline. Selected is restored whether or not the
                // entry was reviewed.
                if (!HasReviewedDiscipline(item))
                    item.Discipline = string.IsNullOrWhiteSpace(choice.Discipline) ? item.MatchDiscipline : choice.Discipline;
                item.Selected = choice.Selected;
            }
        }

        public static bool InventoryChoicesHaveChanged(
            IEnumerable<CoordinationClassInventoryEntry> current,
            IEnumerable<CoordinationClassInventoryEntry> saved)
        {
            var now = (current ?? Enumerable.Empty<CoordinationClassInventoryEntry>())
                .GroupBy(x => EndpointKey(x.ClassName, x.MatchDiscipline), StringComparer.Ordinal)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.Ordinal);
            var before = (saved ?? Enumerable.Empty<CoordinationClassInventoryEntry>())
                .GroupBy(x => EndpointKey(x.ClassName, x.MatchDiscipline), StringComparer.Ordinal)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.Ordinal);
            // Both sides collapse duplicates to the first entry per key. For example, current keys
            // A,B against saved A,C have equal counts, but B is absent from before, so the result
            // is true.
            if (now.Count != before.Count) return true;
            foreach (var item in now)
            {
                // A null Discipline compares equal to an empty one, so null versus "" is not a
                // change.
                if (!before.TryGetValue(item.Key, out var prior) ||
                    item.Value.Selected != prior.Selected ||
                    !string.Equals(item.Value.Discipline ?? string.Empty, prior.Discipline ?? string.Empty, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        public static int ApplyDisciplineToMatching(IEnumerable<CoordinationClassInventoryEntry> inventory, CoordinationClassInventoryEntry source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            // Matches on MatchDiscipline alone, treating null as empty, and includes source itself
            // if it sits in the inventory.
            var matching = (inventory ?? Enumerable.Empty<CoordinationClassInventoryEntry>())
                .Where(x => string.Equals(x.MatchDiscipline ?? string.Empty, source.MatchDiscipline ?? string.Empty, StringComparison.Ordinal))
                .ToList();
            // Reviewed entries are skipped but still counted: with 3 matches, 1 of them reviewed,
            // 2 are updated and 3 is returned.
            foreach (var item in matching.Where(x => !HasReviewedDiscipline(x))) item.Discipline = source.Discipline;
            return matching.Count;
        }

        public static void RestoreInventoryDisciplineNames(
            IEnumerable<CoordinationClassInventoryEntry> current,
            IEnumerable<CoordinationClassInventoryEntry> saved)
        {
            // Unlike RestoreInventoryChoices, this leaves Selected alone and ignores blank saved
            // disciplines instead of falling back to MatchDiscipline.
            var savedByEndpoint = (saved ?? Enumerable.Empty<CoordinationClassInventoryEntry>())
                .GroupBy(x => EndpointKey(x.ClassName, x.MatchDiscipline), StringComparer.Ordinal)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.Ordinal);
            foreach (var item in current ?? Enumerable.Empty<CoordinationClassInventoryEntry>())
            {
                if (savedByEndpoint.TryGetValue(EndpointKey(item.ClassName, item.MatchDiscipline), out var choice) &&
                    !HasReviewedDiscipline(item) &&
                    !string.IsNullOrWhiteSpace(choice.Discipline)) item.Discipline = choice.Discipline;
            }
        }

        public static bool HasReviewedDiscipline(CoordinationClassInventoryEntry item)
        {
            // A null entry, or one whose Variants is null or has no provenance, counts as
            // unreviewed.
            return item?.AssignmentProvenance != null ||
                item?.Variants?.Any(x => x.AssignmentProvenance != null) == true;
        }

        private static string EndpointKey(string className, string discipline)
        {
            // The U+001F separator keeps ("A B","C") and ("A","B C") apart where a space would
            // merge both into "A B C". Null parts become empty, so null and "" give the same key.
            return (className ?? string.Empty) + "\u001F" + (discipline ?? string.Empty);
        }
    }
}
