/*
 * Builds a presenter over the active Navisworks document, fills the source grid, matrix list and
 * setup name from it, then lets the user connect the setup, preview the resulting plan and install
 * it. Every step, including the first load and Refresh, goes through RunAsync, which disables
 * Connect while it runs and turns failures into a status line plus a message box. All steps share
 * one cancellation source, which is cancelled when the window closes. Result is only set by an
 * install, and the window closes itself only if the user asked to open the test manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using IxlaZo.Shared;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Models;
using LorleVan.Shared.Services;
using NLog;

namespace LorleVan.Shared.Windows
{
    /// <summary>
    /// Connects the open federation to a coordination setup and matrix on the server and installs
    /// the setup's search sets and clash tests; Result tells the opener which tests to show next.
    /// </summary>
    public partial class CoordinationSetupWindow : Window
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Has no Id, so choosing it passes a null matrix id to ConnectAsync, which then generates
        /// a matrix only when the setup has none it can use.
        /// </summary>
        private static readonly ClashPriorityAssignmentMatrix GenerateNew = new ClashPriorityAssignmentMatrix { Name = "Generate from the model sources" };
        /// <summary>
        /// Shared by connect, plan and install, so closing the window stops whichever of them is
        /// pending.
        /// </summary>
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private CoordinationSetupPresenter _presenter;

        public CoordinationSetupWindow()
        {
            LorleVan.Shared.Settings.LanguageSettings.InitializeLanguage();
            InitializeComponent();
            Title += ApiEndpoints.NonProdTitleSuffix;
            // Loading runs through RunAsync, so a missing document or server failure is reported
            // instead of thrown from the event.
            Loaded += async (s, e) => await RunAsync(LoadAsync);
        }

        public CoordinationSetupResult Result { get; private set; }

        private async Task LoadAsync()
        {
            // Without sign-in the presenter gets no client: profile refresh is skipped and
            // ConnectAsync throws asking to sign in.
            _presenter = new CoordinationSetupPresenter(Autodesk.Navisworks.Api.Application.ActiveDocument, Global.IsLoggedIn ? Global.ApiClient : null);
            _presenter.Load();
            SourcesGrid.ItemsSource = _presenter.Rows;
            await _presenter.RefreshProfileAsync();
            var matrices = new List<ClashPriorityAssignmentMatrix> { GenerateNew };
            // A null list from the server is treated as empty, leaving only the generate entry.
            if (Global.IsLoggedIn) matrices.AddRange(await Global.ApiClient.GetMatricesByUserAsync() ?? new List<ClashPriorityAssignmentMatrix>());
            MatrixBox.ItemsSource = matrices;
            // Preselects the setup's current default matrix; the Id check keeps entries without an
            // Id from matching a setup that has none, which falls back to the generate entry.
            MatrixBox.SelectedItem = matrices.FirstOrDefault(m => m.Id != null && m.Id == _presenter.Profile?.DefaultMatrixId) ?? GenerateNew;
            NameBox.Text = _presenter.Profile?.Name ?? _presenter.Binding?.ProfileName ?? string.Empty;
            ShowMode();
            StatusText.Text = $"{_presenter.ReadySourceCount} of {_presenter.SourceCount} model sources have a complete property mapping.";
        }

        private void ShowMode()
        {
            var mode = _presenter.Presentation;
            NoticeText.Text = mode.ConnectedNotice ?? mode.MatrixStepSubtitle;
            GuidanceText.Text = mode.MatrixGuidance;
            NameBox.IsReadOnly = mode.IsSetupNameReadOnly;
            ConnectButton.Content = mode.SetupAction;
            ConnectButton.ToolTip = mode.SetupActionToolTip;
            InstallButton.Content = mode.InstallAction;
        }

        private async void Connect_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
        {
            StatusText.Text = _presenter.Presentation.SetupBusyStatus;
            var matrixId = (MatrixBox.SelectedItem as ClashPriorityAssignmentMatrix)?.Id;
            // Progress is created on the UI thread, so its reports update StatusText there; a
            // progress of 0.42 shows as 42 percent.
            await _presenter.ConnectAsync(NameBox.Text, NavisworksAssignmentContext.CurrentProjectId, matrixId,
                new Progress<MatrixGenerationOperation>(op => StatusText.Text = "Matrix: " + op.Status + (op.Progress is double p ? $" {p:P0}" : string.Empty)), _cancel.Token);
            var plan = await _presenter.LoadPlanAsync(_cancel.Token);
            PlanGrid.ItemsSource = plan.Items;
            ShowMode();
            // The plan only previews changes, and an empty plan leaves nothing to install.
            InstallButton.IsEnabled = plan.Items.Count > 0;
            StatusText.Text = $"{plan.Count(CoordinationReconcileAction.Create)} to create, {plan.Count(CoordinationReconcileAction.Update)} to update, {plan.Count(CoordinationReconcileAction.Remove)} to remove, {plan.Count(CoordinationReconcileAction.Conflict)} in conflict.";
        });

        private async void Install_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
        {
            StatusText.Text = _presenter.Presentation.InstallBusyStatus;
            Result = await _presenter.InstallAsync(RemoveObsoleteBox.IsChecked == true, OpenManagerBox.IsChecked == true,
                p => StatusText.Text = $"{p.Phase}: {p.Completed} of {p.Total}", _cancel.Token);
            PlanGrid.ItemsSource = _presenter.Plan?.Items;
            MessageBox.Show(this, $"{Result.ActiveTestIds.Count} clash test(s) are in this setup; {Result.InitiallySelectedTestIds.Count} were created or changed.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            // The opener reads Result after the window closes; otherwise the window stays open
            // showing the updated plan.
            if (Result.OpenTestManager) Close();
        });

        /// <summary>The mapping window is modeless; Refresh re-reads the mapping state after it.</summary>
        private void Mapping_Click(object sender, RoutedEventArgs e) => PropertyMappingWindow.Open((SourcesGrid.SelectedItem as SetupSourceRow)?.PropertyMappingModel);

        /// <summary>
        /// LoadAsync builds a new presenter, so a package or plan from an earlier connect is
        /// dropped and must be loaded again.
        /// </summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e) => await RunAsync(LoadAsync);

        private async Task RunAsync(Func<Task> work)
        {
            ConnectButton.IsEnabled = false;
            try { await work(); }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Logger.Error(ex, "Coordination setup step failed");
                StatusText.Text = ex.Message;
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { ConnectButton.IsEnabled = _presenter != null; }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosed(EventArgs e)
        {
            // Cancelling here makes pending steps end with OperationCanceledException, which
            // RunAsync ignores.
            _cancel.Cancel();
            base.OnClosed(e);
        }
    }
}
