/*
 * Stages clash results and clash groups from a Navisworks clash test as review rows on a
 * TitleGenerationSession, then enriches and generates titles through a sliding window of
 * concurrent rows, saving recovery data as it goes. The generation and apply paths call
 * EnsureDocument, which pins the first active document seen and rejects a changed document, path,
 * property mapping or source assignment. ApplyAsync writes the accepted rows inside one native
 * transaction and marks rows Committed only after the commit succeeds, then appends audit entries
 * and may start a background sync. The restore methods write original display names back by GUID
 * inside their own transactions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using IxlaZo.Shared;
using IxlaZo.Shared.Models;
using NLog;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Localization;
using Newtonsoft.Json;

namespace LorleVan.Shared.Services
{
    /// <summary>
    /// Updates clash titles by staging every candidate as a review row, generating titles with
    /// a bounded parallel pipeline, and applying only accepted rows inside one native transaction.
    /// </summary>
    public class ClashUpdateService
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Anchored pattern for a leading count, one word and a spaced dash. For example, "12
        /// Clashes - Duct vs Beam" matches "12 Clashes - ", which leaves "Duct vs Beam". ApplyAsync
        /// uses it to drop an existing count prefix before it adds the localized group prefix
        /// again.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex GroupCountPrefix =
            new System.Text.RegularExpressions.Regex(@"^\d+\s+\S+\s+-\s+");

        /// <summary>
        /// Per-batch options carried through staging, generation, apply and recovery. Most fields
        /// are copied into each ClashTitleRequest by BuildFullRequest.
        /// </summary>
        public class TitleRunSettings
        {
            /// <summary>
            /// Copied into requests as NamingStandard. NamingStandardService.IsCustomStandardName
            /// on that value chooses the deterministic rendering path in GenerateOneAsync.
            /// </summary>
            public string SelectedNaming;
            /// <summary>
            /// Copied into requests as NamingStructure, and also used to look up the required
            /// properties that BuildFullRequest validates.
            /// </summary>
            public string SelectedNamingSample;
            public string TargetLanguage;
            public string NavisworksFileName;

            /// <summary>
            /// When non-empty, EnsureDocument compares it case-insensitively with the active
            /// document's FileName. RecoveryKey and SaveBatch also prefer it over
            /// NavisworksFileName.
            /// </summary>
            public string DocumentPathKey;
            /// <summary>
            /// An empty value sends SaveRecovery down the single-key path that keeps only non-empty
            /// payloads. A non-empty value saves a batch record.
            /// </summary>
            public string BatchId;
            /// <summary>
            /// Passed unchanged to TitleRecoveryStore.SaveBatch alongside the recovery JSON.
            /// </summary>
            public string SettingsFingerprint;
            /// <summary>
            /// When not null, EnsureDocument compares it ordinally with the current
            /// PropertyMappingConfig setting and throws on any difference. Null disables that
            /// check.
            /// </summary>
            public string PropertyMappingSnapshot;
            /// <summary>
            /// GenerateAsync fills this from the current assignment snapshot if it is null.
            /// EnsureDocument then requires the live snapshot to stay equal to it.
            /// </summary>
            public string SourceAssignmentSnapshot;
            /// <summary>Production batches wait for complete history before Native is called.</summary>
            public bool RequireVerifiedHistory;
            /// <summary>Production continuation gate. Not persisted or UI-bound.</summary>
            [JsonIgnore]
            public Func<Task<bool>> ContinuationAllowed;
            /// <summary>
            /// Set by the first EnsureDocument call through ??=. Because Snapshot is shallow, a
            /// copy taken after that shares the pinned document, while a copy taken before pins its
            /// own on first use.
            /// </summary>
            internal Document OriginalDocument;
            /// <summary>
            /// Used only by the continuation check at the start of ApplyAsync.
            /// </summary>
            internal CancellationToken BatchCancellationToken = CancellationToken.None;

            /// <summary>
            /// For example, with an empty DocumentPathKey and NavisworksFileName "Site.nwd", the
            /// scope key is built from "Site.nwd" and BatchId.
            /// </summary>
            public string RecoveryKey =>
                TitleRecoveryStore.ScopeKey(string.IsNullOrEmpty(DocumentPathKey) ? NavisworksFileName : DocumentPathKey, BatchId);

            /// <summary>
            /// GroupsOnly drops clash results and TestsOnly drops groups. Any other value stages
            /// both.
            /// </summary>
            public ClashTitleScope TitleScope;
            /// <summary>
            /// Copied into requests as NewClashOnly. On the direct generation path it makes non-new
            /// clashes return a skip result.
            /// </summary>
            public bool NewClashesOnly;
            /// <summary>
            /// When false, requests use PreferredActions whatever SelectedUpdatePreviouslyByOption
            /// holds.
            /// </summary>
            public bool CanIncludeCompleted;
            public bool IncludeClashTitle;
            public bool IncludeClashTestName;
            public UpdatePreviouslyByOption SelectedUpdatePreviouslyByOption;
            /// <summary>
            /// Chooses where a title is written (display name, comment or description). Groups
            /// accept only ByTitle or ByComment.
            /// </summary>
            public UpdateClashOption UpdateClashOption;

            /// <summary>Snapshot copy of this object's current value. Used to freeze the settings for a batch.</summary>
            public TitleRunSettings Snapshot()
            {
                // MemberwiseClone is shallow, so reference members such as ContinuationAllowed and
                // OriginalDocument are shared with the source object rather than duplicated.
                return (TitleRunSettings)MemberwiseClone();
            }
        }

        /// <summary>Outcome of an apply pass, used to decide whether audit/sync follow-up runs.</summary>
        public class ApplyOutcome
        {
            /// <summary>
            /// Counts rows whose writes committed, or rows restored by a restore pass. It stays 0
            /// whenever BlockApplication runs.
            /// </summary>
            public int Applied;
            /// <summary>
            /// Counts rows that failed per row, failed at commit, or were never attempted.
            /// BlockApplication sets it to the full row count.
            /// </summary>
            public int WriteFailed;
            public List<TitleApplyRowOutcome> Rows { get; } = new List<TitleApplyRowOutcome>();
            /// <summary>
            /// Set when application was blocked, or when the transaction failed to commit or
            /// dispose, or when the account context changed before auditing. Any of these
            /// suppresses the background sync and makes RestoreAppliedTitlesAsync throw.
            /// </summary>
            public bool DocumentUnsafe;
            public string Error;
        }

        private readonly IxlaZo.Shared.ApiClient _apiClient;
        private readonly NamingStandardService _namingStandardService;
        private readonly IClashTitleProvider _titleProvider;
        /// <summary>
        /// Called with a clash GUID to obtain its title history for
        /// TitleUpdatePolicy.GenerateEligibleAsync.
        /// </summary>
        private readonly Func<Guid, Task<TitleHistorySnapshot>> _historyLookup;

        /// <summary>
        /// titleProvider is required. The history lookup falls back from the explicit delegate, to
        /// the provider's own GetHistoryAsync when it implements ITitleHistoryProvider, and then to
        /// the shared global lookup.
        /// </summary>
        public ClashUpdateService(IxlaZo.Shared.ApiClient apiClient,
            NamingStandardService namingStandardService, IClashTitleProvider titleProvider,
            Func<Guid, Task<TitleHistorySnapshot>> historyLookup = null,
            Func<string, Task<string>> originalTitleLookup = null)
        {
            _apiClient = apiClient;
            _namingStandardService = namingStandardService;
            _titleProvider = titleProvider ?? throw new ArgumentNullException(nameof(titleProvider));
            var historyProvider = titleProvider as ITitleHistoryProvider;
            _historyLookup = historyLookup
                ?? (historyProvider != null
                    ? historyProvider.GetHistoryAsync
                    : IxlaZo.Shared.Global.LookupTitleHistoryAsync);
        }

        /// <summary>True when the provider is a local batch provider with a configured batch model.</summary>
        internal bool IsStrictLocalBatchProvider =>
            _titleProvider is ILocalBatchTitleProvider local && !string.IsNullOrWhiteSpace(local.BatchModelId);

        /// <summary>
        /// Null when the provider is not an ILocalBatchTitleProvider.
        /// </summary>
        internal string BatchModelId =>
            (_titleProvider as ILocalBatchTitleProvider)?.BatchModelId;

        /// <summary>
        /// Validates the document and this one test, pins the source-assignment snapshot, collects
        /// the candidate items, and stages all of them before any generation starts. Cancellation
        /// during staging returns without running the pipeline, and rows already staged stay
        /// pending in the session.
        /// </summary>
        public async Task GenerateAsync(TitleGenerationSession session, ClashTest clashTest, TitleRunSettings s, CancellationToken cancellationToken)
        {
            EnsureDocument(s);
            NavisworksAssignmentContext.ValidateTests(new[] { clashTest });
            // Pinned here so that every later EnsureDocument call in this batch compares against
            // the assignments that were in force at the start.
            s.SourceAssignmentSnapshot = s.SourceAssignmentSnapshot
                ?? LorleVan.Shared.Helpers.NavisworksAssignmentContext.Snapshot;
            var requiredProperties = _namingStandardService.GetRequiredPropertiesForNamingStandard(s.SelectedNamingSample);

            // Walk the test's children and the results nested one level inside groups.
            bool includeTests = s.TitleScope != ClashTitleScope.GroupsOnly;
            // For example, GroupsOnly gives includeTests false, so only the group items are
            // collected; TestsOnly collects loose results and the results inside groups, but not
            // the groups themselves.
            bool includeGroups = s.TitleScope != ClashTitleScope.TestsOnly;
            var candidates = new List<SavedItem>();
            // Children that are neither groups nor results are ignored. Nested results are added
            // before their owning group.
            foreach (SavedItem child in clashTest.Children)
            {
                if (child is ClashResultGroup resultGroup)
                {
                    if (includeTests)
                    {
                        foreach (SavedItem nested in resultGroup.Children)
                            candidates.Add(nested);
                    }

                    if (includeGroups)
                        candidates.Add(resultGroup);
                }
                else if (child is ClashResult result && includeTests)
                {
                    candidates.Add(child);
                }
            }

            // Phase 1: stage every candidate so cancellation knows the full universe.
            var work = new List<TitleReviewRow>();
            // Keyed by row reference so that phase 2 gets the same live SavedItem that was staged,
            // without a second GUID search.
            var sourceItems = new Dictionary<TitleReviewRow, SavedItem>();
            int added = 0;
            foreach (SavedItem clashItem in candidates)
            {
                if (cancellationToken.IsCancellationRequested) return;
                var row = PreStageRow(session, clashTest, s, clashItem);
                // PreStageRow returns null for rows already applied or finished, for groups
                // skipped for lack of a target field, and for staging errors, so none of these
                // enter the pipeline.
                if (row != null) { work.Add(row); sourceItems[row] = clashItem; }
                // After every 100 staged items, for example the 100th and the 200th, control
                // returns to the caller's context so that a long staging loop does not run without
                // a break.
                if (++added % 100 == 0) await Task.Yield();
            }

            // Phase 2: enrich and generate through one completion-driven window.
            await RunPipelineAsync(session, work, s, cancellationToken, (row, linked) =>
                EnrichAndGenerateAsync(session, row, sourceItems[row], clashTest, s,
                    requiredProperties, linked));
        }

        /// <summary>Cheap pre-pass: how many candidate rows a clash test will generate.</summary>
        public int CountWorkItems(ClashTest clashTest, TitleRunSettings s)
        {
            bool includeTests = s.TitleScope != ClashTitleScope.GroupsOnly;
            bool includeGroups = s.TitleScope != ClashTitleScope.TestsOnly;
            int count = 0;
            foreach (SavedItem child in clashTest.Children)
            {
                if (child is ClashResultGroup resultGroup)
                {
                    if (includeTests) count += resultGroup.Children.Count;
                    if (includeGroups) count++;
                }
                else if (child is ClashResult && includeTests)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>Builds the canonical request for one sample clash. Used to render the title review preview.</summary>
        public ClashTitleRequest TryBuildSampleRequest()
        {
            try
            {
                // The null-conditional makes a missing active document produce null rather than an
                // exception.
                var contextClash = Autodesk.Navisworks.Api.Application.ActiveDocument?.GetClash();
                if (contextClash == null)
                    return null;

                foreach (var test in LorleVan.Shared.Helpers.NavCompat.GetTests(contextClash.TestsData).OfType<ClashTest>())
                {
                    ClashResult result = test.Children.OfType<ClashResult>().FirstOrDefault();
                    if (result == null && test.Children.OfType<ClashResultGroup>().SelectMany(g => g.Children.OfType<ClashResult>()).FirstOrDefault() is ClashResult nested)
                        result = nested;
                    if (result == null) continue;

                    return new ClashTitleRequest
                    {
                        IsClashStatusNew = result.Status == ClashResultStatus.New,
                        NewClashOnly = false,
                        ClashData = new ClashModel
                        {
                            ClashModelItems = GetClashResultData(result, "      "),
                            GridLocation = SafeGridLocation(result)
                        },
                        OriginalClashTitle = result.DisplayName,
                        ClashTestName = test.DisplayName,
                        Guid = result.Guid,
                        UpdatePreviouslyByOption = UpdatePreviouslyByOption.ByMe,
                        IsGroup = false
                    };
                }
            }
            catch (Exception sampleError)
            {
                Logger.Debug(sampleError, "No sample clash available for test/preview");
            }
            return null;
        }

        /// <summary>
        /// Generates the requested rows. Every row's <see cref="ClashTitleRequest.Guid"/> is
        /// resolved against the current document so a stale clash is never used.
        /// </summary>
        public Task GenerateRowsAsync(TitleGenerationSession session,
            IReadOnlyList<TitleReviewRow> rows, TitleRunSettings s, CancellationToken cancellationToken)
        {
            Dictionary<Guid, Tuple<SavedItem, ClashTest>> sources;
            List<string> required;
            try
            {
                EnsureDocument(s);
                required = _namingStandardService.GetRequiredPropertiesForNamingStandard(s.SelectedNamingSample);
                sources = new Dictionary<Guid, Tuple<SavedItem, ClashTest>>();
                foreach (ClashTest test in LorleVan.Shared.Helpers.NavCompat.GetTests(Autodesk.Navisworks.Api.Application.ActiveDocument.GetClash().TestsData).OfType<ClashTest>())
                {
                    foreach (SavedItem child in test.Children)
                    {
                        // A GUID that appears again later overwrites the earlier entry, so the
                        // last occurrence in tree order wins.
                        sources[child.Guid] = Tuple.Create(child, test);
                        if (child is ClashResultGroup group)
                            foreach (SavedItem nested in group.Children)
                                sources[nested.Guid] = Tuple.Create(nested, test);
                    }
                }
                // Rows whose GUID is missing are left out of validation here and fail later with
                // the "no longer exists" message.
                LorleVan.Shared.Helpers.NavisworksAssignmentContext.ValidateTests(
                    rows.Where(row => sources.ContainsKey(row.Request.Guid)).Select(row => sources[row.Request.Guid].Item2).Distinct());
            }
            catch (Exception error)
            {
                // Applied rows are excluded so that their recorded application state is not
                // replaced by a generation failure.
                foreach (var row in rows.Where(r => !r.IsApplied))
                    session.RecordResult(row, TitleResult.Fail(error.Message));
                return Task.CompletedTask;
            }

            return RunPipelineAsync(session, rows, s, cancellationToken, (row, linked) =>
            {
                if (sources.TryGetValue(row.Request.Guid, out var source))
                    return EnrichAndGenerateAsync(session, row, source.Item1, source.Item2, s,
                        required, linked);
                session.RecordResult(row, TitleResult.Fail("The clash no longer exists in the original document."));
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// Clamps the provider's parallelism to the range 1 to 16: a value of 0 gives 1, 40 gives
        /// 16 and 8 stays 8. The linked source lets a single row cancel the whole window without
        /// cancelling the caller's token. Recovery is saved whenever the runner reports a count
        /// divisible by 25.
        /// </summary>
        private async Task RunPipelineAsync(TitleGenerationSession session, IEnumerable<TitleReviewRow> rows,
            TitleRunSettings s, CancellationToken cancellationToken, Func<TitleReviewRow, CancellationTokenSource, Task> body)
        {
            int parallelism = Math.Max(1, Math.Min(16, _titleProvider.MaxParallelism));
            session.EffectiveParallelism = parallelism;

            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // Completion-driven window: the next row starts the instant any row finishes.
                await SlidingWindowRunner.RunAsync(rows, parallelism,
                    row => body(row, linked),
                    n => { if (n % 25 == 0) SaveRecovery(session, s); },
                    linked.Token);
            }
            // The final save is skipped only when the caller's token was cancelled. A stop that
            // came from the linked source alone still saves.
            if (!cancellationToken.IsCancellationRequested)
                SaveRecovery(session, s);
        }

        /// <summary>
        /// Handles one row once it is admitted to the window. Rows that are no longer Pending are
        /// skipped. The document check, the ordinal comparison of the staged title with the live
        /// title, and the full request build must all succeed before generation. Failures are
        /// recorded on the row instead of being thrown, so the window keeps running.
        /// </summary>
        private async Task EnrichAndGenerateAsync(TitleGenerationSession session, TitleReviewRow row,
            SavedItem clashItem, ClashTest clashTest, TitleRunSettings s,
            List<string> requiredProperties, CancellationTokenSource linked)
        {
            if (row.Status != ReviewRowStatus.Pending) return;

            // Enrichment runs only once the row is admitted to the window.
            try
            {
                EnsureDocument(s);
                if (!string.Equals(row.OriginalTitle, clashItem.DisplayName, StringComparison.Ordinal))
                    throw new InvalidOperationException("The clash title changed during generation.");
                // Replaces the minimal staged request with one that carries the extracted clash
                // data and the batch settings.
                BuildFullRequest(row, clashItem, clashTest, s, requiredProperties);
            }
            catch (Exception dataError)
            {
                Logger.Error(dataError, "Failed to extract clash data for {Label} in test {Test}",
                    row.ClashLabel, clashTest.DisplayName);
                session.RecordResult(row, TitleResult.Fail(dataError.Message));
                return;
            }

            await GenerateOneAsync(session, row, linked, s);
        }

        /// <summary>
        /// The Pending check is repeated here because the row may have been recorded since
        /// admission. The continuation gate and the document check both run before
        /// MarkGenerationStarted, so a blocked row is never marked as started.
        /// </summary>
        private async Task GenerateOneAsync(TitleGenerationSession session, TitleReviewRow row, CancellationTokenSource linked, TitleRunSettings settings)
        {
            if (row.Status != ReviewRowStatus.Pending) return;

            try
            {
                await TitleUpdatePolicy.EnsureContinuationAllowedAsync(settings.ContinuationAllowed, linked.Token);
                EnsureDocument(settings);
                session.MarkGenerationStarted(row);
                bool isCustom = NamingStandardService.IsCustomStandardName(row.Request.NamingStandard);
                // For a custom naming standard, tries deterministic rendering first and formats
                // the prefixes around the original title. If the standard is not custom, or
                // rendering fails, the provider is called with the linked token.
                Func<string, Task<TitleResult>> generate = async original => isCustom
                    && DeterministicTitleRenderer.TryRender(row.Request, out string deterministic)
                    ? TitleResult.Ok(TitlePrefixFormatter.Format(row.Request, deterministic, original))
                    : await _titleProvider.GetTitleAsync(row.Request, linked.Token);
                // The policy path is used when a history lookup exists, when verified history is
                // required, or when the standard is custom. A null lookup is passed as a null
                // delegate. Otherwise a non-new clash in a NewClashOnly request is skipped with
                // the localized reason, and any other row is generated directly.
                TitleResult result = _historyLookup != null || settings.RequireVerifiedHistory || isCustom
                    ? await TitleUpdatePolicy.GenerateEligibleAsync(
                        row.Request, _historyLookup == null ? null : () => _historyLookup(row.Request.Guid),
                        generate, linked.Token)
                    : row.Request.NewClashOnly && !row.Request.IsClashStatusNew
                        ? TitleResult.Skip(LocalizationHelper.GetString("TitleReview_SkipNotNew"))
                        : await generate(row.Request.OriginalClashTitle);
                session.RecordResult(row, result);
                // A halted session cancels the linked source, which stops the window from
                // admitting further rows.
                if (session.Halted) linked.Cancel();
            }
            catch (OperationCanceledException)
            {
                // Cancelling the linked source first stops the remaining rows. This row is then
                // recorded as failed with the localized cancelled message.
                linked.Cancel();
                session.RecordResult(row, TitleResult.Fail(LocalizationHelper.GetString("TitleReview_Cancelled")));
            }
            catch (Exception error)
            {
                Logger.Error(error, "Title generation failed for {Label}", row.ClashLabel);
                session.RecordResult(row, TitleResult.Fail(error.Message));
            }
        }

        /// <summary>Stages one candidate clash/group.</summary>
        private TitleReviewRow PreStageRow(TitleGenerationSession session, ClashTest clashTest,
            TitleRunSettings s, SavedItem clashItem)
        {
            try
            {
                // An already staged row is reused only while it is still pending.
                var staged = session.Rows.FirstOrDefault(r => r.Request?.Guid == clashItem.Guid);
                if (staged != null)
                    return staged.IsApplied || staged.Status != ReviewRowStatus.Pending ? null : staged;

                if (clashItem is ClashResult clashResult)
                {
                    return session.AddPendingRow(new ClashTitleRequest
                    {
                        Guid = clashResult.Guid,
                        OriginalClashTitle = clashResult.DisplayName,
                        IsGroup = false
                    }, clashResult.DisplayName, clashTest.DisplayName,
                        clashResult.DisplayName, isGroup: false);
                }
                else if (clashItem is ClashResultGroup clashGroup)
                {
                    // For example, a group named "Ducts" with 4 children gets the label "Group:
                    // Ducts (4)".
                    string label = string.Format("Group: {0} ({1})",
                        clashGroup.DisplayName, clashGroup.Children.Count);
                    var row = session.AddPendingRow(new ClashTitleRequest
                    {
                        Guid = clashGroup.Guid,
                        OriginalClashTitle = clashGroup.DisplayName,
                        IsGroup = true
                    }, label, clashTest.DisplayName, clashGroup.DisplayName, isGroup: true);

                    // The group row is still added to the session but is recorded as skipped, and
                    // null keeps it out of generation.
                    if (TitleUpdatePolicy.GroupHasNoTargetField(s.UpdateClashOption))
                    {
                        session.RecordResult(row,
                            TitleResult.Skip(LocalizationHelper.GetString("TitleReview_SkipGroupNoDescription")));
                        return null;
                    }
                    return row;
                }
            }
            catch (Exception staging)
            {
                Logger.Error(staging, "Failed to stage clash item in test {Test}", clashTest.DisplayName);
            }
            return null;
        }

        /// <summary>
        /// Missing required properties are only logged and the request is still built. The new
        /// request replaces row.Request as a whole, so no field of the staged request carries over.
        /// </summary>
        private void BuildFullRequest(TitleReviewRow row, SavedItem clashItem, ClashTest clashTest,
            TitleRunSettings s, List<string> requiredProperties)
        {
            if (clashItem is ClashResult clashResult)
            {
                // This always yields two entries, one for each composite item, and an empty item
                // stands in for either side that is missing.
                List<ClashModelItem> clashData = GetClashResultData(clashResult, "      ");
                if (!clashData.ValidateClashModelProperties(requiredProperties, out var missingProperties)
                    && missingProperties.Count > 0)
                {
                    Logger.Warn("Clash {ClashGuid} is missing required properties: {MissingProperties}",
                        clashResult.Guid, string.Join(", ", missingProperties));
                }

                row.Request = new ClashTitleRequest
                {
                    IsClashStatusNew = clashResult.Status == ClashResultStatus.New,
                    NewClashOnly = s.NewClashesOnly,
                    ClashData = new ClashModel { ClashModelItems = clashData, GridLocation = SafeGridLocation(clashResult) },
                    OriginalClashTitle = clashResult.DisplayName,
                    ClashTestName = clashTest.DisplayName,
                    NamingStandard = s.SelectedNaming,
                    NamingStructure = s.SelectedNamingSample,
                    Guid = clashResult.Guid,
                    UpdatePreviouslyByOption = s.CanIncludeCompleted ? s.SelectedUpdatePreviouslyByOption : UpdatePreviouslyByOption.PreferredActions,
                    IncludeOriginalClashTitle = s.IncludeClashTitle,
                    IncludeClashTestName = s.IncludeClashTestName,
                    IsGroup = false,
                    TargetLanguage = s.TargetLanguage,
                    NavisworksFileName = s.NavisworksFileName
                };
            }
            else if (clashItem is ClashResultGroup clashGroup)
            {
                // Collects two entries for each child result, so a group of 5 results gives 10
                // entries before they are passed to GroupPromptReducer.Reduce with the limit
                // argument 12.
                List<ClashModelItem> groupClashData = GroupPromptReducer.Reduce(
                    GetClashResultGroupData(clashGroup, "      "), 12);
                if (!groupClashData.ValidateClashModelProperties(requiredProperties, out var missingProperties)
                    && missingProperties.Count > 0)
                {
                    Logger.Warn("Clash group {GroupGuid} is missing required properties: {MissingProperties}",
                        clashGroup.Guid, string.Join(", ", missingProperties));
                }

                // Capture the first available grid location across the group.
                string groupGridLocation = clashGroup.Children?
                    .OfType<ClashResult>()
                    .Select(SafeGridLocation)
                    .FirstOrDefault(loc => !string.IsNullOrWhiteSpace(loc));

                row.Request = new ClashTitleRequest
                {
                    IsClashStatusNew = clashGroup.Status == ClashResultStatus.New,
                    NewClashOnly = s.NewClashesOnly,
                    ClashData = new ClashModel { ClashModelItems = groupClashData, GridLocation = groupGridLocation },
                    OriginalClashTitle = clashGroup.DisplayName,
                    ClashTestName = clashTest.DisplayName,
                    NamingStandard = s.SelectedNaming,
                    NamingStructure = s.SelectedNamingSample,
                    Guid = clashGroup.Guid,
                    UpdatePreviouslyByOption = s.CanIncludeCompleted ? s.SelectedUpdatePreviouslyByOption : UpdatePreviouslyByOption.PreferredActions,
                    IncludeOriginalClashTitle = s.IncludeClashTitle,
                    IncludeClashTestName = s.IncludeClashTestName,
                    IsGroup = true,
                    TargetLanguage = s.TargetLanguage,
                    NavisworksFileName = s.NavisworksFileName
                };
            }
        }

        /// <summary>
        /// Applies exactly the approved rows, immediately before audit/sync.
        /// <see cref="TitleGenerationSession.AcceptedRows"/> is snapshotted at invocation time
        /// so new regenerations during the prompt cannot be selected.
        /// </summary>
        public async Task<ApplyOutcome> ApplyAsync(TitleGenerationSession session, TitleRunSettings s)
        {
            var outcome = new ApplyOutcome();
            // Read once; every later loop in this method works on this same list.
            var accepted = session.AcceptedRows;
            foreach (var acceptedRow in accepted)
            {
                var rowOutcome = new TitleApplyRowOutcome { ClashGuid = acceptedRow.Request.Guid };
                outcome.Rows.Add(rowOutcome);
                session.RecordApplication(acceptedRow, rowOutcome);
            }
            try
            {
                await TitleUpdatePolicy.EnsureContinuationAllowedAsync(s.ContinuationAllowed, s.BatchCancellationToken);
                EnsureDocument(s);
            }
            catch (Exception safetyError)
            {
                // BlockApplication marks every registered row as failed with this message and sets
                // DocumentUnsafe, which also prevents the sync.
                return BlockApplication(outcome, safetyError.Message);
            }

            // With nothing accepted, the method returns zero counts, but only after the safety
            // checks have passed.
            if (accepted.Count == 0) return outcome;
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            // Refuses to start a nested transaction inside another active one.
            if (doc.IsActiveTransaction)
                return BlockApplication(outcome, "Another native transaction is active; titles were not applied.");
            if (s.RequireVerifiedHistory && IxlaZo.Shared.Global.AppendTitleAuditAsync == null)
                return BlockApplication(outcome, "Title audit recording is unavailable; titles were not applied.");
            var documentClash = doc.GetClash();
            // Resolve live items from the current clash tree.
            var clashItems = BuildClashItemIndex(documentClash);
            // Rows written inside the transaction that are waiting for the commit. Only these can
            // become Committed.
            var applied = new List<TitleReviewRow>();

            Transaction transaction = null;
            try
            {
                transaction = doc.BeginTransaction(LocalizationHelper.GetString("TitleReview_UndoEntry"));
                foreach (var row in accepted)
                {
                    var rowOutcome = row.ApplyOutcome;
                    // Per-row errors are caught so that one bad row does not abort the transaction
                    // for the others; such a row is marked Failed and counted.
                    try
                    {
                        if (!clashItems.TryGetValue(row.Request.Guid, out SavedItem item))
                            throw new InvalidOperationException("The clash no longer exists in the original document.");
                        // Only ByTitle checks the live title against the staged baseline. Comment
                        // and description writes skip that check but still reject an empty
                        // proposal.
                        if (s.UpdateClashOption == UpdateClashOption.ByTitle
                            && !TitleUpdatePolicy.CanApplyTitle(
                                row.OriginalTitle, item.DisplayName, row.ProposedTitle, row.IsApplied))
                            throw new InvalidOperationException(
                                "The current title differs from the staged baseline, or the proposal is empty.");
                        if (string.IsNullOrWhiteSpace(row.ProposedTitle))
                            throw new InvalidOperationException("The proposed value is empty.");

                        string updatedTitle = row.ProposedTitle;
                        if (item is ClashResultGroup clashGroup)
                        {
                            if (s.UpdateClashOption == UpdateClashOption.ByComment)
                            {
                                // A new collection is filled from the existing comments plus the
                                // new authored comment, then it replaces the group's comments, so
                                // earlier comments are kept.
                                var clashComments = new CommentCollection();
                                clashComments.AddRange(clashGroup.Comments);
                                clashComments.Add(LorleVan.Shared.Helpers.NavCompat.CreateCommentWithAuthor(doc, updatedTitle, CommentStatus.New, IxlaZo.Shared.Global.UserFullName));
                                documentClash.TestsData.TestsEditResultComments(clashGroup, clashComments);
                            }
                            else if (s.UpdateClashOption == UpdateClashOption.ByTitle)
                            {
                                // "Clash: " and any count prefix are removed before the localized
                                // prefix is applied. For example, the proposal "3 Clashes - Pipe
                                // vs Wall" on a group with 5 children becomes "Pipe vs Wall",
                                // which is formatted with the plural key and 5.
                                updatedTitle = string.Format(
                                    LocalizationHelper.GetString(clashGroup.Children.Count == 1
                                        ? "TitleReview_GroupPrefix_One" : "TitleReview_GroupPrefix_Many"),
                                    clashGroup.Children.Count,
                                    StripGroupCountPrefix(updatedTitle.Replace("Clash: ", "")));
                                documentClash.TestsData.TestsEditDisplayName(clashGroup, updatedTitle);
                            }
                            else
                            {
                                throw new InvalidOperationException("Groups have no description field.");
                            }
                        }
                        else if (item is ClashResult clashResult)
                        {
                            UpdateClashItem(documentClash, clashResult, updatedTitle, s.UpdateClashOption, doc);
                        }
                        else
                        {
                            throw new InvalidOperationException("The result identity is no longer a clash.");
                        }

                        // Holds the exact text written, including any group prefix; the audit
                        // records this value rather than ProposedTitle.
                        rowOutcome.WrittenTitle = updatedTitle;
                        rowOutcome.CommitStatus = TitleCommitStatus.Written;
                        applied.Add(row);
                    }
                    catch (Exception rowError)
                    {
                        rowOutcome.Error = rowError.Message;
                        rowOutcome.CommitStatus = TitleCommitStatus.Failed;
                        outcome.WriteFailed++;
                    }
                    session.RecordApplication(row, rowOutcome);
                }
                // Rows become Committed, and Applied is counted, only after this succeeds.
                transaction.Commit();
                foreach (var row in applied)
                {
                    row.ApplyOutcome.CommitStatus = TitleCommitStatus.Committed;
                    session.RecordApplication(row, row.ApplyOutcome);
                    outcome.Applied++;
                }
            }
            catch (Exception transactionError)
            {
                // A failure to begin or commit marks every written row as failed and the outcome
                // as unsafe. If BeginTransaction itself threw, applied is empty and the rows stay
                // NotAttempted until the final loop.
                outcome.DocumentUnsafe = true;
                outcome.Error = transactionError.Message;
                foreach (var row in applied)
                {
                    row.ApplyOutcome.CommitStatus = TitleCommitStatus.Failed;
                    row.ApplyOutcome.Error = "The title transaction did not commit: " + transactionError.Message;
                    session.RecordApplication(row, row.ApplyOutcome);
                    outcome.WriteFailed++;
                }
            }
            finally
            {
                // A dispose failure also sets DocumentUnsafe and replaces any earlier Error text.
                try { transaction?.Dispose(); } catch (Exception disposeError)
                { outcome.DocumentUnsafe = true; outcome.Error = disposeError.Message; }
            }

            // Audit records only the actual persisted write set (including group count prefix).
            bool auditContextChanged = false;
            // Only rows that the session reports as applied are audited. The continuation gate is
            // checked again before each entry until it fails once; after that, every remaining row
            // gets the context error and no audit is sent for it.
            foreach (var row in applied.Where(r => r.IsApplied))
            {
                if (!auditContextChanged)
                {
                    try
                    {
                        await TitleUpdatePolicy.EnsureContinuationAllowedAsync(
                            s.ContinuationAllowed, CancellationToken.None);
                    }
                    catch (Exception contextError)
                    {
                        auditContextChanged = true;
                        outcome.DocumentUnsafe = true;
                        outcome.Error =
                            "Titles were applied, but the account context changed before history recording completed: "
                            + contextError.Message;
                    }
                }
                if (auditContextChanged)
                {
                    row.ApplyOutcome.Error = outcome.Error;
                    continue;
                }

                // Read for each row. When it is null, no entry is sent and no error is recorded.
                var audit = IxlaZo.Shared.Global.AppendTitleAuditAsync;
                if (audit != null)
                {
                    try
                    {
                        // SourceFiles joins the distinct non-empty source file names of the row's
                        // clash items. Mode is "cloud" only for RemoteClashTitleProvider.
                        await audit(new LorleVan.Shared.Models.TitleAuditEntry
                        {
                            OriginalGuid = row.Request.Guid.ToString(),
                            Title = row.ApplyOutcome.WrittenTitle,
                            OriginalClashTitle = row.OriginalTitle,
                            NamingStandard = s.SelectedNaming,
                            NamingStructure = s.SelectedNamingSample,
                            TargetLanguage = s.TargetLanguage,
                            IncludeOriginalClashTitle = s.IncludeClashTitle,
                            IncludeClashTestName = s.IncludeClashTestName,
                            NavisworksFileName = s.NavisworksFileName,
                            SourceFiles = string.Join(", ", (row.Request.ClashData?.ClashModelItems ?? new List<ClashModelItem>())
                                .Select(x => x?.SourceFile).Where(x => !string.IsNullOrEmpty(x)).Distinct()),
                            WasEdited = row.Status == ReviewRowStatus.Edited,
                            ClashTestName = row.ClashTestName,
                            Mode = _titleProvider is RemoteClashTitleProvider ? "cloud" : "local",
                            UpdateOption = s.UpdateClashOption.ToString()
                        });
                    }
                    catch (Exception auditError)
                    {
                        // An audit failure leaves the committed write in place and does not set
                        // DocumentUnsafe. outcome.Error holds the message of the latest failure.
                        row.ApplyOutcome.Error = "Applied, but audit recording failed: " + auditError.Message;
                        outcome.Error = "Some applied titles could not be recorded in title history. "
                            + auditError.Message;
                        Logger.Warn(auditError, "Audit append failed for {Guid}", row.Request.Guid);
                    }
                }
            }

            // Rows never reached, for example after BeginTransaction failed, get the outcome error
            // or a generic message and are counted as failed.
            foreach (var row in accepted.Where(r => r.ApplyOutcome.CommitStatus == TitleCommitStatus.NotAttempted))
            {
                row.ApplyOutcome.Error = outcome.Error ?? "Title application was not attempted.";
                session.RecordApplication(row, row.ApplyOutcome);
                outcome.WriteFailed++;
            }
            // Recovery is saved after every apply pass that got past the early returns, whatever
            // its result.
            SaveRecovery(session, s);
            var sync = IxlaZo.Shared.Global.SyncModificationsAsync;
            // The sync is started without being awaited, only when at least one row committed and
            // nothing marked the document unsafe. Its errors are logged at debug level.
            if (outcome.Applied > 0 && !outcome.DocumentUnsafe && sync != null)
            {
                _ = Task.Run(async () =>
                {
                    try { await sync().ConfigureAwait(false); }
                    catch (Exception syncError) { Logger.Debug(syncError, "Audit sync deferred"); }
                });
            }
            return outcome;
        }

        /// <summary>
        /// Applied stays unchanged while WriteFailed becomes the row count: 7 registered rows give
        /// 7. Each row's CommitStatus is left as it was; only its Error is set.
        /// </summary>
        private static ApplyOutcome BlockApplication(ApplyOutcome outcome, string error)
        {
            outcome.DocumentUnsafe = true;
            outcome.Error = error;
            outcome.WriteFailed = outcome.Rows.Count;
            foreach (var row in outcome.Rows)
                row.Error = error;
            return outcome;
        }

        /// <summary>
        /// The first call pins the active document into the settings. Later calls throw when the
        /// active document is null, is a different object, or has a FileName that differs
        /// case-insensitively from a non-empty DocumentPathKey. With validateMappings, the mapping
        /// and assignment snapshots must also still match; a null snapshot skips its check.
        /// </summary>
        internal Document EnsureDocument(TitleRunSettings settings, bool validateMappings = true, bool requireSaved = false)
        {
            var document = Autodesk.Navisworks.Api.Application.ActiveDocument;
            settings.OriginalDocument ??= document;
            if (document == null || !ReferenceEquals(document, settings.OriginalDocument)
                || (!string.IsNullOrEmpty(settings.DocumentPathKey)
                && !string.Equals(document.FileName, settings.DocumentPathKey, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("The original Navisworks document changed. Stop and start a new batch.");
            // A batch keys its recovery by the document path, so it needs a saved document.
            if (requireSaved && string.IsNullOrEmpty(document.FileName))
                throw new InvalidOperationException("Save the Navisworks document before starting a title batch.");
            if (validateMappings && settings.PropertyMappingSnapshot != null
                && !string.Equals(settings.PropertyMappingSnapshot,
                LorleVan.Shared.Properties.Settings.Default.PropertyMappingConfig, StringComparison.Ordinal))
                throw new InvalidOperationException("Property mappings changed during the title batch. Start a new batch.");
            // String != compares values ordinally, so any change at all in the live snapshot text
            // fails the batch.
            if (validateMappings && settings.SourceAssignmentSnapshot != null
                && settings.SourceAssignmentSnapshot != LorleVan.Shared.Helpers.NavisworksAssignmentContext.Snapshot)
                throw new InvalidOperationException("Source assignments changed during the title batch. Start a new batch.");
            return document;
        }

        /// <summary>
        /// Without a BatchId, the JSON is built and parsed back just to count rows, then it is
        /// either saved or the key is deleted. With a BatchId, the full payload is always saved
        /// under the document path, batch and fingerprint.
        /// </summary>
        internal static void SaveRecovery(TitleGenerationSession session, TitleRunSettings settings)
        {
            // Direct callers without a batch scope retain the non-empty recovery behavior.
            if (string.IsNullOrEmpty(settings.BatchId))
            {
                // Never replace older recovery with an empty payload; empty means no actionable work.
                if (TitleGenerationSession.ParseRecoveryJson(session.ToRecoveryJson(false))?.Count > 0)
                    TitleRecoveryStore.Save(settings.RecoveryKey, session.ToRecoveryJson(false));
                else TitleRecoveryStore.Delete(settings.RecoveryKey);
                return;
            }
            TitleRecoveryStore.SaveBatch(settings.DocumentPathKey, settings.BatchId,
                settings.SettingsFingerprint, session.ToRecoveryJson(true));
        }

        /// <summary>Restores exactly the rows this session renamed to their staged original titles.</summary>
        public async Task<int> RestoreAppliedTitlesAsync(TitleGenerationSession session, TitleRunSettings settings)
        {
            var outcome = await RestoreAppliedTitlesWithOutcomeAsync(session, settings);
            if (outcome.DocumentUnsafe)
                throw new InvalidOperationException(outcome.Error);
            return outcome.Applied;
        }

        /// <summary>
        /// Restores only rows with a committed applied title, matching current GUID and current
        /// display title.
        /// </summary>
        public Task<ApplyOutcome> RestoreAppliedTitlesWithOutcomeAsync(TitleGenerationSession session, TitleRunSettings settings)
        {
            var outcome = new ApplyOutcome();
            var applied = session.AppliedRows;
            foreach (var row in applied) outcome.Rows.Add(new TitleApplyRowOutcome { ClashGuid = row.Request.Guid });
            if (applied.Count == 0) return Task.FromResult(outcome);
            Document doc;
            try { doc = EnsureDocument(settings, validateMappings: false); }
            catch (Exception error) { return Task.FromResult(BlockApplication(outcome, error.Message)); }
            // Restoring writes display names, so it is allowed only for ByTitle batches and only
            // when no other transaction is open.
            if (settings.UpdateClashOption != UpdateClashOption.ByTitle || doc.IsActiveTransaction)
                return Task.FromResult(BlockApplication(outcome, "Title restoration requires an available native title transaction."));
            var documentClash = doc.GetClash();
            var clashItems = BuildClashItemIndex(documentClash);
            Transaction transaction = null;
            try
            {
                transaction = doc.BeginTransaction(LocalizationHelper.GetString("TitleReview_RestoreUndoEntry"));
                for (int index = 0; index < applied.Count; index++)
                {
                    var row = applied[index];
                    var entry = outcome.Rows[index];
                    try
                    {
                        // A row is restored only if its GUID still exists and CanRestoreTitle
                        // accepts the current display name against the recorded outcome; otherwise
                        // the current value is kept.
                        if (!clashItems.TryGetValue(row.Request.Guid, out SavedItem item)
                            || !TitleUpdatePolicy.CanRestoreTitle(row.ApplyOutcome, item.DisplayName))
                            throw new InvalidOperationException("The applied title was changed or removed; its current value was preserved.");
                        documentClash.TestsData.TestsEditDisplayName(item, row.OriginalTitle);
                        entry.WrittenTitle = row.OriginalTitle;
                        entry.CommitStatus = TitleCommitStatus.Written;
                    }
                    catch (Exception error) { entry.CommitStatus = TitleCommitStatus.Failed; entry.Error = error.Message; outcome.WriteFailed++; }
                }
                transaction.Commit();
                foreach (var successful in outcome.Rows.Where(r => r.CommitStatus == TitleCommitStatus.Written))
                { successful.CommitStatus = TitleCommitStatus.Committed; outcome.Applied++; }
            }
            catch (Exception error)
            {
                outcome.DocumentUnsafe = true; outcome.Error = "The restore transaction did not commit: " + error.Message;
                // Entries that already failed keep their own error and are not counted twice.
                // Applied is reset because nothing committed.
                foreach (var entry in outcome.Rows.Where(r => r.CommitStatus != TitleCommitStatus.Failed))
                { entry.CommitStatus = TitleCommitStatus.Failed; entry.Error = outcome.Error; outcome.WriteFailed++; }
                outcome.Applied = 0;
            }
            finally
            {
                try { transaction?.Dispose(); }
                catch (Exception error) { outcome.DocumentUnsafe = true; outcome.Error = error.Message; }
            }
            return Task.FromResult(outcome);
        }

        /// <summary>Restores original titles named in a restore plan.</summary>
        public Task<int> RestoreTitlesAsync(RestorePlan plan)
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            var documentClash = doc.GetClash();
            var clashItems = BuildClashItemIndex(documentClash);

            int restored = 0;
            Transaction transaction = null;
            if (!doc.IsActiveTransaction)
            {
                try
                {
                    transaction = doc.BeginTransaction(LocalizationHelper.GetString("TitleReview_RestoreUndoEntry"));
                }
                catch (Exception txError)
                {
                    Logger.Warn(txError, "Failed to open restore transaction");
                }
            }
            try
            {
                // Each entry of plan.Restorable is deconstructed into a clash GUID and the title
                // to write back.
                foreach (var (guid, original) in plan.Restorable)
                {
                    try
                    {
                        if (!clashItems.TryGetValue(guid, out SavedItem item)) continue;
                        documentClash.TestsData.TestsEditDisplayName(item, original);
                        restored++;
                    }
                    catch (Exception restoreError)
                    {
                        Logger.Warn(restoreError, "Restore failed for {Guid}", guid);
                    }
                }
            }
            finally
            {
                if (transaction != null)
                {
                    try { transaction.Commit(); }
                    catch (Exception txError) { Logger.Error(txError, "Restore commit failed"); }
                    transaction.Dispose();
                }
            }
            return Task.FromResult(restored);
        }

        private static string StripGroupCountPrefix(string title)
        {
            // The count of 1 limits the replacement to a single occurrence, which matches the
            // anchored pattern. Null or empty input is returned unchanged.
            return string.IsNullOrEmpty(title) ? title : GroupCountPrefix.Replace(title, string.Empty, 1);
        }

        /// <summary>
        /// Indexes top-level test children and one level of group children by GUID. A repeated GUID
        /// keeps the last item seen.
        /// </summary>
        private static Dictionary<Guid, SavedItem> BuildClashItemIndex(DocumentClash documentClash)
        {
            var index = new Dictionary<Guid, SavedItem>();
            foreach (var test in LorleVan.Shared.Helpers.NavCompat.GetTests(documentClash.TestsData).OfType<ClashTest>())
            {
                foreach (SavedItem child in test.Children)
                {
                    index[child.Guid] = child;
                    if (child is ClashResultGroup group)
                        foreach (SavedItem nested in group.Children)
                            index[nested.Guid] = nested;
                }
            }
            return index;
        }

        /// <summary>
        /// Any option outside these three cases leaves the clash unchanged and raises no error.
        /// </summary>
        private void UpdateClashItem(DocumentClash documentClash, ClashResult clashResult, string updatedTitle, UpdateClashOption updateClashOption, Document doc)
        {
            switch (updateClashOption)
            {
                case UpdateClashOption.ByTitle:
                    documentClash.TestsData.TestsEditDisplayName(clashResult, updatedTitle);
                    break;
                case UpdateClashOption.ByComment:
                    var clashComments = new CommentCollection();
                    clashComments.AddRange(clashResult.Comments);
                    clashComments.Add(LorleVan.Shared.Helpers.NavCompat.CreateCommentWithAuthor(doc, updatedTitle, CommentStatus.New, IxlaZo.Shared.Global.UserFullName));
                    documentClash.TestsData.TestsEditResultComments(clashResult, clashComments);
                    break;
                case UpdateClashOption.ByDescription:
                    documentClash.TestsData.TestsEditResultDescription(clashResult, updatedTitle);
                    break;
            }
        }

        /// <summary>
        /// Always returns two entries, the first for composite item 1 and the second for composite
        /// item 2. A null composite yields an empty ClashModelItem in its place.
        /// </summary>
        private List<ClashModelItem> GetClashResultData(ClashResult result, string indent = "")
        {
            var itemA = new ClashModelItem();
            var itemB = new ClashModelItem();

            ModelItem composite1 = result.CompositeItem1;
            ModelItem composite2 = result.CompositeItem2;

            if (composite1 != null)
            {
                itemA = GetModelItemProperties(composite1, "\nItem 1");
            }

            if (composite2 != null)
            {
                itemB = GetModelItemProperties(composite2, "\nItem 2");
            }

            return new List<ClashModelItem> { itemA, itemB };
        }

        /// <summary>
        /// Extraction runs on the resolved target, or on the item itself when nothing is resolved.
        /// An empty or missing mapping config falls back to the default config. An exception stops
        /// extraction, so fields set before it keep their values and the remaining ones stay empty.
        /// </summary>
        private ClashModelItem GetModelItemProperties(ModelItem item, string modelItem)
        {
            var clashModelItem = new ClashModelItem();

            if (item == null)
                return clashModelItem;

            try
            {
                item = Helpers.PropertyMappingManager.ResolveExtractionTarget(item) ?? item;

                // Get configuration for this ModelItem
                var config = Helpers.PropertyMappingManager.GetConfigForModelItem(item);
                if (config == null || config.IsEmpty())
                {
                    Logger.Warn("No property mapping configuration available for ModelItem. Using default configuration. " +
                                "Please configure property mappings in the Property Mapping tab.");
                    config = PropertyMappingConfig.CreateDefault(string.Empty);
                }

                // Extract properties using configured/default identifiers
                clashModelItem.ElementId = Helpers.PropertyMappingManager.ExtractPropertyValue(item, config.GetElementIdIdentifier());
                clashModelItem.Category = Helpers.PropertyMappingManager.ExtractPropertyValue(item, config.GetCategoryIdentifier());
                clashModelItem.Name = Helpers.PropertyMappingManager.ExtractPropertyValue(item, config.GetNameIdentifier());
                clashModelItem.Layer = Helpers.PropertyMappingManager.ExtractPropertyValue(item, config.GetLayerLevelIdentifier());
                clashModelItem.Type = Helpers.PropertyMappingManager.ExtractPropertyValue(item, config.GetTypeIdentifier());
                var source = NavisworksAssignmentContext.Resolve(item);
                clashModelItem.Discipline = source.Discipline;
                clashModelItem.SourceIdentity = source.SourceId;
                clashModelItem.SourceLabel = source.SourceLabel;
                clashModelItem.AssignmentProvenance = source.Provenance;
                clashModelItem.SourceFile = GetSourceFileName(item);
            }
            catch (Exception propertyError)
            {
                Logger.Error(propertyError, "Error extracting properties from ModelItem");
            }

            return clashModelItem;
        }

        /// <summary>
        /// For example, level "Level 2" and node "C-4" give "Level 2 (C-4)". When only one part is
        /// present, that part is returned alone; with neither, or on any error, the result is null.
        /// </summary>
        private static string SafeGridLocation(ClashResult result)
        {
            try
            {
                if (result == null) return null;
                var parts = Helpers.GridLocationResolver.Resolve(
                    Helpers.GridLocationResolver.ResolveSystem(Autodesk.Navisworks.Api.Application.ActiveDocument),
                    result.Center);
                if (parts == null) return null;
                string level = string.IsNullOrEmpty(parts.Level) ? null : parts.Level;
                string node = string.IsNullOrEmpty(parts.Node) ? null : parts.Node;
                if (level != null && node != null) return level + " (" + node + ")";
                return level ?? node;
            }
            catch (Exception gridError)
            {
                Logger.Debug(gridError, "Failed to resolve grid location for clash {Guid}", result?.Guid);
                return null;
            }
        }

        /// <summary>
        /// Returns the file-name part of the current path, or the document title when there is no
        /// path. It returns null when there is no document or when an error occurs.
        /// </summary>
        private static string GetNavisworksFileName()
        {
            try
            {
                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                if (doc == null) return null;
                string path = doc.CurrentFileName;
                if (string.IsNullOrEmpty(path))
                    return doc.Title;
                return System.IO.Path.GetFileName(path);
            }
            catch (Exception fileNameError)
            {
                Logger.Warn(fileNameError, "Failed to resolve active Navisworks file name");
                return null;
            }
        }

        /// <summary>
        /// Climbs to the ancestor just below the root. For the chain root, A, B, item, it returns
        /// A's display name; an empty name gives null.
        /// </summary>
        private static string GetSourceFileName(ModelItem item)
        {
            if (item == null) return null;
            try
            {
                ModelItem current = item;
                while (current.Parent != null && current.Parent.Parent != null)
                    current = current.Parent;
                return string.IsNullOrEmpty(current.DisplayName) ? null : current.DisplayName;
            }
            catch (Exception sourceError)
            {
                Logger.Warn(sourceError, "Failed to resolve source file for ModelItem");
                return null;
            }
        }

        /// <summary>
        /// Concatenates the two-entry data of each child result, for example 3 children give 6
        /// entries in child order. The indent argument grows by two spaces on each call.
        /// </summary>
        private List<ClashModelItem> GetClashResultGroupData(ClashResultGroup result, string indent = "")
        {
            var data = new List<ClashModelItem>();
            foreach (ClashResult child in result.Children)
            {
                var childPropertyCollection = GetClashResultData(child, indent + "  ");
                data.AddRange(childPropertyCollection);
            }

            return data;
        }

    }
}
