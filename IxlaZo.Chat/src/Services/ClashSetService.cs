using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using IxlaZo.Chat.Windows;
using IxlaZo.Shared;
using IxlaZo.Shared.Models;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Localization;
using LorleVan.Shared.Models;
using LorleVan.Shared.RunPublish;
using LorleVan.Shared.Services;
using LorleVan.Shared.Windows;
using NLog;
using Application = Autodesk.Navisworks.Api.Application;

namespace IxlaZo.Chat.Services
{
    /// <summary>
    /// Publishes the document's clash results as a new web clash set, uploads them again to an existing one, and
    /// brings the web's workflow changes back. The windows only choose; the upload is the prepared publisher that
    /// Run and Publish uses too (<see cref="ForDocument"/>).
    /// </summary>
    public class ClashSetService : IClashSetService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>The progress stage of a submission the cloud is storing; the step text of a publication that did not get that far.</summary>
        private const string CloudStage = "Cloud", NotRun = "not run";
        /// <summary>The publisher's progress stages, in order, as the progress window lists them.</summary>
        private static readonly (string Key, string Title)[] PublishSteps =
        {
            ("Capture", "Capture clash results"), ("Upload", "Upload clashes"), ("Grid", "Levels and grids"), ("Properties", "Element properties"),
            ("Locations", "Grid locations (cloud job)"), ("Context", "Context models"), ("Viewpoints", "Viewpoints"), ("Matrix", "Clash matrix"), ("Analysis", "Matrix analysis")
        };

        public IPreparedClashPublisher ForDocument(Document document) => new PreparedPublisher(document);

        public async void PublishClashSet()
        {
            try
            {
                var picker = new ClashTestPickerWindow(new ClashTestPickerOptions { Purpose = ClashTestPickerPurpose.Publish });
                var choice = await picker.ShowAsync();
                // The picker's Run and Publish button closes it unconfirmed, leaving the launch to hand over.
                if (picker.RequestedRunPublishLaunch != null) { Global.OpenRunPublish?.Invoke(picker.RequestedRunPublishLaunch); return; }
                if (!choice.Confirmed) return;
                await PublishAsync(LocalizationHelper.GetString("GroupingGate_TitlePublish"), false, new PreparedPublicationRequest
                {
                    Name = choice.ClashSetName,
                    ProjectId = choice.ProjectId,
                    TestIds = choice.Tests.Select(t => t.Guid).ToList(),
                    RequestKey = Guid.NewGuid()
                });
            }
            catch (Exception ex) { Fail(ex, "Publishing the clash set failed"); }
        }

        public async void UpdateClashSet()
        {
            try
            {
                var window = new ClashSetSelectionWindow();
                new WindowInteropHelper(window).Owner = Application.Gui.MainWindow.Handle;
                bool selected = window.ShowDialog() == true;
                if (window.RequestedRunPublishLaunch != null) { Global.OpenRunPublish?.Invoke(window.RequestedRunPublishLaunch); return; }
                var set = window.SelectedClashSet;
                if (!selected || set == null) return;
                var additional = window.SelectedAdditionalClashTests.Select(t => t.Guid).ToList();
                await PublishAsync(LocalizationHelper.GetString("GroupingGate_TitleUpdate"), true, new PreparedPublicationRequest
                {
                    ExistingSetId = set.Id,
                    Name = set.Name,
                    ProjectId = set.ProjectId,
                    // The set's own tests and those the user added to it.
                    TestIds = (set.ClashTestGuids ?? new List<string>()).Concat(additional).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                    AdditionalTestIds = additional,
                    OverwriteWebGroups = window.OverwriteWebGroups,
                    RequestKey = Guid.NewGuid()
                });
            }
            catch (Exception ex) { Fail(ex, "Updating the clash set failed"); }
        }

        public void SyncClashSet()
        {
            try
            {
                // The sync workspace in the window reads the set's analysed clashes and writes them into the results.
                var window = new ClashSetSelectionWindow("sync");
                new WindowInteropHelper(window).Owner = Application.Gui.MainWindow.Handle;
                window.ShowDialog();
            }
            catch (Exception ex) { Fail(ex, "Opening the clash sync failed"); }
        }

        /// <summary>Captures and uploads the request's tests under the operation gate, showing progress.</summary>
        private async Task PublishAsync(string title, bool isUpdate, PreparedPublicationRequest request)
        {
            var document = Application.ActiveDocument;
            // Ungrouped clashes are harder to follow on the web, so the user may group them first.
            var clashes = CollectClashes(document, request.TestIds);
            int ungrouped = clashes.Count(c => c.NavGroupGuid == null);
            if (ungrouped > 0)
            {
                var choice = UngroupedClashGateDialog.Prompt(clashes.Count, ungrouped, ungrouped * 100 / clashes.Count, isUpdate);
                if (choice == GroupingGateChoice.OpenGroupingTool) new ClashGroupingWindow(request.TestIds.Select(Guid.Parse)).ShowDialog();
                if (choice != GroupingGateChoice.ContinueAnyway) return;
            }
            using (var lease = RunPublishOperationGate.TryEnter())
            using (var cancel = new CancellationTokenSource())
            {
                if (lease == null)
                {
                    MessageBox.Show("Another LorleVan operation is running. Wait for it to finish or stop it before making changes.", "LorleVan");
                    return;
                }
                var window = new TaskProgressWindow();
                window.Cancelled += (s, e) => cancel.Cancel();
                window.SetTitle(title);
                window.SetIndeterminate(true);
                window.DefineSteps(PublishSteps);
                window.Show();
                try
                {
                    var publisher = ForDocument(document);
                    var progress = new Progress<PreparedPublicationProgress>(p =>
                    {
                        // Once the cloud holds the submission it goes on there, so it can no longer be cancelled here.
                        if (p.Stage == CloudStage) window.EnterCloudContinuationMode(p.Message);
                        else window.BeginStep(p.Stage);
                        window.SetStatus(p.Message);
                    });
                    var payload = await publisher.CaptureAsync(request, cancel.Token, progress);
                    var outcome = await publisher.PublishAsync(request, payload, cancel.Token, progress, null);
                    ShowSteps(window, outcome);
                    window.SetStatus(outcome.Completed ? $"{payload.ClashCount} clashes uploaded to {request.Name}." : outcome.Error ?? outcome.State);
                    if (outcome.Completed)
                    {
                        window.ShowOpenInWebCta($"{ApiEndpoints.WebBaseUrl}/my/clash-sets/{outcome.Submission.ClashSetId}", "Open in web");
                        window.MarkSucceeded(outcome.Warnings.Count > 0);
                    }
                    // Still stored in the cloud when the wait ended: it may yet complete there.
                    else if (outcome.State == "Running" || outcome.State == "Submitted") window.MarkCloudUnconfirmed();
                    else window.MarkFailed();
                }
                catch (OperationCanceledException) { window.MarkCancelled(); }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Clash set upload failed");
                    window.SetStatus(ex.Message);
                    window.MarkFailed();
                }
            }
        }

        /// <summary>Each step as the outcome tells it: failed, skipped (or not reached), or done with what it did.</summary>
        private static void ShowSteps(TaskProgressWindow window, PreparedPublicationOutcome outcome)
        {
            if (outcome.Completed) window.CompleteStep("Upload"); else window.FailStep("Upload", outcome.Error ?? outcome.State);
            var steps = new[] { ("Grid", outcome.Grid), ("Properties", outcome.Properties), ("Locations", outcome.Locations), ("Context", outcome.Context),
                ("Viewpoints", outcome.Viewpoints), ("Matrix", outcome.Matrix), ("Analysis", outcome.Analysis) };
            foreach (var (key, text) in steps)
            {
                if (text.StartsWith("failed")) window.FailStep(key, text);
                else if (text.StartsWith("skipped") || text == NotRun) window.SkipStep(key, text);
                else window.CompleteStep(key, text);
            }
        }

        private static void Fail(Exception ex, string what)
        {
            Logger.Error(ex, what);
            MessageBox.Show(LocalizationHelper.GetString("Error_UnexpectedError") + "\n\n" + ex.Message,
                LocalizationHelper.GetString("Error_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// The results of the given tests as the web stores them; a result inside a group carries its group. Tests
        /// the document does not hold are left out.
        /// </summary>
        private static List<NavClash> CollectClashes(Document document, IEnumerable<string> testIds)
        {
            var units = new UnitConverter(document.Units);
            var clashes = Results(document, testIds).Select(r => ClashConversionHelper.ConvertClashResultToNavClash(r.Result, r.Test, Global.UserId, units, r.Group)).ToList();
            // A result that fails to convert comes back null and is not uploaded.
            clashes.RemoveAll(c => c == null);
            return clashes;
        }

        /// <summary>Every result of the given tests, with its test and the group it sits in (null at the test's top).</summary>
        private static IEnumerable<(ClashTest Test, ClashResultGroup Group, ClashResult Result)> Results(Document document, IEnumerable<string> testIds)
        {
            var ids = new HashSet<string>(testIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var test in NavCompat.GetTests(document.GetClash().TestsData).OfType<ClashTest>().Where(t => ids.Contains(t.Guid.ToString())))
                foreach (SavedItem child in test.Children)
                {
                    if (child is ClashResultGroup group)
                        foreach (var result in group.Children.OfType<ClashResult>()) yield return (test, group, result);
                    else if (child is ClashResult result)
                        yield return (test, null, result);
                }
        }

        /// <summary>Captures the chosen tests' results, then creates the web clash set or updates the existing one.</summary>
        private sealed class PreparedPublisher : IPreparedClashPublisher
        {
            private const int PropertiesBatchSize = 250;
            private readonly Document _document;
            // The payload carries only the count; the captured clashes stay here until they are published.
            private PreparedPublicationPayload _payload;
            private List<NavClash> _clashes;

            public PreparedPublisher(Document document) { _document = document; }

            public Task<PreparedPublicationPayload> CaptureAsync(PreparedPublicationRequest request, CancellationToken ct, IProgress<PreparedPublicationProgress> progress)
            {
                ct.ThrowIfCancellationRequested();
                _clashes = CollectClashes(_document, request.TestIds);
                _payload = new PreparedPublicationPayload { ClashCount = _clashes.Count };
                progress?.Report(new PreparedPublicationProgress { Stage = "Capture", Message = $"{_clashes.Count} clashes captured from {request.TestIds.Count} tests." });
                return Task.FromResult(_payload);
            }

            public async Task<PreparedPublicationOutcome> PublishAsync(PreparedPublicationRequest request, PreparedPublicationPayload payload, CancellationToken ct,
                IProgress<PreparedPublicationProgress> progress, Action<PreparedPublicationSubmission> submitted)
            {
                // A payload restored from recovery was captured by another publisher, so the results are read again.
                var clashes = ReferenceEquals(payload, _payload) ? _clashes : CollectClashes(_document, request.TestIds);
                var units = _document.Units.ToString();
                progress?.Report(new PreparedPublicationProgress { Stage = "Upload", Message = $"Uploading {clashes.Count} clashes to {request.Name}…" });
                // Each step reports what it did; until it runs, it has not.
                var outcome = new PreparedPublicationOutcome { Grid = NotRun, Locations = NotRun, Context = NotRun, Properties = NotRun, Viewpoints = NotRun, Matrix = NotRun, Analysis = NotRun };
                IPreparedMatrixClient matrix = Global.ApiClient;
                // A named matrix is checked before anything is sent, so no set is made with a matrix it can't take.
                if (!string.IsNullOrWhiteSpace(request.SelectedMatrixId))
                {
                    try { await matrix.ValidateAsync(request.SelectedMatrixId, request.ExistingSetId, request.ProjectId, ct); }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        outcome.Submission = new PreparedPublicationSubmission { RequestKey = request.RequestKey, ClashSetId = request.ExistingSetId };
                        outcome.State = "Rejected";
                        outcome.Error = ex.Message;
                        return outcome;
                    }
                }
                if (string.IsNullOrEmpty(request.ExistingSetId))
                {
                    var start = await Global.ApiClient.StartCreateClashSetReliableAsync(
                        new CreateClashSetDto { Name = request.Name, ProjectId = request.ProjectId, SourceUnits = units, Clashes = clashes }, request.RequestKey, ct);
                    outcome.Submission = new PreparedPublicationSubmission
                    {
                        Accepted = start.Accepted, Ambiguous = start.Ambiguous, RequestKey = start.RequestKey,
                        ClashSetId = start.ClashSetId, JobId = start.JobId, StatusQueryGetUri = start.StatusQueryGetUri
                    };
                    outcome.Error = start.FailureDetail;
                }
                else
                {
                    var start = await Global.ApiClient.StartUpdateClashSetPreparedAsync(new UpdateClashSetClashesDto
                    {
                        ClashSetId = request.ExistingSetId, Clashes = clashes, SourceUnits = units, PublishUnbound = request.PublishUnbound,
                        // Null leaves the set's web groups to the server's default.
                        GroupUpdateMode = request.OverwriteWebGroups == null ? null : request.OverwriteWebGroups.Value ? "Overwrite" : "Preserve"
                    }, request.RequestKey, ct);
                    outcome.Submission = start.Submission;
                    outcome.Error = start.Error;
                }
                var submission = outcome.Submission;
                if (submission.Accepted || submission.Ambiguous) submitted?.Invoke(submission);
                if (submission.Accepted && !string.IsNullOrEmpty(submission.StatusQueryGetUri))
                    progress?.Report(new PreparedPublicationProgress { Stage = CloudStage, Message = $"{request.Name} is being stored in the cloud…" });
                outcome.State = submission.Ambiguous ? "Ambiguous" : !submission.Accepted ? "Rejected" : await FollowAsync(submission.StatusQueryGetUri, ct);
                outcome.Completed = outcome.IngestionCompleted = outcome.State == "Completed";
                if (!outcome.Completed) return outcome;

                var setId = submission.ClashSetId;
                var converter = new UnitConverter(_document.Units);
                // The location job reads each clash's point from its element properties, so they go up before it starts.
                GridUpload grid = null;
                outcome.Grid = await StepAsync("Grid", "Uploading levels and grids…", outcome, progress, ct, async () =>
                {
                    grid = GridExtractor.Extract(_document, converter);
                    if (grid == null) return "skipped: the document has no grid system";
                    if (!await Global.ApiClient.UploadGridAsync(setId, grid, ct)) throw new InvalidOperationException("the grid upload failed");
                    return $"{grid.Levels.Count} levels, {grid.Lines.Count} lines";
                });
                outcome.Properties = await StepAsync("Properties", "Uploading element properties…", outcome, progress, ct, async () =>
                {
                    var published = new HashSet<string>(clashes.Select(c => c.ClashGuid), StringComparer.OrdinalIgnoreCase);
                    var uploads = Results(_document, request.TestIds).Where(r => published.Contains(r.Result.Guid.ToString()))
                        .Select(r => ClashConversionHelper.BuildElementPropertiesUpload(r.Result, converter)).ToList();
                    if (uploads.Count == 0) return "skipped: no clashes";
                    int stored = 0;
                    for (int i = 0; i < uploads.Count; i += PropertiesBatchSize)
                        stored += (await Global.ApiClient.UploadClashElementPropertiesAsync(setId, uploads.Skip(i).Take(PropertiesBatchSize).ToList())).Upserted;
                    if (stored < uploads.Count) throw new InvalidOperationException($"{stored} of {uploads.Count} clashes stored");
                    return $"{stored} clashes";
                });
                outcome.Locations = await StepAsync("Locations", "Starting the grid location job…", outcome, progress, ct, async () =>
                {
                    if (grid == null) return "skipped: no grid was uploaded";
                    if (!await Global.ApiClient.TriggerComputeLocationsAsync(setId, ct)) throw new InvalidOperationException("the location job was not started");
                    return $"started for {clashes.Count} clashes";
                });
                // Context export and viewpoint capture drive the host's view and wait on its dispatcher, so they run
                // only on the UI thread (the ribbon commands and Run and Publish publish from there).
                bool onUiThread = SynchronizationContext.Current is DispatcherSynchronizationContext;
                outcome.Context = request.Context == null || request.Context.Mode == PreparedContextMode.Unchanged ? "skipped: not chosen"
                    : !onUiThread ? "skipped: needs the host's UI thread"
                    : await StepAsync("Context", "Publishing context models…", outcome, progress, ct, () => PublishContextAsync(request, setId, ct));
                if (onUiThread)
                    outcome.Viewpoints = await StepAsync("Viewpoints", LocalizationHelper.GetString("Progress_PublishingAdditionalData"), outcome, progress, ct,
                        () => PublishViewpointsAsync(setId, request.TestIds, ct));
                else outcome.Viewpoints = "skipped: needs the host's UI thread";
                await PublishMatrixAsync(request, setId, matrix, outcome, progress, ct);
                return outcome;
            }

            /// <summary>
            /// Without a matrix choice the set keeps the server's default assignment; with one, the assignment is made
            /// the chosen matrix (none when no matrix is named). Analysis is queued when a matrix is assigned. A failure
            /// of a chosen assignment, or of its analysis, leaves the publication to be recovered.
            /// </summary>
            private static async Task PublishMatrixAsync(PreparedPublicationRequest request, string setId, IPreparedMatrixClient matrix,
                PreparedPublicationOutcome outcome, IProgress<PreparedPublicationProgress> progress, CancellationToken ct)
            {
                bool chosen = !string.IsNullOrWhiteSpace(request.MatrixChoiceMode);
                var target = string.IsNullOrWhiteSpace(request.SelectedMatrixId) ? null : request.SelectedMatrixId;
                PreparedMatrixAssignment assignment = null;
                outcome.Matrix = await StepAsync("Matrix", "Reading the clash matrix…", outcome, progress, ct, async () =>
                {
                    assignment = await matrix.ReadAsync(setId, ct);
                    if (chosen && assignment.MatrixId != target) assignment = await matrix.ApplyAsync(setId, target, assignment.Revision, ct);
                    return assignment.MatrixId == null ? (chosen ? "none, as chosen" : "skipped: no matrix assigned") : (assignment.Explicit ? "chosen " : "default ") + assignment.MatrixId;
                });
                if (assignment == null) { outcome.NeedsMatrixRecovery = chosen && !ct.IsCancellationRequested; outcome.Analysis = "skipped: the matrix step did not finish"; return; }
                if (assignment.MatrixId == null) { outcome.Analysis = "skipped: no matrix assigned"; return; }
                outcome.Analysis = await StepAsync("Analysis", "Queuing the matrix analysis…", outcome, progress, ct, async () =>
                {
                    outcome.AnalysisState = await matrix.EnqueueAnalysisAsync(setId, request.RequestKey.ToString(), assignment.Revision, ct);
                    return outcome.AnalysisState;
                });
                outcome.NeedsMatrixRecovery = chosen && outcome.AnalysisState == null && !ct.IsCancellationRequested;
            }

            /// <summary>
            /// Runs one step after the set is stored, reporting it as its progress stage: its text says what it did
            /// ("skipped: why" when it had nothing to do). A failure is a warning on the outcome, and a cancelled
            /// step stops the rest, as the set itself is already published.
            /// </summary>
            private static async Task<string> StepAsync(string stage, string message, PreparedPublicationOutcome outcome,
                IProgress<PreparedPublicationProgress> progress, CancellationToken ct, Func<Task<string>> run)
            {
                if (ct.IsCancellationRequested) return "skipped: cancelled";
                progress?.Report(new PreparedPublicationProgress { Stage = stage, Message = message });
                try { return await run(); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return "skipped: cancelled"; }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Publication step {Stage} failed", stage);
                    outcome.Warnings.Add(stage + ": " + ex.Message);
                    return "failed: " + ex.Message;
                }
            }

            /// <summary>The request's context choice, checked against the document again, published to the set.</summary>
            private async Task<string> PublishContextAsync(PreparedPublicationRequest request, string setId, CancellationToken ct)
            {
                var service = new ContextModelPublishService(Global.ApiClient, Logger);
                var selection = await service.PrepareAsync(_document, request.ExistingSetId, request.Context, ct);
                var result = await service.RunPreparedAsync(_document, setId, selection, ct);
                if (result.State == PreparedPublicationStepState.Warning) throw new InvalidOperationException(string.Join("; ", result.Warnings));
                if (result.State == PreparedPublicationStepState.Cancelled) throw new OperationCanceledException(ct);
                return result.State == PreparedPublicationStepState.Skipped ? "skipped: nothing to publish" : $"{selection.SelectedCount} models";
            }

            /// <summary>Completed or Failed when the job ends; Submitted when it can't be followed, Running when the wait is given up.</summary>
            private static async Task<string> FollowAsync(string statusUri, CancellationToken ct)
            {
                // An answer without a job to follow was applied at once.
                if (string.IsNullOrEmpty(statusUri)) return "Completed";
                try
                {
                    while (true)
                    {
                        var (status, ok) = await Global.ApiClient.GetClashSetCreationStatusAsync(statusUri, ct);
                        if (!ok || status == null) return "Submitted";
                        if (status.IsTerminal == true) return status.RuntimeStatus == "Completed" ? "Completed" : "Failed";
                        await Task.Delay(TimeSpan.FromSeconds(2), ct);
                    }
                }
                // The job goes on in the cloud; recovery looks it up again.
                catch (OperationCanceledException) { return "Running"; }
            }

            private async Task<string> PublishViewpointsAsync(string clashSetId, List<string> testIds, CancellationToken ct)
            {
                var result = await new ClashViewpointPublishService(Global.ApiClient, Logger).RunAsync(_document, clashSetId, testIds, null, ct);
                return $"{result.Success} of {result.Total}";
            }
        }
    }
}
