/*
 * Shows a modeless WPF window in which the user picks clash tests from the active document and,
 * when publishing, a clash set name and a project. ShowAsync shows the window, loads the tests
 * and, for publishing, the project list, then returns a task that completes when the window
 * confirms or closes. Selection changes, name edits and the loading overlay all feed
 * UpdateConfirmState, which enables the confirm and run-publish buttons. The run-publish button
 * stores its launch options in RequestedRunPublishLaunch and closes the window, so ShowAsync then
 * returns a cancelled result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using NLog;
using LorleVan.Shared.Localization;
using LorleVan.Shared.Services;
using IxlaZo.Shared;
using IxlaZo.Shared.Models;
using AppSettings = LorleVan.Shared.Properties.Settings;

namespace LorleVan.Shared.Windows
{
    /// <summary>
    /// Modeless WPF clash-test picker. The Navisworks caller can return to the host dispatcher while this window remains open.
    /// </summary>
    public partial class ClashTestPickerWindow : Window
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly ClashTestPickerOptions _options;
        /// <summary>
        /// Created once by ShowAsync and never reset, so each instance can be shown only once.
        /// </summary>
        private TaskCompletionSource<ClashTestPickerResult> _completion;
        /// <summary>
        /// Set just before a confirmed close so that OnClosing does not report a cancellation.
        /// </summary>
        private bool _confirmed;
        /// <summary>
        /// Stops a refresh click from starting a second project load while one is running.
        /// </summary>
        private bool _projectsLoading;
        /// <summary>
        /// True while PopulateProjects replaces the combo box items, so the selection handler does
        /// not save those changes as the user's choice.
        /// </summary>
        private bool _populatingProjects;

        /// <summary>
        /// Publish launch selected from the picker, including the clash set name and server destination.
        /// </summary>
        public RunPublish.RunPublishLaunchOptions RequestedRunPublishLaunch { get; private set; }

        public ClashTestPickerWindow(ClashTestPickerOptions options = null)
        {
            LorleVan.Shared.Settings.LanguageSettings.InitializeLanguage();
            InitializeComponent();
            _options = options ?? new ClashTestPickerOptions();
            SetNavisworksOwner();
            SelectionView.SelectionChanged += SelectionView_SelectionChanged;

            if (_options.Purpose == ClashTestPickerPurpose.Publish)
            {
                PublishFields.Visibility = Visibility.Visible;
                // The run-publish button is shown only when a handler for opening a publish run is
                // registered.
                RunPublishButton.Visibility = Global.OpenRunPublish != null ? Visibility.Visible : Visibility.Collapsed;
                ClashSetNameTextBox.Text = _options.InitialClashSetName ?? string.Empty;
                Title = LocalizationHelper.GetString("Window_PublishClashResultsAsClashset") + ApiEndpoints.NonProdTitleSuffix;
                HeaderTitle.Text = LocalizationHelper.GetString("Window_PublishClashResultsAsClashset");
                HeaderSubtitle.Text = "Name the clash set, choose its project, then select the tests to publish.";
                ConfirmButton.Content = "Continue";
            }

            // Evaluated here so the buttons start in the right state before any selection or text
            // events arrive.
            UpdateConfirmState();
        }

        public async Task<ClashTestPickerResult> ShowAsync()
        {
            if (_completion != null)
            {
                throw new InvalidOperationException("This picker is already open.");
            }

            // Continuations run asynchronously, so the caller's code after ShowAsync does not run
            // inline inside Close or OnClosing when the result is set.
            _completion = new TaskCompletionSource<ClashTestPickerResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Lets keyboard input reach this WPF window while the host runs a Windows Forms
            // message loop.
            System.Windows.Forms.Integration.ElementHost.EnableModelessKeyboardInterop(this);
            Show();
            await InitializeAsync();
            // Completes only when ConfirmButton_Click or OnClosing sets the result, not when
            // loading finishes.
            return await _completion.Task;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_confirmed)
            {
                // TrySetResult leaves a result that is already set unchanged.
                _completion?.TrySetResult(ClashTestPickerResult.Cancelled());
            }

            base.OnClosing(e);
        }

        private async Task InitializeAsync()
        {
            // Yields to the dispatcher so work queued by Show can run before the synchronous
            // catalog load takes the UI thread.
            await Dispatcher.InvokeAsync(() => { });
            try
            {
                SelectionView.SetTests(ClashTestCatalog.LoadFromActiveDocument(), false);
                if (_options.Purpose == ClashTestPickerPurpose.Publish)
                {
                    await LoadProjectsAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Could not initialize clash-test picker");
                // After a loading error the window stays open, and the finally block still hides
                // the overlay so the user can cancel.
                MessageBox.Show(ex.Message, LocalizationHelper.GetString("Error_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
                UpdateConfirmState();
                SelectionView.FocusSearch();
            }
        }

        private void SetNavisworksOwner()
        {
            try
            {
                // MainWindowHandle is zero when the process has no main window, and then no owner
                // is set.
                var owner = Process.GetCurrentProcess().MainWindowHandle;
                if (owner != IntPtr.Zero)
                {
                    new WindowInteropHelper(this) { Owner = owner };
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Could not set Navisworks owner for clash-test picker");
            }
        }

        private async Task LoadProjectsAsync()
        {
            if (_projectsLoading)
            {
                return;
            }

            _projectsLoading = true;
            try
            {
                // Resets the list to the single no-project entry first, so that entry is what
                // remains when the user is not logged in or the fetch fails.
                PopulateProjects(null);
                if (Global.ApiClient == null || !Global.IsLoggedIn)
                {
                    return;
                }

                PopulateProjects(await Global.ApiClient.GetProjectsAsync());
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Could not load publish projects");
            }
            finally
            {
                _projectsLoading = false;
            }
        }

        private void PopulateProjects(IEnumerable<ProjectSummaryDto> projects)
        {
            // The first entry has a null Id and stands for publishing with no project.
            var items = new List<ProjectSummaryDto>
            {
                new ProjectSummaryDto
                {
                    Id = null,
                    Name = LocalizationHelper.GetString("NoProjectOption") ?? "None (private)"
                }
            };

            if (projects != null)
            {
                // Projects are listed most recently updated first.
                items.AddRange(projects.OrderByDescending(project => project.LastUpdated));
            }

            _populatingProjects = true;
            ProjectComboBox.ItemsSource = items;
            var preferredProjectId = AppSettings.Default.LastChosenProjectId;
            ProjectComboBox.SelectedValue = ClashTestPickerProjectPolicy.RestorePreferredProjectId(items.Select(project => project.Id), preferredProjectId);
            // When the restored value matches no item, the selection falls back to index 0, the
            // no-project entry.
            if (ProjectComboBox.SelectedIndex < 0)
            {
                ProjectComboBox.SelectedIndex = 0;
            }
            _populatingProjects = false;
        }

        private void SelectionView_SelectionChanged(object sender, EventArgs e)
        {
            UpdateConfirmState();
        }

        private void ClashSetNameTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateNameValidation();
            UpdateConfirmState();
        }

        private void UpdateNameValidation()
        {
            if (_options.Purpose != ClashTestPickerPurpose.Publish)
            {
                return;
            }

            ClashSetNameError.Visibility = ClashSetNamePolicy.TryNormalize(ClashSetNameTextBox.Text, out _)
                ? Visibility.Collapsed : Visibility.Visible;
        }

        private void UpdateConfirmState()
        {
            // Returns early while the named controls are not assigned.
            if (ConfirmButton == null || SelectionView == null)
            {
                return;
            }

            var hasValidPublishName = _options.Purpose != ClashTestPickerPurpose.Publish
                || ClashSetNamePolicy.TryNormalize(ClashSetNameTextBox?.Text, out _);
            // The confirm button also needs a valid name when publishing, but the run-publish
            // button only needs a selection, since the run-publish flow receives the trimmed name
            // as it stands.
            ConfirmButton.IsEnabled = SelectionView.Presenter.CanConfirm && hasValidPublishName
                && LoadingOverlay.Visibility != Visibility.Visible;
            RunPublishButton.IsEnabled = SelectionView.Presenter.CanConfirm
                && LoadingOverlay.Visibility != Visibility.Visible;
        }

        private void ProjectComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_populatingProjects)
            {
                return;
            }

            try
            {
                // The no-project entry has a null value, which is saved as an empty string.
                AppSettings.Default.LastChosenProjectId = ProjectComboBox.SelectedValue as string ?? string.Empty;
                AppSettings.Default.Save();
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Could not persist publish project preference");
            }
        }

        private async void RefreshProjectsButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshProjectsButton.IsEnabled = false;
            try
            {
                await LoadProjectsAsync();
            }
            finally
            {
                RefreshProjectsButton.IsEnabled = true;
            }
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // When confirmation fails, the window stays open and the error display and button
            // state are refreshed.
            if (!ClashTestPickerResult.TryConfirm(_options, SelectionView.SelectedTests, ClashSetNameTextBox?.Text, ProjectComboBox?.SelectedValue as string, out var result))
            {
                UpdateNameValidation();
                UpdateConfirmState();
                return;
            }

            // Set before Close, so OnClosing does not replace the confirmed result with a
            // cancellation.
            _confirmed = true;
            _completion.TrySetResult(result);
            Close();
        }

        private void RunPublishButton_Click(object sender, RoutedEventArgs e)
        {
            if (_options.Purpose != ClashTestPickerPurpose.Publish || Global.OpenRunPublish == null)
            {
                return;
            }

            RequestedRunPublishLaunch = new RunPublish.RunPublishLaunchOptions
            {
                CreateDestination = true,
                Name = ClashSetNameTextBox.Text?.Trim(),
                ProjectId = ProjectComboBox.SelectedValue as string,
                TestIds = SelectionView.SelectedTests
                    .Select(x => Guid.TryParse(x.Guid, out var guid) ? guid : Guid.Empty)
                    .Where(x => x != Guid.Empty)
                    .Distinct()
                    .ToList()
            };
            // _confirmed stays false, so OnClosing completes ShowAsync as cancelled and the caller
            // must read RequestedRunPublishLaunch.
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing goes through OnClosing, which completes ShowAsync with a cancelled result.
            Close();
        }
    }
}
