using System;
using System.Collections.Generic;

namespace LorleVan.Shared.SearchSets
{
    /// <summary>One matrix test to create from a selection: a named (A, B) pair.</summary>
    public sealed class ClashMatrixPlanItem
    {
        /// <summary>Generated display name (e.g. "Structure vs MEP").</summary>
        public string Name { get; set; }
        /// <summary>Index into the selection list for side A.</summary>
        public int IndexA { get; set; }
        /// <summary>Index into the selection list for side B.</summary>
        public int IndexB { get; set; }
        /// <summary>True for a group-vs-itself test (A vs A).</summary>
        public bool SelfIntersect { get; set; }
        /// <summary>True when a clash test with this name already exists in the model.</summary>
        public bool AlreadyExists { get; set; }
        /// <summary>True when, given the conflict policy, this test will not be created.</summary>
        public bool WillSkip { get; set; }
    }

    /// <summary>
    /// Pure decision of which clash-test pairings to create from N selected set names,
    /// and what happens when a test with that name already exists.
    /// </summary>
    public static class ClashMatrixPlanner
    {
        /// <summary>
        /// N vs N unordered pairs ("A vs B") in row-major order, plus optional "(self)"
        /// A vs A tests. A name repeated within this batch (case-insensitively) gets a
        /// " (2)", " (3)" … suffix. Names found in <paramref name="existingNames"/> are flagged
        /// as already existing and marked to be skipped when the conflict mode is Skip.
        /// </summary>
        public static List<ClashMatrixPlanItem> Plan(
            IReadOnlyList<string> setNames, bool includeSelf,
            ISet<string> existingNames, MatrixConflictMode conflict)
        {
            // The existing-name set keeps the caller's comparer; only the fallback set is
            // case-insensitive.
            var plan = new List<ClashMatrixPlanItem>();
            var existing = existingNames ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (setNames == null) return plan;

            var usedInBatch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int n = setNames.Count;
            // For 3 names this yields "A vs B", "A vs C", "B vs C"; a name is never paired with
            // itself here.
            for (int i = 0; i < n; i++) {
                for (int j = i + 1; j < n; j++)
                    plan.Add(Make(setNames[i] + " vs " + setNames[j], i, j, false,
                        existing, usedInBatch, conflict));
            }
            // Self tests come after all pairs, so their batch suffixes depend on the pair names
            // already used.
            if (includeSelf) {
                for (int i = 0; i < n; i++)
                    plan.Add(Make(setNames[i] + " (self)", i, i, true,
                        existing, usedInBatch, conflict));
            }
            return plan;
        }

        private static ClashMatrixPlanItem Make(string name, int a, int b, bool self,
            ISet<string> existing, ISet<string> usedInBatch, MatrixConflictMode conflict)
        {
            // The suffixed name is checked against existing tests, so "A vs B (2)" can clash with
            // an existing test even when "A vs B" does not.
            name = MakeUniqueInBatch(name, usedInBatch);
            usedInBatch.Add(name);
            bool exists = existing.Contains(name);
            return new ClashMatrixPlanItem {
                Name = name, IndexA = a, IndexB = b, SelfIntersect = self,
                AlreadyExists = exists,
                WillSkip = exists && conflict == MatrixConflictMode.Skip,
            };
        }

        private static string MakeUniqueInBatch(string name, ISet<string> used)
        {
            if (!used.Contains(name)) return name;
            // If suffixes 2 through 99999 are all taken, the unsuffixed duplicate is returned.
            for (int n = 2; n < 100000; n++) {
                var candidate = name + " (" + n + ")";
                if (!used.Contains(candidate)) return candidate;
            }
            return name;
        }
    }
}
