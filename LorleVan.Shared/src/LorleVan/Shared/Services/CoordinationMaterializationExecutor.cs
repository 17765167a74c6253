/*
 * Compares a package of search-set and clash-test definitions, plus the artifacts a binding
 * records as installed, with the live Navisworks document, and repairs the document to match.
 * Preview observes every tracked artifact and any same-named untracked object, then passes them to
 * the planner. Readiness adds each live test's result status and definition drift. Apply carries
 * out the plan in one transaction: plain search sets first, then combined ones, then clash tests,
 * then removal of obsolete sets; it checks every touched artifact before committing. Artifacts are
 * keyed "set:<Key>" or "test:<RuleId>" and keep a native GUID and the JSON of their installed
 * definition, which later checks rebuild from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Models;
using LorleVan.Shared.SearchSets;
using Newtonsoft.Json;
namespace LorleVan.Shared.Services
{
    /// <summary>Observes and repairs published coordination objects inside the Navisworks session.</summary>
    public sealed class CoordinationMaterializationExecutor
    {
        /// <summary>
        /// Checks thread and document, expands the package's search scopes, observes the live state
        /// and lets the planner decide actions. A null binding means nothing is tracked, so
        /// observation can only report same-named objects as unmanaged.
        /// </summary>
        public CoordinationReconcilePlan Preview(CoordinationMaterializationPackage package, CoordinationProfileBinding binding, Document doc)
        {
            VerifyAccess(doc);
            if (package == null) throw new ArgumentNullException(nameof(package));
            package = CoordinationSearchScopes.Expand(package);
            // The artifact list is passed both to the planner and to Observe, so hashes and native
            // ids in the plan come from the same records.
            return CoordinationReconciliationPlanner.Plan(package, binding?.Artifacts, Observe(package, binding?.Artifacts, doc));
        }

        /// <summary>
        /// Gathers per-test facts and, when a package exists, a fresh plan, then leaves the verdict
        /// to the readiness evaluator. The package may be null here, unlike in Preview and Apply.
        /// </summary>
        public CoordinationReadinessResult Readiness(
            CoordinationMaterializationPackage package,
            CoordinationProfileBinding binding,
            Document doc,
            IEnumerable<Guid> includedTestIds,
            PublishSourceSummary currentSources = null)
        {
            VerifyAccess(doc);
            // Without a supplied source summary, one is built from the models currently loaded in
            // the document.
            if (currentSources == null)
            {
                var navisworksSources = CoordinationModelScanner.EnumerateSources(doc);
                currentSources = new PublishSourceSummary
                {
                    FederationIdentity = CoordinationModelScanner.FederationIdentity(doc, navisworksSources),
                    Sources = navisworksSources.Select(x => x.Descriptor).ToList()
                };
            }
            var artifacts = binding?.Artifacts ?? new List<CoordinationInstalledArtifact>();
            // Tracked clash tests by native GUID text, compared case-insensitively; when two
            // records share an id the first is kept, so ToDictionary does not throw on duplicates.
            var byId = artifacts.Where(x => x.Kind == CoordinationManagedArtifactKind.ClashTest && !string.IsNullOrWhiteSpace(x.NativeId))
                .GroupBy(x => x.NativeId, StringComparer.OrdinalIgnoreCase).Select(x => x.First()).ToDictionary(x => x.NativeId, StringComparer.OrdinalIgnoreCase);
            // Keys use the same "test:" prefix as artifact keys so a tracked record's Key finds
            // its definition. Two definitions with one RuleId make ToDictionary throw.
            var definitions = (package?.ClashTests ?? new List<CoordinationClashTestDefinition>()).ToDictionary(x => "test:" + x.RuleId, StringComparer.Ordinal);
            var tests = LiveTests(doc).Select(test =>
            {
                // Definition checks run only for tests that are both tracked and still defined in
                // the package; any other live test gets an empty issue list.
                var definitionIssues = byId.TryGetValue(test.Guid.ToString("D"), out var tracked) &&
                    definitions.TryGetValue(tracked.Key, out var definition)
                    ? TestDefinitionIssues(test, definition, artifacts, doc)
                    : new List<string>();
                return new CoordinationLiveTestReadiness
                {
                    TestId = test.Guid,
                    ResultsCurrent = string.Equals(test.Status.ToString(), "Complete", StringComparison.OrdinalIgnoreCase),
                    DefinitionIssues = definitionIssues
                };
            }).ToList();
            // Preview throws on a null package, so no plan is made without one.
            var plan = package == null ? null : Preview(package, binding, doc);
            return CoordinationReadinessEvaluator.Evaluate(package, binding, plan, tests, includedTestIds, currentSources);
        }

        /// <summary>
        /// Repairs the document per a freshly computed plan. Obsolete items are removed only when
        /// removeObsolete is set; otherwise they stay installed and stay in the returned artifact
        /// list. Any exception before commit leaves the transaction uncommitted.
        /// </summary>
        public CoordinationMaterializationApplyResult Apply(
            CoordinationMaterializationPackage package,
            CoordinationProfileBinding binding,
            Document doc,
            bool removeObsolete,
            Action<CoordinationMaterializationProgress> progress = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            VerifyAccess(doc);
            if (package == null) throw new ArgumentNullException(nameof(package));
            if (binding == null) throw new ArgumentNullException(nameof(binding));
            // A second transaction is not started while Navisworks already has one open.
            if (doc.IsActiveTransaction) throw new InvalidOperationException("Finish the current Navisworks operation before repairing the coordination setup.");
            package = CoordinationSearchScopes.Expand(package);
            var plan = Preview(package, binding, doc);
            // Starts as the binding's records keyed by Key and is updated after every install or
            // removal; combined searches and the final verification read from it, and it becomes
            // InstalledArtifacts. Duplicate keys make ToDictionary throw.
            var retained = (binding.Artifacts ?? new List<CoordinationInstalledArtifact>()).ToDictionary(x => x.Key, StringComparer.Ordinal);
            var result = new CoordinationMaterializationApplyResult { Plan = plan };
            var setDefs = (package.SearchSets ?? new List<CoordinationSearchSetDefinition>()).ToDictionary(x => "set:" + x.Key, StringComparer.Ordinal);
            var testDefs = (package.ClashTests ?? new List<CoordinationClashTestDefinition>()).ToDictionary(x => "test:" + x.RuleId, StringComparer.Ordinal);
            var touched = new HashSet<string>(StringComparer.Ordinal);
            // These two lists only size the progress totals; Remove items count only when
            // removeObsolete is set.
            var searchItems = plan.Items.Where(x => x.Kind == CoordinationManagedArtifactKind.SearchSet && (x.Action == CoordinationReconcileAction.Create || x.Action == CoordinationReconcileAction.Update || (removeObsolete && x.Action == CoordinationReconcileAction.Remove))).ToList();
            var testItems = plan.Items.Where(x => x.Kind == CoordinationManagedArtifactKind.ClashTest && (x.Action == CoordinationReconcileAction.Create || x.Action == CoordinationReconcileAction.Update || (removeObsolete && x.Action == CoordinationReconcileAction.Remove))).ToList();
            int completed = 0, searchCompleted = 0, testsCompleted = 0;
            // notify reads the counters through the closure, so each call reports their current
            // values. report checks cancellation first, so a cancelled token throws before the
            // next step and the transaction is never committed.
            Action<string> notify = phase => progress?.Invoke(new CoordinationMaterializationProgress { Phase = phase, Completed = completed, Total = searchItems.Count + testItems.Count, SearchSetsCompleted = searchCompleted, SearchSetsTotal = searchItems.Count, ClashTestsCompleted = testsCompleted, ClashTestsTotal = testItems.Count });
            Action<string> report = phase =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                notify(phase);
            };
            report("Preparing searches");
            // Plain searches, whose definitions have no branches, are built before the
            // transaction; combined ones wait because they refer to sets that may be installed in
            // this same run.
            var searchObjects = setDefs.Where(x => CoordinationSearchScopes.Branches(x.Value).Count == 0)
                .ToDictionary(x => x.Key, x => SearchSetBuilder.BuildSearch(CoordinationMaterializationMapper.ToSearchSet(x.Value), doc), StringComparer.Ordinal);
            using (var tx = doc.BeginTransaction("Repair LorleVan coordination setup"))
            {
                // Sorting on 0 for plain and 1 for combined installs every plain set first, so a
                // combined set built below can resolve its branch sets from retained. OrderBy is
                // stable, so the plan's order holds within each group.
                foreach (var item in plan.Items.Where(x => x.Kind == CoordinationManagedArtifactKind.SearchSet && (x.Action == CoordinationReconcileAction.Create || x.Action == CoordinationReconcileAction.Update)).OrderBy(x => CoordinationSearchScopes.Branches(setDefs[x.Key]).Count != 0 ? 1 : 0))
                {
                    report("Installing search sets");
                    var source = setDefs[item.Key];
                    // The folder is created if missing and kept only by GUID, since this code
                    // re-resolves every item by GUID after changing the tree.
                    var folderId = EnsureFolder(doc, source.Folder).Guid;
                    // A combined search is built at this point, after earlier iterations have put
                    // any newly installed branch sets into retained.
                    var selectionSet = new SelectionSet(searchObjects.TryGetValue(item.Key, out var prebuilt) ? prebuilt : BuildCombinedSearch(source, retained, doc)) { DisplayName = source.Name };
                    SelectionSet installed;
                    Guid installedId;
                    if (item.Action == CoordinationReconcileAction.Update)
                    {
                        // Update replaces the set in place: same parent, same index.
                        var existing = ResolveSelectionSet(doc, item.NativeId) ?? throw new InvalidOperationException("A managed search set disappeared during repair.");
                        var parent = existing.Parent ?? doc.SelectionSets.RootItem;
                        var parentId = parent.Guid;
                        // The root is matched by reference or by GUID; it is re-read directly,
                        // other parents by GUID.
                        bool rootParent = ReferenceEquals(parent, doc.SelectionSets.RootItem) || parent.Guid == doc.SelectionSets.RootItem.Guid;
                        var index = parent.Children.IndexOf(existing);
                        if (index < 0) throw new InvalidOperationException("Could not locate the managed search set for repair.");
                        // ReplaceWithCopy stores a copy, so the local selectionSet is not the
                        // installed item; the copy is read back from the same slot, e.g.
                        // Children[2] when the old set was the third child.
                        doc.SelectionSets.ReplaceWithCopy(parent, index, selectionSet);
                        parent = rootParent ? doc.SelectionSets.RootItem : doc.SelectionSets.ResolveGuid(parentId) as GroupItem;
                        installed = parent?.Children[index] as SelectionSet ?? throw new InvalidOperationException("Could not reacquire the replaced search set.");
                        installedId = installed.Guid;
                        // When the old set sat outside the target folder, it is moved to the end
                        // of that folder and found again by its GUID.
                        if (parent.Guid != folderId)
                        {
                            var targetFolder = doc.SelectionSets.ResolveGuid(folderId) as FolderItem ?? throw new InvalidOperationException("Managed search-set folder disappeared.");
                            doc.SelectionSets.Move(parent, index, targetFolder, targetFolder.Children.Count);
                            installed = ResolveSelectionSet(doc, installedId.ToString("D")) ?? throw new InvalidOperationException("Could not reacquire the moved search set.");
                        }
                        result.Updated++;
                    }
                    else
                    {
                        var folder = doc.SelectionSets.ResolveGuid(folderId) as FolderItem ?? throw new InvalidOperationException("Managed search-set folder disappeared.");
                        // The index is taken before AddCopy appends: with four children the new
                        // copy lands at index 4.
                        int childIndex = folder.Children.Count;
                        doc.SelectionSets.AddCopy(folder, selectionSet);
                        folder = doc.SelectionSets.ResolveGuid(folderId) as FolderItem;
                        installed = folder?.Children[childIndex] as SelectionSet ?? throw new InvalidOperationException("Could not reacquire the created search set.");
                        result.Created++;
                    }
                    // The new record keeps the installed GUID, the planned hash and the JSON of
                    // the source definition that IsInstalledSearchSetUnchanged later rebuilds
                    // from.
                    retained[item.Key] = Installed(item.Key, item.Kind, installed.Guid, item.DesiredDefinitionHash, source);
                    touched.Add(item.Key);
                    searchCompleted++; completed++;
                    report("Installing search sets");
                }
                // Tests run after all search sets are installed because their selections resolve
                // sets through retained.
                foreach (var item in plan.Items.Where(x => x.Kind == CoordinationManagedArtifactKind.ClashTest))
                {
                    if (item.Action == CoordinationReconcileAction.Conflict || item.Action == CoordinationReconcileAction.Unchanged) continue;
                    report("Installing clash tests");
                    // Obsolete tests are removed only on request; otherwise they are skipped and
                    // their records stay in retained.
                    if (item.Action == CoordinationReconcileAction.Remove)
                    {
                        if (removeObsolete)
                        {
                            var obsolete = ResolveClashTest(doc, item.NativeId) ?? throw new InvalidOperationException("An obsolete test disappeared during repair.");
                            NavCompat.RemoveClashTest(doc.GetClash().TestsData, obsolete);
                            // Removal is confirmed by looking the GUID up again.
                            if (ResolveClashTest(doc, item.NativeId) != null) throw new InvalidOperationException("The obsolete clash test was not removed.");
                            retained.Remove(item.Key); result.Removed++; testsCompleted++; completed++;
                            report("Installing clash tests");
                        }
                        continue;
                    }
                    var source = testDefs[item.Key];
                    var nativeId = item.NativeId;
                    if (item.Action == CoordinationReconcileAction.Create)
                    {
                        // A new test is found by comparing GUID sets before and after adding an
                        // empty test; Single throws unless exactly one new test appeared.
                        var before = new HashSet<Guid>(LiveTests(doc).Select(x => x.Guid));
                        NavCompat.AddClashTest(doc.GetClash().TestsData, new ClashTest());
                        nativeId = LiveTests(doc).Single(x => !before.Contains(x.Guid)).Guid.ToString("D");
                    }
                    // Created and updated tests are filled in the same way, from the package
                    // definition.
                    ConfigureTest(doc, nativeId, source, retained);
                    var live = ResolveClashTest(doc, nativeId) ?? throw new InvalidOperationException("Could not reacquire the repaired clash test.");
                    retained[item.Key] = Installed(item.Key, item.Kind, live.Guid, item.DesiredDefinitionHash, source);
                    touched.Add(item.Key);
                    if (item.Action == CoordinationReconcileAction.Update) result.Updated++; else result.Created++;
                    testsCompleted++; completed++;
                    report("Installing clash tests");
                }
                // Obsolete sets go after tests have been reconfigured. Sorting puts combined sets
                // (key 0) before plain ones (key 1), so a combined set is removed before the sets
                // it points at. Kinds come from the recorded JSON in retained.
                foreach (var item in plan.Items.Where(x => x.Kind == CoordinationManagedArtifactKind.SearchSet && x.Action == CoordinationReconcileAction.Remove).OrderBy(x => CoordinationSearchScopes.Branches(Deserialize<CoordinationSearchSetDefinition>(retained[x.Key].InstalledDefinitionJson)).Count == 0 ? 1 : 0))
                {
                    // The skip happens before report, so skipped items neither check cancellation
                    // nor send progress.
                    if (!removeObsolete) continue;
                    report("Removing obsolete search sets");
                    var obsolete = ResolveSelectionSet(doc, item.NativeId) ?? throw new InvalidOperationException("An obsolete search set disappeared during repair.");
                    // Either Remove returning false or the GUID still resolving counts as failure.
                    if (!doc.SelectionSets.Remove(obsolete) || ResolveSelectionSet(doc, item.NativeId) != null)
                        throw new InvalidOperationException("The obsolete search set was not removed.");
                    retained.Remove(item.Key); result.Removed++; searchCompleted++; completed++;
                    report("Removing obsolete search sets");
                }
                // Each touched artifact is checked by the same tests Observe uses, against the
                // records as they now stand, so the next Preview should report it unchanged. A
                // mismatch throws and Commit is never reached.
                report("Verifying installed artifacts");
                var allInstalled = retained.Values.ToList();
                foreach (var key in touched)
                {
                    var installedArtifact = retained[key];
                    bool ok = installedArtifact.Kind == CoordinationManagedArtifactKind.SearchSet
                        ? IsInstalledSearchSetUnchanged(installedArtifact, allInstalled, doc)
                        : IsInstalledClashTestUnchanged(installedArtifact, allInstalled, doc);
                    if (!ok) throw new InvalidOperationException("Repair verification failed for " + key + "; the transaction was rolled back.");
                }
                tx.Commit();
            }
            // Once committed, a late cancellation no longer throws: the result must reach the caller.
            notify("Installation complete");
            // Sorted by kind, then key ordinally, for a stable order.
            result.InstalledArtifacts = retained.Values.OrderBy(x => x.Kind).ThenBy(x => x.Key, StringComparer.Ordinal).ToList();
            // Only tests still defined in the package are reported as active; those touched in
            // this run are also reported as changed.
            foreach (var installedArtifact in result.InstalledArtifacts.Where(x => x.Kind == CoordinationManagedArtifactKind.ClashTest && testDefs.ContainsKey(x.Key)))
            {
                var test = ResolveClashTest(doc, installedArtifact.NativeId);
                if (test == null) continue;
                result.ActiveClashTestIds.Add(test.Guid);
                if (touched.Contains(installedArtifact.Key)) result.ChangedClashTestIds.Add(test.Guid);
            }
            return result;
        }

        /// <summary>
        /// Edits the live test through a copy: type, tolerance and selections are set on the copy,
        /// the copy is applied, and the name is set in a separate step. Each selection holds one
        /// saved set as its source rather than explicit items. After each step the test is looked
        /// up again by GUID to confirm it kept its identity.
        /// </summary>
        private static void ConfigureTest(Document doc, string nativeId, CoordinationClashTestDefinition source, IReadOnlyDictionary<string, CoordinationInstalledArtifact> installed)
        {
            var live = ResolveClashTest(doc, nativeId) ?? throw new InvalidOperationException("The managed clash test disappeared during repair.");
            var copy = live.CreateCopy() as ClashTest ?? throw new InvalidOperationException("Could not copy the managed clash test for repair.");
            copy.TestType = source.DetectionType == ClashDetectionType.Clearance ? ClashTestType.Clearance : ClashTestType.Hard;
            copy.Tolerance = source.ToleranceMeters;
            // Sources throws when the set key has no resolvable installed set.
            copy.SelectionA.Selection.CopyFrom(Sources(doc, ResolveInstalledSet(doc, installed, "set:" + source.SetAKey)));
            copy.SelectionA.SelfIntersect = source.SelfIntersect;
            // A self-intersecting test leaves Selection B empty and sets the flag only on A.
            copy.SelectionB.Selection.CopyFrom(source.SelfIntersect ? new SelectionSourceCollection() : Sources(doc, ResolveInstalledSet(doc, installed, "set:" + source.SetBKey)));
            copy.SelectionB.SelfIntersect = false;
            doc.GetClash().TestsData.TestsEditTestFromCopy(live, copy);
            live = ResolveClashTest(doc, nativeId) ?? throw new InvalidOperationException("Editing a managed test unexpectedly changed its identity.");
            doc.GetClash().TestsData.TestsEditDisplayName(live, source.Name);
            if (ResolveClashTest(doc, nativeId) == null) throw new InvalidOperationException("Renaming a managed test unexpectedly changed its identity.");
        }

        /// <summary>
        /// Builds one observation per tracked artifact still present and one per same-named
        /// untracked object. Tracked artifacts that no longer resolve produce no entry, which the
        /// planner receives as absence.
        /// </summary>
        private static IEnumerable<CoordinationObservedArtifact> Observe(CoordinationMaterializationPackage package, IEnumerable<CoordinationInstalledArtifact> installed, Document doc)
        {
            var trackedList = (installed ?? Enumerable.Empty<CoordinationInstalledArtifact>()).ToList();
            var result = new List<CoordinationObservedArtifact>();
            foreach (var tracked in trackedList)
            {
                var set = tracked.Kind == CoordinationManagedArtifactKind.SearchSet ? ResolveSelectionSet(doc, tracked.NativeId) : null;
                if (set != null || (tracked.Kind != CoordinationManagedArtifactKind.SearchSet && ResolveClashTest(doc, tracked.NativeId) != null))
                {
                    bool unchanged = tracked.Kind == CoordinationManagedArtifactKind.SearchSet
                        ? IsInstalledSearchSetUnchanged(tracked, trackedList, doc)
                        : IsInstalledClashTestUnchanged(tracked, trackedList, doc);

                    var observed = new CoordinationObservedArtifact { Key = tracked.Key, Kind = tracked.Kind, NativeId = tracked.NativeId,
                        DefinitionHash = unchanged ? tracked.InstalledDefinitionHash : "modified:" + tracked.NativeId };
                    if (set != null)
                    {
                        // Lists live tests and other saved searches that point at this set or at
                        // any folder above it.
                        observed.ReferencedByTestIds = LiveTests(doc).Where(x => ReferencesSetOrAncestor(doc, x.SelectionA.Selection, set) || ReferencesSetOrAncestor(doc, x.SelectionB.Selection, set)).Select(x => x.Guid.ToString("D")).ToList();
                        observed.ReferencedBySearchSetIds = SavedSets(doc.SelectionSets.RootItem).Where(x => x.Guid != set.Guid && x.HasSearch && ReferencesSetOrAncestor(doc, x.Search.Selection, set)).Select(x => x.Guid.ToString("D")).ToList();
                    }
                    result.Add(observed);
                }
            }
            // An untracked set counts only when it sits in the definition's folder, matches the
            // name ignoring case and is not the tracked GUID; at most one per definition is
            // reported, as "unmanaged".
            foreach (var source in package.SearchSets ?? new List<CoordinationSearchSetDefinition>())
            {
                var key = "set:" + source.Key;
                var tracked = trackedList.FirstOrDefault(x => x.Key == key);
                var folder = FindFolder(doc, source.Folder);
                var managed = folder?.Children.Cast<SavedItem>().OfType<SelectionSet>().FirstOrDefault(x => string.Equals(x.DisplayName, source.Name, StringComparison.OrdinalIgnoreCase) && !string.Equals(x.Guid.ToString("D"), tracked?.NativeId, StringComparison.OrdinalIgnoreCase));
                if (managed != null) result.Add(new CoordinationObservedArtifact { Key = key, Kind = CoordinationManagedArtifactKind.SearchSet, NativeId = managed.Guid.ToString("D"), DefinitionHash = "unmanaged" });
            }
            foreach (var source in package.ClashTests ?? new List<CoordinationClashTestDefinition>())
            {
                var key = "test:" + source.RuleId;
                var tracked = trackedList.FirstOrDefault(x => x.Key == key);
                // Clash tests are matched by name over the whole live list, excluding the tracked
                // GUID.
                var test = LiveTests(doc).FirstOrDefault(x => string.Equals(x.DisplayName, source.Name, StringComparison.OrdinalIgnoreCase) && !string.Equals(x.Guid.ToString("D"), tracked?.NativeId, StringComparison.OrdinalIgnoreCase));
                if (test != null) result.Add(new CoordinationObservedArtifact { Key = key, Kind = CoordinationManagedArtifactKind.ClashTest, NativeId = test.Guid.ToString("D"), DefinitionHash = "unmanaged" });
            }
            return result;
        }

        /// <summary>
        /// Compares each source in the selection, one at a time, with a source made from the set,
        /// then its parent, up to the root. For a set inside folder F, a selection whose source is
        /// F returns true.
        /// </summary>
        private static bool ReferencesSetOrAncestor(Document doc, Selection selection, SelectionSet set)
        {
            // A selection with no saved sources cannot reference the set.
            if (!selection.HasSelectionSources) return false;
            var selected = selection.SelectionSources;
            if (selected.Count == 0) return false;
            for (SavedItem current = set; current != null; current = current.Parent)
            {
                var source = new SelectionSourceCollection();
                source.Add(doc.SelectionSets.CreateSelectionSource(current));
                foreach (SelectionSource item in selected)
                {
                    var one = new SelectionSourceCollection(); one.Add(item);
                    if (one.ValueEquals(source)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Yields sets depth-first, descending into every group so nested folders are included.
        /// </summary>
        private static IEnumerable<SelectionSet> SavedSets(GroupItem parent)
        {
            foreach (SavedItem item in parent.Children)
            {
                if (item is SelectionSet set) yield return set;
                if (item is GroupItem group) foreach (var child in SavedSets(group)) yield return child;
            }
        }

        /// <summary>
        /// Rebuilds the expected search from the recorded JSON, not the current package, and
        /// accepts three encodings: with display names, without them, and the legacy source-scope
        /// form. Name and parent folder name must match exactly. A definition that cannot be read
        /// or built counts as changed.
        /// </summary>
        private static bool IsInstalledSearchSetUnchanged(CoordinationInstalledArtifact item, IEnumerable<CoordinationInstalledArtifact> installed, Document doc)
        {
            var source = Deserialize<CoordinationSearchSetDefinition>(item.InstalledDefinitionJson);
            var set = ResolveSelectionSet(doc, item.NativeId);
            if (source == null || set == null) return false;
            Search expected;
            try
            {
                expected = CoordinationSearchScopes.Branches(source).Count == 0
                    ? SearchSetBuilder.BuildSearch(CoordinationMaterializationMapper.ToSearchSet(source), doc)
                    : BuildCombinedSearch(source, installed.ToDictionary(x => x.Key, StringComparer.Ordinal), doc);
            }
            catch (InvalidOperationException) { return false; }
            var combined = new SelectionSet(expected) { DisplayName = source.Name };
            if (!string.Equals(set.DisplayName, source.Name, StringComparison.Ordinal) ||
                !string.Equals(set.Parent?.DisplayName, FolderName(source.Folder), StringComparison.Ordinal)) return false;
            if (set.ValueEquals(combined)) return true;
            var idExpected = CoordinationSearchScopes.Branches(source).Count == 0
                ? SearchSetBuilder.BuildSearch(CoordinationMaterializationMapper.ToSearchSet(source), doc, false)
                : BuildCombinedSearchWithLabels(source, installed.ToDictionary(x => x.Key, StringComparer.Ordinal), doc, false);
            if (set.ValueEquals(new SelectionSet(idExpected) { DisplayName = source.Name })) return true;
            var oldExpected = SearchSetBuilder.TryBuildLegacySourceScopeSearch(CoordinationMaterializationMapper.ToSearchSet(source), doc);
            return oldExpected != null && set.ValueEquals(new SelectionSet(oldExpected) { DisplayName = source.Name });
        }

        private static Search BuildCombinedSearch(CoordinationSearchSetDefinition source, IReadOnlyDictionary<string, CoordinationInstalledArtifact> installed, Document doc)
        {
            return BuildCombinedSearchWithLabels(source, installed, doc, true);
        }

        /// <summary>
        /// Builds one selection source per branch set, clears each group's source, level and
        /// whole-source scoping, and uses the branch sets as the search selection with Locations
        /// set to Self. includeDisplayNames is passed on to SearchSetBuilder.
        /// </summary>
        private static Search BuildCombinedSearchWithLabels(CoordinationSearchSetDefinition source, IReadOnlyDictionary<string, CoordinationInstalledArtifact> installed, Document doc, bool includeDisplayNames)
        {
            var sources = new SelectionSourceCollection();
            foreach (var branch in CoordinationSearchScopes.Branches(source))
            {
                // A branch set not yet installed, or no longer resolvable, throws;
                // IsInstalledSearchSetUnchanged catches this as "changed".
                var set = ResolveInstalledSet(doc, installed, "set:" + branch.Key) ?? throw new InvalidOperationException("A scoped filter for " + source.Name + " is missing. Refresh the setup preview.");
                sources.Add(doc.SelectionSets.CreateSelectionSource(set));
            }
            // A definition with no branches is not a combined search and is refused.
            if (sources.Count == 0) throw new InvalidOperationException("A combined search must have scoped filters.");
            var definition = CoordinationMaterializationMapper.ToSearchSet(source);
            // Source and level scoping are cleared from the groups because the branch sets supply
            // the scope through the selection.
            foreach (var group in definition.Groups) { group.SourceId = null; group.LevelIdentity = null; group.WholeSource = false; }
            var search = SearchSetBuilder.BuildSearch(definition, doc, includeDisplayNames);
            search.Locations = SearchLocations.Self;
            search.Selection.CopyFrom(sources);
            return search;
        }

        /// <summary>
        /// True only when the recorded definition parses, the test still exists and no definition
        /// issue is found.
        /// </summary>
        private static bool IsInstalledClashTestUnchanged(CoordinationInstalledArtifact item, IReadOnlyList<CoordinationInstalledArtifact> installed, Document doc)
        {
            var source = Deserialize<CoordinationClashTestDefinition>(item.InstalledDefinitionJson);
            var live = ResolveClashTest(doc, item.NativeId);
            return source != null && live != null && TestDefinitionIssues(live, source, installed, doc).Count == 0;
        }

        /// <summary>
        /// Returns readable mismatches between the live test and the definition; an empty list
        /// means they agree. Tolerance is compared within 1e-9, and Selection B must never be
        /// self-intersecting.
        /// </summary>
        private static List<string> TestDefinitionIssues(ClashTest live, CoordinationClashTestDefinition source, IEnumerable<CoordinationInstalledArtifact> installed, Document doc)
        {
            var issues = new List<string>();
            // Duplicate artifact keys would make ToDictionary throw.
            var byKey = installed.ToDictionary(x => x.Key, StringComparer.Ordinal);
            if (!string.Equals(live.DisplayName, source.Name, StringComparison.Ordinal)) issues.Add("The managed test name differs from the matrix.");
            var type = source.DetectionType == ClashDetectionType.Clearance ? ClashTestType.Clearance : ClashTestType.Hard;
            if (live.TestType != type) issues.Add("The detection type differs from the matrix.");
            if (Math.Abs(live.Tolerance - source.ToleranceMeters) > 0.000000001) issues.Add("The tolerance differs from the matrix.");
            if (live.SelectionA.SelfIntersect != source.SelfIntersect || live.SelectionB.SelfIntersect) issues.Add("Self-intersection differs from the matrix.");
            if (!SelectionMatches(doc, live.SelectionA.Selection, ResolveInstalledSet(doc, byKey, "set:" + source.SetAKey)))
                issues.Add("Selection A is no longer linked to the expected saved search set.");
            if (!source.SelfIntersect && !SelectionMatches(doc, live.SelectionB.Selection, ResolveInstalledSet(doc, byKey, "set:" + source.SetBKey)))
                issues.Add("Selection B is no longer linked to the expected saved search set.");
            // For a self-intersecting test, Selection B passes when clear or when it holds an
            // empty source collection.
            if (source.SelfIntersect && !live.SelectionB.Selection.IsClear &&
                (!live.SelectionB.Selection.HasSelectionSources || live.SelectionB.Selection.SelectionSources.Count != 0))
                issues.Add("The self-intersection test has an unexpected Selection B.");
            return issues;
        }

        /// <summary>
        /// A match needs an existing set and a selection made only of saved sources, with no
        /// explicit items, equal to the single source for that set. A missing set gives false
        /// instead of letting Sources throw.
        /// </summary>
        private static bool SelectionMatches(Document doc, Selection selection, SelectionSet set)
        {
            return set != null && selection.HasSelectionSources && !selection.HasExplicitSelection && selection.SelectionSources.ValueEquals(Sources(doc, set));
        }

        private static SelectionSourceCollection Sources(Document doc, SelectionSet set)
        {
            if (set == null) throw new InvalidOperationException("A required managed search set is missing.");
            var result = new SelectionSourceCollection();
            result.Add(doc.SelectionSets.CreateSelectionSource(set));
            return result;
        }

        /// <summary>
        /// The GUID is stored in "D" form, which the resolvers parse back; the definition object is
        /// serialized as it stands.
        /// </summary>
        private static CoordinationInstalledArtifact Installed(string key, CoordinationManagedArtifactKind kind, Guid nativeId, string hash, object definition)
        {
            return new CoordinationInstalledArtifact { Key = key, Kind = kind, NativeId = nativeId.ToString("D"), InstalledDefinitionHash = hash, InstalledDefinitionJson = JsonConvert.SerializeObject(definition) };
        }

        /// <summary>
        /// Blank or unparseable JSON yields null, which every caller treats as a changed or missing
        /// definition.
        /// </summary>
        private static T Deserialize<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return JsonConvert.DeserializeObject<T>(json); } catch { return null; }
        }

        /// <summary>
        /// Only top-level folders are considered; a missing one is created with the normalized name
        /// and then found again by name.
        /// </summary>
        private static FolderItem EnsureFolder(Document doc, string name)
        {
            var existing = FindFolder(doc, name);
            if (existing != null) return existing;
            doc.SelectionSets.AddCopy(new FolderItem { DisplayName = FolderName(name) });
            return FindFolder(doc, name) ?? throw new InvalidOperationException("Could not create the managed LorleVan search-set folder.");
        }

        private static string FolderName(string name)
        {
            // A blank folder name maps to "LorleVan", so creating and finding folders agree.
            return string.IsNullOrWhiteSpace(name) ? "LorleVan" : name;
        }

        /// <summary>
        /// Searches only the root's direct children for an exact, case-sensitive name and takes the
        /// first match.
        /// </summary>
        private static FolderItem FindFolder(Document doc, string name)
        {
            return doc.SelectionSets.RootItem.Children.Cast<SavedItem>().OfType<FolderItem>()
                .FirstOrDefault(x => string.Equals(x.DisplayName, FolderName(name), StringComparison.Ordinal));
        }

        private static SelectionSet ResolveSelectionSet(Document doc, string nativeId)
        {
            Guid guid;
            // Text that is not a GUID, including null, resolves to nothing.
            return Guid.TryParse(nativeId, out guid) ? doc.SelectionSets.ResolveGuid(guid) as SelectionSet : null;
        }

        /// <summary>
        /// Null when the key is not recorded or its set no longer resolves.
        /// </summary>
        private static SelectionSet ResolveInstalledSet(Document doc, IReadOnlyDictionary<string, CoordinationInstalledArtifact> installed, string key)
        {
            CoordinationInstalledArtifact item;
            if (!installed.TryGetValue(key, out item)) return null;
            return ResolveSelectionSet(doc, item.NativeId);
        }

        /// <summary>
        /// Returns a fresh list each call and keeps only ClashTest entries, so callers query again
        /// after every edit.
        /// </summary>
        private static List<ClashTest> LiveTests(Document doc)
        {
            return NavCompat.GetTests(doc.GetClash().TestsData).Cast<SavedItem>().OfType<ClashTest>().ToList();
        }

        private static ClashTest ResolveClashTest(Document doc, string nativeId)
        {
            Guid id;
            // Linear search over a new snapshot of the tests; non-GUID text yields null.
            return Guid.TryParse(nativeId, out id) ? LiveTests(doc).FirstOrDefault(x => x.Guid == id) : null;
        }

        /// <summary>
        /// Requires a document, the WPF dispatcher thread when a WPF application exists, and an STA
        /// thread in every case.
        /// </summary>
        private static void VerifyAccess(Document doc)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            System.Windows.Application.Current?.Dispatcher.VerifyAccess();
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA) throw new InvalidOperationException("Coordination setup must be observed and repaired on the Navisworks UI thread.");
        }
    }
}
