/*
 * Counts, for every pair of presets, how many item indices both select, and returns the
 * overlapping pairs, largest overlap first. FindOverlaps visits each unordered pair once and gets
 * the shared count from IntersectionCount.
 */
using System;
using System.Collections.Generic;

namespace LorleVan.Shared.SearchSets
{
    /// <summary>
    /// Compares the item memberships of several grouping presets to find pairs that
    /// select the same items.
    /// </summary>
    public static class PresetOverlapAnalyzer
    {
        public static List<PresetOverlap> FindOverlaps(IReadOnlyList<PresetItemSet> presets)
        {
            List<PresetOverlap> results = new List<PresetOverlap>();
            if (presets == null) return results;

            // Presets that are null or have no items are skipped, but IndexA and IndexB still
            // point into the list as passed in.
            for (int i = 0; i < presets.Count; i++)
            {
                PresetItemSet a = presets[i];
                if (a?.Items == null || a.Items.Count == 0) continue;

                for (int j = i + 1; j < presets.Count; j++)
                {
                    PresetItemSet b = presets[j];
                    if (b?.Items == null || b.Items.Count == 0) continue;

                    int shared = IntersectionCount(a.Items, b.Items);
                    // Pairs that share nothing are left out, so an empty result means no two
                    // presets overlap.
                    if (shared == 0) continue;

                    results.Add(new PresetOverlap
                    {
                        IndexA = i,
                        IndexB = j,
                        NameA = a.Name,
                        NameB = b.Name,
                        SharedCount = shared
                    });
                }
            }

            // Orders by shared count, highest first, then by NameA and NameB without case.
            results.Sort((x, y) =>
            {
                int byCount = y.SharedCount.CompareTo(x.SharedCount);
                if (byCount != 0) return byCount;
                int byA = string.Compare(x.NameA, y.NameA, StringComparison.OrdinalIgnoreCase);
                return byA != 0 ? byA : string.Compare(x.NameB, y.NameB, StringComparison.OrdinalIgnoreCase);
            });

            return results;
        }

        private static int IntersectionCount(ISet<int> a, ISet<int> b)
        {
            // Iterate the smaller set and probe the larger.
            ISet<int> small = a.Count <= b.Count ? a : b;
            // For {1,2,3} and {2,3,4,5}, the three items of the first set are looked up in the
            // second, and the result is 2.
            ISet<int> big = a.Count <= b.Count ? b : a;

            int count = 0;
            foreach (int item in small)
            {
                if (big.Contains(item)) count++;
            }
            return count;
        }
    }
}
