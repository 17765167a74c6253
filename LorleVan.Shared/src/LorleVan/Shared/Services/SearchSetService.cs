/*
 * Evaluates search-set definitions against a Navisworks document and writes the results into it as
 * saved selection sets or clash tests. Preview and PreviewMany only evaluate and never write.
 * CreateSelectionSets first prepares every set and then writes them all inside one transaction.
 * AnalyzePresetOverlaps gives each distinct model item an integer id so presets can be compared as
 * integer sets, and GetSharedItems maps a pair from that report back to model items. Both
 * clash-test paths add tests through AddAndConfigureTest, and each write path reuses the
 * document's active transaction when one is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.SearchSets;
using LorleVan.Shared.Services;

using LorleVan.Shared.Grouping;

namespace LorleVan.Shared.Services
{
    /// <summary>
    /// Holds no per-call state apart from the logger, and each method creates its own
    /// SearchSetEvaluator.
    /// </summary>
    public sealed class SearchSetService
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Wraps a single evaluation, and Count is 0 when the evaluator returns no item collection.
        /// </summary>
        public SearchSetPreviewResult Preview(SearchSetDefinition def, Document doc, Action<int, int, string> progress = null, Func<bool> cancelled = null)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            SearchSetEvaluationResult result = new SearchSetEvaluator().Evaluate(def, doc, progress, cancelled);
            return new SearchSetPreviewResult
            {
                Count = result.Items?.Count ?? 0,
                Items = result.Items,
                MaterializationType = result.MaterializationType,
                UnlocatableItemCount = result.UnlocatableItemCount,
                GridSystemName = result.GridSystemName,
                Cancelled = result.Cancelled
            };
        }

        /// <summary>
        /// Null and invalid definitions are dropped without being reported. A cancellation returns
        /// a result with only Cancelled set and no items.
        /// </summary>
        public SearchSetPreviewResult PreviewMany(IReadOnlyList<SearchSetDefinition> definitions, Document doc, Action<int, int, string> progress = null, Func<bool> cancelled = null)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            List<SearchSetDefinition> valid = (definitions ?? new List<SearchSetDefinition>()).Where(d => d != null && d.IsValid()).ToList();
            List<IEnumerable<ModelItem>> unions = new List<IEnumerable<ModelItem>>();
            SearchSetEvaluator evaluator = new SearchSetEvaluator();
            int unloc = 0;
            string grid = null;
            bool hasComputed = false;
            for (int i = 0; i < valid.Count; i++)
            {
                if (cancelled != null && cancelled()) return new SearchSetPreviewResult { Cancelled = true };
                int presetIndex = i;
                // Each preset gets its own band of 1000 progress units. With 3 presets, preset i=1
                // at done=50 of total=200 reports 1000+250=1250 out of 3000. A zero total reports
                // the start of the band, and the long arithmetic keeps done*1000 from overflowing
                // int.
                Action<int, int, string> innerProgress = progress == null ? null : (done, total, message) => progress(presetIndex * 1000 + (total > 0 ? (int)Math.Min(1000L, done * 1000L / total) : 0), Math.Max(1, valid.Count) * 1000, message);
                SearchSetEvaluationResult result = evaluator.Evaluate(valid[i], doc, innerProgress, cancelled);
                if (result.Cancelled) return new SearchSetPreviewResult { Cancelled = true };
                unions.Add(result.Items ?? new ModelItemCollection());
                // If any single preset materialises as a static selection set, the merged preview
                // is reported as static.
                hasComputed |= result.MaterializationType == SearchSetMaterializationType.StaticSelectionSet;
                // Takes the maximum across presets, not the sum.
                unloc = Math.Max(unloc, result.UnlocatableItemCount);
                // The last preset with a non-blank grid name decides the reported grid.
                if (!string.IsNullOrWhiteSpace(result.GridSystemName)) grid = result.GridSystemName;
                progress?.Invoke((i + 1) * 1000, Math.Max(1, valid.Count) * 1000, "Previewing presets");
            }
            ModelItemCollection merged = new ModelItemCollection();
            // Count is taken from the merged collection rather than added up per preset, so items
            // found by several presets count once in the merge.
            merged.AddRange(ComputedSearchSetComposer.UnionDistinct(unions));
            return new SearchSetPreviewResult
            {
                Count = merged.Count,
                Items = merged,
                MaterializationType = hasComputed ? SearchSetMaterializationType.StaticSelectionSet : SearchSetMaterializationType.DynamicSearchSet,
                UnlocatableItemCount = unloc,
                GridSystemName = grid
            };
        }

        public SearchSetEvaluationResult DiscoverLocationValues(GridComponent component, SearchSetDefinition baseDefinition, Document doc, Action<int, int, string> progress, Func<bool> cancelled, out List<string> values)
        {
            return new SearchSetEvaluator().DiscoverValues(component, baseDefinition, doc, progress, cancelled, out values);
        }

        /// <summary>
        /// StaticCreated and StaticOverwritten are subsets of Created and Overwritten, counting
        /// only definitions that needed computed evaluation. Skipped covers invalid or duplicate
        /// definitions, existing names when overwrite is off, and failures.
        /// </summary>
        public sealed class NativeSetWriteResult
        {
            public int Created { get; set; }
            public int Overwritten { get; set; }
            public int Skipped { get; set; }
            public int StaticCreated { get; set; }
            public int StaticOverwritten { get; set; }
            public int UnlocatableItemCount { get; set; }
            public bool Cancelled { get; set; }
            public SearchSetMaterializationType? MaterializationType { get; set; }
        }

        /// <summary>
        /// Runs in two phases. Every definition is evaluated or built before anything is written,
        /// so a cancellation during preparation leaves the document untouched.
        /// </summary>
        public NativeSetWriteResult CreateSelectionSets(
            IReadOnlyList<SearchSetDefinition> defs,
            Document doc,
            bool overwriteExisting,
            Action<int, int, string> progress = null,
            Func<bool> cancelled = null)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            NativeSetWriteResult result = new NativeSetWriteResult();

            if (defs == null) return result;

            // Lookup ignores case. When nested folders hold sets with the same name, the first one
            // in depth-first order is the one matched.
            Dictionary<string, SelectionSet> existing = new Dictionary<string, SelectionSet>(StringComparer.OrdinalIgnoreCase);
            foreach (SavedItem si in GetSavedSets(doc))
            {
                if (si is SelectionSet ss && !string.IsNullOrEmpty(ss.DisplayName) && !existing.ContainsKey(ss.DisplayName))
                    existing[ss.DisplayName] = ss;
            }

            HashSet<string> written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<Tuple<SearchSetDefinition, SelectionSet, bool>> prepared = new List<Tuple<SearchSetDefinition, SelectionSet, bool>>();
            SearchSetEvaluator evaluator = new SearchSetEvaluator();

            foreach (SearchSetDefinition def in defs)
            {
                if (def == null) continue;
                // The name is claimed before the existence and build checks, so a second "Walls"
                // or "walls" is skipped even if the first one later fails. Null entries are
                // ignored without being counted.
                if (!def.IsValid() || !written.Add(def.Name)) { result.Skipped++; continue; }

                if (existing.ContainsKey(def.Name) && !overwriteExisting) { result.Skipped++; continue; }

                try
                {
                    // Computed definitions are evaluated now into a fixed item list and stored as
                    // a static set. The rest are stored as a search built from the definition.
                    bool computed = def.RequiresComputedEvaluation;
                    SelectionSet set;
                    if (computed)
                    {
                        SearchSetEvaluationResult evaluation = evaluator.Evaluate(def, doc, progress, cancelled);
                        result.UnlocatableItemCount = Math.Max(result.UnlocatableItemCount, evaluation.UnlocatableItemCount);
                        // Returning here discards the sets already prepared, so nothing from this
                        // batch is written.
                        if (evaluation.Cancelled)
                        {
                            result.Cancelled = true;
                            return result;
                        }
                        set = new SelectionSet(evaluation.Items);
                    }
                    else
                    {
                        set = new SelectionSet(SearchSetBuilder.BuildSearch(def, doc));
                    }

                    set.DisplayName = def.Name;
                    prepared.Add(Tuple.Create(def, set, computed));
                }
                catch (Exception ex)
                {
                    result.Skipped++;
                    Logger.Error(ex, "Preparing search set '{0}' failed", def.Name);
                    // A failure in a computed definition is counted and logged, then rethrown,
                    // which aborts the call before any write. Other failures only skip that
                    // definition.
                    if (def.RequiresComputedEvaluation) throw;
                }
            }

            List<SearchSetMaterializationType> materializationTypes = prepared
                .Select(p => p.Item3 ? SearchSetMaterializationType.StaticSelectionSet : SearchSetMaterializationType.DynamicSearchSet)
                .Distinct()
                .ToList();
            // Set only when every prepared set shares one materialisation type. A mixed batch, or
            // an empty one, gives null.
            result.MaterializationType = materializationTypes.Count == 1 ? materializationTypes[0] : (SearchSetMaterializationType?)null;

            // This is the last cancellation point, and once writing starts the batch is not
            // interrupted.
            if (cancelled != null && cancelled())
            {
                result.Cancelled = true;
                return result;
            }

            // When the caller already has a transaction open, no new one is started, and commit
            // and dispose are left to the caller.
            Transaction tx = doc.IsActiveTransaction ? null : doc.BeginTransaction("Create Search Sets");
            try
            {
                foreach (Tuple<SearchSetDefinition, SelectionSet, bool> item in prepared)
                {
                    SearchSetDefinition def = item.Item1;
                    try
                    {
                        SelectionSet built = item.Item2;
                        bool computed = item.Item3;
                        // Replacing at the prior set's own parent and index keeps the overwritten
                        // set in its folder position. A prior set with no parent is looked up
                        // under the root.
                        if (existing.TryGetValue(def.Name, out SelectionSet prior) && prior != null)
                        {
                            GroupItem parent = prior.Parent ?? doc.SelectionSets.RootItem;
                            int index = parent.Children.IndexOf(prior);
                            // If the prior set is not found among its parent's children, the new
                            // set is added as a new one and counted as created rather than
                            // overwritten.
                            if (index >= 0)
                            {
                                // Always AddCopy + ReplaceWithCopy — never ReplaceWith(this).
                                doc.SelectionSets.ReplaceWithCopy(parent, index, built);
                                result.Overwritten++;
                                if (computed) result.StaticOverwritten++;
                            }
                            else
                            {
                                doc.SelectionSets.AddCopy(built);
                                result.Created++;
                                if (computed) result.StaticCreated++;
                            }
                        }
                        else
                        {
                            doc.SelectionSets.AddCopy(built);
                            result.Created++;
                            if (computed) result.StaticCreated++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // One failed write is counted and logged, and the remaining sets are still
                        // written and committed.
                        result.Skipped++;
                        Logger.Error(ex, "Create/overwrite search set '{0}' failed", def?.Name);
                    }
                }
                tx?.Commit();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Batch search-set creation failed");
                // Reached only for errors outside the per-item handler, such as the commit. The
                // transaction is then disposed without being committed.
                throw;
            }
            finally
            {
                tx?.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Matches case-insensitively through nested folders. Returns false for a null document or
        /// a blank name.
        /// </summary>
        public bool SetExists(Document doc, string name)
        {
            if (doc == null || string.IsNullOrWhiteSpace(name)) return false;
            foreach (SavedItem si in GetSavedSets(doc))
            {
                if (si is SelectionSet ss && string.Equals(ss.DisplayName, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public PresetOverlapReport AnalyzePresetOverlaps(IReadOnlyList<SearchSetDefinition> defs, Document doc)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            PresetOverlapReport report = new PresetOverlapReport();
            if (defs == null) return report;

            // Each distinct ModelItem gets the next sequential id, and itemsById is the reverse
            // map. For example, preset A yielding x and y gets ids {0,1}, and preset B yielding y
            // and z gets {1,2}, so their overlap is {1}.
            Dictionary<ModelItem, int> indexByItem = new Dictionary<ModelItem, int>();
            Dictionary<int, ModelItem> itemsById = new Dictionary<int, ModelItem>();
            List<HashSet<int>> itemSets = new List<HashSet<int>>();
            List<PresetItemSet> sets = new List<PresetItemSet>();

            int nextIndex = 0;
            foreach (SearchSetDefinition def in defs)
            {
                HashSet<int> ids = new HashSet<int>();
                // Null definitions are still listed, under "(unnamed)".
                string name = def?.Name ?? "(unnamed)";
                bool resolved = def != null && def.IsValid();

                if (resolved)
                {
                    try
                    {
                        // Runs without progress reporting or cancellation.
                        SearchSetEvaluationResult evaluation = new SearchSetEvaluator().Evaluate(def, doc, null, null);
                        ModelItemCollection items = evaluation.Items;
                        if (items != null)
                        {
                            foreach (ModelItem item in items)
                            {
                                if (item == null) continue;
                                if (!indexByItem.TryGetValue(item, out int id))
                                {
                                    id = nextIndex++;
                                    indexByItem[item] = id;
                                    itemsById[id] = item;
                                }
                                ids.Add(id);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A preset whose evaluation throws keeps its empty id set and is reported
                        // as empty, not as invalid.
                        Logger.Warn(ex, "Resolving preset '{0}' for overlap analysis failed", name);
                    }
                }

                // Every definition, including null and invalid ones, adds an entry, so positions
                // in ItemSets line up with positions in defs. The pair indexes used by
                // GetSharedItems rely on this.
                itemSets.Add(ids);
                sets.Add(new PresetItemSet { Name = name, Items = ids });

                if (!resolved)
                {
                    report.InvalidPresets.Add(name);
                }
                else if (ids.Count == 0)
                {
                    report.EmptyPresets.Add(name);
                }
            }

            // Counts every entry of defs, null ones included.
            report.AnalyzedCount = defs.Count;
            report.MatchedCount = itemSets.Count(s => s.Count > 0);
            report.Overlaps = PresetOverlapAnalyzer.FindOverlaps(sets);
            report.ItemSets = itemSets;
            report.ItemsById = itemsById;
            return report;
        }

        /// <summary>
        /// Expects a report produced by AnalyzePresetOverlaps, since it resolves ids through that
        /// report's ItemsById. Missing data or out-of-range indexes give an empty collection rather
        /// than an exception.
        /// </summary>
        public ModelItemCollection GetSharedItems(PresetOverlapReport report, PresetOverlap pair)
        {
            ModelItemCollection shared = new ModelItemCollection();
            if (report?.ItemSets == null || report.ItemsById == null || pair == null) return shared;
            if (pair.IndexA < 0 || pair.IndexA >= report.ItemSets.Count) return shared;
            if (pair.IndexB < 0 || pair.IndexB >= report.ItemSets.Count) return shared;

            HashSet<int> a = report.ItemSets[pair.IndexA];
            HashSet<int> b = report.ItemSets[pair.IndexB];
            // Iterating the smaller set and probing the larger one costs time in proportion to the
            // smaller set only.
            HashSet<int> smaller = a.Count <= b.Count ? a : b;
            HashSet<int> larger = a.Count <= b.Count ? b : a;

            foreach (int id in smaller)
            {
                if (!larger.Contains(id)) continue;
                if (report.ItemsById.TryGetValue(id, out ModelItem item) && item != null)
                    shared.Add(item);
            }
            return shared;
        }

        /// <summary>
        /// Flattens the document's saved selection sets depth-first in document order, skipping
        /// folders themselves and any other item types. Returns an empty list when the document or
        /// its sets are null.
        /// </summary>
        public List<SavedItem> GetSavedSets(Document doc)
        {
            List<SavedItem> result = new List<SavedItem>();
            if (doc?.SelectionSets?.Value != null)
                Collect(doc.SelectionSets.Value, result);
            return result;
        }

        private static void Collect(SavedItemCollection items, List<SavedItem> acc)
        {
            foreach (SavedItem si in items)
            {
                if (si is SelectionSet ss)
                    acc.Add(ss);
                else if (si is FolderItem folder)
                    Collect(folder.Children, acc);
            }
        }

        // --- Clash test creation -------------------------------------------

        public ClashTest CreateClashTestFromSets(
            SavedItem setA,
            SavedItem setB,
            ClashTestOptions opts,
            Document doc)
        {
            // Builds the selection sources before the transaction starts, then adds a test with
            // self-intersection off.
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (opts == null) throw new ArgumentNullException(nameof(opts));

            DocumentClashTests clashTests = doc.GetClash().TestsData;
            SelectionSourceCollection sourcesA = new SelectionSourceCollection();
            sourcesA.Add(doc.SelectionSets.CreateSelectionSource(setA));
            SelectionSourceCollection sourcesB = new SelectionSourceCollection();
            sourcesB.Add(doc.SelectionSets.CreateSelectionSource(setB));

            // Follows the same transaction pattern as CreateSelectionSets, committing only a
            // transaction it started itself.
            Transaction tx = doc.IsActiveTransaction ? null : doc.BeginTransaction("Create Clash Test From Sets");
            try
            {
                ClashTest result = AddAndConfigureTest(clashTests, opts.Name, opts.TestType, opts.Tolerance, sourcesA, sourcesB, selfIntersect: false);
                tx?.Commit();
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to create clash test from sets");
                throw;
            }
            finally
            {
                tx?.Dispose();
            }
        }

        public ClashMatrixResult CreateClashTestMatrix(
            IReadOnlyList<SavedItem> sets,
            ClashMatrixOptions opts,
            Document doc)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (sets == null) throw new ArgumentNullException(nameof(sets));
            if (opts == null) throw new ArgumentNullException(nameof(opts));

            ClashMatrixResult mresult = new ClashMatrixResult();
            DocumentClashTests clashTests = doc.GetClash().TestsData;

            // Existing names are compared case-insensitively and passed to the planner, which
            // decides conflicts from them.
            HashSet<string> existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SavedItem existing in NavCompat.GetTests(clashTests))
            {
                if (existing is ClashTest ct && !string.IsNullOrEmpty(ct.DisplayName))
                    existingNames.Add(ct.DisplayName);
            }

            // The planner sees only names. Its IndexA and IndexB index back into sets, so the
            // order of sets must not change between planning and building.
            List<ClashMatrixPlanItem> plan = ClashMatrixPlanner.Plan(
                sets.Select(s => s.DisplayName).ToList(),
                opts.IncludeSelfIntersection,
                existingNames,
                opts.Conflict);

            Transaction tx = doc.IsActiveTransaction ? null : doc.BeginTransaction("Create Clash Test Matrix");
            try
            {
                foreach (ClashMatrixPlanItem item in plan)
                {
                    try
                    {
                        if (item.WillSkip)
                        {
                            mresult.Skipped++;
                            continue;
                        }

                        // On overwrite, the old test is removed by name before the new one is
                        // added, so two tests never share the name.
                        bool overwrite = item.AlreadyExists && opts.Conflict == MatrixConflictMode.Overwrite;
                        if (overwrite)
                            RemoveClashTestByName(clashTests, item.Name);

                        SelectionSourceCollection sourcesA = new SelectionSourceCollection();
                        sourcesA.Add(doc.SelectionSets.CreateSelectionSource(sets[item.IndexA]));
                        // For a self-intersecting item sourcesB stays null, and
                        // AddAndConfigureTest reads it only when selfIntersect is false.
                        SelectionSourceCollection sourcesB = null;
                        if (!item.SelfIntersect)
                        {
                            sourcesB = new SelectionSourceCollection();
                            sourcesB.Add(doc.SelectionSets.CreateSelectionSource(sets[item.IndexB]));
                        }

                        ClashTest created = AddAndConfigureTest(
                            clashTests, item.Name, opts.TestType, opts.Tolerance,
                            sourcesA, sourcesB, item.SelfIntersect);

                        if (overwrite)
                        {
                            mresult.Overwritten++;
                            mresult.OverwrittenTestIds.Add(created.Guid);
                        }
                        else
                        {
                            mresult.Created++;
                            mresult.CreatedTestIds.Add(created.Guid);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing item is counted and its message recorded, and the other items
                        // still run and are committed.
                        mresult.Failed++;
                        mresult.Errors.Add(item.Name + ": " + ex.Message);
                        Logger.Error(ex, "Clash matrix item failed: {0}", item.Name);
                    }
                }
                tx?.Commit();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Clash matrix creation failed");
                throw;
            }
            finally
            {
                tx?.Dispose();
            }

            return mresult;
        }

        /// <summary>
        /// Removes only the first case-insensitive match.
        /// </summary>
        private static void RemoveClashTestByName(DocumentClashTests clashTests, string name)
        {
            foreach (SavedItem si in NavCompat.GetTests(clashTests))
            {
                if (si is ClashTest ct && string.Equals(ct.DisplayName, name, StringComparison.OrdinalIgnoreCase))
                {
                    NavCompat.RemoveClashTest(clashTests, ct);
                    return;
                }
            }
        }

        /// <summary>
        /// Adds a blank test carrying only type and tolerance, then finds it as the last test in
        /// the list. The selections are then applied by editing a copy and passing it to
        /// TestsEditTestFromCopy, and finally the name is set. The returned test is the document's
        /// instance, not the edited copy.
        /// </summary>
        internal static ClashTest AddAndConfigureTest(
            DocumentClashTests clashTests,
            string name,
            ClashTestType type,
            double tolerance,
            SelectionSourceCollection sourcesA,
            SelectionSourceCollection sourcesB,
            bool selfIntersect)
        {
            ClashTest t = new ClashTest { TestType = type, Tolerance = tolerance };
            NavCompat.AddClashTest(clashTests, t);

            SavedItemCollection tests = NavCompat.GetTests(clashTests);
            // Relies on the new test being appended at the end. If the list is empty or the last
            // entry is not a ClashTest, the method throws before any editing.
            ClashTest created = tests.Count > 0 ? tests[tests.Count - 1] as ClashTest : null;
            if (created == null)
                throw new InvalidOperationException("Could not locate the clash test just added for '" + name + "'.");

            try
            {
                ClashTest editable = created.CreateCopy() as ClashTest;
                editable.SelectionA.Selection.CopyFrom(sourcesA);
                if (selfIntersect)
                {
                    editable.SelectionA.SelfIntersect = true;
                }
                else
                {
                    editable.SelectionB.Selection.CopyFrom(sourcesB);
                }
                clashTests.TestsEditTestFromCopy(created, editable);
                clashTests.TestsEditDisplayName(created, name);
                return created;
            }
            catch
            {
                // Removes the blank test just added, so a failed configuration does not leave an
                // unnamed test behind. The original exception is then rethrown, and a failure to
                // remove is only logged as a warning.
                try { NavCompat.RemoveClashTest(clashTests, created); }
                catch (Exception ex) { Logger.Warn(ex, "Failed to remove orphan clash test for '{0}'", name); }
                throw;
            }
        }
    }
}
