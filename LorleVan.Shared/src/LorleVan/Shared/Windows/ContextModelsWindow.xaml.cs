/*
 * Drives a WPF window that publishes selected source models from the active federation document to
 * a context model library, optionally attaching them to a clashset. RefreshAsync loads the
 * account, capabilities, library, sources, recovery records, projects and clashsets, and sets
 * initialized. Review_Click then asks the publish service for a plan, stored in reviewed, and
 * Publish_Click publishes only that plan. Resume_Click and CancelRecovery_Click act on saved
 * recovery records, while the running and loading flags keep actions from overlapping and
 * ValidateDocument and AuthorizeAsync re-check that the document and account still match those
 * captured at refresh.
 */
using Autodesk.Navisworks.Api;
using LorleVan.Shared.ContextLibrary;
using LorleVan.Shared.Entitlement;
using LorleVan.Shared.RunPublish;
using IxlaZo.Shared;
using IxlaZo.Shared.Models;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LorleVan.Shared.Windows
{
    public partial class ContextModelsWindow : Window
    {
        /// <summary>
        /// Captured at construction; ValidateDocument compares it by reference with the currently
        /// active document, so work never continues against a different federation.
        /// </summary>
        private readonly Document document;
        /// <summary>
        /// File name at construction; if the document's file name later differs, ValidateDocument
        /// throws.
        /// </summary>
        private readonly string originalPath;
        /// <summary>
        /// Account snapshot taken in RefreshAsync; ValidateDocument rejects any operation once the
        /// global client or user id no longer matches these.
        /// </summary>
        private ApiClient api;
        private string user, organization;
        /// <summary>
        /// Created on each successful refresh with its progress callbacks wired to the two queue
        /// methods.
        /// </summary>
        private ContextLibraryPublishService service;
        /// <summary>
        /// Plan from the last review; Publish_Click requires it, and any change of choices, sources
        /// or account clears it through InvalidateReview, so a publish always matches what the user
        /// saw.
        /// </summary>
        private ContextLibraryPlan reviewed;
        /// <summary>
        /// Exists only while a publish or resume runs; Stop_Click and window closing cancel it, and
        /// those operations' finally blocks dispose and null it.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// running spans review, publish, resume and cancel-recovery and blocks re-entry; loading
        /// covers refresh and stops selection events raised while controls are filled from clearing
        /// the review; initialized records whether the last refresh completed and gates
        /// Configuration and Review.
        /// </summary>
        private bool loading, running, initialized;
        private List<SourceRow> sources = new List<SourceRow>();
        /// <summary>
        /// Times the current operation; restarted by BeginProgress and stopped by EndProgress.
        /// </summary>
        private readonly Stopwatch elapsed = new Stopwatch();
        /// <summary>
        /// Ticks on the dispatcher thread every 200 ms to call RefreshProgress, so controls are
        /// touched only from the UI thread.
        /// </summary>
        private readonly DispatcherTimer elapsedTimer =
            new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        /// <summary>
        /// Guards pendingStage and pendingTransfer, which service callbacks write and the timer
        /// reads.
        /// </summary>
        private readonly object progressSync = new object();
        /// <summary>
        /// Latest unapplied stage message and percent; only the most recent survives between ticks,
        /// and earlier ones are overwritten.
        /// </summary>
        private Tuple<string, double?> pendingStage;
        private ContextTransferProgress pendingTransfer;

        /// <summary>
        /// ProgressChanged callback; it only stores the stage because it may be called off the UI
        /// thread.
        /// </summary>
        private void QueueProgress(string message, double? percent)
        {
            lock (progressSync)
            {
                pendingStage = Tuple.Create(message, percent);
            }
        }

        /// <summary>
        /// TransferProgressChanged callback; keeps only the newest transfer snapshot.
        /// </summary>
        private void QueueTransfer(ContextTransferProgress progress)
        {
            lock (progressSync)
            {
                pendingTransfer = progress;
            }
        }

        // Progress callbacks may arrive from background tasks; they are queued
        // and applied to the controls by this dispatcher-owned timer.
        private void RefreshProgress()
        {
            Tuple<string, double?> stage;
            ContextTransferProgress transfer;
            // Both pending values are taken and cleared under the lock, so each update is applied
            // once and callbacks arriving during drawing wait for the next tick.
            lock (progressSync)
            {
                stage = pendingStage;
                pendingStage = null;
                transfer = pendingTransfer;
                pendingTransfer = null;
            }

            if (stage != null) ShowProgress(stage.Item1, stage.Item2);
            if (transfer != null)
            {
                TransferText.Text = transfer.Summary;
                TransferText.Visibility = Visibility.Visible;
                // Transfer percentage drives the bar only when no newer stage arrived this tick or
                // the stage is tile uploading; otherwise the percent set by ShowProgress for that
                // stage is kept.
                if (stage == null || stage.Item1.Contains("Uploading model tiles"))
                {
                    // Once every tile is accepted, for example 40 of 40, the bar turns
                    // indeterminate while the remaining work finishes.
                    Progress.IsIndeterminate = transfer.AcceptedTiles == transfer.TotalTiles;
                    Progress.Value = transfer.Percent;
                }
            }

            // Whole minutes plus zero-padded seconds: 125 seconds elapsed shows "2:05".
            ElapsedText.Text = "Processing · " +
                (int)elapsed.Elapsed.TotalMinutes + ":" +
                elapsed.Elapsed.Seconds.ToString("00") + " elapsed";
        }

        private void ShowProgress(string message, double? percent = null)
        {
            // After a stop is requested, later stage messages are dropped so the stopping text set
            // by Stop_Click or Closing stays visible.
            if (cancellation?.IsCancellationRequested == true) return;
            StatusText.Text = message;
            Progress.Visibility = Visibility.Visible;
            // A null percent means the stage has no measurable progress, so the bar is
            // indeterminate with value 0.
            Progress.IsIndeterminate = !percent.HasValue;
            Progress.Value = percent ?? 0;
        }

        private void BeginProgress(string message)
        {
            // Discards updates left from the previous operation so they do not appear at the start
            // of this one.
            lock (progressSync)
            {
                pendingStage = null;
                pendingTransfer = null;
            }
            TransferText.Text = string.Empty;
            TransferText.Visibility = Visibility.Collapsed;
            elapsed.Restart();
            ElapsedText.Text = "Processing · 0:00 elapsed";
            ElapsedText.Visibility = Visibility.Visible;
            elapsedTimer.Start();
            ShowProgress(message);
        }

        /// <summary>
        /// Used after publish and resume; if no transfer summary was shown during the run, the
        /// reuse message is shown instead.
        /// </summary>
        private void FinishUploadProgress()
        {
            EndProgress();
            if (TransferText.Visibility != Visibility.Visible)
            {
                TransferText.Text = "No geometry transfer was needed; an existing published version was reused.";
                TransferText.Visibility = Visibility.Visible;
            }
        }

        private void EndProgress()
        {
            lock (progressSync)
            {
                // Applies a transfer snapshot that arrived after the last tick, so the final
                // summary is not lost when the timer stops.
                if (pendingTransfer != null)
                {
                    TransferText.Text = pendingTransfer.Summary;
                    TransferText.Visibility = Visibility.Visible;
                }
                pendingStage = null;
                pendingTransfer = null;
            }
            elapsed.Stop();
            elapsedTimer.Stop();
            // The final time replaces the running "Processing" text.
            ElapsedText.Text = "Elapsed: " + (int)elapsed.Elapsed.TotalMinutes + ":" +
                elapsed.Elapsed.Seconds.ToString("00");
            Progress.Visibility = Visibility.Collapsed;
        }

        public ContextModelsWindow()
        {
            // Throws when no document is open, so the window cannot be constructed without a
            // federation.
            document = Autodesk.Navisworks.Api.Application.ActiveDocument ??
                throw new InvalidOperationException("Open a federation first.");
            originalPath = document.FileName;
            InitializeComponent();
            elapsedTimer.Tick += (s, e) => RefreshProgress();
            Loaded += async (s,e) => await RefreshAsync();
            // While an operation runs, closing is refused and cancellation is requested instead;
            // the user must close again once running clears.
            Closing += (s, e) =>
            {
                if (running)
                {
                    cancellation?.Cancel();
                    e.Cancel = true;
                    StatusText.Text = "Stopping. Wait for the current native operation to finish before closing.";
                }
            };
            // Unsubscribed on Closed so the static event does not keep this window alive.
            Global.PropertyChanged += AccountChanged;
            Closed += (s,e) => { elapsedTimer.Stop(); Global.PropertyChanged -= AccountChanged; };
        }

        private void AccountChanged(object sender, PropertyChangedEventArgs e)
        {
            // The event may fire from any thread, so the reaction is marshalled to the dispatcher;
            // it discards the review, cancels an in-flight publish or resume, and clears
            // initialized so Review does nothing until a refresh.
            Dispatcher.BeginInvoke(new Action(() => {
                InvalidateReview(); cancellation?.Cancel(); initialized = false;
                StatusText.Text = "Account settings changed. Refresh before publishing.";
            }));
        }

        private void ValidateDocument()
        {
            // Also fails off the UI thread; because the method is passed to PublishAsync as a
            // callback, a check made there from another thread throws too.
            if (!Dispatcher.CheckAccess() ||
                !ReferenceEquals(document, Autodesk.Navisworks.Api.Application.ActiveDocument) ||
                document.FileName != originalPath)
            {
                throw new InvalidOperationException(
                    "The active document changed. Reopen Publish Context Models for the current federation.");
            }
            // Any change of client instance, user, login state or offline mode since RefreshAsync
            // invalidates the session.
            if (!ReferenceEquals(api, Global.ApiClient) || user != Global.UserId ||
                !Global.IsLoggedIn || Global.IsOfflineSession)
            {
                throw new InvalidOperationException("The publishing account changed or is offline. Refresh before continuing.");
            }
        }

        private async Task AuthorizeAsync()
        {
            ValidateDocument();
            // Organization and entitlement are fetched fresh on every call, and the document and
            // account check is repeated after the awaits because the user can switch either while
            // they run.
            string current = await RunPublishAccountContext.OrganizationAsync(api);
            var decision = await EntitlementGateFactory.Create(api).EvaluateAsync(
                FeatureName.AIClashAssistant.ToString());
            ValidateDocument();
            // The organization must still equal the one captured at refresh, so a plan reviewed
            // under one organization is never published under another.
            if (current != organization || !decision.Allowed || decision.IsOffline)
                throw new InvalidOperationException("Context publishing requires online Clash Management access for the reviewed account.");
        }

        private async Task RefreshAsync()
        {
            // Ignored while a refresh or operation runs, so Refresh_Click and Loaded cannot
            // overlap.
            if (loading || running) return;
            // Clearing initialized and disabling Configuration first means a failure anywhere
            // below leaves the controls disabled until a later refresh succeeds.
            loading = true; initialized = false; InvalidateReview(); Configuration.IsEnabled = false;
            BeginProgress("Loading account, model library and available clashsets…");
            try
            {
                // api and user must be captured before AuthorizeAsync, because ValidateDocument
                // compares them with the globals.
                Global.InitializeSession();
                api = Global.ApiClient; user = Global.UserId;
                // The organization captured here is the reference every later AuthorizeAsync
                // compares against.
                organization = await RunPublishAccountContext.OrganizationAsync(api);
                await AuthorizeAsync();
                service = new ContextLibraryPublishService(api, NLog.LogManager.GetCurrentClassLogger(), null)
                {
                    ProgressChanged = QueueProgress,
                    TransferProgressChanged = QueueTransfer
                };
                // Capabilities, library and source discovery must all succeed before sources
                // appear; any exception lands in the catch and leaves initialized false.
                var capabilities = await service.GetCapabilitiesAsync(CancellationToken.None);
                if (!capabilities.CanPublishNative)
                    throw new InvalidOperationException("Native model publishing is unavailable for this account or server. Refresh after access is enabled.");
                await service.LoadLibraryAsync(CancellationToken.None);
                // Every source starts unchecked, since SourceRow.Selected defaults to false.
                sources = service.DiscoverSources(document).Select(x => new SourceRow { Source = x }).ToList();
                SourcesGrid.ItemsSource = sources;
                await LoadRecoveryAsync();
                var projects = await api.GetProjectsAsync() ?? new List<ProjectSummaryDto>();
                // A placeholder with no Id comes first, so index 0 means no project and
                // PrepareAsync then receives a null project id.
                ProjectBox.ItemsSource = new[] { new ProjectSummaryDto { Name = "No project" } }.Concat(projects).ToList();
                ProjectBox.SelectedIndex = 0;
                var clashSetsResult = await api.GetAllClashSetsAsync();
                // Item2 reports whether the load succeeded; a failure aborts the refresh rather
                // than offering an empty destination list.
                if (!clashSetsResult.Item2) throw new InvalidOperationException("Authorized clashsets could not be loaded. Refresh before publishing.");
                DestinationBox.ItemsSource = clashSetsResult.Item1;
                ScopeText.Text = Path.GetFileName(originalPath) + " · " + ApiEndpoints.EnvironmentTag + " · " + (organization ?? "Personal library");
                StatusText.Text = "Select the models and destination, then review the publication.";
                initialized = true;
            }
            catch (Exception ex) { StatusText.Text = ex.Message; }
            finally { EndProgress(); loading = false; Configuration.IsEnabled = initialized; RefreshButton.IsEnabled = true; }
        }

        private void InvalidateReview()
        {
            reviewed = null;
            // Null when selection events fire during InitializeComponent, before the named
            // controls are assigned.
            if (PublishButton == null) return;
            PublishButton.IsEnabled = false; ReviewText.Text = string.Empty;
            Acknowledge.IsChecked = false; Acknowledge.Visibility = Visibility.Collapsed;
        }

        private void ChoicesChanged(object sender, SelectionChangedEventArgs e)
        {
            // Mode index 0 attaches to a clashset and is the only mode that needs a destination;
            // owner index 1 means organization ownership, the only case where a project can be
            // chosen.
            if (DestinationPanel != null)
                DestinationPanel.Visibility = ModeBox.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (ProjectBox != null) ProjectBox.IsEnabled = OwnerBox.SelectedIndex == 1;
            if (!loading) InvalidateReview();
        }

        private void SourceChanged(object sender, RoutedEventArgs e)
        {
            if (ProjectBox != null) ProjectBox.IsEnabled = OwnerBox.SelectedIndex == 1;
            if (!loading) InvalidateReview();
        }

        private void AcknowledgementChanged(object sender, RoutedEventArgs e)
        {
            // Only meaningful after a review; the acknowledgement is written into the plan itself.
            if (reviewed == null) return;
            reviewed.ReplacementAcknowledged = Acknowledge.IsChecked == true;
            // Publishing is allowed when no entry replaces an existing library item, or when the
            // replacement has been acknowledged.
            PublishButton.IsEnabled = !running && (!reviewed.Entries.Any(x => x.Action == ContextLibraryAction.Replace)
                || reviewed.ReplacementAcknowledged);
        }

        private async void Review_Click(object sender, RoutedEventArgs e)
        {
            if (!initialized || running) return;
            // A null lease means another plugin operation holds the shared gate; otherwise the
            // lease is released when the using block ends.
            using (var reviewLease = RunPublishOperationGate.TryEnter())
            {
                if (reviewLease == null)
                {
                    StatusText.Text = "Another plugin operation is running.";
                    return;
                }
                running = true; Configuration.IsEnabled = false; RefreshButton.IsEnabled = false; PublishButton.IsEnabled = false;
                BeginProgress("Comparing selected models with the library. Nothing is being uploaded…");
                // Yields to the dispatcher at background priority so the progress text and
                // disabled controls render before the review work starts.
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
                try
                {
                    await AuthorizeAsync();
                    if (ModeBox.SelectedIndex == 0 && DestinationBox.SelectedItem == null)
                        throw new InvalidOperationException("Choose the clashset to attach these models to.");
                    var selected = sources.Where(x => x.Selected).Select(x => x.Source.SourceKey).ToList();
                    if (selected.Count == 0) throw new InvalidOperationException("Select at least one source model.");
                    Configuration.IsEnabled = false;
                    // Owner index 1 reviews as organization, optionally under the selected
                    // project; otherwise the scope is personal with no project.
                    reviewed = await service.PrepareAsync(document, selected,
                        OwnerBox.SelectedIndex == 1 ? (ProjectBox.SelectedItem as ProjectSummaryDto)?.Id : null,
                        CancellationToken.None, OwnerBox.SelectedIndex == 1 ? "organization" : "personal");
                    // The document or account may have changed during PrepareAsync; if so, the
                    // catch discards the plan.
                    ValidateDocument();
                    // One line per entry, for example "Site — Replace; affected clashsets: A, B";
                    // a clashset without a name shows its id.
                    ReviewText.Text = string.Join(Environment.NewLine, reviewed.Entries.Select(x =>
                        x.Name + " — " + x.Action + (x.Action == ContextLibraryAction.Replace
                        ? "; affected clashsets: " + (x.UsedBy.Count == 0 ? "none" : string.Join(", ", x.UsedBy.Select(u => u.Name ?? u.ClashSetId))) : "")));
                    Acknowledge.Visibility = reviewed.Entries.Any(x => x.Action == ContextLibraryAction.Replace) ? Visibility.Visible : Visibility.Collapsed;
                    Acknowledge.IsChecked = false;
                    // Replacements keep Publish disabled until AcknowledgementChanged sees the box
                    // checked.
                    PublishButton.IsEnabled = !reviewed.Entries.Any(x => x.Action == ContextLibraryAction.Replace);
                    StatusText.Text = "Preview ready. Nothing has been uploaded. Check the listed changes, then choose Publish models.";
                }
                catch (Exception ex) { InvalidateReview(); StatusText.Text = ex.Message; }
                finally { EndProgress(); running = false; Configuration.IsEnabled = initialized; RefreshButton.IsEnabled = true; }
            }
        }
        private async void Publish_Click(object sender, RoutedEventArgs e)
        {
            // Requires a current plan, which InvalidateReview clears on any change.
            if (reviewed == null || running) return;
            using (var lease = RunPublishOperationGate.TryEnter())
            {
                if (lease == null) { StatusText.Text = "Another plugin operation is running. Wait for it to finish."; return; }
                running = true; cancellation = new CancellationTokenSource();
                Configuration.IsEnabled = false; RefreshButton.IsEnabled = false; PublishButton.IsEnabled = false; StopButton.IsEnabled = true;
                BeginProgress("Checking publishing access…");
                try
                {
                    await AuthorizeAsync();
                    // A null destination means models-only publishing.
                    string destination = ModeBox.SelectedIndex == 0 ? (DestinationBox.SelectedItem as ClashSetSummaryDto)?.Id : null;
                    if (ModeBox.SelectedIndex == 0 && destination == null)
                        throw new InvalidOperationException("Choose a destination clashset.");
                    StatusText.Text = "Exporting and publishing reviewed models…";
                    await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
                    // operationGateAlreadyHeld tells the service that this method holds the lease,
                    // and ValidateDocument is passed so the service can re-check document and
                    // account during the run.
                    var result = await service.PublishAsync(document, reviewed, destination,
                        cancellation.Token, ValidateDocument, operationGateAlreadyHeld: true);
                    FinishUploadProgress();
                    StatusText.Text = "Upload successful — " + result.AssetIds.Count +
                        " model(s) available in Models" + (destination == null ? ". " : " and attached to the selected clashset. ") +
                        "Location processing: " + (result.LocationStatus ?? "Not reported") + ". " +
                        string.Join("; ", result.Warnings);
                    // A published plan cannot be published twice; a new review is needed.
                    reviewed = null;
                }
                catch (OperationCanceledException) { StatusText.Text = "Stopped. Accepted uploads are retained; review and retry to resume without republishing clashes."; }
                catch (Exception ex) { StatusText.Text = "Upload did not complete — " + ex.Message + " Any completed models are retained. Retry uses the saved upload identifiers."; }
                finally
                {
                    running = false; cancellation.Dispose(); cancellation = null; Configuration.IsEnabled = initialized; RefreshButton.IsEnabled = true; StopButton.IsEnabled = false;
                    EndProgress();
                    // After a failure or stop the plan is kept, so Publish can retry it.
                    PublishButton.IsEnabled = reviewed != null;
                    // The recovery list is reloaded after every attempt so interrupted uploads
                    // appear for Resume or Cancel; a failure here is appended rather than
                    // replacing the publish outcome.
                    try { await LoadRecoveryAsync(); }
                    catch (Exception recoveryEx) { StatusText.Text += " Recovery refresh: " + recoveryEx.Message; }
                }
            }
        }

        private async Task LoadRecoveryAsync()
        {
            var saved = await service.LoadRecoveryAsync(document, CancellationToken.None);
            RecoveryBox.ItemsSource = saved.Select(r => new RecoveryRow { Record = r }).ToList();
            RecoveryPanel.Visibility = saved.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private async void Resume_Click(object sender, RoutedEventArgs e)
        {
            var row = RecoveryBox.SelectedItem as RecoveryRow;
            if (row == null || running) return;
            running = true; cancellation = new CancellationTokenSource();
            Configuration.IsEnabled = false; RefreshButton.IsEnabled = false; PublishButton.IsEnabled = false; StopButton.IsEnabled = true;
            BeginProgress("Checking publishing access…");
            try
            {
                await AuthorizeAsync();
                string destination = ModeBox.SelectedIndex == 0 ? (DestinationBox.SelectedItem as ClashSetSummaryDto)?.Id : null;
                if (ModeBox.SelectedIndex == 0 && destination == null)
                    throw new InvalidOperationException("Select the clashset for this recovered upload, or choose Models only.");
                // Pending targets are the record's destinations not yet attached, plus the chosen
                // clashset if it is neither attached nor listed: destinations A and B, attached A,
                // chosen C gives B and C.
                var targets = row.Record.Destinations.Except(row.Record.AttachedDestinations).ToList();
                if (destination != null && !row.Record.AttachedDestinations.Contains(destination) && !targets.Contains(destination)) targets.Add(destination);
                var sets = DestinationBox.ItemsSource as IEnumerable<ClashSetSummaryDto> ?? Enumerable.Empty<ClashSetSummaryDto>();
                // Names come from the loaded clashsets; an id missing there shows as "Clashset ·
                // id".
                var destinationNames = targets.Select(id => (sets.FirstOrDefault(x => x.Id == id)?.Name ?? "Clashset") + " · " + id);
                string message = "Resume " + row.Record.Reservation.Name + " from its saved upload?" + Environment.NewLine +
                    (targets.Count == 0 ? "No pending attachments." : "Pending destinations:" + Environment.NewLine + string.Join(Environment.NewLine, destinationNames));
                // Answering No returns inside the try, so the finally still resets running,
                // disposes cancellation and ends progress.
                if (MessageBox.Show(this, message, "Review upload recovery", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                StatusText.Text = "Checking the accepted request and resuming its unfinished stages…";
                // Only the saved request id and the current destination are passed; the service
                // resumes the unfinished stages.
                var result = await service.ResumeAsync(row.Record.Reservation.RequestId, destination, cancellation.Token);
                FinishUploadProgress();
                StatusText.Text = "Upload recovery successful — " + result.AssetIds.Count + " model(s) ready. Location processing: " + (result.LocationStatus ?? "Not reported") + ". " + string.Join("; ", result.Warnings);
                await LoadRecoveryAsync();
            }
            catch (OperationCanceledException) { StatusText.Text = "Stopped. The saved request remains available for recovery."; }
            catch (Exception ex) { StatusText.Text = ex.Message; }
            finally
            {
                running = false; cancellation.Dispose(); cancellation = null; Configuration.IsEnabled = initialized; RefreshButton.IsEnabled = true; StopButton.IsEnabled = false;
                EndProgress();
            }
        }

        private async void CancelRecovery_Click(object sender, RoutedEventArgs e)
        {
            var row = RecoveryBox.SelectedItem as RecoveryRow;
            if (row == null || running) return;
            running = true; Configuration.IsEnabled = false; RefreshButton.IsEnabled = false; PublishButton.IsEnabled = false;
            BeginProgress("Cancelling the saved upload request…");
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            try
            {
                await AuthorizeAsync();
                // Runs with CancellationToken.None and no cancellation source, so Stop cannot
                // interrupt it.
                await service.CancelRecoveryAsync(row.Record.Reservation.RequestId, CancellationToken.None);
                await LoadRecoveryAsync();
                StatusText.Text = "Saved upload cancelled. Existing published versions remain available.";
            }
            catch (Exception ex) { StatusText.Text = ex.Message; }
            finally { EndProgress(); running = false; Configuration.IsEnabled = initialized; RefreshButton.IsEnabled = true; }
        }

        /// <summary>
        /// Display joins name, owner scope and request id for the recovery list.
        /// </summary>
        private sealed class RecoveryRow { public ContextLibraryJournalRecord Record { get; set; } public string Display => Record.Reservation.Name + " · " + Record.Reservation.OwnerScope + " · " + Record.Reservation.RequestId; }

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
        /// <summary>
        /// Stopping takes effect after the current native operation completes, as the status text
        /// tells the user.
        /// </summary>
        private void Stop_Click(object sender, RoutedEventArgs e) { cancellation?.Cancel(); StatusText.Text = "Stopping after the current native operation…"; }
        /// <summary>
        /// Wraps a discovered source with the checkbox state that Review_Click reads, sending the
        /// SourceKey of each checked row.
        /// </summary>
        private sealed class SourceRow { public NativeContextSource Source { get; set; } public bool Selected { get; set; } public string DisplayName => Source.DisplayName; }
    }
}
