/*
 * A WPF window that fills its step list and destination fields from the presenter's launch
 * options, lets the user tick tests and context models, and on Start runs one batch through
 * RunPublishPresenter.RunAsync. Start takes a gate lease, reads two entitlement decisions and the
 * organization, builds a plan from the saved settings, and passes the operations and destination
 * to the presenter, which reports progress through SetStep. The fields _stop, _lastRun,
 * _contextChoices and _contextPublished carry state between Start and the Stop, Restore and close
 * handlers. ShowOptions runs once the window is loaded and again on each accepted later launch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using IxlaZo.Shared;
using LorleVan.Shared.Entitlement;
using LorleVan.Shared.Grouping;
using LorleVan.Shared.RunPublish;
using LorleVan.Shared.Services;
using Newtonsoft.Json;
using NLog;
using AppSettings = LorleVan.Shared.Properties.Settings;

namespace LorleVan.Shared.Windows
{
    /// <summary>
    /// Runs, groups, titles, captures and publishes the chosen clash tests to a web clash set.
    /// One window at a time: a later launch hands its options over through ReceiveLaunch. The
    /// batch holds RunPublishOperationGate from start to end.
    /// </summary>
    public partial class RunPublishWindow : Window
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly RunPublishPresenter _presenter;
        private readonly ObservableCollection<ProgressStep> _steps = new ObservableCollection<ProgressStep>();
        /// <summary>
        /// Made anew on each Start; Stop and closing cancel the latest one, and it is null before
        /// the first Start.
        /// </summary>
        private CancellationTokenSource _stop;
        /// <summary>
        /// Kept after a batch ends so Restore can reach the titles it applied.
        /// </summary>
        private NativeRunPublishOperations _lastRun;
        // The context models the server named for the destination, and those it already shows.
        private List<PreparedContextModelChoice> _contextChoices;
        /// <summary>
        /// Names that were ticked when the choices loaded. It starts empty, so a load that never
        /// finished counts as nothing shown.
        /// </summary>
        private List<string> _contextPublished = new List<string>();

        public RunPublishWindow(RunPublishLaunchOptions options)
        {
            LorleVan.Shared.Settings.LanguageSettings.InitializeLanguage();
            InitializeComponent();
            Title += ApiEndpoints.NonProdTitleSuffix;
            _presenter = new RunPublishPresenter(options);
            StepsList.ItemsSource = _steps;
            // One row per presenter step key; SetStep finds rows by key, so any other key is
            // ignored.
            foreach (var (key, title) in RunPublishPresenter.Steps()) _steps.Add(new ProgressStep { Key = key, Title = title });
            PresetBox.ItemsSource = GroupingPresetStore.LoadAll().Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
            PresetBox.SelectedIndex = 0;
            ReviewBox.IsChecked = AppSettings.Default.reviewTitlesBeforeApply;
            // The options fill the controls only after the window has loaded.
            Loaded += (s, e) => ShowOptions();
        }

        /// <summary>A later launch's options replace these unless a batch is running.</summary>
        public void ReceiveLaunch(RunPublishLaunchOptions options)
        {
            // The presenter returns false while a batch runs, and then the current options stay.
            if (_presenter.ReceiveLaunch(options)) ShowOptions();
            else MessageBox.Show(this, "A Run & Publish batch is running. Stop it or wait for it to finish before starting another.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ShowOptions()
        {
            var options = _presenter.Options;
            try
            {
                // Ids are compared as strings, ignoring case, so a lowercase Guid string matches
                // an uppercase row Guid.
                var chosen = options.TestIds.Select(id => id.ToString()).ToList();
                SelectionView.SetTests(ClashTestCatalog.LoadFromActiveDocument());
                foreach (var row in SelectionView.Presenter.AllRows) row.IsSelected = chosen.Contains(row.Guid, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex) { StatusText.Text = ex.Message; }
            // An id counts only when CreateDestination is false; with it true, a given id still
            // means a new set.
            bool existing = !options.CreateDestination && !string.IsNullOrWhiteSpace(options.ExistingSetId);
            DestinationText.Text = existing ? "Updates the clash set " + (options.Name ?? options.ExistingSetId) + "." : "Creates a new clash set.";
            // With no name and no open document this is an empty string.
            NameBox.Text = options.Name ?? System.IO.Path.GetFileNameWithoutExtension(Autodesk.Navisworks.Api.Application.ActiveDocument?.FileName ?? string.Empty);
            // An existing set keeps its name, and Start ignores this box for it.
            NameBox.IsEnabled = !existing;
            OverwriteGroupsBox.IsChecked = options.OverwriteWebGroups ?? false;
            foreach (var step in _steps) { step.State = ProgressStepState.Pending; step.Detail = null; }
            LoadContextChoices(existing ? options.ExistingSetId : null);
        }

        /// <summary>The document's models as context choices, ticked where the set already shows them.</summary>
        private async void LoadContextChoices(string existingSetId)
        {
            // Cleared first so a slow or failed load leaves no earlier choices; a null list makes
            // Start pick Unchanged.
            ContextList.ItemsSource = _contextChoices = null;
            try
            {
                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                if (doc == null) return;
                var choices = (await new ContextModelPublishService(Global.ApiClient, Logger).GetChoicesAsync(doc, existingSetId, CancellationToken.None)).ToList();
                // Taken before the user changes any tick, so it records what the set showed on
                // load.
                _contextPublished = choices.Where(c => c.IsSelected).Select(c => c.Name).ToList();
                ContextList.ItemsSource = _contextChoices = choices;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "The context model choices could not be read");
                StatusText.Text = "Context models: " + ex.Message;
            }
        }

        private async void Start_Click(object sender, RoutedEventArgs e)
        {
            // Null while another operation holds the gate; the lease is released in finally on
            // every path.
            var lease = RunPublishOperationGate.TryEnter();
            if (lease == null) { MessageBox.Show(this, "Another LorleVan operation is running. Wait for it to finish or stop it before continuing.", Title, MessageBoxButton.OK, MessageBoxImage.Information); return; }
            _stop = new CancellationTokenSource();
            StartButton.IsEnabled = RestoreButton.IsEnabled = false; StopButton.IsEnabled = true;
            try
            {
                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument ?? throw new InvalidOperationException("Open a Navisworks document first.");
                // A saved file name is needed because the plan uses it as DocumentIdentity.
                if (string.IsNullOrWhiteSpace(doc.FileName)) throw new InvalidOperationException("Save the federation before Run & Publish.");
                var publisher = Global.PreparedClashPublisherFactory?.Invoke(doc) ?? throw new InvalidOperationException("Publishing is not available in this session.");
                var gate = EntitlementGateFactory.Create(Global.ApiClient);
                var local = await gate.EvaluateAsync("ListAndUpdate");
                var publishing = await gate.EvaluateAsync("WiseAssistant");
                var organization = await RunPublishAccountContext.OrganizationAsync(Global.ApiClient);
                // Publishing also needs a login; only a denied local decision carries a reason
                // text.
                var capabilities = new RunPublishCapabilities { LocalOperations = local.Allowed, LocalReason = local.Allowed ? null : EntitlementMessages.ForDecision(local), Publishing = Global.IsLoggedIn && publishing.Allowed };
                var ops = new NativeRunPublishOperations(doc, BuildPlan(doc), capabilities, publisher, this, null, text => StatusText.Text = text,
                    async () => await RunPublishAccountContext.OrganizationAsync(Global.ApiClient) == organization, doc.FileName, organization: organization);
                // Set before the run, so Restore can reach its titles even when the run throws.
                _lastRun = ops;
                // The destination follows the tests ticked now, not the launch's test list.
                var destination = _presenter.Destination(SelectionView.SelectedTests.Select(t => Guid.Parse(t.Guid)));
                // A name is sent only for a new set.
                if (destination.ExistingSetId == null) destination.Name = NameBox.Text?.Trim();
                destination.OverwriteWebGroups = OverwriteGroupsBox.IsChecked == true;
                // The ticked models are the set's context; none ticked removes what it shows, or leaves a set without any as it is.
                destination.ContextModels = _contextChoices?.Where(c => c.IsSelected).Select(c => c.Name).ToList() ?? new List<string>();
                // Example: nothing ticked and two models shown gives RemoveAll; nothing ticked and
                // none shown, or choices never loaded, gives Unchanged.
                destination.ContextMode = destination.ContextModels.Count > 0 ? PreparedContextMode.Selected
                    : _contextChoices != null && _contextPublished.Count > 0 ? PreparedContextMode.RemoveAll : PreparedContextMode.Unchanged;
                var result = await _presenter.RunAsync(ops, destination, GroupBox.IsChecked == true, TitlesBox.IsChecked == true, SetStep, _stop.Token);
                StatusText.Text = result.State + ". " + result.Message + (result.NeedsRecovery ? " The submission is not confirmed yet; it is kept for recovery." : string.Empty);
            }
            catch (OperationCanceledException) { StatusText.Text = "Stopped."; }
            catch (Exception ex)
            {
                Logger.Error(ex, "Run & Publish failed");
                StatusText.Text = ex.Message;
            }
            finally
            {
                lease.Dispose();
                StartButton.IsEnabled = true; StopButton.IsEnabled = false;
                // Restore is offered only when the last run recorded a title outcome.
                RestoreButton.IsEnabled = _lastRun?.TitleOutcome != null;
            }
        }

        private RunPublishPlan BuildPlan(Autodesk.Navisworks.Api.Document doc)
        {
            var s = AppSettings.Default;
            // With no selected name the lookup uses an empty string, and an unmatched name leaves
            // preset null, which serializes as the text null.
            GroupingPresetStore.LoadAll().TryGetValue(PresetBox.SelectedItem as string ?? string.Empty, out var preset);
            return new RunPublishPlan
            {
                BatchId = Guid.NewGuid().ToString("N"),
                DocumentIdentity = doc.FileName,
                GroupingPresetJson = JsonConvert.SerializeObject(preset),
                PropertyMappingSnapshot = s.PropertyMappingConfig,
                Titles = new RunPublishTitleOptions
                {
                    ModelId = s.SelectedLocalModelId, NamingStandard = s.selectedNamingStandardName,
                    NamingStructure = new NamingStandardService().GetStandardByName(s.selectedNamingStandardName)?.Example,
                    TargetLanguage = s.TargetLanguage, Scope = s.clashTitleScope, NewClashesOnly = s.newClashesOnly,
                    IncludePreviouslyUpdated = s.canIncludeCompleted, IncludeOriginalTitle = s.includeClashTitle,
                    IncludeTestName = s.includeClashTestName, ReviewBeforeApply = ReviewBox.IsChecked == true
                }
            };
        }

        private void SetStep(string key, ProgressStepState state, string detail)
        {
            // A key that matches no row is ignored, and a null detail keeps the earlier text.
            var step = _steps.FirstOrDefault(x => x.Key == key);
            if (step == null) return;
            step.State = state;
            if (detail != null) step.Detail = detail;
        }

        /// <summary>
        /// Does nothing before the first Start.
        /// </summary>
        private void Stop_Click(object sender, RoutedEventArgs e) => _stop?.Cancel();

        /// <summary>Puts back the titles the last batch applied.</summary>
        private async void Restore_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any error here, including one raised when no batch has run yet, only shows in
                // the status text.
                var outcome = await _lastRun.RestoreTitlesAsync();
                StatusText.Text = outcome.Applied + " title(s) restored." + (string.IsNullOrEmpty(outcome.Error) ? string.Empty : " " + outcome.Error);
            }
            catch (Exception ex) { StatusText.Text = ex.Message; }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Closing mid-batch stops it rather than leaving it running without a window.
            if (_presenter.IsRunning && MessageBox.Show(this, "Stop the running batch and close?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) { e.Cancel = true; return; }
            _stop?.Cancel();
            base.OnClosing(e);
        }
    }
}
