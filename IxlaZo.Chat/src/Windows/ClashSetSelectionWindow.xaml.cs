/*
 * Lets the user pick a clash set loaded from the server, optionally narrowed by a project filter,
 * and hands the choice back through public properties and DialogResult. The window has three modes
 * chosen by the constructor: normal, where the user can select a set or launch run/publish, choose
 * whether web groups are overwritten, and add clash tests from the active Navisworks document;
 * selection-only, where those options are hidden; and sync, which embeds a ClashSyncWorkspaceView
 * for the selected set. The Loaded handler configures the mode's UI and then starts loading both
 * the clash sets and the project list. Every re-render of the list goes through
 * ApplyProjectFilter, which reads the shared clashSets field. Callers read SelectedClashSet,
 * SelectedAdditionalClashTests and OverwriteWebGroups after a true result, or
 * RequestedRunPublishLaunch after a false one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using LorleVan.Shared.Helpers;
using NLog;
using IxlaZo.Shared;
using IxlaZo.Shared.Models;
using LorleVan.Shared.Localization;
using LorleVan.Shared.RunPublish;
using LorleVan.Shared.Services;
using LorleVan.Shared.Theming;
using LorleVan.Shared.Windows;
using MessageBox = System.Windows.MessageBox;

namespace IxlaZo.Chat.Windows
{
    public partial class ClashSetSelectionWindow : Window
    {
        /// <summary>
        /// Assigned in the parameterless constructor; the other constructors chain to it through
        /// this(), so it is set before any handler can run.
        /// </summary>
        private readonly NLog.Logger Logger;
        /// <summary>
        /// Full unfiltered list from the last successful server load. It stays null until the first
        /// load succeeds, and a failed refresh leaves the previous list in place.
        /// </summary>
        private List<ClashSetSummaryDto> clashSets;
        /// <summary>
        /// Tests from the active document that are not already in the selected set; rebuilt on
        /// every LoadAvailableClashTests call.
        /// </summary>
        private List<TestData> availableClashTests;

        // Sentinels used in the project filter combo. $all shows every clash
        // set; $none shows only clash sets without a project (legacy /
        // global). Any other value is the project's UUID.
        private const string ProjectFilterAllSentinel = "$all";
        private const string ProjectFilterNoneSentinel = "$none";
        /// <summary>
        /// At most one embedded workspace exists at a time; ClearSyncWorkspace deactivates it and
        /// detaches its handlers before it is replaced.
        /// </summary>
        private ClashSyncWorkspaceView syncWorkspaceView;

        /// <summary>
        /// The resolved run/publish launch, set when the user picked Run/Publish on an
        /// existing set: carries ExistingSetId + Name + ProjectId + OverwriteWebGroups +
        /// the union of TestIds (CTs already in the set ∪ checkbox-checked additional ones).
        /// Null if the user pressed Select Clash Set or cancelled.
        /// </summary>
        public RunPublishLaunchOptions RequestedRunPublishLaunch { get; private set; }

        /// <summary>
        /// Mirrors the list box selection and is null when nothing is selected; the buttons and
        /// details panels are driven from it.
        /// </summary>
        public ClashSetSummaryDto SelectedClashSet { get; private set; }
        /// <summary>
        /// The same list instance is kept for the window's lifetime and is cleared and refilled
        /// rather than replaced. It only holds entries while the include-new-tests checkbox is
        /// checked.
        /// </summary>
        public List<TestData> SelectedAdditionalClashTests { get; private set; } = new List<TestData>();
        /// <summary>
        /// Only assigned when Select Clash Set is confirmed in normal mode; otherwise it stays
        /// false even if the radio button is checked.
        /// </summary>
        public bool OverwriteWebGroups { get; private set; }

        /// <summary>
        /// When true, this window was opened for selection purposes only (e.g., from "View Clashes" toolbar button)
        /// and additional options like upload results should be hidden.
        /// </summary>
        public bool IsSelectionOnlyMode { get; private set; }

        /// <summary>
        /// When true, this window opens directly into the embedded clash sync workspace.
        /// </summary>
        public bool IsSyncMode { get; private set; }

        /// <summary>
        /// An optional clash set GUID to preselect in the list when the window opens.
        /// </summary>
        public string PreselectedClashSetId { get; private set; }

        /// <summary>
        /// With neither flag set, the window runs in normal mode. The header text is set later in
        /// Loaded, once localization is ready.
        /// </summary>
        public ClashSetSelectionWindow()
        {
            Logger = NLog.LogManager.GetCurrentClassLogger();
            // Must run before additionalClashTestsSelectionView is touched, because the named XAML
            // elements are only assigned by InitializeComponent.
            InitializeComponent();
            
            // Initialize the ClashTest multi-select control
            additionalClashTestsSelectionView.SetResultFilter(ClashResultCountComparison.IsGreaterThanOrEqualTo, 0);
            
            // Subscribe to window loaded event to set header text after localization is ready
            Loaded += ClashSetSelectionWindow_Loaded;
        }

        /// <summary>
        /// Chains to the parameterless constructor first. The mode flags are set afterwards but are
        /// still read correctly, because Loaded fires only when the window is shown.
        /// </summary>
        public ClashSetSelectionWindow(bool isSelectionOnlyMode, string preselectedClashSetId = null) : this()
        {
            IsSelectionOnlyMode = isSelectionOnlyMode;
            PreselectedClashSetId = preselectedClashSetId;
        }

        /// <summary>
        /// Only the exact, case-sensitive string "sync" changes anything; any other value leaves
        /// normal mode. Sync implies selection-only, so the run/publish and option checks that test
        /// IsSelectionOnlyMode also exclude sync mode.
        /// </summary>
        public ClashSetSelectionWindow(string mode, string preselectedClashSetId = null) : this()
        {
            if (mode == "sync")
            {
                IsSyncMode = true;
                IsSelectionOnlyMode = true;
            }

            PreselectedClashSetId = preselectedClashSetId;
        }

        /// <summary>
        /// Order matters here. The mode UI is set first, then UpdateDetailsVisibility re-derives
        /// the panels (hiding the options panel while nothing is selected), then the run/publish
        /// button is set, and only then do the loads start.
        /// </summary>
        private void ClashSetSelectionWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (IsSyncMode)
            {
                additionalOptionsPanel.Visibility = Visibility.Collapsed;
                headerTextBlock.Text = LocalizationHelper.GetString("ClashSetSelection_SyncModeHeader");
                // Math.Max enlarges the window to at least 1380 by 820 with a minimum width of
                // 1080, but keeps any larger size that was already set.
                Width = Math.Max(Width, 1380);
                Height = Math.Max(Height, 820);
                MinWidth = Math.Max(MinWidth, 1080);
                // Collapses the grid row named ActionBarRow to zero height. In sync mode the
                // window closes through the workspace's CloseRequested and SyncCompleted events
                // instead.
                ActionBarRow.Height = new GridLength(0);
            }
            else if (IsSelectionOnlyMode)
            {
                // Hide unnecessary options for selection-only mode
                additionalOptionsPanel.Visibility = Visibility.Collapsed;
                headerTextBlock.Text = LocalizationHelper.GetString("ClashSetSelection_HeaderMessage");
            }
            else
            {
                // Restores the overwrite choice saved by SelectClashSetButton_Click, so exactly
                // one of the two radio buttons starts checked.
                headerTextBlock.Text = LocalizationHelper.GetString("ClashSetSelection_HeaderMessage");
                // Restore last choice.
                if (IxlaZo.Chat.Properties.Settings.Default.OverwriteWebGroupsOnUpdate)
                    overwriteWebGroupsRadio.IsChecked = true;
                else
                    preserveWebGroupsRadio.IsChecked = true;
            }
            // No set is selected yet, so this shows the empty details panel and hides the options
            // panel.
            UpdateDetailsVisibility();

            // Run/Publish needs a Global host (OnStart wiring).
            runPublishButton.Visibility = (!IsSelectionOnlyMode && !IsSyncMode && Global.OpenRunPublish != null)
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Neither load is awaited, so they run concurrently. If the project filter finishes
            // first, its SelectionChanged call to ApplyProjectFilter returns early on a null
            // clashSets, and LoadClashSets applies the filter when the sets arrive.
            LoadClashSets();
            LoadProjectFilterAsync();
        }

        /// <summary>
        /// Loads the user's projects from the server and populates the filter ComboBox.
        /// First entry is "All clash sets" (sentinel $all), then "No project" (sentinel
        /// $none), then one entry per project. Defaults to All on first open; respects
        /// LastChosenProjectId on re-open if the project still exists.
        /// </summary>
        private async System.Threading.Tasks.Task LoadProjectFilterAsync()
        {
            // Any failure from the server call or the settings lookup is caught below and only
            // hides the filter panel.
            try
            {
                // A null result is treated like an empty list. With no projects the panel is
                // hidden, its combo has no selection, and ApplyProjectFilter therefore shows every
                // set.
                var projects = await Global.ApiClient.GetProjectsAsync() ?? new List<ProjectSummaryDto>();
                if (projects.Count == 0)
                {
                    projectFilterPanel.Visibility = Visibility.Collapsed;
                    return;
                }

                // The two sentinel entries come first, so index 0 is always the All option; the
                // comparison below matches the stored id against each entry's Id.
                var entries = new List<ProjectSummaryDto>
                {
                    new ProjectSummaryDto { Id = ProjectFilterAllSentinel, Name = LocalizationHelper.GetString("SyncWindow_ProjectFilterAllOption") },
                    new ProjectSummaryDto { Id = ProjectFilterNoneSentinel, Name = LocalizationHelper.GetString("SyncWindow_ProjectFilterNoneOption") },
                };
                // Real projects follow the sentinels, most recently updated first.
                entries.AddRange(projects.OrderByDescending(p => p.LastUpdated));
                projectFilterComboBox.ItemsSource = entries;

                // The stored id is only reused if it is still in the list. For example, a saved
                // project that has since been deleted falls back to index 0, which is All.
                string last = LorleVan.Shared.Properties.Settings.Default.LastChosenProjectId;
                if (!string.IsNullOrEmpty(last) && entries.Any(p => p.Id == last))
                    projectFilterComboBox.SelectedValue = last;
                else
                    projectFilterComboBox.SelectedIndex = 0;

                projectFilterPanel.Visibility = Visibility.Visible;
                Logger.Debug("Project filter loaded ({Count} projects)", projects.Count);
            }
            catch (Exception ex)
            {
                // On failure the filter is hidden and the clash set list stays unfiltered.
                Logger.Warn(ex, "LoadProjectFilterAsync failed");
                projectFilterPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Re-renders the clash set list based on the current project filter. Called whenever
        /// the user changes the filter or when the underlying clashSets list changes.
        /// </summary>
        private void ApplyProjectFilter()
        {
            // Returns while no data has loaded yet; LoadClashSets calls this again once the sets
            // arrive.
            if (clashSets == null) return;
            // A null or empty selection, as when the panel is hidden, is treated the same as the
            // All sentinel.
            string selectedId = projectFilterComboBox?.SelectedValue as string;
            IEnumerable<ClashSetSummaryDto> filtered;
            if (string.IsNullOrEmpty(selectedId) || selectedId == ProjectFilterAllSentinel)
            {
                filtered = clashSets;
            }
            else if (selectedId == ProjectFilterNoneSentinel)
            {
                // The None sentinel keeps sets whose ProjectId is null or empty.
                filtered = clashSets.Where(cs => string.IsNullOrEmpty(cs.ProjectId));
            }
            else
            {
                // Ordinal comparison, so a set only matches a project id with identical characters
                // and casing.
                filtered = clashSets.Where(cs => string.Equals(cs.ProjectId, selectedId, StringComparison.Ordinal));
            }
            // Materialized into a new list, so a filter change replaces the ItemsSource rather
            // than editing it.
            clashSetListBox.ItemsSource = filtered.ToList();
        }

        /// <summary>
        /// Persists the choice first and then re-renders the list; a failure while saving does not
        /// stop the filter from being applied.
        /// </summary>
        private void ProjectFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Persist the last chosen project; the sentinel entries are not remembered.
            try
            {
                string selected = projectFilterComboBox?.SelectedValue as string ?? string.Empty;
                // The sentinels are never stored, so LoadProjectFilterAsync only restores a real
                // project id or falls back to All.
                if (selected != ProjectFilterAllSentinel && selected != ProjectFilterNoneSentinel)
                {
                    LorleVan.Shared.Properties.Settings.Default.LastChosenProjectId = selected;
                    LorleVan.Shared.Properties.Settings.Default.Save();
                }
            }
            catch (Exception ex) { Logger.Warn(ex, "Failed to persist filter selection"); }
            ApplyProjectFilter();
        }

        /// <summary>
        /// Called from Loaded and from Refresh. As an async void method it catches everything
        /// itself, reporting a server failure as a warning and an exception as an error box.
        /// </summary>
        private async void LoadClashSets()
        {
            try
            {
                Logger.Debug("Loading clash sets. IsSyncMode: {IsSyncMode}", IsSyncMode);
                // Both the success flag and a non-null list are required before the current data
                // is replaced.
                var (sets, success) = await Global.ApiClient.GetAllClashSetsAsync();
                
                if (success && sets != null)
                {
                    clashSets = sets;
                    ApplyProjectFilter();
                    // The preselected id is searched only among the filtered items. For example, a
                    // preselected set from another project is not selected while that project is
                    // filtered out.
                    if (!string.IsNullOrEmpty(PreselectedClashSetId))
                    {
                        var preselectedClashSet = clashSetListBox.Items
                            .Cast<ClashSetSummaryDto>()
                            .FirstOrDefault(clashSet => clashSet.Id == PreselectedClashSetId);

                        if (preselectedClashSet != null)
                        {
                            // Setting SelectedItem raises ClashSetListBox_SelectionChanged, which
                            // in sync mode opens the workspace straight away.
                            clashSetListBox.SelectedItem = preselectedClashSet;
                            clashSetListBox.ScrollIntoView(preselectedClashSet);
                        }
                    }

                    // Logs the total count from the server, not the number that is visible after
                    // filtering.
                    Logger.Info("Successfully loaded {Count} clash sets (sync mode = {IsSyncMode})", clashSets.Count, IsSyncMode);
                }
                else
                {
                    Logger.Warn("Failed to load clash sets");
                    MessageBox.Show(
                        LocalizationHelper.GetString("Error_UnexpectedError"),
                        LocalizationHelper.GetString("Error_Title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Error loading clash sets");
                MessageBox.Show(
                    LocalizationHelper.GetFormattedString("Error_UnexpectedError") + "\n\n" + exception.Message,
                    LocalizationHelper.GetString("Error_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reloads from the server; the preselection is applied again because PreselectedClashSetId
        /// is kept.
        /// </summary>
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            Logger.Debug("Refresh button clicked");
            LoadClashSets();
        }

        /// <summary>
        /// Central handler: it updates SelectedClashSet, the button state and the panels, then
        /// either hosts the sync workspace or refreshes the candidate tests.
        /// </summary>
        private void ClashSetListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectedClashSet = clashSetListBox.SelectedItem as ClashSetSummaryDto;

            // Both buttons need a selection; runPublishButton may also be collapsed by the Loaded
            // handler regardless of this.
            selectClashSetButton.IsEnabled = SelectedClashSet != null;
            runPublishButton.IsEnabled = SelectedClashSet != null;
            UpdateDetailsVisibility();

            if (SelectedClashSet != null)
            {
                Logger.Debug("Selected clash set: {ClashSetName} with {ClashCount} clashes", 
                    SelectedClashSet.Name, SelectedClashSet.ClashCount);
                clashCountText.Text = LocalizationHelper.GetFormattedString(
                    "ClashSetSelection_TotalClashesFormat",
                    SelectedClashSet.ClashCount);
                clashCountText.Visibility = Visibility.Visible;

                if (IsSyncMode)
                {
                    // In sync mode a new workspace is built for every newly selected set.
                    ShowSyncWorkspace(SelectedClashSet);
                }
                else if (includeNewClashTestsCheckBox.IsChecked == true)
                {
                    // Load available clash tests if the option is already checked
                    LoadAvailableClashTests();
                    clashTestSelectionPanel.Visibility = includeNewClashTestsCheckBox.IsChecked == true
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                }
                else
                {
                    clashTestSelectionPanel.Visibility = Visibility.Collapsed;
                    // With the option off, stale picks from a previous set must not be carried
                    // into the result.
                    SelectedAdditionalClashTests.Clear();
                }
            }
            else
            {
                // Deselecting tears down any open workspace and hides every detail that belongs to
                // a set.
                ClearSyncWorkspace();
                clashCountText.Visibility = Visibility.Collapsed;
                clashTestSelectionPanel.Visibility = Visibility.Collapsed;
                SelectedAdditionalClashTests.Clear();
            }
        }

        /// <summary>
        /// With no selection, only the empty panel shows. With a selection, normal mode shows the
        /// details and options, selection-only mode shows the details without options, and sync
        /// mode shows only the workspace host.
        /// </summary>
        private void UpdateDetailsVisibility()
        {
            var hasSelection = SelectedClashSet != null;

            EmptyDetailsPanel.Visibility = hasSelection ? Visibility.Collapsed : Visibility.Visible;
            SelectedDetailsContent.Visibility = hasSelection && !IsSyncMode ? Visibility.Visible : Visibility.Collapsed;
            syncWorkspaceHost.Visibility = hasSelection && IsSyncMode ? Visibility.Visible : Visibility.Collapsed;
            additionalOptionsPanel.Visibility = hasSelection && !IsSelectionOnlyMode && !IsSyncMode
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Any previous workspace is torn down first, so a single instance keeps handlers on this
        /// window. The new one is built from the set's Id.
        /// </summary>
        private void ShowSyncWorkspace(ClashSetSummaryDto clashSet)
        {
            ClearSyncWorkspace();

            syncWorkspaceView = new ClashSyncWorkspaceView(clashSet.Id);
            syncWorkspaceView.CloseRequested += SyncWorkspaceView_CloseRequested;
            syncWorkspaceView.SyncCompleted += SyncWorkspaceView_SyncCompleted;
            syncWorkspaceHost.Content = syncWorkspaceView;
        }

        /// <summary>
        /// Safe to call when no workspace exists; it always empties the host. The view is
        /// deactivated before its handlers are detached.
        /// </summary>
        private void ClearSyncWorkspace()
        {
            if (syncWorkspaceView != null)
            {
                syncWorkspaceView.Deactivate();
                syncWorkspaceView.CloseRequested -= SyncWorkspaceView_CloseRequested;
                syncWorkspaceView.SyncCompleted -= SyncWorkspaceView_SyncCompleted;
            }

            syncWorkspaceHost.Content = null;
            syncWorkspaceView = null;
        }

        /// <summary>
        /// Closes without setting DialogResult.
        /// </summary>
        private void SyncWorkspaceView_CloseRequested(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Sync completion reports success. Assigning DialogResult requires the window to have been
        /// shown with ShowDialog, because WPF throws otherwise.
        /// </summary>
        private void SyncWorkspaceView_SyncCompleted(object sender, EventArgs e)
        {
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// The guard repeats the conditions that control the button's visibility, so the handler
        /// does nothing outside normal mode or without a Global host.
        /// </summary>
        private void RunPublishButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedClashSet == null || IsSelectionOnlyMode || IsSyncMode || Global.OpenRunPublish == null)
                return;

            // Union of TestIds: set's existing ClashTestGuids + checkbox-checked additional tests.
            var existingRawIds = SelectedClashSet.ClashTestGuids ?? new List<string>();
            // Strings of the tests picked through the checkbox option; the list is empty when that
            // option is off.
            var additionalRawIds = SelectedAdditionalClashTests.Select(t => t.Guid);
            // Strings that fail to parse map to Guid.Empty and are dropped, and parsing makes the
            // duplicate check ignore casing and format. For example, existing [G1, "x"] plus
            // additional [G1, G2] gives [G1, G2].
            var unionIds = existingRawIds.Concat(additionalRawIds)
                .Select(s => Guid.TryParse(s, out var g) ? g : Guid.Empty)
                .Where(g => g != Guid.Empty)
                .Distinct()
                .ToList();

            // The overwrite choice is read from the radio button here but, unlike the select path,
            // it is not saved to settings.
            RequestedRunPublishLaunch = new RunPublishLaunchOptions
            {
                ExistingSetId = SelectedClashSet.Id,
                Name = SelectedClashSet.Name,
                ProjectId = SelectedClashSet.ProjectId,
                OverwriteWebGroups = overwriteWebGroupsRadio.IsChecked == true,
                TestIds = unionIds,
            };
            // DialogResult is false; the caller reads RequestedRunPublishLaunch on close
            // and launches run/publish.
            DialogResult = false;
            // The false result tells the caller that no plain selection was made;
            // RequestedRunPublishLaunch being non-null is what marks the run/publish request.
            Close();
        }

        /// <summary>
        /// Does nothing without a selection. Errors are only logged and the window stays open.
        /// </summary>
        private void SelectClashSetButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedClashSet != null)
                {
                    Logger.Info("Clash set selected: {ClashSetName}", SelectedClashSet.Name);

                    if (IsSyncMode)
                    {
                        // In sync mode this rebuilds the workspace instead of closing the window.
                        ShowSyncWorkspace(SelectedClashSet);
                    }
                    else
                    {
                        // The choice is captured and saved so that the next normal-mode open
                        // restores it in the Loaded handler.
                        OverwriteWebGroups = overwriteWebGroupsRadio.IsChecked == true;

                        // Remember last choice.
                        IxlaZo.Chat.Properties.Settings.Default.OverwriteWebGroupsOnUpdate = OverwriteWebGroups;
                        IxlaZo.Chat.Properties.Settings.Default.Save();
                        // A true result signals the caller to read SelectedClashSet,
                        // SelectedAdditionalClashTests and OverwriteWebGroups.
                        DialogResult = true;
                        Close();
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Error selecting clash set");
            }
        }

        /// <summary>
        /// Builds the web page URL from ApiEndpoints.WebBaseUrl; UseShellExecute lets the shell
        /// hand the URL to the default browser.
        /// </summary>
        private void ViewAllClashSets_Click(object sender, RoutedEventArgs e)
        {
            var clashSetsUrl = $"{ApiEndpoints.WebBaseUrl}/my/clash-sets";

            try
            {
                Logger.Debug("Opening clash sets URL: {Url}", clashSetsUrl);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = clashSetsUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Failed to open clash sets URL");
                MessageBox.Show(
                    LocalizationHelper.GetFormattedString("MainWindow_FailedToOpenBrowser", exception.Message),
                    LocalizationHelper.GetString("Error_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Handles a click on a clash-test count TextBlock whose Tag carries the set it belongs to;
        /// other senders or tags are ignored.
        /// </summary>
        private void ClashTestCount_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender is System.Windows.Controls.TextBlock textBlock)
                {
                    var clashSet = textBlock.Tag as ClashSetSummaryDto;
                    if (clashSet != null)
                    {
                        Logger.Debug("Showing clash test names for clash set: {ClashSetName}", clashSet.Name);
                        
                        // Get test names from GUIDs
                        var testNames = GetClashTestNames(clashSet.ClashTestGuids);
                        
                        if (testNames.Any())
                        {
                            // Names are numbered from 1, one per line, such as "1. name".
                            var message = LocalizationHelper.GetFormattedString(
                                "ClashSetSelection_TestNamesMessage",
                                clashSet.Name,
                                string.Join("\n", testNames.Select((name, index) => $"{index + 1}. {name}")));
                            
                            MessageBox.Show(
                                message,
                                LocalizationHelper.GetString("ClashSetSelection_TestNamesTitle"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                        }
                        else
                        {
                            MessageBox.Show(
                                LocalizationHelper.GetString("ClashSetSelection_NoTestNamesFound"),
                                LocalizationHelper.GetString("ClashSetSelection_NoTestNamesTitle"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Error showing clash test names");
                MessageBox.Show(
                    LocalizationHelper.GetFormattedString("Error_UnexpectedError") + "\n\n" + exception.Message,
                    LocalizationHelper.GetString("Error_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Never returns null. It returns an empty list when the ids, document, clash data or tests
        /// are missing, or when an exception is logged.
        /// </summary>
        private List<string> GetClashTestNames(List<string> clashTestGuids)
        {
            var testNames = new List<string>();

            try
            {
                if (clashTestGuids == null || !clashTestGuids.Any())
                {
                    return testNames;
                }

                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                if (doc == null)
                {
                    Logger.Warn("No active document found");
                    return testNames;
                }

                var clash = doc.GetClash();
                if (clash == null)
                {
                    Logger.Warn("No clash data found in document");
                    return testNames;
                }

                var testsData = clash.TestsData;
                if (testsData == null)
                {
                    Logger.Warn("No clash test data found");
                    return testNames;
                }

                // Matches on Guid.ToString(), which gives the lowercase hyphenated form, so stored
                // strings in another case or format do not match. Names come out in document test
                // order, not in the order of the ids.
                foreach (ClashTest clashTest in NavCompat.GetTests(testsData))
                {
                    if (clashTestGuids.Contains(clashTest.Guid.ToString()))
                    {
                        testNames.Add(clashTest.DisplayName);
                    }
                }

                Logger.Debug("Found {Count} clash test names for {GuidCount} GUIDs", testNames.Count, clashTestGuids.Count);
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Error getting clash test names");
            }

            return testNames;
        }

        /// <summary>
        /// The panel is shown only if LoadAvailableClashTests leaves the box checked; an empty
        /// candidate list unchecks it.
        /// </summary>
        private void IncludeNewClashTestsCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Debug("Include new ClashTests checkbox checked");
                
                LoadAvailableClashTests();
                
                clashTestSelectionPanel.Visibility = includeNewClashTestsCheckBox.IsChecked == true
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Error handling include new ClashTests checkbox checked");
                MessageBox.Show(
                    LocalizationHelper.GetFormattedString("ClashSetSelection_LoadAvailableTestsFailed", exception.Message),
                    LocalizationHelper.GetString("Error_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Clears both the result list and the control, so a later re-check starts from a fresh
        /// load.
        /// </summary>
        private void IncludeNewClashTestsCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Debug("Include new ClashTests checkbox unchecked");
                
                clashTestSelectionPanel.Visibility = Visibility.Collapsed;
                SelectedAdditionalClashTests.Clear();
                additionalClashTestsSelectionView.SetTests(Array.Empty<TestData>(), false);
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Error handling include new ClashTests checkbox unchecked");
            }
        }

        /// <summary>
        /// Each missing piece (document, clash data, tests) shows a warning and returns, leaving
        /// the previous availableClashTests and selections untouched.
        /// </summary>
        private void LoadAvailableClashTests()
        {
            try
            {
                Logger.Debug("Loading available ClashTests from current document");

                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                if (doc == null)
                {
                    Logger.Warn("No active document found");
                    MessageBox.Show(
                        LocalizationHelper.GetString("Error_NoActiveDocument"),
                        LocalizationHelper.GetString("Error_Title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var clash = doc.GetClash();
                if (clash == null)
                {
                    Logger.Warn("No clash data found in document");
                    MessageBox.Show(
                        LocalizationHelper.GetString("Error_NoClashData"),
                        LocalizationHelper.GetString("Error_Title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var testsData = clash.TestsData;
                if (testsData == null || !NavCompat.GetTests(testsData).Any())
                {
                    Logger.Warn("No clash tests found in document");
                    MessageBox.Show(
                        LocalizationHelper.GetString("Error_NoClashTestData"),
                        LocalizationHelper.GetString("Error_Title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Get existing clash test GUIDs from the selected clash set to exclude them
                var existingClashTestGuids = SelectedClashSet?.ClashTestGuids ?? new List<string>();

                // Load all clash tests and filter for tests that aren't already part of the clash set.
                availableClashTests = LorleVan.Shared.Services.ClashTestCatalog.LoadFromActiveDocument()
                    .Where(test => !existingClashTestGuids.Contains(test.Guid))
                    .ToList();

                // Earlier picks are dropped because the candidate list has just changed.
                SelectedAdditionalClashTests.Clear();
                additionalClashTestsSelectionView.SetTests(availableClashTests, false);
                Logger.Info("Loaded {Count} available ClashTests for addition", availableClashTests.Count);

                if (!availableClashTests.Any())
                {
                    MessageBox.Show(
                        LocalizationHelper.GetString("ClashSetSelection_NoAdditionalTests"),
                        LocalizationHelper.GetString("ClashSetSelection_NoAdditionalTestsTitle"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    
                    // Unchecking raises IncludeNewClashTestsCheckBox_Unchecked, which collapses
                    // the panel and empties the control.
                    includeNewClashTestsCheckBox.IsChecked = false;
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Error loading available ClashTests");
                MessageBox.Show(
                    LocalizationHelper.GetFormattedString("ClashSetSelection_LoadAvailableTestsFailed", exception.Message),
                    LocalizationHelper.GetString("Error_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies the control's current SelectedTests into the same list instance, so callers
        /// always see the latest picks.
        /// </summary>
        private void AdditionalClashTestsSelectionView_SelectionChanged(object sender, EventArgs e)
        {
            try
            {
                // Update selected additional clash tests from the control
                SelectedAdditionalClashTests.Clear();
                SelectedAdditionalClashTests.AddRange(additionalClashTestsSelectionView.SelectedTests);

                Logger.Debug("Selected {Count} additional ClashTests", SelectedAdditionalClashTests.Count);
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Error handling additional ClashTests selection change");
            }
        }
    }
}
