/*
 * Runs, groups, titles and publishes clash tests in the active Navisworks document for a
 * run-and-publish batch, following the plan and capabilities passed in. Operations that touch the
 * document call Ensure first and again after awaits that hand the dispatcher a turn, so work stops
 * if cancellation is requested, the thread differs, a native transaction is active, or the
 * document, user, API client or environment captured at construction has changed. CaptureAsync
 * builds the request, captures a payload and saves both for recovery. PublishAsync sends them, has
 * RecordSubmission add the submission to that saved record, and marks the record resolved once the
 * outcome is final. UpdateTitlesAsync must run before RestoreTitlesAsync, because it sets the
 * coordinator and TitleOutcome that restoring uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using LorleVan.Shared.Grouping;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Services;
using LorleVan.Shared.Localization;
using IxlaZo.Shared.Models;
using Newtonsoft.Json;

namespace LorleVan.Shared.RunPublish
{
    public sealed class NativeRunPublishOperations : IRunPublishOperations
    {
        /// <summary>
        /// document, documentPath, user, originalApi and environment are snapshots from the
        /// constructor; IsDocumentCurrent compares them with the live globals.
        /// </summary>
        private readonly Document document;
        private readonly string documentPath;
        private readonly string user;
        private readonly IxlaZo.Shared.ApiClient originalApi;
        private readonly string environment;
        /// <summary>
        /// When null, RunTestAsync, GroupTestAsync and UpdateTitlesAsync skip the local account
        /// check.
        /// </summary>
        private readonly Func<Task<bool>> localAccountCurrent;
        /// <summary>
        /// Set only by UpdateTitlesAsync; RestoreTitlesAsync throws while it is still null.
        /// </summary>
        private BatchTitleCoordinator titleCoordinator;
        private readonly string organization;
        private readonly RunPublishPlan plan;
        private readonly RunPublishCapabilities capabilities;
        private readonly IPreparedClashPublisher publisher;
        private readonly Window owner;
        private readonly Action checkpoint;
        private readonly Action<string> progress;
        private readonly IProgress<PreparedPublicationProgress> publicationProgress;
        private readonly Func<Task<bool>> accountCurrent;
        private readonly RunPublishRecoveryStore recovery;
        /// <summary>
        /// When null, CaptureAsync and RecordSubmission save nothing and PublishAsync marks nothing
        /// resolved.
        /// </summary>
        private readonly string scopeKey;
        private readonly bool resumeTitles;
        public BatchTitleOutcome TitleOutcome { get; private set; }
        private readonly ClashTestLifecycleService lifecycle = new ClashTestLifecycleService();
        /// <summary>
        /// Captured on the constructing thread; Ensure's VerifyAccess then requires every guarded
        /// operation to run on that same thread.
        /// </summary>
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

        public NativeRunPublishOperations(Document document, RunPublishPlan plan, RunPublishCapabilities capabilities,
            IPreparedClashPublisher publisher, Window owner, Action checkpoint, Action<string> progress,
            Func<Task<bool>> accountCurrent, string scopeKey, bool resumeTitles = false,
            Func<Task<bool>> localAccountCurrent = null, string organization = null,
            IProgress<PreparedPublicationProgress> publicationProgress = null)
        {
            this.document = document;
            documentPath = document.FileName;
            user = IxlaZo.Shared.Global.UserId;
            this.publicationProgress = publicationProgress;
            this.organization = organization;
            originalApi = IxlaZo.Shared.Global.ApiClient;
            environment = IxlaZo.Shared.ApiEndpoints.EnvironmentTag;
            this.localAccountCurrent = localAccountCurrent;
            this.plan = plan;
            this.capabilities = capabilities;
            this.publisher = publisher;
            this.owner = owner;
            this.checkpoint = checkpoint;
            this.progress = progress;
            this.accountCurrent = accountCurrent;
            this.scopeKey = scopeKey;
            this.resumeTitles = resumeTitles;
            recovery = new RunPublishRecoveryStore(null);
        }
        /// <summary>
        /// File names are compared ignoring case, user ids exactly, and the API client by
        /// reference, so even an equivalent new client counts as a change.
        /// </summary>
        public bool IsDocumentCurrent => ReferenceEquals(document, Autodesk.Navisworks.Api.Application.ActiveDocument)
            && string.Equals(document.FileName, documentPath, StringComparison.OrdinalIgnoreCase)
            && string.Equals(IxlaZo.Shared.Global.UserId, user, StringComparison.Ordinal)
            && ReferenceEquals(originalApi, IxlaZo.Shared.Global.ApiClient)
            && environment == IxlaZo.Shared.ApiEndpoints.EnvironmentTag;
        /// <summary>
        /// Checks run in order: wrong thread, then cancellation, then identity change, then an open
        /// native transaction.
        /// </summary>
        private void Ensure(CancellationToken ct)
        {
            dispatcher.VerifyAccess();
            ct.ThrowIfCancellationRequested();
            if (!IsDocumentCurrent) throw new InvalidOperationException("The document or account changed. Refresh this workspace before continuing.");
            if (document.IsActiveTransaction) throw new InvalidOperationException("Another native transaction is active.");
        }
        /// <summary>
        /// BlockedReason stays null for runnable tests, so a non-empty value means the test cannot
        /// run.
        /// </summary>
        public static RunPublishTest Map(ClashTestDefinitionSnapshot test) =>
            new RunPublishTest { Id = test.Id, Name = test.Name, Status = test.Status, LastRun = test.LastRun,
                ResultCount = test.ResultCount, GroupCount = test.GroupCount, BlockedReason = test.CanRun ? null : test.RunBlockedReason };
        public Task<IReadOnlyList<RunPublishTest>> LoadTestsAsync(CancellationToken ct)
        {
            Ensure(ct);
            var result = lifecycle.LoadTests(document).Select(Map).ToList();
            // Comparing with true treats a null RepairedTestIds list as "not repaired".
            foreach (var test in result) test.Repaired = plan.RepairedTestIds?.Contains(test.Id) == true;
            return Task.FromResult<IReadOnlyList<RunPublishTest>>(result);
        }
        public async Task<RunPublishTest> RunTestAsync(Guid id, CancellationToken ct)
        {
            Ensure(ct);
            // The account check awaits, so Ensure runs again afterwards in case the document or
            // token changed meanwhile.
            if (localAccountCurrent != null && !await localAccountCurrent()) throw new InvalidOperationException("The active account or organization changed.");
            Ensure(ct);
            if (!capabilities.LocalOperations) throw new InvalidOperationException(capabilities.LocalReason ?? "Clash Naming access is required to run this test.");
            // Yielding at background priority lets pending UI work render before the blocking
            // native run.
            await Dispatcher.Yield(DispatcherPriority.Background);
            Ensure(ct);
            var result = lifecycle.Run(document, id);
            await Dispatcher.Yield(DispatcherPriority.Background);
            Ensure(ct);
            // A test that has just run is no longer flagged as repaired; the null-conditional
            // skips this when no list exists.
            plan.RepairedTestIds?.Remove(id);
            return Map(result);
        }
        public async Task<RunPublishStepResult> GroupTestAsync(Guid id, CancellationToken ct)
        {
            Ensure(ct);
            if (localAccountCurrent != null && !await localAccountCurrent()) throw new InvalidOperationException("The active account or organization changed.");
            Ensure(ct);
            if (!capabilities.LocalOperations) throw new InvalidOperationException("Clash Naming access is required for grouping.");
            await Dispatcher.Yield(DispatcherPriority.Background);
            Ensure(ct);
            // SingleOrDefault throws if two tests share the Guid; no match becomes the "no longer
            // exists" error.
            var test = NavCompat.GetTests(document.GetClash().TestsData).OfType<ClashTest>().SingleOrDefault(t => t.Guid == id)
                ?? throw new InvalidOperationException("The selected test no longer exists.");
            // A preset JSON that deserializes to null is rejected as invalid.
            var preset = JsonConvert.DeserializeObject<GroupingPreset>(plan.GroupingPresetJson)
                ?? throw new InvalidOperationException("Choose a valid saved grouping preset.");
            // The progress callback forwards only the message; the cancel predicate lets the
            // grouping service poll the token.
            var result = new ClashGroupingService().Apply(document, new[] { test }, preset, (done, total, message) => progress?.Invoke(message),
                () => ct.IsCancellationRequested);
            await Dispatcher.Yield(DispatcherPriority.Background);
            Ensure(ct);
            if (result.Cancelled) throw new OperationCanceledException(ct);
            // Success means no grouping errors; the message joins them with "; " and is empty when
            // there are none.
            return new RunPublishStepResult { Success = result.Errors.Count == 0, Message = string.Join("; ", result.Errors) };
        }
        public async Task<RunPublishTitleResult> UpdateTitlesAsync(IReadOnlyList<Guid> ids, CancellationToken ct)
        {
            Ensure(ct);
            if (localAccountCurrent != null && !await localAccountCurrent()) throw new InvalidOperationException("The active account or organization changed.");
            Ensure(ct);
            if (!capabilities.LocalOperations) throw new InvalidOperationException("Clash Naming access is required for local titles.");
            var title = plan.Titles;
            var readiness = IxlaZo.Shared.Global.LocalTitleReadiness?.Invoke(title.ModelId);
            // A non-empty readiness string means the model is not ready and becomes the error
            // text; a missing provider factory fails with that text, or with the generic message
            // when readiness is null.
            if (IxlaZo.Shared.Global.LocalBatchTitleProviderFactory == null || !string.IsNullOrEmpty(readiness)) throw new InvalidOperationException(readiness ?? "Local AI is unavailable.");
            var settings = BatchTitleCoordinator.CreateDefaultSettings();
            settings.PropertyMappingSnapshot = plan.PropertyMappingSnapshot;
            settings.SelectedNaming = title.NamingStandard;
            settings.SelectedNamingSample = title.NamingStructure;
            // A blank target language falls back to the current culture code.
            settings.TargetLanguage = string.IsNullOrWhiteSpace(title.TargetLanguage) ? LocalizationHelper.GetCurrentCultureCode() : title.TargetLanguage;
            settings.TitleScope = (ClashTitleScope)title.Scope;
            settings.NewClashesOnly = title.NewClashesOnly;
            settings.CanIncludeCompleted = title.IncludePreviouslyUpdated;
            // IncludePreviouslyUpdated both permits completed clashes and selects re-updating by
            // clash set.
            settings.SelectedUpdatePreviouslyByOption = title.IncludePreviouslyUpdated ? UpdatePreviouslyByOption.ClashSet : UpdatePreviouslyByOption.None;
            settings.IncludeClashTitle = title.IncludeOriginalTitle;
            settings.IncludeClashTestName = title.IncludeTestName;
            var service = new ClashUpdateService(IxlaZo.Shared.Global.ApiClient, new NamingStandardService(), IxlaZo.Shared.Global.LocalBatchTitleProviderFactory(title.ModelId), null, null);
            titleCoordinator = new BatchTitleCoordinator(service);
            string titlePhase = "Preparing";
            var titleClock = System.Diagnostics.Stopwatch.StartNew();
            // Starting at -200 makes the first report pass the 150 ms throttle (0 - (-200) = 200);
            // after that, updates within 150 ms of the last report are dropped, e.g. one at 100 ms
            // after a report at 0 ms. A phase change resets the value so the next update reports
            // at once.
            long lastTitleReport = -200;
            TitleOutcome = await titleCoordinator.RunAsync(document, ids, settings, plan.BatchId,
                title.ReviewBeforeApply, ct, owner, session =>
                {
                    if (titleClock.ElapsedMilliseconds - lastTitleReport < 150) return;
                    lastTitleReport = titleClock.ElapsedMilliseconds;
                    // The failed count adds session failures to rows whose apply outcome ended in
                    // a failed commit.
                    progress?.Invoke($"Titles: {titlePhase}. {session.EffectiveTotal} candidates; {session.GeneratedCount + session.RejectedCount} generated, {session.AppliedRows.Count} applied, {session.SkippedCount} skipped, {session.RejectedCount} rejected, {session.FailedCount + session.Rows.Count(r => r.ApplyOutcome?.CommitStatus == TitleCommitStatus.Failed)} failed");
                }, resumeTitles, localAccountCurrent,
                phase => { titlePhase = phase; lastTitleReport = -200; });
            // Application counts as complete only when an apply result exists, the document is not
            // unsafe and every row ended committed or failed; a result with no rows also passes.
            return new RunPublishTitleResult
            {
                ApplicationCompleted = TitleOutcome.Apply != null && !TitleOutcome.DocumentUnsafe && TitleOutcome.Apply.Rows.All(r => r.CommitStatus == TitleCommitStatus.Committed || r.CommitStatus == TitleCommitStatus.Failed),
                HasWarnings = !string.IsNullOrWhiteSpace(TitleOutcome.Error),
                Applied = TitleOutcome.Applied,
                Failed = TitleOutcome.Failed,
                Skipped = TitleOutcome.Skipped,
                Cancelled = TitleOutcome.Cancelled,
                DocumentUnsafe = TitleOutcome.DocumentUnsafe,
                Message = $"Titles: {TitleOutcome.Generated} generated, {TitleOutcome.Applied} applied, {TitleOutcome.Skipped} skipped, {TitleOutcome.Rejected} rejected, {TitleOutcome.Failed} failed. {TitleOutcome.Error}"
            };
        }
        /// <summary>
        /// Test ids are sent as strings; AdditionalTestIds are the effective ids that are not
        /// required, treating a null required list as empty. Unbound publishing and independent
        /// matrix selection are always requested.
        /// </summary>
        public PreparedPublicationRequest Request(RunPublishDestination destination) => new PreparedPublicationRequest {
            DocumentIdentity = plan.DocumentIdentity,
            OrganizationId = organization,
            TestIds = destination.EffectiveTestIds.Select(id => id.ToString()).ToList(),
            AdditionalTestIds = destination.EffectiveTestIds.Except(destination.RequiredTestIds ?? new List<Guid>()).Select(id => id.ToString()).ToList(),
            ExistingSetId = destination.ExistingSetId,
            Name = destination.Name,
            ProjectId = destination.ProjectId,
            RequestKey = destination.RequestKey,
            OverwriteWebGroups = destination.OverwriteWebGroups,
            PublishUnbound = true,
            IndependentMatrixSelection = true,
            MatrixChoiceMode = destination.MatrixChoiceMode,
            SelectedMatrixId = destination.SelectedMatrixId,
            Context = new PreparedContextSelection {
                Mode = destination.ContextMode,
                SelectedNames = destination.ContextModels.ToList(),
                LibraryPlan = destination.ContextPlan
            }};
        public async Task<RunPublishCapture> CaptureAsync(RunPublishDestination destination, CancellationToken ct)
        {
            Ensure(ct);
            if (!await accountCurrent()) throw new InvalidOperationException("The active organization changed. Reopen the workspace.");
            Ensure(ct);
            // ToDictionary throws if two loaded tests share an id.
            var live = lifecycle.LoadTests(document).Select(Map).ToDictionary(t => t.Id);
            // ValidateExclusions returns null when exclusions are valid, otherwise the error text
            // that is thrown.
            if (destination.ValidateExclusions(live.Keys) != null)
                throw new InvalidOperationException(destination.ValidateExclusions(live.Keys));
            // Every selected test must still exist, need no rerun and not be blocked; otherwise
            // capture is refused.
            if (destination.EffectiveTestIds.Any(id => !live.TryGetValue(id, out var test) || test.NeedsRun || !string.IsNullOrEmpty(test.BlockedReason)))
                throw new InvalidOperationException("Selected tests changed after execution. Run them again before publishing.");
            // Exact string comparison: any edit to the saved property mapping since the batch plan
            // was made blocks capture.
            if (plan.PropertyMappingSnapshot != LorleVan.Shared.Properties.Settings.Default.PropertyMappingConfig)
                throw new InvalidOperationException("Property mappings changed after the batch started.");
            var request = Request(destination);
            var payload = await publisher.CaptureAsync(request, ct, PublicationProgress());
            // Request, payload, batch id and configuration are saved before returning, giving
            // publishing a stored record to resume from and RecordSubmission a record to load.
            if (scopeKey != null) recovery.Save(scopeKey, destination.Id, new RunPublishRecovery { Request = request, Payload = payload, BatchId = plan.BatchId, ConfigurationJson = RunPublishRecoveryStore.Configuration(plan, destination) });
            return new RunPublishCapture { ResultCount = payload.ClashCount, Payload = payload };
        }
        /// <summary>
        /// The fallback reports "Stage: Message" through the plain progress callback;
        /// Progress&lt;T&gt; posts to the synchronization context current when it is created.
        /// </summary>
        private IProgress<PreparedPublicationProgress> PublicationProgress() => publicationProgress ?? new Progress<PreparedPublicationProgress>(p => progress?.Invoke(p.Stage + ": " + p.Message));
        public async Task<RunPublishPublicationResult> PublishAsync(RunPublishDestination destination, RunPublishCapture capture, CancellationToken ct)
        {
            Ensure(ct);
            // Publishing capability is checked first, so the account is not queried when
            // publishing is unavailable.
            if (!capabilities.Publishing || !await accountCurrent()) throw new InvalidOperationException("Publishing access or the active organization changed.");
            Ensure(ct);
            // Unlike CaptureAsync, only exclusions are rechecked here; the captured payload is
            // published as is.
            var live = lifecycle.LoadTests(document).Select(t => t.Id);
            var exclusionError = destination.ValidateExclusions(live);
            if (exclusionError != null) throw new InvalidOperationException(exclusionError);
            var outcome = await publisher.PublishAsync(Request(destination), (PreparedPublicationPayload)capture.Payload, ct, PublicationProgress(), submission => RecordSubmission(destination, submission));
            // The submission stays unresolved when publishing did not fully finish (completed
            // without matrix recovery) and the server accepted it or its answer was ambiguous;
            // e.g. completed but needing matrix recovery with an accepted submission stays
            // unresolved.
            destination.UnresolvedSubmission = !(outcome.Completed && !outcome.NeedsMatrixRecovery) && (outcome.Submission?.Accepted == true || outcome.Submission?.Ambiguous == true);
            // The recovery record is closed on full completion or on a clear rejection; with no
            // submission and no completion it stays open.
            if (scopeKey != null && ((outcome.Completed && !outcome.NeedsMatrixRecovery)
                || (outcome.Submission != null && !outcome.Submission.Accepted && !outcome.Submission.Ambiguous)))
                recovery.MarkResolved(scopeKey, destination.Id, destination.RequestKey);

            // Lets the caller persist the updated destination state.
            checkpoint?.Invoke();
            // The publisher's state is mapped to RunPublishState by name, so Enum.Parse throws if
            // that name is missing.
            return new RunPublishPublicationResult {
                NeedsRecovery = destination.UnresolvedSubmission,
                State = (RunPublishState)Enum.Parse(typeof(RunPublishState), outcome.State.ToString()),
                ClashSetId = outcome.Submission?.ClashSetId,
                Message = $"Cloud: {(outcome.IngestionCompleted ? "published" : outcome.State.ToString())}; levels/grids: {outcome.Grid}; locations: {outcome.Locations} (cloud background job); context: {outcome.Context}; properties: {outcome.Properties}; viewpoints: {outcome.Viewpoints}; matrix: {outcome.Matrix}; analysis: {outcome.AnalysisState ?? outcome.Analysis.ToString()}. " + string.Join("; ", outcome.Warnings) + " " + outcome.Error
            };
        }
        /// <summary>
        /// Restores the titles applied by the last UpdateTitlesAsync call; before any such call
        /// this throws.
        /// </summary>
        public Task<ClashUpdateService.ApplyOutcome> RestoreTitlesAsync() => titleCoordinator?.RestoreAppliedAsync(TitleOutcome) ?? throw new InvalidOperationException("There are no applied batch titles to restore in this workspace.");
        /// <summary>
        /// Invoked by the publisher once a submission exists: it marks the destination unresolved
        /// and checkpoints first, then adds the submission to the record saved by CaptureAsync. An
        /// unreadable record throws, stopping the submission.
        /// </summary>
        private void RecordSubmission(RunPublishDestination destination, PreparedPublicationSubmission submission)
        {
            destination.PendingSetId = submission.ClashSetId;
            destination.JobId = submission.JobId;
            destination.StatusUrl = submission.StatusQueryGetUri;
            destination.UnresolvedSubmission = true;
            checkpoint?.Invoke();
            if (scopeKey == null) return;
            var latest = recovery.Load(scopeKey, destination.Id) ?? throw new InvalidOperationException("Publication recovery could not be read; submission stopped.");
            latest.Submission = submission;
            recovery.Save(scopeKey, destination.Id, latest);
        }
    }
}
