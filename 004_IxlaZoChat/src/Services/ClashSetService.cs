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
                window.Show();
                try
                {
                    var publisher = ForDocument(document);
                    var progress = new Progress<PreparedPublicationProgress>(p => window.SetStatus(p.Message));
                    var payload = await publisher.CaptureAsync(request, cancel.Token, progress);
                    var outcome = await publisher.PublishAsync(request, payload, cancel.Token, progress, null);
                    window.SetStatus(outcome.Completed ? $"{payload.ClashCount} clashes uploaded to {request.Name}." : outcome.Error ?? outcome.State);
                    if (outcome.Completed) window.MarkSucceeded(); else window.MarkFailed();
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
            var ids = new HashSet<string>(testIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var units = new UnitConverter(document.Units);
            var clashes = new List<NavClash>();
            foreach (var test in NavCompat.GetTests(document.GetClash().TestsData).OfType<ClashTest>().Where(t => ids.Contains(t.Guid.ToString())))
                foreach (SavedItem child in test.Children)
                {
                    if (child is ClashResultGroup group)
                        clashes.AddRange(group.Children.OfType<ClashResult>().Select(r => ClashConversionHelper.ConvertClashResultToNavClash(r, test, Global.UserId, units, group)));
                    else if (child is ClashResult result)
                        clashes.Add(ClashConversionHelper.ConvertClashResultToNavClash(result, test, Global.UserId, units));
                }
            // A result that fails to convert comes back null and is not uploaded.
            clashes.RemoveAll(c => c == null);
            return clashes;
        }

        /// <summary>Captures the chosen tests' results, then creates the web clash set or updates the existing one.</summary>
        private sealed class PreparedPublisher : IPreparedClashPublisher
        {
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
                var outcome = new PreparedPublicationOutcome();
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
                outcome.State = submission.Ambiguous ? "Ambiguous" : !submission.Accepted ? "Rejected" : await FollowAsync(submission.StatusQueryGetUri, ct);
                outcome.Completed = outcome.IngestionCompleted = outcome.State == "Completed";
                // Viewpoint capture drives the host's view and waits on its dispatcher, so it runs only on the UI thread
                // (the ribbon commands and Run and Publish publish from there).
                if (outcome.Completed && SynchronizationContext.Current is DispatcherSynchronizationContext)
                    outcome.Viewpoints = await PublishViewpointsAsync(submission.ClashSetId, request.TestIds, progress, ct);
                return outcome;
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

            private async Task<string> PublishViewpointsAsync(string clashSetId, List<string> testIds, IProgress<PreparedPublicationProgress> progress, CancellationToken ct)
            {
                progress?.Report(new PreparedPublicationProgress { Stage = "Viewpoints", Message = LocalizationHelper.GetString("Progress_PublishingAdditionalData") });
                var result = await new ClashViewpointPublishService(Global.ApiClient, Logger).RunAsync(_document, clashSetId, testIds, null, ct);
                return $"{result.Success} of {result.Total}";
            }
        }
    }
}
