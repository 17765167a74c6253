/*
 * Runs one title-generation batch over a caller-supplied Navisworks document and reports the
 * result as a BatchTitleOutcome. RunAsync checks its inputs and builds per-run settings with a
 * fingerprint. It can reload staged recovery rows, then generates titles test by test with a guard
 * before each step. It applies the titles either directly or through a review window, and saves
 * recovery in its finally block. Each outcome is bound to its settings in a dictionary, so
 * RestoreAppliedAsync can undo titles only for batches this coordinator ran. Both async methods
 * must run on the dispatcher thread that created the coordinator.
 */
using System;
using System.Linq;

namespace LorleVan.Shared.Services
{
    /// <summary>
    /// Setters are internal, so only this assembly fills the outcome. Every count is derived from
    /// Session and Apply and falls back to zero when either is null.
    /// </summary>
    public sealed class BatchTitleOutcome
    {
        public TitleGenerationSession Session { get; internal set; }
        public ClashUpdateService.ApplyOutcome Apply { get; internal set; }
        public bool Cancelled { get; internal set; }
        public bool DocumentUnsafe { get; internal set; }
        public string Error { get; internal set; }

        /// <summary>
        /// Counts every row that reached a proposed title, including rows later edited or rejected.
        /// A rejected row is therefore counted both here and in Rejected.
        /// </summary>
        public int Generated =>
            Session
                ?.Rows
                .Count(r =>
                    r.Status == ReviewRowStatus.Generated
                    || r.Status == ReviewRowStatus.Edited
                    || r.Status == ReviewRowStatus.Rejected
                ) ?? 0;

        public int Applied => Session?.AppliedRows.Count ?? 0;

        public int Skipped => Session?.SkippedCount ?? 0;

        public int Rejected => Session?.RejectedCount ?? 0;

        /// <summary>
        /// Combines failures recorded on the session with write failures reported by apply. For
        /// example, 2 failed generations plus 1 failed write gives 3.
        /// </summary>
        public int Failed =>
            (Session?.FailedCount ?? 0) + (Apply?.WriteFailed ?? 0);
    }

    /// <summary>
    /// One freshness-checked, safety-gated generation and review/apply
    /// cycle over the supplied Navisworks document. This is the shared
    /// orchestration engine for <see cref="BatchTitleRunner"/>; it wires
    /// the tested session/update/review services together for an
    /// arbitrary document rather than the live model.
    /// </summary>
    public sealed class BatchTitleCoordinator
    {
        private readonly ClashUpdateService _service;
        private readonly System.Windows.Threading.Dispatcher _dispatcher;
        /// <summary>
        /// BatchTitleOutcome does not override Equals, so keys compare by reference. Only the exact
        /// instance returned by RunAsync finds its settings.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<BatchTitleOutcome,
            ClashUpdateService.TitleRunSettings> _bindings =
            new System.Collections.Generic.Dictionary<BatchTitleOutcome,
                ClashUpdateService.TitleRunSettings>();

        public BatchTitleCoordinator(ClashUpdateService service)
        {
            _service = service ?? throw new System.ArgumentNullException(nameof(service));
            // Captures the constructing thread's dispatcher. VerifyAccess in both public methods
            // throws when called from any other thread, which keeps _bindings and the sessions on
            // one thread.
            _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        }

        public async System.Threading.Tasks.Task<ClashUpdateService.ApplyOutcome> RestoreAppliedAsync(
            BatchTitleOutcome outcome)
        {
            _dispatcher.VerifyAccess();
            // Rejects a null outcome or one produced by a different coordinator, because the
            // stored settings are needed for the restore.
            if (outcome == null || !_bindings.TryGetValue(outcome, out var settings))
            {
                throw new System.ArgumentException(
                    "This title batch does not belong to this coordinator.",
                    nameof(outcome));
            }
            // A run, or an earlier restore, that marked the document unsafe blocks any automatic
            // restore.
            if (outcome.DocumentUnsafe)
            {
                throw new System.InvalidOperationException(
                    "The batch has uncertain native state and cannot be restored automatically.");
            }
            // TryEnter returning null means the gate is held elsewhere. The returned handle is
            // disposed when the block exits, including on exception.
            using (LorleVan.Shared.RunPublish.RunPublishOperationGate.TryEnter()
                ?? throw new System.InvalidOperationException("Another LorleVan operation is running."))
            {
                // Uses the run's stored continuation check with CancellationToken.None, so the
                // batch token cannot cancel a restore.
                await TitleUpdatePolicy.EnsureContinuationAllowedAsync(
                    settings.ContinuationAllowed,
                    System.Threading.CancellationToken.None);
                var result = await _service.RestoreAppliedTitlesWithOutcomeAsync(
                    outcome.Session, settings);
                // Only ever sets the flag to true, so a restore that leaves uncertain state blocks
                // every later restore of this outcome.
                if (result.DocumentUnsafe) outcome.DocumentUnsafe = true;
                return result;
            }
        }

        /// <summary>
        /// Starting settings for callers. RunAsync forces UpdateClashOption to ByTitle regardless
        /// of what is passed in.
        /// </summary>
        public static ClashUpdateService.TitleRunSettings CreateDefaultSettings()
        {
            return new ClashUpdateService.TitleRunSettings
            {
                UpdateClashOption = IxlaZo.Shared.Models.UpdateClashOption.ByTitle,
                TitleScope = IxlaZo.Shared.Models.ClashTitleScope.IndividualOnly,
                NewClashesOnly = false,
                CanIncludeCompleted = false,
                SelectedUpdatePreviouslyByOption = IxlaZo.Shared.Models.UpdatePreviouslyByOption.None
            };
        }

        /// <summary>
        /// Argument and precondition failures before the try block throw, and no binding is created
        /// for them. After that point, errors are reported through the returned outcome instead of
        /// thrown.
        /// </summary>
        public async System.Threading.Tasks.Task<BatchTitleOutcome> RunAsync(
            Autodesk.Navisworks.Api.Document originalDocument,
            System.Collections.Generic.IReadOnlyList<System.Guid> testIds,
            ClashUpdateService.TitleRunSettings settings,
            string batchId,
            bool reviewBeforeApply,
            System.Threading.CancellationToken token,
            System.Windows.Window owner = null,
            System.Action<TitleGenerationSession> progress = null,
            bool resume = false,
            System.Func<System.Threading.Tasks.Task<bool>> continuationAllowed = null,
            System.Action<string> phaseChanged = null)
        {
            _dispatcher.VerifyAccess();
            if (originalDocument == null) throw new System.ArgumentNullException(nameof(originalDocument));
            if (settings == null) throw new System.ArgumentNullException(nameof(settings));
            if (testIds == null) throw new System.ArgumentNullException(nameof(testIds));
            if (string.IsNullOrWhiteSpace(batchId)) throw new System.ArgumentException("A stable batch ID is required.", nameof(batchId));
            if (!_service.IsStrictLocalBatchProvider)
            {
                throw new System.InvalidOperationException(
                    "Run & Publish requires an explicit local batch provider with a selected model.");
            }
            // An unsaved document has no file name. That name becomes the document path key used
            // to look up recovery.
            if (string.IsNullOrWhiteSpace(originalDocument.FileName))
            {
                throw new System.InvalidOperationException(
                    "Save the federation before generating titles.");
            }

            // Run-specific values are set on the snapshot. UpdateClashOption is forced to ByTitle,
            // and verified history is always required.
            var s = settings.Snapshot();
            s.OriginalDocument = originalDocument;
            s.DocumentPathKey = originalDocument.FileName;
            s.NavisworksFileName = System.IO.Path.GetFileName(originalDocument.FileName);
            s.BatchId = batchId;
            s.UpdateClashOption = IxlaZo.Shared.Models.UpdateClashOption.ByTitle;
            s.RequireVerifiedHistory = true;
            // The caller's callback takes precedence. Otherwise the snapshot keeps whatever
            // continuation check it already had.
            s.ContinuationAllowed = continuationAllowed ?? s.ContinuationAllowed;
            s.BatchCancellationToken = token;
            // Fixes the property mapping and source assignments for the whole run when the
            // snapshot lacks them. The fingerprint and generation then see the same values.
            s.PropertyMappingSnapshot = s.PropertyMappingSnapshot
                ?? LorleVan.Shared.Properties.Settings.Default.PropertyMappingConfig;
            s.SourceAssignmentSnapshot = s.SourceAssignmentSnapshot
                ?? LorleVan.Shared.Helpers.NavisworksAssignmentContext.Snapshot;
            // De-duplicating and sorting makes the fingerprint independent of input order. For
            // example, {B, A, B} and {A, B} both become [A, B] and hash the same.
            var ids = testIds.Distinct().OrderBy(x => x).ToList();
            s.SettingsFingerprint = Fingerprint(s, ids, _service.BatchModelId);
            // The outcome is bound before the try block. A run that ends in cancellation, which is
            // not marked unsafe, can therefore still be passed to RestoreAppliedAsync.
            var session = new TitleGenerationSession(null);
            var result = new BatchTitleOutcome { Session = session };
            _bindings[result] = s;
            // A fresh run always saves recovery in finally. A resume saves only once a matching
            // recovery has loaded, so a resume that finds none saves nothing.
            var recoveryWritable = !resume;

            try
            {
                await TitleUpdatePolicy.EnsureContinuationAllowedAsync(s.ContinuationAllowed, token);
                _service.EnsureDocument(s, requireSaved: true);
                // Maps the document's current tests by Guid. A duplicate Guid makes ToDictionary
                // throw, which the general catch reports as unsafe.
                var available = LorleVan.Shared.Helpers.NavCompat.GetTests(
                        Autodesk.Navisworks.Api.Clash.DocumentExtensions.GetClash(originalDocument).TestsData)
                    .OfType<Autodesk.Navisworks.Api.Clash.ClashTest>()
                    .ToDictionary(t => t.Guid);
                // Stops before any edit when a selected test is gone. The outcome is flagged
                // unsafe, so it cannot be restored.
                if (ids.Any(id => !available.ContainsKey(id)))
                {
                    result.DocumentUnsafe = true;
                    result.Error = "A selected clash test no longer exists. Refresh the batch scope.";
                    return result;
                }
                LorleVan.Shared.Helpers.NavisworksAssignmentContext.ValidateTests(
                    ids.Select(id => available[id]));
                // Recovery can exist even when this invocation creates
                // a new batch ID. The settings fingerprint deliberately
                // omits that ephemeral identifier, so verify rows from
                // the newest valid recovery and rebind it to the new
                // batch protocol before attempting any Navisworks edit.
                if (resume)
                {
                    // Looks up recovery by document path key, batch ID and fingerprint. When
                    // nothing matches, the exception lands in the general catch as an unsafe
                    // failure.
                    var document = TitleRecoveryStore.TryLoadBatch(
                        s.DocumentPathKey, batchId, s.SettingsFingerprint);
                    if (document == null)
                        throw new System.InvalidOperationException(
                            "No staged title recovery matches this document, scope, model and settings.");
                    RestoreRows(session, document.SessionJson);
                    recoveryWritable = true;
                }
                // Expected work is added for every selected test, after any recovered rows are in
                // place.
                foreach (var id in ids)
                    session.AddExpectedWork(_service.CountWorkItems(available[id], s));
                // Subscribes only to rows added from here on. Rows restored from recovery above
                // never raise progress through their property changes.
                session.Rows.CollectionChanged += (_, args) =>
                {
                    if (args.NewItems == null) return;
                    foreach (TitleReviewRow row in args.NewItems)
                        row.PropertyChanged += (rowSender, propertyChanged) =>
                        {
                            // Only status, acceptance and status-detail changes trigger progress,
                            // which keeps other row edits from flooding the callback.
                            if (propertyChanged.PropertyName == nameof(TitleReviewRow.Status)
                                || propertyChanged.PropertyName == nameof(TitleReviewRow.Accepted)
                                || propertyChanged.PropertyName == nameof(TitleReviewRow.StatusDetail))
                            {
                                progress?.Invoke(session);
                            }
                        };
                };
                phaseChanged?.Invoke("Generating");
                progress?.Invoke(session);
                // Tests run in sorted Guid order. Each pass re-checks continuation and the
                // document, and re-reads the test, because the previous await may have let the
                // document change.
                foreach (var testId in ids)
                {
                    await TitleUpdatePolicy.EnsureContinuationAllowedAsync(s.ContinuationAllowed, token);
                    _service.EnsureDocument(s, requireSaved: true);
                    var t = LorleVan.Shared.Helpers.NavCompat.GetTests(
                            Autodesk.Navisworks.Api.Clash.DocumentExtensions.GetClash(originalDocument).TestsData)
                        .OfType<Autodesk.Navisworks.Api.Clash.ClashTest>()
                        .FirstOrDefault(x => x.Guid == testId);
                    if (t == null) throw new System.InvalidOperationException(
                        "A selected test changed during title generation.");
                    await _service.GenerateAsync(session, t, s, token);
                    // A halted session is turned into cancellation, so it lands in the cancel
                    // branch and is not marked unsafe.
                    if (session.Halted) throw new System.OperationCanceledException(session.HaltMessage, token);
                }

                // A final document/path guard before each Navisworks
                // publication boundary.
                await TitleUpdatePolicy.EnsureContinuationAllowedAsync(s.ContinuationAllowed, token);
                _service.EnsureDocument(s, requireSaved: true);
                // Generated titles are saved before any apply step, so they remain staged if
                // review or apply fails.
                ClashUpdateService.SaveRecovery(session, s);
                token.ThrowIfCancellationRequested();

                // An empty session skips the review window and goes straight to ApplyAsync.
                if (reviewBeforeApply && session.Rows.Count > 0)
                {
                    phaseChanged?.Invoke("Waiting for review: choose Apply and continue in the title review window");
                    progress?.Invoke(session);
                    var review = new Windows.TitleReviewWindow(
                        session, _service, s,
                        showApply: true, applyImmediately: true);
                    if (owner != null) review.Owner = owner;
                    result.Apply = await review.ReviewBatchAsync(token);
                    // A null result from the review window means nothing was applied, and this is
                    // recorded as a cancellation.
                    if (result.Apply == null) result.Cancelled = true;
                }
                else
                {
                    phaseChanged?.Invoke("Applying accepted titles");
                    progress?.Invoke(session);
                    result.Apply = await _service.ApplyAsync(session, s);
                }
                // Cancellation requested during apply still marks the outcome cancelled but keeps
                // the apply result.
                if (token.IsCancellationRequested) result.Cancelled = true;
                // Both DocumentUnsafe and Error are replaced with what apply reported, so the
                // Error set earlier is overwritten.
                result.DocumentUnsafe = result.Apply?.DocumentUnsafe ?? false;
                result.Error = result.Apply?.Error;
                // Checks the document after apply. A failure here marks the outcome unsafe and
                // replaces the apply error with this message.
                try { _service.EnsureDocument(s, requireSaved: true); }
                catch (System.Exception ex)
                {
                    result.DocumentUnsafe = true;
                    result.Error = ex.Message;
                }
                progress?.Invoke(session);
            }
            catch (System.OperationCanceledException ex)
            {
                // Cancellation does not set DocumentUnsafe, so the outcome stays eligible for
                // RestoreAppliedAsync.
                result.Cancelled = true;
                result.Error = ex.Message;
            }
            catch (System.Exception ex)
            {
                // Any other failure is treated as uncertain native state, which blocks automatic
                // restore.
                result.Error = ex.Message;
                result.DocumentUnsafe = true;
            }
            finally
            {
                // Runs on success, error and cancellation alike, so the session's latest state is
                // persisted whenever recovery is writable.
                if (recoveryWritable)
                    ClashUpdateService.SaveRecovery(session, s);
            }
            return result;
        }

        /// <summary>
        /// Rebuilds rows from recovery JSON. A later entry with an already present clash Guid is
        /// skipped, so the first one wins. A single invalid Guid aborts the whole resume.
        /// </summary>
        private static void RestoreRows(TitleGenerationSession session, string json)
        {
            var rows = TitleGenerationSession.ParseRecoveryJson(json)
                ?? throw new System.InvalidOperationException(
                    "The staged title recovery is unreadable.");
            foreach (var saved in rows)
            {
                if (!System.Guid.TryParse(saved.ClashGuid, out var id))
                    throw new System.InvalidOperationException(
                        "The staged title recovery has an invalid clash identity.");
                if (session.Rows.Any(r => r.Request.Guid == id)) continue;
                // Builds a request when none was saved. The Guid is reassigned in both cases so
                // the row identity matches the parsed recovery key.
                var request = saved.Request ?? new ClashTitleRequest
                {
                    Guid = id,
                    OriginalClashTitle = saved.OriginalTitle,
                    IsGroup = saved.IsGroup
                };
                request.Guid = id;
                var row = session.AddPendingRow(
                    request, saved.ClashLabel, saved.ClashTestName,
                    saved.OriginalTitle, saved.IsGroup);
                // A missing status falls back to Edited when WasEdited is set, and to Generated
                // otherwise.
                var status = saved.Status
                    ?? (saved.WasEdited ? ReviewRowStatus.Edited : ReviewRowStatus.Generated);
                // Rows that had a proposed title get it back, and rejected rows are rejected again
                // after that. Skipped rows are recorded as skips. Any other status leaves the row
                // pending.
                if (status == ReviewRowStatus.Generated
                    || status == ReviewRowStatus.Edited
                    || status == ReviewRowStatus.Rejected)
                {
                    session.RestoreRecoveredRow(row, saved.ProposedTitle, saved.WasEdited);
                    if (status == ReviewRowStatus.Rejected) session.Reject(row);
                }
                else if (status == ReviewRowStatus.Skipped)
                {
                    session.RecordResult(row, TitleResult.Skip(saved.StatusDetail));
                }
                // Saved applications are recorded whatever the row's status, so already-applied
                // titles stay tracked after a resume.
                if (saved.ApplyOutcome?.Applied ?? false)
                    session.RecordApplication(row, saved.ApplyOutcome);
            }
        }

        /// <summary>
        /// Hashes the run-defining settings with the sorted test IDs and the model ID. The
        /// anonymous object's fixed property order keeps equal inputs producing equal JSON.
        /// Changing any listed field means a resume finds no matching recovery.
        /// </summary>
        private static string Fingerprint(
            ClashUpdateService.TitleRunSettings s, System.Collections.Generic.IEnumerable<System.Guid> ids, string modelId)
        {
            // Stage is deliberately excluded so Publish can resume the
            // same staged work. DocumentPathKey and the fresh BatchId
            // remain identity fields.
            var material = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                tests = ids,
                modelId,
                selectedNaming = s.SelectedNaming,
                sample = s.SelectedNamingSample,
                language = s.TargetLanguage,
                scope = s.TitleScope,
                newOnly = s.NewClashesOnly,
                completed = s.CanIncludeCompleted,
                includeTitle = s.IncludeClashTitle,
                includeTest = s.IncludeClashTestName,
                updatePreviously = s.SelectedUpdatePreviouslyByOption,
                mapping = s.PropertyMappingSnapshot,
                sourceAssignments = s.SourceAssignmentSnapshot
            });
            // The 32-byte SHA-256 digest becomes 64 uppercase hex characters once BitConverter's
            // dashes are removed.
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return System.BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(material))).Replace("-", "");
        }
    }
}
