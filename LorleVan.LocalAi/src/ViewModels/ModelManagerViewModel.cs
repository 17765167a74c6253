/*
 * Loads the local AI model catalog from a ModelManager into a sorted master list, builds the
 * provider filter choices from it, and copies the rows that match the chosen provider into the
 * bound Models collection. Row commands hand a row to download, delete or set-active handlers,
 * which call the manager or write LocalAiSettings and then refresh row state. LoadAsync has to run
 * before the grid, the provider list or HasActiveModel show anything, because they all read
 * _allRows. A separate test panel builds a clash-title request, from the host's sample clash or
 * from the typed item names, and sends it through a local provider to show a generated title and
 * its timing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using LorleVan.LocalAi.Models;
using LorleVan.LocalAi.Providers;
using LorleVan.Shared.Localization;
using LorleVan.Shared.Services;
using LorleVan.Shared.Settings;
using NLog;
using IxlaZo.Shared.Models;
using Application = System.Windows.Application;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace LorleVan.LocalAi.ViewModels
{
    /// <summary>
    /// ViewModel for the Local AI -> Model Manager settings tab. Backs the
    /// available-models grid plus the download / delete / set-active buttons.
    /// </summary>
    public class ModelManagerViewModel : ViewModelBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Supplies the catalog and performs the file downloads and deletions; the constructor
        /// either receives it or creates a default one.
        /// </summary>
        private readonly ModelManager _manager;
        /// <summary>
        /// Unfiltered, sorted master list of rows, rebuilt on each successful load; Models only
        /// ever holds rows taken from here.
        /// </summary>
        private readonly List<ModelRowViewModel> _allRows = new List<ModelRowViewModel>();
        private string _statusMessage;
        private bool _isLoading;
        /// <summary>
        /// Null until the first load; ApplyFilter treats null or empty the same as the "All" entry.
        /// </summary>
        private string _selectedProvider;
        /// <summary>
        /// Token source of the download most recently started. Only one is tracked, so
        /// CancelDownloadCommand reaches the latest download even if an earlier one is still
        /// running.
        /// </summary>
        private CancellationTokenSource _activeDownloadCts;

        public ObservableCollection<ModelRowViewModel> Models { get; } = new ObservableCollection<ModelRowViewModel>();

        /// <summary>
        /// Distinct provider names for the Provider filter dropdown. Always starts
        /// with a localized "All" entry; the rest are derived from the current
        /// catalog. Rebuilt after every load.
        /// </summary>
        public ObservableCollection<string> AvailableProviders { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Currently selected provider name. Empty / "All" means no filter. The
        /// filter is applied client-side off <see cref="_allRows"/>.
        /// </summary>
        public string SelectedProvider
        {
            get => _selectedProvider;
            set
            {
                // Refilter only when SetField reports that the value actually changed, so setting
                // the same provider again does not rebuild the grid.
                if (SetField(ref _selectedProvider, value))
                {
                    ApplyFilter();
                }
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetField(ref _statusMessage, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetField(ref _isLoading, value);
        }

        public ICommand RefreshCommand { get; }
        public ICommand DownloadCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand SetActiveCommand { get; }

        /// <summary>
        /// Cancels the download currently in progress (if any).
        /// </summary>
        public ICommand CancelDownloadCommand { get; }

        // ----------------------------------------------------------------
        // Model test panel
        // ----------------------------------------------------------------

        /// <summary>
        /// Runs a one-shot inference against the currently selected local model so
        /// the user can confirm the download/load pipeline produces actual output.
        /// </summary>
        public ICommand TestModelCommand { get; }

        /// <summary>
        /// The default test item names come from localized strings when the view model is
        /// constructed.
        /// </summary>
        private string _testItem1 = LocalizationHelper.GetString("ModelManager_TestPanel_DefaultItem1");
        public string TestItem1
        {
            get => _testItem1;
            set => SetField(ref _testItem1, value);
        }

        private string _testItem2 = LocalizationHelper.GetString("ModelManager_TestPanel_DefaultItem2");
        public string TestItem2
        {
            get => _testItem2;
            set => SetField(ref _testItem2, value);
        }

        /// <summary>
        /// Target language for the test inference. Defaults to "en"; the dropdown
        /// lets the user exercise other languages on demand.
        /// </summary>
        private string _testLanguage = "en";
        public string TestLanguage
        {
            get => _testLanguage;
            set => SetField(ref _testLanguage, value);
        }

        public IReadOnlyList<string> TestLanguageOptions { get; } =
            new[] { "en", "de", "es", "fr", "it", "ja", "ko", "pt", "ru", "zh" };

        private string _testOutput;
        public string TestOutput
        {
            get => _testOutput;
            set => SetField(ref _testOutput, value);
        }

        private bool _isTestRunning;
        public bool IsTestRunning
        {
            get => _isTestRunning;
            set
            {
                // CanRunTest is computed partly from IsTestRunning, so its change has to be raised
                // here for bindings to refresh.
                if (SetField(ref _isTestRunning, value))
                {
                    OnPropertyChanged(nameof(CanRunTest));
                }
            }
        }

        /// <summary>
        /// True only when settings hold a model id and a loaded row reports itself active; before
        /// LoadAsync fills _allRows it is always false.
        /// </summary>
        public bool HasActiveModel
        {
            get => !string.IsNullOrEmpty(LocalAiSettings.SelectedLocalModelId)
                   && _allRows.Any(r => r.IsActive);
        }

        public bool CanRunTest => HasActiveModel && !IsTestRunning
            && !string.IsNullOrWhiteSpace(_testItem1)
            && !string.IsNullOrWhiteSpace(_testItem2);

        /// <summary>
        /// The manager parameter is optional so a caller can inject one. Each row command's
        /// CanExecute checks that the parameter is a ModelRowViewModel before reading its flags, so
        /// any other parameter disables the button.
        /// </summary>
        public ModelManagerViewModel(ModelManager manager = null)
        {
            _manager = manager ?? new ModelManager();
            RefreshCommand = new RelayCommand(async _ => await LoadAsync());
            DownloadCommand = new RelayCommand(
                async o => await DownloadAsync((ModelRowViewModel)o),
                o => o is ModelRowViewModel row && row.CanDownload);
            DeleteCommand = new RelayCommand(
                o => Delete((ModelRowViewModel)o),
                o => o is ModelRowViewModel row && row.CanDelete);
            SetActiveCommand = new RelayCommand(
                o => SetActive((ModelRowViewModel)o),
                o => o is ModelRowViewModel row && row.CanSetActive);
            // There is no CanExecute here; with no download running, the null-conditional call in
            // CancelActiveDownload does nothing.
            CancelDownloadCommand = new RelayCommand(_ => CancelActiveDownload());
            TestModelCommand = new RelayCommand(async _ => await RunTestAsync(), _ => CanRunTest);
        }

        /// <summary>
        /// Fetches with no cancellation token and resumes on the captured context
        /// (ConfigureAwait(true)), because the steps after the await change collections bound to
        /// the UI.
        /// </summary>
        public async Task LoadAsync()
        {
            IsLoading = true;
            StatusMessage = LocalizationHelper.GetString("ModelManager_Status_Loading");
            try
            {
                var list = await _manager.GetAvailableModelsAsync(CancellationToken.None).ConfigureAwait(true);
                // The old rows are cleared only after a successful fetch, so a failed load leaves
                // the previous grid in place.
                _allRows.Clear();
                // Recommended models come first, then alphabetical order: for A (not recommended),
                // C (recommended) and B (recommended) the order is B, C, A, because true sorts
                // above false in a descending sort.
                foreach (var model in list.OrderByDescending(x => x.IsRecommended).ThenBy(x => x.Name))
                {
                    _allRows.Add(new ModelRowViewModel(model));
                }
                // Providers are rebuilt first because that step may set SelectedProvider, which
                // filters on its own; the explicit ApplyFilter after it covers the case where the
                // selection did not change and no refilter fired.
                RefreshAvailableProviders();
                ApplyFilter();
                StatusMessage = string.Format(LocalizationHelper.GetString("ModelManager_Status_CatalogLoaded"), _allRows.Count);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to load catalog");
                StatusMessage = string.Format(LocalizationHelper.GetString("ModelManager_Status_LoadFailed"), ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task DownloadAsync(ModelRowViewModel row)
        {
            // Guards against starting a second download for a row that is already downloading.
            if (row == null || row.IsDownloading) return;

            var cts = new CancellationTokenSource();
            _activeDownloadCts = cts;
            row.IsDownloading = true;
            try
            {
                // The handler marshals each progress report onto the dispatcher before assigning
                // it to the row. When Application.Current is null, the report is dropped.
                var progress = new Progress<DownloadProgress>(p =>
                {
                    Application.Current?.Dispatcher.Invoke(() => { row.Progress = p; });
                });
                StatusMessage = string.Format(LocalizationHelper.GetString("ModelManager_Status_Downloading"), row.Name);
                await _manager
                    .DownloadAsync(row.Model, progress, cts.Token)
                    .ConfigureAwait(true);
                // Marks the model as downloaded locally instead of reloading the whole catalog.
                row.Model.IsDownloaded = true;
                row.Model.DownloadedUtc = DateTime.UtcNow;
                StatusMessage = string.Format(LocalizationHelper.GetString("ModelManager_Status_Downloaded"), row.Name);
            }
            catch (OperationCanceledException)
            {
                // This catch must come before the general Exception catch, which would otherwise
                // also take OperationCanceledException and report a cancel as a failure.
                StatusMessage = string.Format(LocalizationHelper.GetString("ModelManager_Status_DownloadCancelled"), row.Name);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Download failed for {Id}", row.Id);
                StatusMessage = string.Format(LocalizationHelper.GetString("ModelManager_Status_DownloadFailed"), ex.Message);
            }
            finally
            {
                // Runs for success, cancel and failure alike, so the row always leaves the
                // downloading state. The field is cleared only if it still holds this token
                // source, so a newer download's source is not dropped.
                row.IsDownloading = false;
                row.Refresh();
                cts.Dispose();
                if (_activeDownloadCts == cts) _activeDownloadCts = null;
            }
        }

        private void CancelActiveDownload()
        {
            try
            {
                // Cancel on a source that is already disposed throws ObjectDisposedException; that
                // can happen between the Dispose and the field reset in DownloadAsync's finally
                // block, so any exception is swallowed here.
                _activeDownloadCts?.Cancel();
            }
            catch
            {
                // ignore — Dispose in DownloadAsync owns cleanup
            }
        }

        private void Delete(ModelRowViewModel row)
        {
            if (row == null) return;
            try
            {
                // Runs synchronously on the calling thread; any exception goes to the catch block
                // and becomes a status message.
                _manager.DeleteModel(row.Id);
                row.Model.IsDownloaded = false;
                // If the deleted model was the active one (compared case-insensitively), the
                // selection is cleared so settings do not point at a missing model.
                if (string.Equals(LocalAiSettings.SelectedLocalModelId, row.Id, StringComparison.OrdinalIgnoreCase))
                {
                    LocalAiSettings.SelectedLocalModelId = string.Empty;
                }
                StatusMessage = string.Format(LocalizationHelper.GetString("ModelManager_Status_Deleted"), row.Name);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Delete failed for {Id}", row.Id);
                StatusMessage = string.Format(LocalizationHelper.GetString("ModelManager_Status_DeleteFailed"), ex.Message);
            }
            finally
            {
                // Refreshes the rows in the filtered Models collection, whether or not the delete
                // succeeded.
                foreach (var r in Models)
                {
                    r.Refresh();
                }
            }
        }

        private void SetActive(ModelRowViewModel row)
        {
            // Only downloaded models can become active; the call is silently ignored otherwise.
            if (row == null || !row.IsDownloaded) return;
            LocalAiSettings.SelectedLocalModelId = row.Id;
            LocalAiSettings.SelectedLocalModelName = row.Name;
            StatusMessage = string.Format(LocalizationHelper.GetString("ModelManager_Status_ActiveSet"), row.Name);
            // Every row in the master list is refreshed, because both the old and the new active
            // rows change their IsActive state.
            foreach (var r in _allRows)
            {
                r.Refresh();
            }
            // HasActiveModel and CanRunTest are computed from settings and rows, so their changes
            // are raised by hand.
            OnPropertyChanged(nameof(HasActiveModel));
            OnPropertyChanged(nameof(CanRunTest));
        }

        /// <summary>
        /// Runs a single inference round-trip with the currently-active local model
        /// and the fields in the Test panel.
        /// </summary>
        private async Task RunTestAsync()
        {
            // Checks again because the method can be reached while the conditions changed after
            // the button was enabled.
            if (!CanRunTest) return;

            IsTestRunning = true;
            TestOutput = LocalizationHelper.GetString("ModelManager_TestPanel_Generating");
            // The timing covers provider creation, request building and the inference round-trip,
            // and it stops once the response arrives.
            var sw = Stopwatch.StartNew();
            try
            {
                // A new local provider is created for each test run.
                var provider = ClashTitleProviderFactory.CreateLocalProvider();

                // Default path: use the sample clash request supplied by the host
                // (IxlaZo.Shared.Global.GetSampleClashRequest) so the test
                // exercises the same prompt that real clashes produce. Fall back to
                // constructed sample items when no sample with at least two items
                // is available.
                var sample = IxlaZo.Shared.Global.GetSampleClashRequest?.Invoke();
                // The null-conditional chain covers a missing delegate, a null request and null
                // clash data; fewer than two items falls back to the constructed request.
                bool useRealClash = sample?.ClashData?.ClashModelItems != null
                                    && sample.ClashData.ClashModelItems.Count >= 2;

                // The fallback request places the two typed item names into fixed sample pipe and
                // beam elements and uses the selected language.
                var request = useRealClash
                    ? sample
                    : new ClashTitleRequest
                    {
                        IsClashStatusNew = true,
                        NewClashOnly = false, // regenerate even if existing title looks satisfactory
                        ClashData = new ClashModel
                        {
                            GridLocation = "L2 (240)",
                            ClashModelItems = new List<ClashModelItem>
                            {
                                new ClashModelItem
                                {
                                    Name = _testItem1,
                                    ElementId = "1001",
                                    Category = "Pipe",
                                    Layer = "Level 2",
                                    Type = "Pipe",
                                    Discipline = "Plumbing",
                                },
                                new ClashModelItem
                                {
                                    Name = _testItem2,
                                    ElementId = "2001",
                                    Category = "Structural Framing",
                                    Layer = "Level 2",
                                    Type = "Beam",
                                    Discipline = "Structural",
                                },
                            },
                        },
                        OriginalClashTitle = string.Empty,
                        ClashTestName = "MEP vs Structural",
                        NamingStandard = "Detailed Descriptive",
                        NamingStructure = "A descriptive single-sentence title including each element's type and size/spec, an action verb describing the conflict (Intersecting, Crossing, Clashing with), and the clash location. Example: 'Ø150mm Chilled Water Pipe Intersecting W12x26 Structural Beam at Level 02'",
                        Guid = Guid.NewGuid(),
                        UpdatePreviouslyByOption = IxlaZo.Shared.Models.UpdatePreviouslyByOption.Ignore,
                        IncludeOriginalClashTitle = false,
                        IncludeClashTestName = false,
                        IsGroup = false,
                        TargetLanguage = _testLanguage,
                        NavisworksFileName = "model-manager-test",
                    };

                // On this path the properties are set directly on the object the sample delegate
                // returned, overriding its naming settings and language for this run.
                if (useRealClash)
                {
                    // Apply the test settings and the chosen language on the
                    // real-clash path too — the user picked them for this run.
                    request.NewClashOnly = false;
                    request.NamingStandard = "Detailed Descriptive";
                    request.NamingStructure = "A descriptive single-sentence title including each element's type and size/spec, an action verb describing the conflict (Intersecting, Crossing, Clashing with), and the clash location. Example: 'Ø150mm Chilled Water Pipe Intersecting W12x26 Structural Beam at Level 02'";
                    request.TargetLanguage = _testLanguage;
                    request.IncludeOriginalClashTitle = false;
                    request.IncludeClashTestName = false;
                    request.NavisworksFileName = "model-manager-test";
                    // Shows the sample's original title as an interim message; the result or
                    // failure text below replaces it.
                    TestOutput = string.Format(
                        LocalizationHelper.GetString("ModelManager_TestPanel_UsingRealClash"),
                        request.OriginalClashTitle);
                }

                var result = await provider.GetTitleAsync(request, CancellationToken.None).ConfigureAwait(true);
                sw.Stop();

                // Success needs both a Success outcome and a non-empty title; anything else falls
                // through to the failure message.
                if (result.Outcome == TitleOutcome.Success && !string.IsNullOrEmpty(result.Title))
                {
                    TestOutput = string.Format(
                        LocalizationHelper.GetString("ModelManager_TestPanel_Result"),
                        result.Title,
                        sw.ElapsedMilliseconds);
                    return;
                }

                // Surface whichever error string is more specific so users can pinpoint
                // the failure mode without trawling logs.
                var detail = !string.IsNullOrEmpty(result.Error) ? result.Error
                             : !string.IsNullOrEmpty(provider.LastError) ? provider.LastError
                             : LocalizationHelper.GetString("ModelManager_TestPanel_EmptyResponse");
                // Detail precedence is the result's Error, then provider.LastError, then a
                // localized empty-response text. For example, a null Error and a LastError of
                // "timeout" shows "timeout".
                TestOutput = string.Format(
                    LocalizationHelper.GetString("ModelManager_TestPanel_Failed"), detail);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Model test failed");
                TestOutput = string.Format(
                    LocalizationHelper.GetString("ModelManager_TestPanel_Failed"), ex.Message);
            }
            finally
            {
                // Always resets the flag, which raises CanRunTest so the test button can be
                // enabled again.
                IsTestRunning = false;
            }
        }

        /// <summary>
        /// Rebuilds the Provider dropdown contents from the current row set.
        /// Keeps "All" pinned at the top and preserves the user's current
        /// selection when the provider still exists in the new list.
        /// </summary>
        private void RefreshAvailableProviders()
        {
            string allLabel = LocalizationHelper.GetString("ModelManager_AllProviders");
            // Blank provider names are skipped, and duplicates are removed case-insensitively,
            // keeping the first spelling seen. For example, rows with "b", "B" and "a" give ["a",
            // "b"].
            var distinct = _allRows
                .Select(r => r.Provider)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p)
                .ToList();

            AvailableProviders.Clear();
            AvailableProviders.Add(allLabel);
            foreach (var p in distinct)
            {
                AvailableProviders.Add(p);
            }

            // Reset to "All" only when the previously-selected provider disappeared
            // (e.g. a refresh swapped the catalog). Otherwise preserve the user's
            // filter so a refresh doesn't snap the table back to all rows.
            if (string.IsNullOrEmpty(_selectedProvider) || !AvailableProviders.Contains(_selectedProvider))
            {
                // Assigning through the property rather than the field runs ApplyFilter when the
                // value changes.
                SelectedProvider = allLabel;
            }
        }

        /// <summary>
        /// Repopulates the Models collection from <see cref="_allRows"/> using the
        /// current Provider filter. An empty selection or the localized "All"
        /// entry shows everything; otherwise rows whose provider matches the
        /// selection are kept (case-insensitive).
        /// </summary>
        private void ApplyFilter()
        {
            // The label is read again on each call, and "All" is matched ordinally against that
            // current localized text.
            string allLabel = LocalizationHelper.GetString("ModelManager_AllProviders");
            bool showAll = string.IsNullOrEmpty(_selectedProvider)
                || string.Equals(_selectedProvider, allLabel, StringComparison.Ordinal);

            // Models is cleared and filled again row by row, and each change raises a collection
            // notification for the bound grid.
            Models.Clear();
            foreach (var row in _allRows)
            {
                if (showAll || string.Equals(row.Provider, _selectedProvider, StringComparison.OrdinalIgnoreCase))
                {
                    Models.Add(row);
                }
            }
        }
    }
}
