using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using IxlaZo.Shared.Models;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Localization;
using LorleVan.Shared.RunPublish;
using LorleVan.Shared.Services;

namespace LorleVan.Shared.Windows
{
    /// <summary>
    /// The clash test manager's work on the document: list the (scoped) native tests, create, edit,
    /// copy and delete them through ClashTestLifecycleService, and run a queue of them. Every
    /// change holds RunPublishOperationGate, so it cannot interleave with another LorleVan operation.
    /// </summary>
    public sealed class ClashTestManagerPresenter
    {
        private readonly ClashTestLifecycleService _service;
        private readonly HashSet<Guid> _scope;
        private List<string> _allNames = new List<string>();

        public ClashTestManagerPresenter(ClashTestManagerOptions options, ClashTestLifecycleService service = null)
        {
            Options = options ?? new ClashTestManagerOptions();
            _service = service ?? new ClashTestLifecycleService();
            _scope = Options.ScopeTestIds == null ? null : new HashSet<Guid>(Options.ScopeTestIds);
        }

        public ClashTestManagerOptions Options { get; }
        public IReadOnlyList<ClashTestDefinitionSnapshot> Tests { get; private set; } = new List<ClashTestDefinitionSnapshot>();
        public IReadOnlyList<ClashTestSavedSetOption> SavedSets { get; private set; } = new List<ClashTestSavedSetOption>();
        public IReadOnlyList<string> TestTypes => _service.LoadTestTypes();

        public void Load(Document doc)
        {
            SavedSets = _service.LoadSavedSets(doc);
            var all = _service.LoadTests(doc);
            _allNames = all.Select(t => t.Name?.Trim()).ToList();
            Tests = all.Where(t => _scope == null || _scope.Contains(t.Id)).ToList();
        }

        /// <summary>The tests as rows of the shared selection list.</summary>
        public List<TestData> ToRows() => Tests.Select(t => new TestData
        {
            TestName = t.Name, TestType = t.TestTypeKey, Guid = t.Id.ToString(), LastRun = t.LastRun ?? DateTime.MinValue,
            NumOfClashes = t.ResultCount, NumOfGroups = t.GroupCount,
            Information = t.SelectionSummary + " · " + t.Status + (t.CanRun ? string.Empty : " · " + t.RunBlockedReason)
        }).ToList();

        public ClashTestDefinitionDraft NewDraft() => new ClashTestDefinitionDraft { Name = UniqueName("Clash test") };

        /// <summary>Creates (no Id) or edits a test; a created test joins the scope so it stays listed.</summary>
        public ClashTestDefinitionSnapshot Save(Document doc, ClashTestDefinitionDraft draft)
        {
            using (Lease())
            {
                var saved = _service.Save(doc, draft);
                _scope?.Add(saved.Id);
                Load(doc);
                return saved;
            }
        }

        /// <summary>A new test with the same type, tolerance and saved sets under a free "(copy)" name; a test whose selections are not saved sets cannot be copied.</summary>
        public ClashTestDefinitionSnapshot Copy(Document doc, Guid id)
        {
            var source = _service.Find(doc, id) ?? throw new InvalidOperationException(LocalizationHelper.GetString("ClashTestManager_TestMissing"));
            if (source.SetAId == null || (!source.SelfIntersect && source.SetBId == null))
                throw new InvalidOperationException(LocalizationHelper.GetString("ClashTestManager_CopyFailed"));
            var draft = source.CreateDraft();
            draft.Id = null;
            draft.CanEditSelections = true;
            draft.Name = UniqueName(source.Name + " (copy)");
            return Save(doc, draft);
        }

        /// <summary>Removes the tests in one transaction; tests already gone are skipped. Returns how many were removed.</summary>
        public int Delete(Document doc, IEnumerable<Guid> ids)
        {
            using (Lease())
            {
                var wanted = new HashSet<Guid>(ids);
                var tests = doc.GetClash().TestsData;
                var doomed = NavCompat.GetTests(tests).OfType<ClashTest>().Where(t => wanted.Contains(t.Guid)).ToList();
                if (doomed.Count == 0) return 0;
                using (var tx = doc.BeginTransaction("Delete clash tests"))
                {
                    foreach (var test in doomed) NavCompat.RemoveClashTest(tests, test);
                    tx.Commit();
                }
                foreach (var test in doomed) _scope?.Remove(test.Guid);
                Load(doc);
                return doomed.Count;
            }
        }

        public ClashTestRunQueuePresenter StartRun(IEnumerable<Guid> ids) => new ClashTestRunQueuePresenter(ids);

        /// <summary>Runs the next queued test and records its outcome; false when the queue is done or stopped.</summary>
        public bool RunNext(Document doc, ClashTestRunQueuePresenter queue)
        {
            var id = queue.TakeNext();
            if (id == null) { Load(doc); return false; }
            try
            {
                using (Lease())
                {
                    if (_service.Run(doc, id.Value) == null) queue.RecordMissing(id.Value);
                    else queue.RecordSuccess(id.Value);
                }
            }
            catch (Exception ex) { queue.RecordFailure(id.Value, ex.Message); }
            return true;
        }

        private string UniqueName(string name)
        {
            // Names are unique across all tests, not only the listed ones.
            var taken = new HashSet<string>(_allNames, StringComparer.OrdinalIgnoreCase);
            if (!taken.Contains(name)) return name;
            for (int n = 2; ; n++) if (!taken.Contains(name + " " + n)) return name + " " + n;
        }

        private static IDisposable Lease() => RunPublishOperationGate.TryEnter()
            ?? throw new InvalidOperationException("Another LorleVan operation is running. Wait for it to finish or stop it before making changes.");
    }
}
