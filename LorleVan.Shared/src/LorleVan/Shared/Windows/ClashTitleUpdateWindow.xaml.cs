/*
 * A window where the user sets up AI clash-title generation or restores original titles for
 * selected clash tests. The constructor first runs an asynchronous entitlement check. Only an
 * allowed decision builds the services, fills the controls from saved settings and loads the
 * tests. After that, `_initializing` is cleared, and from then on each change to a control saves
 * the preferences and calls `RefreshReadiness`. `RefreshReadiness` rebuilds a run input from the
 * controls and decides whether Generate is enabled. Generate and Restore both look up the selected
 * tests again in the active Navisworks document by GUID string, and both leave the work to other
 * services.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using NLog;

using Autodesk.Navisworks.Api.Clash;

using IxlaZo.Shared;
using IxlaZo.Shared.Models;
using Autodesk.Navisworks.Api;
using Color = System.Windows.Media.Color;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Localization;
using LorleVan.Shared.Properties;
using LorleVan.Shared.RunPublish;
using LorleVan.Shared.Services;
using LorleVan.Shared.Entitlement;
using LorleVan.Shared.Settings;
using System.Windows.Forms.Integration;
using ApiClashUpdateOption = IxlaZo.Shared.Models.UpdateClashOption;

namespace LorleVan.Shared.Windows;

/// <summary>
/// Workspace for clash title updates and restoration.
/// </summary>
public partial class ClashTitleUpdateWindow : Window
{
    /// <summary>
    /// Assigned from Global.ApiClient only once the entitlement check allows the feature, so it
    /// stays null when access is denied.
    /// </summary>
    private ApiClient _apiClient;
    private LorleVan.Shared.Services.NamingStandardService _namingStandardService;
    /// <summary>
    /// The combo box shows only the Name values, and the selection handler looks entries up by
    /// name, so if two entries share a name the first one wins.
    /// </summary>
    private List<(string Name, string Sample, string Description, string Example)> _namingStandards;
    /// <summary>
    /// When true, the sample panel shows each standard's Example text instead of its Sample text.
    /// </summary>
    private bool _showExample = false;
    private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
    private string _selectedNaming = string.Empty;
    private string _selectedNamingSample = string.Empty;
    /// <summary>
    /// Stays true until the workspace has loaded, and stays true for good if access is denied.
    /// While it is true, the handlers that save or refresh return early, so setting controls during
    /// restore writes nothing back to settings.
    /// </summary>
    private bool _initializing = true;
    private ClashUpdateService _clashUpdateService;
    /// <summary>
    /// Set as a side effect of each BuildRunInput call through the mapping check. It holds the
    /// first model still missing a mapping, and it is stale until the next call.
    /// </summary>
    private string _unmappedModel;
    /// <summary>
    /// Non-null only when the allowing decision was made offline. The environment badge uses it to
    /// show how many days ago access was verified.
    /// </summary>
    private EntitlementDecision _offlineDecision;

    /// <summary>
    /// The language is initialized before InitializeComponent, so the markup loads under the chosen
    /// culture.
    /// </summary>
    public ClashTitleUpdateWindow()
    {
        LanguageSettings.InitializeLanguage();
        InitializeComponent();
        SetNavisworksOwner();
        SelectionView.SelectionChanged += SelectionView_SelectionChanged;
        Activated += ClashTitleUpdateWindow_Activated;
        // CheckAccessAndInitialize is async void, so the constructor returns before the check
        // finishes and the loading overlay stays up until it does.
        CheckAccessAndInitialize();
    }

    /// <summary>
    /// Makes the host process's main window the owner of this window through its native handle.
    /// With no handle, or on any error, the window opens unowned and the failure is only logged.
    /// </summary>
    private void SetNavisworksOwner()
    {
        try
        {
            Process currentProcess = Process.GetCurrentProcess();
            IntPtr handleWindow = currentProcess.MainWindowHandle;
            if (handleWindow != IntPtr.Zero)
            {
                WindowInteropHelper helper = new WindowInteropHelper(this);
                helper.Owner = handleWindow;
            }
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "Could not set the Navisworks window as owner");
        }
    }

    /// <summary>
    /// Exceptions must be caught here because this method is async void. An unhandled one would not
    /// reach the constructor.
    /// </summary>
    private async void CheckAccessAndInitialize()
    {
        try
        {
            var decision = await EntitlementGateFactory.Create(Global.ApiClient)
                .EvaluateAsync(FeatureName.AIClashTitleUpdate.ToString());

            // A denied decision shows its message and disables selection and Generate. It leaves
            // `_initializing` true, so readiness refreshes and saving preferences stay off for the
            // life of the window.
            if (!decision.Allowed)
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
                ReadinessText.Text = EntitlementMessages.ForDecision(decision);
                SelectionView.IsEnabled = false;
                GenerateButton.IsEnabled = false;
                return;
            }

            _offlineDecision = decision.IsOffline ? decision : null;
            await InitializeWorkspaceAsync();
        }
        catch (Exception ex)
        {
            // Covers failures both in the entitlement call and in workspace setup. Either way the
            // overlay is hidden and a generic failure message replaces the readiness text.
            _logger.Error(ex, "Could not initialize Title Update");
            LoadingOverlay.Visibility = Visibility.Collapsed;
            ReadinessText.Text = LocalizationHelper.GetString("ClashTestList_SubscriptionCheckFailed");
        }
    }

    /// <summary>
    /// The order matters. The services must exist before the combo boxes are filled, because the
    /// naming selection handler reads them. The badge needs `_offlineDecision`. Readiness is
    /// computed only after `_initializing` is cleared.
    /// </summary>
    private async Task InitializeWorkspaceAsync()
    {
        _apiClient = Global.ApiClient;
        _namingStandardService = new NamingStandardService();
        // A factory registered on Global supplies the title provider when it returns non-null.
        // Otherwise titles come from the remote API client.
        IClashTitleProvider titleProvider = Global.ClashTitleProviderFactory?.Invoke()
            ?? new RemoteClashTitleProvider(_apiClient);
        _clashUpdateService = new ClashUpdateService(_apiClient, _namingStandardService, titleProvider);
        PopulateNamingStandards();
        PopulateTargetLanguages();
        RestorePreferences();
        RefreshModelStatus();
        RefreshEnvironmentBadge();
        // Awaiting an empty dispatcher operation lets the work already queued on the UI thread run
        // before the test catalog is loaded.
        await Dispatcher.InvokeAsync(() => { });
        SelectionView.SetTests(ClashTestCatalog.LoadFromActiveDocument(), false);
        _initializing = false;
        LoadingOverlay.Visibility = Visibility.Collapsed;
        RefreshReadiness();
        SelectionView.FocusSearch();
    }

    /// <summary>
    /// Restores the saved standard by name first. The saved index is used only when no name was
    /// saved at all; otherwise selection falls back to the first entry. Example: saved name "X" no
    /// longer exists and saved index is 3, so index 0 is selected. Saved name is empty, index is 2
    /// and there are 5 items, so index 2 is selected.
    /// </summary>
    private void PopulateNamingStandards()
    {
        _namingStandards = _namingStandardService.GetNamingStandards();
        NamingStandardsComboBox.ItemsSource = _namingStandards.Select(x => x.Name).ToList();
        string savedName = Properties.Settings.Default.selectedNamingStandardName;
        // This cast is valid because ItemsSource was set to a List<string> two lines above.
        int restoreIdx = string.IsNullOrEmpty(savedName) ? -1 : ((List<string>)NamingStandardsComboBox.ItemsSource).IndexOf(savedName);
        if (restoreIdx < 0)
        {
            int savedIdx = Properties.Settings.Default.selectedNamingSampleIndex;
            restoreIdx = (string.IsNullOrEmpty(savedName) && savedIdx >= 0 && savedIdx < NamingStandardsComboBox.Items.Count)
                ? savedIdx : 0;
        }
        // Setting SelectedIndex raises the selection handler, which saves the choice and refreshes
        // the sample text.
        if (NamingStandardsComboBox.Items.Count > 0)
            NamingStandardsComboBox.SelectedIndex = restoreIdx;
    }

    /// <summary>
    /// The first option has a null code and stands for the current UI language, shown with that
    /// language's display name.
    /// </summary>
    private void PopulateTargetLanguages()
    {
        string cultureCode = LocalizationHelper.GetCurrentCultureCode();
        var options = new List<LanguageOption>
        {
            new() { LanguageCode = null, DisplayName = string.Format(LocalizationHelper.GetString("Language_Current"), LocalizationHelper.GetLanguageDisplayName(cultureCode)) }
        };
        options.AddRange(LocalizationHelper.GetSupportedLanguages()
            .Select(code => new LanguageOption { LanguageCode = code, DisplayName = LocalizationHelper.GetLanguageDisplayName(code) }));

        TargetLanguageComboBox.ItemsSource = options;
        string saved = Properties.Settings.Default.TargetLanguage;
        // A saved empty string matches no option, because the first option's code is null rather
        // than empty. It therefore falls back to options[0], the current-language entry.
        TargetLanguageComboBox.SelectedItem = options.FirstOrDefault(o => o.LanguageCode == saved) ?? options[0];
    }

    /// <summary>
    /// Only sets control states. The saving handlers are held back by `_initializing`, so these
    /// assignments are not written straight back.
    /// </summary>
    private void RestorePreferences()
    {
        NewClashesOnlyCheckBox.IsChecked = Properties.Settings.Default.newClashesOnly;
        IncludeCompletedCheckBox.IsChecked = Properties.Settings.Default.canIncludeCompleted;
        IncludeClashTitleCheckBox.IsChecked = Properties.Settings.Default.includeClashTitle;
        IncludeTestNameCheckBox.IsChecked = Properties.Settings.Default.includeClashTestName;
        ReviewBeforeApplyCheckBox.IsChecked = Properties.Settings.Default.reviewTitlesBeforeApply;
        CloudFallbackCheckBox.IsChecked = LocalAiSettings.AutoFallbackToServer;

        switch (GetStoredScope())
        {
            case ClashTitleScope.IndividualAndGroups:
                ScopeIndividualsAndGroups.IsChecked = true;
                break;
            case ClashTitleScope.GroupsOnly:
                ScopeGroups.IsChecked = true;
                break;
            default:
                ScopeIndividuals.IsChecked = true;
                break;
        }

        // The stored integer is cast to the update-option enum. Any value other than description
        // or comment selects the title output.
        switch ((ApiClashUpdateOption)Properties.Settings.Default.updateClashOption)
        {
            case ApiClashUpdateOption.ByDescription:
                OutputDescription.IsChecked = true;
                break;
            case ApiClashUpdateOption.ByComment:
                OutputComment.IsChecked = true;
                break;
            default:
                OutputTitle.IsChecked = true;
                break;
        }
    }

    /// <summary>
    /// Outside production, the badge shows the environment tag, amber for staging and grey-blue
    /// otherwise. An offline decision then replaces that text with the verification age.
    /// </summary>
    private void RefreshEnvironmentBadge()
    {
        if (!ApiEndpoints.IsProduction)
        {
            EnvironmentBadgeText.Text = ApiEndpoints.EnvironmentTag;
            EnvironmentBadge.Background = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(
                    ApiEndpoints.ActiveEnvironment == DeployEnvironment.Staging ? "#F9A825" : "#607D8B"));
            EnvironmentBadge.Visibility = Visibility.Visible;
        }
        if (_offlineDecision != null)
        {
            // Whole days since verification, rounded down. For example, 36 hours gives 1.5 and so
            // 1. A missing VerifiedAt counts as now, giving 0.
            int days = (int)Math.Floor((DateTimeOffset.UtcNow - (_offlineDecision.VerifiedAt ?? DateTimeOffset.UtcNow)).TotalDays);
            EnvironmentBadgeText.Text = LocalizationHelper.GetFormattedString("ClashTestList_OfflineVerified", days);
            EnvironmentBadge.Visibility = Visibility.Visible;
        }
    }

    private void RefreshModelStatus()
    {
        string model = LocalAiSettings.SelectedLocalModelName;
        ActiveModelTextBlock.Text = string.IsNullOrWhiteSpace(model) ? LocalizationHelper.GetString("AiModel_None") : model;
        // The header shows a fixed English string when no local model is selected, while the text
        // block above uses the localized "none" string.
        ModelStatusHeader.Text = string.IsNullOrWhiteSpace(model) ? "Model not configured" : model;
    }

    /// <summary>
    /// Also called directly with null event args from the example toggle, so it must not depend on
    /// `e`. Each change saves both the name and the index.
    /// </summary>
    private void NamingStandardsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (NamingStandardsComboBox.SelectedItem == null || _namingStandards == null)
        {
            return;
        }

        string selectedName = NamingStandardsComboBox.SelectedItem.ToString();
        // First throws if the name is missing, but the items always come from this same list.
        var selected = _namingStandards.First(item => item.Name == selectedName);

        _selectedNaming = selected.Name;
        _selectedNamingSample = selected.Sample;
        SampleTextBlock.Text = _showExample ? selected.Example : selected.Sample;
        FormatDescriptionTextBlock.Text = selected.Description;
        // The mixed-configuration button appears only when the selected name equals the localized
        // "Mixed" standard name.
        MixedConfigButton.Visibility = selectedName == LocalizationHelper.GetString("NamingStandard_Mixed")
            ? Visibility.Visible
            : Visibility.Collapsed;
        Properties.Settings.Default.selectedNamingStandardName = selectedName;
        Properties.Settings.Default.selectedNamingSampleIndex = NamingStandardsComboBox.SelectedIndex;
        Properties.Settings.Default.Save();
        RefreshReadiness();
    }

    /// <summary>
    /// The standards are reloaded only when the editor reports a change. InitializeNamingStandards
    /// runs first so that GetNamingStandards returns the updated list.
    /// </summary>
    private void ManageFormatsButton_Click(object sender, RoutedEventArgs e)
    {
        var editorWindow = new NamingFormatEditorWindow { Owner = this };
        editorWindow.ShowDialog();

        if (!editorWindow.FormatsChanged)
        {
            return;
        }

        _namingStandardService.InitializeNamingStandards();
        PopulateNamingStandards();
    }

    /// <summary>
    /// As with the format editor, the list is rebuilt only when the dialog reports that it saved.
    /// </summary>
    private void MixedConfigButton_Click(object sender, RoutedEventArgs e)
    {
        var mixedConfigWindow = new MixedConfigWindow(_namingStandardService) { Owner = this };

        mixedConfigWindow.ShowDialog();

        if (!mixedConfigWindow.Saved)
        {
            return;
        }

        _namingStandardService.InitializeNamingStandards();
        PopulateNamingStandards();
    }

    private void ShowExampleToggle_Changed(object sender, RoutedEventArgs e)
    {
        _showExample = ShowExampleToggle.IsChecked == true;
        // Re-running the selection handler redraws the sample text with the new Example or Sample
        // choice.
        NamingStandardsComboBox_SelectionChanged(NamingStandardsComboBox, null);
    }

    private void ManageModelsButton_Click(object sender, RoutedEventArgs e)
    {
        // The model manager is opened only if the host has registered it. Either way, model status
        // and readiness are refreshed afterwards.
        Global.OpenModelManagerWindow?.Invoke(this);
        RefreshModelStatus();
        RefreshReadiness();
    }

    private void ConfigureMappingButton_Click(object sender, RoutedEventArgs e)
    {
        // Uses the model found by the last BuildRunInput, which may be null.
        PropertyMappingWindow.Open(_unmappedModel);
    }

    /// <summary>
    /// Model selection and property mappings can change in other windows, so both are checked again
    /// each time this window regains activation once loaded.
    /// </summary>
    private void ClashTitleUpdateWindow_Activated(object sender, EventArgs e)
    {
        if (_initializing)
        {
            return;
        }

        RefreshModelStatus();
        RefreshReadiness();
    }

    private void SelectionView_SelectionChanged(object sender, EventArgs e) => RefreshReadiness();

    private void SetupChoice_Changed(object sender, RoutedEventArgs e)
    {
        if (_initializing)
        {
            return;
        }

        PersistPreferences();
        RefreshReadiness();
    }

    /// <summary>
    /// If another operation holds the gate, the user is told and nothing happens. Otherwise the
    /// current choices are saved, the selected test GUIDs are handed over and this window closes.
    /// </summary>
    private void RunPublish_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenRunPublish())
        {
            return;
        }

        // Persist the open-intent before navigating.
        if (!_initializing)
        {
            PersistPreferences();
        }

        var options = new RunPublishLaunchOptions
        {
            TestIds = SelectionView.SelectedTests
                .Select(test => Guid.TryParse(test.Guid, out var id) ? id : Guid.Empty)
                .Where(id => id != Guid.Empty)
                .ToList()
        };

        Close();
        // Opening Run/Publish is queued on the dispatcher, so it runs after this handler returns
        // and the close has been processed.
        Dispatcher.BeginInvoke(new Action(() => Global.OpenRunPublish?.Invoke(options)));
    }

    /// <summary>
    /// Only checks whether the operation gate is held; it does not acquire it. A later operation
    /// could still take the gate before the caller starts.
    /// </summary>
    private bool CanOpenRunPublish()
    {
        if (!RunPublishOperationGate.IsHeld)
        {
            return true;
        }

        MessageBox.Show(
            this,
            "Another LorleVan operation is running. Wait for it to finish or stop it before continuing.",
            "LorleVan",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        return false;
    }

    /// <summary>
    /// Reads every setup control into the application settings and saves them in one call. The
    /// cloud fallback flag is written separately to the local AI settings after the save.
    /// </summary>
    private void PersistPreferences()
    {
        Properties.Settings.Default.newClashesOnly = NewClashesOnlyCheckBox.IsChecked == true;
        Properties.Settings.Default.canIncludeCompleted = IncludeCompletedCheckBox.IsChecked == true;
        Properties.Settings.Default.includeClashTitle = IncludeClashTitleCheckBox.IsChecked == true;
        Properties.Settings.Default.includeClashTestName = IncludeTestNameCheckBox.IsChecked == true;
        Properties.Settings.Default.reviewTitlesBeforeApply = ReviewBeforeApplyCheckBox.IsChecked == true;
        Properties.Settings.Default.TargetLanguage = (TargetLanguageComboBox.SelectedItem as LanguageOption)?.LanguageCode ?? string.Empty;
        // Mirrors the include-completed checkbox as 1 or 0 for a setting stored as a radio-button
        // index.
        Properties.Settings.Default.SelectedUpdatePreviousRadioButton = IncludeCompletedCheckBox.IsChecked == true ? 1 : 0;
        Properties.Settings.Default.updateClashOption = (int)GetOutput();
        ClashTitleScope scope = GetScope();
        Properties.Settings.Default.clashTitleScope = (int)scope;
        // Legacy flag kept in sync at the storage boundary only.
        Properties.Settings.Default.allowGroupRename = (uint)scope != 0U;
        Properties.Settings.Default.Save();
        LocalAiSettings.AutoFallbackToServer = CloudFallbackCheckBox.IsChecked == true;
    }

    // Read migration: a value predating ClashTitleScope maps from allowGroupRename.
    private ClashTitleScope GetStoredScope()
    {
        // A negative stored value means no scope has been saved yet. Any non-negative value is
        // cast directly, even one outside the enum, and RestorePreferences then treats it as
        // individuals only.
        int stored = Properties.Settings.Default.clashTitleScope;
        if (stored >= 0)
        {
            return (ClashTitleScope)stored;
        }

        return Properties.Settings.Default.allowGroupRename ? ClashTitleScope.IndividualAndGroups : ClashTitleScope.IndividualOnly;
    }

    /// <summary>
    /// Groups-only takes precedence if both radio buttons somehow read as checked. With neither
    /// checked, the result is individuals only.
    /// </summary>
    private ClashTitleScope GetScope()
    {
        if (ScopeGroups.IsChecked == true)
        {
            return ClashTitleScope.GroupsOnly;
        }

        return ScopeIndividualsAndGroups.IsChecked == true
            ? ClashTitleScope.IndividualAndGroups
            : ClashTitleScope.IndividualOnly;
    }

    /// <summary>
    /// Description is checked first, then comment, and the default is title, matching the order in
    /// RestorePreferences.
    /// </summary>
    private ApiClashUpdateOption GetOutput()
    {
        if (OutputDescription.IsChecked == true)
        {
            return ApiClashUpdateOption.ByDescription;
        }

        return OutputComment.IsChecked == true ? ApiClashUpdateOption.ByComment : ApiClashUpdateOption.ByTitle;
    }

    /// <summary>
    /// Captures the current control state for readiness checks and generation. It also runs the
    /// property-mapping check each time, which refreshes `_unmappedModel` as a side effect.
    /// </summary>
    private TitleUpdateRunInput BuildRunInput()
    {
        Document document = Autodesk.Navisworks.Api.Application.ActiveDocument;
        bool mappingReady = PropertyMappingControl.AreAllModelsMapped(out _unmappedModel);
        return new TitleUpdateRunInput
        {
            SelectedNaming = _selectedNaming,
            SelectedNamingSample = _selectedNamingSample,
            TargetLanguage = (TargetLanguageComboBox.SelectedItem as LanguageOption)?.LanguageCode
                             ?? LocalizationHelper.GetCurrentCultureCode(),
            DocumentPath = document?.CurrentFileName,
            TitleScope = GetScope(),
            Output = GetOutput(),
            NewClashesOnly = NewClashesOnlyCheckBox.IsChecked == true,
            IncludePreviouslyUpdatedByMe = IncludeCompletedCheckBox.IsChecked == true,
            IncludeClashTitle = IncludeClashTitleCheckBox.IsChecked == true,
            IncludeClashTestName = IncludeTestNameCheckBox.IsChecked == true,
            CloudFallback = CloudFallbackCheckBox.IsChecked == true,
            ReviewBeforeApply = ReviewBeforeApplyCheckBox.IsChecked == true,
            MappingReady = mappingReady,
            SelectedTestCount = SelectionView.Presenter.SelectedTestCount
        };
    }

    /// <summary>
    /// Does nothing until the workspace has loaded. Afterwards, it runs on every selection, setup,
    /// activation or model change.
    /// </summary>
    private void RefreshReadiness()
    {
        if (_initializing || _namingStandardService == null)
        {
            return;
        }

        var input = BuildRunInput();
        bool hasDocument = !string.IsNullOrWhiteSpace(input.DocumentPath);

        MappingStatusText.Text = input.MappingReady
            ? "Ready"
            : string.IsNullOrWhiteSpace(_unmappedModel) ? "Required mappings are incomplete" : "Mapping required for " + _unmappedModel;
        MappingStatusPanel.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
            input.MappingReady ? "#E9F7FC" : "#FFF4E5"));

        bool advanced = TitleUpdateRunPresenter.HasAdvancedOptions(input);
        AdvancedHeaderText.Text = advanced ? "Advanced · options active" : "Advanced";

        // Messages are chosen in priority order: unsaved document, incomplete mapping, no tests
        // selected, then ready with test and result counts. Only the first failing condition is
        // shown.
        if (!hasDocument)
        {
            ReadinessText.Text = "Save the Navisworks document before generating titles.";
        }
        else if (!input.MappingReady)
        {
            ReadinessText.Text = "Complete property mapping to generate titles.";
        }
        else if (input.SelectedTestCount == 0)
        {
            ReadinessText.Text = "Select at least one clash test.";
        }
        else
        {
            ReadinessText.Text = $"Ready · {SelectionView.Presenter.SelectedTestCount:N0} tests · {SelectionView.Presenter.SelectedResultCount:N0} results";
        }

        // Whether Generate is enabled is decided by the presenter's CanGenerate, separately from
        // the message chosen above.
        GenerateButton.IsEnabled = TitleUpdateRunPresenter.CanGenerate(input);
    }

    /// <summary>
    /// Checks the gate, then mapping, then the presenter's rules before anything is saved. Missing
    /// mappings open the mapping window instead of generating.
    /// </summary>
    private async void GenerateButton_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenRunPublish())
        {
            return;
        }

        TitleUpdateRunInput input = BuildRunInput();
        if (!input.MappingReady)
        {
            PropertyMappingWindow.Open(_unmappedModel);
            return;
        }

        if (!TitleUpdateRunPresenter.CanGenerate(input))
        {
            RefreshReadiness();
            return;
        }

        PersistPreferences();
        // The button stays disabled on success because this window closes. The catch path calls
        // RefreshReadiness to decide it again.
        GenerateButton.IsEnabled = false;
        try
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc?.GetClash()?.TestsData == null)
            {
                throw new InvalidOperationException(LocalizationHelper.GetString("Error_NoClashData"));
            }

            // Selected tests are matched against the document's tests by comparing each test's
            // Guid.ToString() with the GUID strings held by the selection view.
            HashSet<string> selectedIds = new(SelectionView.SelectedTests.Select(test => test.Guid));
            var savedTests = NavCompat.GetTests(doc.GetClash().TestsData)
                .OfType<ClashTest>()
                .Where(test => selectedIds.Contains(test.Guid.ToString()))
                .ToList();

            if (savedTests.Count == 0)
            {
                throw new InvalidOperationException(LocalizationHelper.GetString("Error_NoClashTestsSelected"));
            }

            // The presenter turns the run input into a snapshot that holds the values below for
            // the title service's run settings.
            var snapshot = TitleUpdateRunPresenter.Build(input);

            var runSettings = new ClashUpdateService.TitleRunSettings
            {
                SelectedNaming = snapshot.SelectedNaming,
                SelectedNamingSample = snapshot.SelectedNamingSample,
                TargetLanguage = snapshot.TargetLanguage,
                NavisworksFileName = snapshot.NavisworksFileName,
                DocumentPathKey = snapshot.DocumentPathKey,
                TitleScope = snapshot.TitleScope,
                NewClashesOnly = snapshot.NewClashesOnly,
                CanIncludeCompleted = snapshot.CanIncludeCompleted,
                IncludeClashTitle = snapshot.IncludeClashTitle,
                IncludeClashTestName = snapshot.IncludeClashTestName,
                SelectedUpdatePreviouslyByOption = snapshot.PreviouslyUpdatedBy,
                UpdateClashOption = snapshot.Output
            };

            var session = new TitleGenerationSession(null);
            // Recovered rows are added to the session before the review window is created, so the
            // review starts with them already pending.
            RestoreRecovery(session, runSettings);

            var review = new TitleReviewWindow(session, _clashUpdateService, runSettings, input.ReviewBeforeApply, false);
            // Lets this modeless WPF window receive keyboard input when it is shown from a Windows
            // Forms message loop.
            ElementHost.EnableModelessKeyboardInterop(review);
            review.Show();
            // This window closes before the run starts. From here on, generation is owned by the
            // review window, and RunAsync is awaited only so that its failures reach the catch
            // below.
            Close();

            await review.RunAsync(savedTests);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Title Update generation failed");
            MessageBox.Show(LocalizationHelper.GetFormattedString("ClashTestList_ProcessFailed", ex.Message),
                LocalizationHelper.GetString("ClashTestList_ProductErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            RefreshReadiness();
        }
    }

    /// <summary>
    /// Offers to resume a saved run stored under the settings' recovery key. A null or empty
    /// recovery is ignored silently. Declining deletes the stored recovery so the offer is not made
    /// again.
    /// </summary>
    private void RestoreRecovery(TitleGenerationSession session, ClashUpdateService.TitleRunSettings settings)
    {
        string json = TitleRecoveryStore.TryLoad(settings.RecoveryKey);
        var recovered = TitleGenerationSession.ParseRecoveryJson(json);
        if (recovered == null || recovered.Count == 0)
        {
            return;
        }

        var choice = MessageBox.Show(
            string.Format(LocalizationHelper.GetString("TitleReview_RecoverPrompt"), recovered.Count),
            "IxlaZo", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (choice != MessageBoxResult.Yes)
        {
            TitleRecoveryStore.Delete(settings.RecoveryKey);
            return;
        }

        foreach (var row in recovered)
        {
            // Rows whose clash GUID does not parse are skipped. Each valid row is added as pending
            // and then given its recovered proposed title and edited flag.
            if (Guid.TryParse(row.ClashGuid, out Guid guid))
            {
                var pending = session.AddPendingRow(
                    new ClashTitleRequest
                    {
                        Guid = guid,
                        OriginalClashTitle = row.OriginalTitle,
                        IsGroup = row.IsGroup
                    },
                    row.ClashLabel,
                    row.ClashTestName,
                    row.OriginalTitle,
                    row.IsGroup);
                session.RestoreRecoveredRow(pending, row.ProposedTitle, row.WasEdited);
            }
        }
    }

    /// <summary>
    /// The gate lease is held by `using` until the method ends, across every await, so no other
    /// gated operation can start during the lookup or restore.
    /// </summary>
    private async void RestoreButton_Click(object sender, RoutedEventArgs e)
    {
        using var workflowLease = RunPublishOperationGate.TryEnter();
        if (workflowLease == null)
        {
            MessageBox.Show(
                this,
                "Another LorleVan operation is running. Wait for it to finish or stop it before making changes.",
                "LorleVan",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // If the host has registered no lookup for original titles, the method returns without any
        // message.
        var lookup = Global.LookupOriginalClashTitleAsync;
        if (lookup == null)
        {
            return;
        }

        if (SelectionView.SelectedTests.Count == 0)
        {
            MessageBox.Show(LocalizationHelper.GetString("TitleReview_RestoreSelectFirst"),
                "IxlaZo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            RestoreButton.IsEnabled = false;
            HashSet<string> selectedIds = new(SelectionView.SelectedTests.Select(test => test.Guid));
            var document = Autodesk.Navisworks.Api.Application.ActiveDocument;
            var documentClash = document?.GetClash();
            // An early return here still runs the finally block, which re-enables the button.
            if (documentClash?.TestsData == null)
            {
                return;
            }

            // Collects the GUID of every result and group under each selected test, and of each
            // result one level inside a group.
            var clashGuids = new List<Guid>();
            foreach (var test in NavCompat.GetTests(documentClash.TestsData).OfType<ClashTest>())
            {
                if (!selectedIds.Contains(test.Guid.ToString()))
                {
                    continue;
                }

                foreach (SavedItem child in test.Children)
                {
                    clashGuids.Add(child.Guid);
                    if (child is ClashResultGroup group)
                    {
                        foreach (SavedItem groupChild in group.Children)
                        {
                            clashGuids.Add(groupChild.Guid);
                        }
                    }
                }
            }

            var restoreService = new TitleRestoreService(lookup);
            var plan = await restoreService.BuildPlanAsync(clashGuids);

            // The confirmation shows how many items can be restored and how many have no stored
            // original title.
            var confirm = MessageBox.Show(
                string.Format(LocalizationHelper.GetString("TitleReview_RestoreConfirm"), plan.Restorable.Count, plan.NoRecord.Count),
                "IxlaZo", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            // The document is compared again after the awaited plan and the dialog. If the user
            // switched documents meanwhile, the restore stops rather than writing into a different
            // document.
            if (!ReferenceEquals(document, Autodesk.Navisworks.Api.Application.ActiveDocument))
            {
                throw new InvalidOperationException("The active document changed before title restoration. Reopen Title Update.");
            }

            // Applies the plan through the clash update service and reports how many titles it
            // restored.
            int restored = await _clashUpdateService.RestoreTitlesAsync(plan);
            MessageBox.Show(string.Format(LocalizationHelper.GetString("TitleReview_RestoreDone"), restored),
                "IxlaZo", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Restoring original clash titles failed");
            MessageBox.Show(ex.Message, "LorleVan", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            RestoreButton.IsEnabled = true;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
