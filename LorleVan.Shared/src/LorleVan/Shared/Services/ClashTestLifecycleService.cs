/*
 * Lists, creates, edits and runs Navisworks clash tests, and turns each test into a snapshot for
 * the UI. Saved sets come from SearchSetService and are sorted by their folder path. They are used
 * two ways: to build selection sources when saving, and to match a test's current selections back
 * to a named set when taking a snapshot. Save validates the draft against the document's existing
 * tests, then either adds a new configured test or edits a copy of an existing one and writes it
 * back. It opens its own transaction only when none is active. After a save or a run, the test is
 * looked up again by Guid before its snapshot is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorleVan.Shared.Helpers;
using NLog;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
namespace LorleVan.Shared.Services
{
    public sealed class ClashTestLifecycleService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Source of the document's saved sets; the constructors make sure it is never null.
        /// </summary>
        private readonly SearchSetService _searchSets;

        public ClashTestLifecycleService()
            : this(new SearchSetService()) {}

        public ClashTestLifecycleService(SearchSetService searchSets) =>
            _searchSets = searchSets ?? throw new ArgumentNullException(nameof(searchSets));

        /// <summary>
        /// Each saved set becomes an option holding its Guid, name, " / "-joined folder path and
        /// the item itself. Options are sorted by that path, ignoring case under the current
        /// culture, so sets in the same folder sit together.
        /// </summary>
        public IReadOnlyList<ClashTestSavedSetOption> LoadSavedSets(Document doc)
        {
            if (doc == null)
                throw new ArgumentNullException(nameof(doc));

            return _searchSets.GetSavedSets(doc)
                .Select(x => new ClashTestSavedSetOption
                {
                    Id = x.Guid,
                    Name = x.DisplayName,
                    DisplayPath = BuildPath(x),
                    Item = x
                })
                .OrderBy(x => x.DisplayPath, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Keys are the ClashTestType enum names in ordinal order; Save parses a key back ignoring
        /// case, so these names round-trip.
        /// </summary>
        public IReadOnlyList<string> LoadTestTypes() =>
            Enum.GetNames(typeof(ClashTestType))
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToList();

        /// <summary>
        /// The saved sets are loaded once and shared by every test's snapshot. Items that are not
        /// ClashTest are dropped by OfType.
        /// </summary>
        public IReadOnlyList<ClashTestDefinitionSnapshot> LoadTests(Document doc)
        {
            if (doc == null)
                throw new ArgumentNullException(nameof(doc));

            var sets = LoadSavedSets(doc);
            return NavCompat.GetTests(doc.GetClash().TestsData)
                .Cast<SavedItem>()
                .OfType<ClashTest>()
                .Select(x => Snapshot(doc, x, sets))
                .ToList();
        }

        public ClashTestDefinitionSnapshot Save(Document doc, ClashTestDefinitionDraft draft)
        {
            if (doc == null)
                throw new ArgumentNullException(nameof(doc));
            if (draft == null)
                throw new ArgumentNullException(nameof(draft));

            // The validator sees every existing test so it can catch duplicate names. Only the
            // first issue is reported, turned into a localized message by Describe.
            var validation = ClashTestDefinitionValidator.Validate(draft, LoadTests(doc));
            if (!validation.IsValid)
                throw new InvalidOperationException(Describe(validation.Issues[0].Code));

            // The key is parsed ignoring case; a key that is not a ClashTestType name fails here
            // even if validation passed.
            if (!Enum.TryParse(draft.TestTypeKey, true, out ClashTestType testType))
                throw new InvalidOperationException(L("ClashTestManager_TestTypeUnsupported"));

            var sets = LoadSavedSets(doc);
            // When a caller already has a transaction open, Save joins it instead of nesting. The
            // transaction stays null, so the Commit and Dispose calls below do nothing and the
            // outer owner controls the change.
            var ownTransaction = !doc.IsActiveTransaction;
            var transaction = ownTransaction
                ? doc.BeginTransaction(draft.Id.HasValue ? L("ClashTestManager_TransactionEdit") : L("ClashTestManager_TransactionCreate"))
                : null;

            try
            {
                var tests = doc.GetClash().TestsData;
                ClashTest target;
                Guid targetId;

                // New test: set A is always resolved. Set B is resolved only when the test is not
                // self-intersecting, so a missing B set cannot fail a self-intersection test.
                // Sources throws when a set Id matches no loaded option.
                if (!draft.Id.HasValue)
                {
                    var setA = Sources(doc, ResolveSet(sets, draft.SetAId));
                    var setB = draft.SelfIntersect ? null : Sources(doc, ResolveSet(sets, draft.SetBId));
                    target = SearchSetService.AddAndConfigureTest(
                        tests,
                        validation.NormalizedName,
                        testType,
                        draft.ToleranceMeters,
                        setA,
                        setB,
                        draft.SelfIntersect);
                    targetId = target.Guid;
                }
                else
                {
                    // Existing test: type, tolerance and selections are changed on a copy, which
                    // TestsEditTestFromCopy writes over the live test. The name is set by a
                    // separate call afterwards.
                    target = ResolveTest(tests, draft.Id.Value)
                             ?? throw new InvalidOperationException(L("ClashTestManager_TestMissing"));
                    targetId = target.Guid;
                    var copy = target.CreateCopy() as ClashTest
                               ?? throw new InvalidOperationException(L("ClashTestManager_CopyFailed"));
                    copy.TestType = testType;
                    copy.Tolerance = draft.ToleranceMeters;
                    // When the draft cannot edit selections, the copy keeps the test's current
                    // sources, which Snapshot may then report as complex or missing.
                    if (draft.CanEditSelections)
                    {
                        copy.SelectionA.Selection.CopyFrom(Sources(doc, ResolveSet(sets, draft.SetAId)));
                        copy.SelectionA.SelfIntersect = draft.SelfIntersect;
                        // For self-intersection, selection B is overwritten with an empty
                        // collection rather than left holding an earlier set.
                        if (draft.SelfIntersect)
                            copy.SelectionB.Selection.CopyFrom(new SelectionSourceCollection());
                        else
                            copy.SelectionB.Selection.CopyFrom(Sources(doc, ResolveSet(sets, draft.SetBId)));
                    }
                    tests.TestsEditTestFromCopy(target, copy);
                    tests.TestsEditDisplayName(target, validation.NormalizedName);
                }

                // Commit runs before the lookup, so the returned snapshot shows the committed
                // test. The test is found again by Guid instead of reusing target, and the saved
                // sets are reloaded.
                transaction?.Commit();
                var saved = ResolveTest(tests, targetId)
                            ?? throw new InvalidOperationException(L("ClashTestManager_TestMissing"));
                return Snapshot(doc, saved, LoadSavedSets(doc));
            }
            catch (Exception error)
            {
                // Failures are logged and rethrown with their original stack.
                Logger.Error(error, "Saving clash test failed");
                throw;
            }
            finally
            {
                // Runs whether or not Commit was reached.
                transaction?.Dispose();
            }
        }

        /// <summary>
        /// The mutation policy gets a Guid resolver and the native run call. The test it hands back
        /// is snapshotted with freshly loaded sets; when it hands back null, Run returns null.
        /// </summary>
        public ClashTestDefinitionSnapshot Run(Document doc, Guid id)
        {
            if (doc == null)
                throw new ArgumentNullException(nameof(doc));
            var tests = doc.GetClash().TestsData;
            var refreshed = ClashTestNativeMutationPolicy.RunAndReacquire(
                id,
                value => ResolveTest(tests, value),
                live => tests.TestsRunTest(live));
            return refreshed != null ? Snapshot(doc, refreshed, LoadSavedSets(doc)) : null;
        }

        /// <summary>
        /// Builds snapshots for every test and returns the first with this id, or null when none
        /// matches.
        /// </summary>
        public ClashTestDefinitionSnapshot Find(Document doc, Guid id) =>
            LoadTests(doc).FirstOrDefault(x => x.Id == id);

        private static ClashTestDefinitionSnapshot Snapshot(
            Document doc,
            ClashTest test,
            IReadOnlyList<ClashTestSavedSetOption> sets)
        {
            // Set B is not matched for a self-intersecting test, and hasB is forced true for it.
            // Example: self-intersect with A matched gives hasA true, hasB true, a present and b
            // null, all passed to the classifier.
            var a = MatchSet(doc, test.SelectionA.Selection.SelectionSources, sets);
            var b = test.SelectionA.SelfIntersect ? null : MatchSet(doc, test.SelectionB.Selection.SelectionSources, sets);
            // ?.Count > 0 is false when SelectionSources is null, so a null collection counts as
            // empty.
            var hasA = test.SelectionA.Selection.SelectionSources?.Count > 0;
            var hasB = test.SelectionA.SelfIntersect || test.SelectionB.Selection.SelectionSources?.Count > 0;
            var kind = ClashTestSelectionClassifier.Classify(
                test.SelectionA.SelfIntersect,
                hasA,
                hasB,
                a != null,
                b != null);

            // Results are counted one level down. A group adds one to groupCount and its direct
            // children to resultCount; a loose result adds one. Example: groups of 3 and 4 plus 5
            // ungrouped results give groupCount 2 and resultCount 12.
            int groupCount = 0, resultCount = 0;
            foreach (SavedItem child in test.Children)
            {
                if (child is ClashResultGroup group)
                {
                    groupCount++;
                    resultCount += group.Children.Count;
                }
                else if (child is ClashResult)
                {
                    resultCount++;
                }
            }

            // When a set name is unmatched, the summary falls back to a localized generic set name
            // for self-intersection, or to "A"/"B" for a pair.
            return new ClashTestDefinitionSnapshot
            {
                Id = test.Guid,
                Name = test.DisplayName,
                TestTypeKey = test.TestType.ToString(),
                ToleranceMeters = test.Tolerance,
                SetAId = a?.Id,
                SetBId = b?.Id,
                SetAName = a?.Name,
                SetBName = b?.Name,
                SelfIntersect = test.SelectionA.SelfIntersect,
                SelectionKind = kind,
                SelectionSummary = kind == ClashTestSelectionKind.SelfIntersection
                    ? Lf("ClashTestManager_SelectionSelf", a?.Name ?? L("ClashTestManager_SavedSet"))
                    : kind == ClashTestSelectionKind.SavedSetPair
                        ? Lf("ClashTestManager_SelectionPair", a?.Name ?? "A", b?.Name ?? "B")
                        : kind == ClashTestSelectionKind.Missing
                            ? L("ClashTestManager_SelectionMissing")
                            : L("ClashTestManager_SelectionComplex"),
                Status = test.Status.ToString(),
                LastRun = test.LastRun,
                ResultCount = resultCount,
                GroupCount = groupCount,
                CanRun = true
            };
        }

        private static string L(string key) => Localization.LocalizationHelper.GetString(key);

        private static string Lf(string key, params object[] args) =>
            Localization.LocalizationHelper.GetFormattedString(key, args);

        /// <summary>
        /// Each candidate is built into a one-source collection and compared by value with the
        /// test's sources; the first equal candidate wins. A candidate that throws while being
        /// built is skipped, and a null source collection matches nothing.
        /// </summary>
        private static ClashTestSavedSetOption MatchSet(
            Document doc,
            SelectionSourceCollection actual,
            IReadOnlyList<ClashTestSavedSetOption> sets)
        {
            if (actual == null)
                return null;
            foreach (var candidate in sets)
            {
                try
                {
                    var expected = Sources(doc, candidate.Item);
                    if (actual.ValueEquals(expected))
                        return candidate;
                }
                catch
                {
                    /* Treat inaccessible saved sets as other/complex. */
                }
            }

            return null;
        }

        /// <summary>
        /// Wraps one saved item as a single selection source. A null item (an unknown or absent set
        /// id) becomes a localized error here.
        /// </summary>
        private static SelectionSourceCollection Sources(Document doc, SavedItem item)
        {
            if (item == null)
                throw new InvalidOperationException(L("ClashTestManager_SetMissing"));
            var collection = new SelectionSourceCollection();
            collection.Add(doc.SelectionSets.CreateSelectionSource(item));
            return collection;
        }

        /// <summary>
        /// Returns null for a null id or an id missing from the loaded options; Sources then turns
        /// that null into an error.
        /// </summary>
        private static SavedItem ResolveSet(
            IEnumerable<ClashTestSavedSetOption> sets,
            Guid? id) =>
            id.HasValue ? sets.FirstOrDefault(x => x.Id == id.Value)?.Item : null;

        private static ClashTest ResolveTest(DocumentClashTests tests, Guid id) =>
            NavCompat.GetTests(tests)
                .Cast<SavedItem>()
                .OfType<ClashTest>()
                .FirstOrDefault(x => x.Guid == id);

        /// <summary>
        /// Walks up from the item to just below the root (the item with no parent), pushing each
        /// non-blank name. The stack reverses them so the path reads root first. Example: set
        /// "Pipes" inside folder "MEP" gives "MEP / Pipes".
        /// </summary>
        private static string BuildPath(SavedItem item)
        {
            var parts = new Stack<string>();
            for (var current = item; current != null && current.Parent != null; current = current.Parent)
            {
                if (!string.IsNullOrWhiteSpace(current.DisplayName))
                    parts.Push(current.DisplayName);
            }

            return string.Join(" / ", parts);
        }

        /// <summary>
        /// Codes not listed here map to a generic incomplete message.
        /// </summary>
        private static string Describe(ClashTestDefinitionIssueCode code)
        {
            switch (code)
            {
                case ClashTestDefinitionIssueCode.MissingName:
                    return L("ClashTestManager_ValidationMissingName");
                case ClashTestDefinitionIssueCode.DuplicateName:
                    return L("ClashTestManager_ValidationDuplicateName");
                case ClashTestDefinitionIssueCode.MissingTestType:
                    return L("ClashTestManager_ValidationMissingType");
                case ClashTestDefinitionIssueCode.InvalidTolerance:
                    return L("ClashTestManager_ValidationTolerance");
                case ClashTestDefinitionIssueCode.MissingSetA:
                    return L("ClashTestManager_ValidationMissingSetA");
                case ClashTestDefinitionIssueCode.MissingSetB:
                    return L("ClashTestManager_ValidationMissingSetB");
                case ClashTestDefinitionIssueCode.SelectionsMustDiffer:
                    return L("ClashTestManager_ValidationSelectionsDiffer");
                default:
                    return L("ClashTestManager_ValidationIncomplete");
            }
        }
    }
}
