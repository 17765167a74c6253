/*
 * Hosts a WPF workshop that edits a search definition as groups of condition rows, turns that
 * canvas into a SearchSetDefinition through BuildDefinition, and passes it to SearchSetService to
 * preview, select, or write native selection sets in the active Navisworks document. Presets are
 * stored per saved federation file through SearchSetPresetStore. A scope combo chooses which
 * file's presets, or the legacy ones, the list shows, and rename, duplicate and delete are enabled
 * only for the current file. Actions that change the native document first take
 * RunPublishOperationGate and set _nativeMutationActive while they run. A viewer preview of
 * clicked presets records the selection, visibility and grid changes it makes, so
 * RestorePresetViewerPreview can undo exactly those on toggle-off, scope change, document change
 * or close.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using NLog;
using Autodesk.Navisworks.Api;
using LorleVan.Shared.Grouping;
using LorleVan.Shared.Localization;
using LorleVan.Shared.Properties;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Navisworks;
using LorleVan.Shared.Services;
using LorleVan.Shared.RunPublish;
using LorleVan.Shared.SearchSets;

namespace LorleVan.Shared.Windows
{
    /// <summary>
    /// Search Sets workshop: compose AND/OR conditions, preview, create native selection sets,
    /// manage saved presets and start clash tests from saved sets. Row/group UI models are
    /// converted through <see cref="SearchSetWindowModel"/>.
    /// </summary>
    public partial class SearchSetWindow : Window
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The one service instance used for previews, set creation, the saved-set count and
        /// location discovery in this window. It is also handed to the import, overlap and matrix
        /// dialogs.
        /// </summary>
        private readonly SearchSetService _service = new SearchSetService();
        /// <summary>
        /// Bound to GroupsList in the constructor. Its order gives each group's index and decides
        /// whether the OR divider shows. After load it is never left empty: New, RemoveGroup_Click,
        /// ApplyDefinitionToUi and OnLoaded each add a group with one row when it has no groups.
        /// </summary>
        private readonly ObservableCollection<SearchConditionGroupRow> Groups = new ObservableCollection<SearchConditionGroupRow>();
        /// <summary>
        /// Property names by category, read from the active document on load and on document
        /// change, with an empty dictionary when the read returns null. It is handed to each new
        /// group row and to the value-split dialog.
        /// </summary>
        private Dictionary<string, List<string>> _categories = new Dictionary<string, List<string>>();
        /// <summary>
        /// The last completed preview. InvalidatePreview clears it on any input change, so
        /// SelectInModel_Click runs a fresh preview instead of selecting items from an older
        /// definition.
        /// </summary>
        private SearchSetPreviewResult _lastPreview;
        private readonly SearchSetPresetCatalogPresenter _presetCatalog = new SearchSetPresetCatalogPresenter();
        /// <summary>
        /// Holds the definition last marked clean. UpdateEditState compares the current
        /// BuildDefinition against it to decide whether the unsaved-changes suffix is shown.
        /// </summary>
        private readonly SearchSetWorkshopPresenter _workshop = new SearchSetWorkshopPresenter();
        /// <summary>
        /// True only while this window itself holds the operation gate. RestorePresetViewerPreview
        /// checks it to tell the window's own gate hold from one held by another operation, and
        /// only restores in the first case.
        /// </summary>
        private bool _nativeMutationActive;
        /// <summary>
        /// Stays false until OnLoaded has taken the first clean snapshot. Until then, input events
        /// do not compute the dirty caption.
        /// </summary>
        private bool _workshopReady;
        /// <summary>
        /// Set while ApplyDefinitionToUi writes controls. The many text, selection and check events
        /// this raises then skip UpdateEditState on each intermediate state.
        /// </summary>
        private bool _loadingDefinition;
        /// <summary>
        /// Name of the preset the workshop was loaded from or last saved to, or null for a new
        /// definition. Together with the next field it identifies the preset slot. SavePreset_Click
        /// uses the slot to skip the overwrite prompt, and rename and delete use it to update the
        /// caption.
        /// </summary>
        private string _loadedPresetName;
        private string _loadedPresetScopePath;
        /// <summary>
        /// Depth has no control of its own in this window. It is taken from a loaded definition,
        /// reset by New_Click, and fed into CurrentScope.
        /// </summary>
        private SearchLocationDepth _scopeDepth = SearchLocationDepth.SelfAndDescendants;

        /// <summary>A saved-presets location the manager can be pointed at.</summary>
        private sealed class PresetScopeChoice
        {
            public string Label { get; set; }
            public string Path { get; set; }
            /// <summary>
            /// RefreshPresetScopeChoices builds exactly one choice with IsCurrent and one with
            /// IsLegacy. Every other-file choice has neither flag and carries that file's path.
            /// Path is null on the legacy choice, and also on the current choice while the document
            /// is unsaved.
            /// </summary>
            public bool IsCurrent { get; set; }
            public bool IsLegacy { get; set; }
        }
        /// <summary>
        /// Compared with CurrentFilePath on every refresh. A change means a new document is open,
        /// so the remembered scope selection is dropped.
        /// </summary>
        private string _activePresetDocumentPath;              // current file the list is showing
        /// <summary>
        /// Set while the scope combo's items are being replaced. This keeps
        /// PresetScopeBox_SelectionChanged from restoring the preview and calling RefreshPresetList
        /// again.
        /// </summary>
        private bool _updatingScopeChoices;
        /// <summary>
        /// The scope whose presets the list shows. Setting it to null before RefreshPresetList
        /// makes that refresh fall back to the first choice, which is the current file.
        /// </summary>
        private PresetScopeChoice _visiblePresetScope;

        // Viewer preview applied by clicking a preset while the preview check box is on:
        // the visibility changes made for a preview are recorded so exactly those can be undone.
        // While a preview is applied the grids & levels display is switched on and the resolved
        // grid system made active; the captured values put everything back once the preview is removed.
        private Document _presetPreviewDocument;
        /// <summary>
        /// The document's selection as it was when the preview session started. It is put back when
        /// the session ends and before each new preset preview is applied.
        /// </summary>
        private ModelItemCollection _presetPreviewOriginalSelection;
        /// <summary>
        /// The matched items currently shown by the preview. Each new preview snapshots this first,
        /// so a cancelled or failed evaluation can reapply it.
        /// </summary>
        private ModelItemCollection _presetPreviewCurrentItems;
        private ModelItemCollection _presetPreviewHiddenByUs; // items hidden while a preset is previewed
        private ModelItemCollection _presetPreviewShownByUs;  // items shown while a preset is previewed
        /// <summary>
        /// Only when this is true does RestorePresetGridState write the saved grid values back. A
        /// failed capture therefore never overwrites the user's grid options.
        /// </summary>
        private bool _presetPreviewGridStateCaptured;
        private bool _presetPreviewOriginalGridsEnabled;
        private bool _presetPreviewOriginalGridXRayMode;
        private GridSystem _presetPreviewOriginalGridSystem;

        public SearchSetWindow()
        {
            InitializeComponent();
            GroupsList.ItemsSource = Groups;
            Loaded += OnLoaded;
            // While a LorleVan operation holds the gate and a preview is applied,
            // RestorePresetViewerPreview would return without restoring. Closing is refused with a
            // status message so the preview's hiding and selection are not left in place.
            Closing += (s, e) =>
            {
                if (RunPublishOperationGate.IsHeld && _presetPreviewDocument != null)
                {
                    e.Cancel = true;
                    PresetViewerPreviewStatus.Text = "Close Search Sets after the running LorleVan operation finishes so the viewer can be restored.";
                    return;
                }
                // Abort any queued preview first. Otherwise ApplyPresetViewerPreview could run
                // after the restore below and apply a preview to the viewer again.
                CancelPendingPresetPreview();
                RestorePresetViewerPreview(); // put the viewer selection/visibility back as found
                SavePresetsPaneWidth();
            };
            // Class-level routed handlers catch every text, selection and toggle change inside the
            // window, including changes in templated condition rows, the preset list and the scope
            // combo. Each one invalidates the preview and, once ready, refreshes the dirty
            // caption.
            AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(WorkshopInput_Changed));
            AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(WorkshopInput_Changed));
            AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(WorkshopInput_Changed));
            AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(WorkshopInput_Changed));
            // Parents the window to the host application's main window.
            SetNavisworksOwner();
        }

        // ---------------- Initialization ----------------

        private void SetNavisworksOwner()
        {
            try
            {
                // The current process's main window is the host's main window. Setting it as the
                // Win32 owner keeps this window above the host and minimised with it. A zero
                // handle, meaning the process has no main window, leaves the window unowned.
                IntPtr hwnd = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (hwnd != IntPtr.Zero)
                {
                    new System.Windows.Interop.WindowInteropHelper(this) { Owner = hwnd };
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not set the Navisworks window as owner");
            }
        }

        /// <summary>
        /// The order matters. Categories are read before the first group is created, because groups
        /// receive the dictionary. The clean snapshot is taken after the canvas holds its first
        /// group, so a fresh window does not show as unsaved. _workshopReady is set last.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Restored here, not in the constructor, because the clamp depends on ActualWidth,
                // which is only known once the window is laid out.
                RestorePresetsPaneWidth();
                _categories = NavMethods.GetAllAvailablePropertiesForCategorySelection(false) ?? new Dictionary<string, List<string>>();
                if (Groups.Count == 0)
                    AddGroupWithOneRow();
                RefreshPresetList();
                _workshop.MarkClean(BuildDefinition());
                _workshopReady = true;
                UpdateEditState();
                UpdateClashButtonsState();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to initialize search set window");
                MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_InitializeFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A stored width of zero or less means none was saved. Otherwise the width is clamped
        /// between the column's MinWidth and the window width minus 360, and that maximum never
        /// drops below the minimum. Example: MinWidth 200, window 900 and stored 700 give a maximum
        /// of 540 and a width of 540; stored 150 gives 200.
        /// </summary>
        private void RestorePresetsPaneWidth()
        {
            try
            {
                int saved = LorleVan.Shared.Properties.Settings.Default.SearchSetPresetsPaneWidth;
                if (saved <= 0) return;
                double min = PresetsCol.MinWidth;
                double max = Math.Max(min, ActualWidth - 360);
                PresetsCol.Width = new System.Windows.GridLength(Math.Min(Math.Max(saved, min), max));
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Restoring presets pane width failed");
            }
        }

        private void SavePresetsPaneWidth()
        {
            try
            {
                // The width is rounded to an int for the setting. Zero, meaning not laid out, and
                // an unchanged value both skip the write, so closing without resizing does not
                // save settings.
                int width = (int)Math.Round(PresetsCol.ActualWidth);
                if (width <= 0 || LorleVan.Shared.Properties.Settings.Default.SearchSetPresetsPaneWidth == width) return;
                LorleVan.Shared.Properties.Settings.Default.SearchSetPresetsPaneWidth = width;
                LorleVan.Shared.Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Saving presets pane width failed");
            }
        }

        /// <summary>Called by the ribbon when the active document changes.</summary>
        public void RefreshForActiveDocument()
        {
            try
            {
                // Put the previous file's view back before re-reading the new selection/properties;
                // the preview toggle is switched off.
                Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                // Only a preview that belongs to another document is closed. Unchecking the box
                // also raises the Unchecked handler, which finds no session left and does nothing
                // more.
                if (_presetPreviewDocument != null && !ReferenceEquals(_presetPreviewDocument, doc))
                {
                    RestorePresetViewerPreview();
                    PresetViewerPreviewBox.IsChecked = false;
                }
                _categories = NavMethods.GetAllAvailablePropertiesForCategorySelection(false) ?? new Dictionary<string, List<string>>();
                // Rebuilds the group rows from the current definition against the new category
                // dictionary. markClean is false so the dirty baseline still reflects the last
                // save or load.
                ApplyDefinitionToUi(BuildDefinition(), markClean: false);
                // RefreshPresetList sees the changed file path and switches the list to the new
                // document's current-file presets.
                RefreshPresetList();
                UpdateClashButtonsState();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Refresh for active document failed");
            }
        }

        // ---------------- Canvas helpers ----------------

        private void InvalidatePreview()
        {
            _lastPreview = null;
            // The dash stands for "no current count". It stays until the next successful preview.
            if (PreviewCountText != null) PreviewCountText.Text = "—";
        }

        /// <summary>
        /// Connector flags come from position alone. Groups after the first show the OR divider,
        /// and conditions after the first in each group show the AND connector. Example: three
        /// groups give dividers false, true, true. Call this after every add, remove or reload.
        /// </summary>
        private void RefreshCanvasLayout()
        {
            for (int g = 0; g < Groups.Count; g++)
            {
                SearchConditionGroupRow group = Groups[g];
                group.ShowOrDivider = g > 0;
                group.RefreshActiveState();
                for (int c = 0; c < group.Conditions.Count; c++)
                    group.Conditions[c].ShowAndConnector = c > 0;
            }
        }

        private void AddGroupWithOneRow()
        {
            // Each group gets the category dictionary and DiscoverLocationValues as its callback
            // for filling grid-location value lists.
            var group = new SearchConditionGroupRow(_categories, DiscoverLocationValues);
            group.AddCondition();
            Groups.Add(group);
            RefreshCanvasLayout();
        }

        // ---------------- Event handlers ----------------

        /// <summary>Prepares (or fixes) coordination tests, and optionally opens them for refinement.</summary>
        private void CreateFromLorleVanMatrix_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both dialogs are modal. The test manager opens only when the setup result asks
                // for it, scoped to and preselecting the tests that setup reports.
                var setup = new CoordinationSetupWindow { Owner = this };
                setup.ShowDialog();
                if (setup.Result?.OpenTestManager == true)
                {
                    var manager = new ClashTestManagerWindow(new ClashTestManagerOptions
                    {
                        Mode = ClashTestManagerMode.Manage,
                        ScopeTestIds = setup.Result.ActiveTestIds,
                        InitiallySelectedTestIds = setup.Result.InitiallySelectedTestIds
                    }) { Owner = this };
                    manager.ShowDialog();
                }
                // Reads the saved-set count again after the dialogs close, so the clash buttons
                // match the document's current sets.
                UpdateClashButtonsState();
                UpdateComputedUi();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Opening coordination setup failed");
                MessageBox.Show(ex.Message, LocalizationHelper.GetString("SearchSet_CoordinationSetup"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AddGroup_Click(object sender, RoutedEventArgs e)
        {
            AddGroupWithOneRow();
            InvalidatePreview();
            UpdateEditState();
        }
        /// <summary>
        /// The preview is invalidated unconditionally. The caption is skipped before load finishes
        /// and while a definition is being applied.
        /// </summary>
        private void WorkshopInput_Changed(object sender, RoutedEventArgs e)
        {
            InvalidatePreview();
            if (_workshopReady && !_loadingDefinition) UpdateEditState();
        }

        /// <summary>
        /// Toggling a condition's inclusion changes its group's active state and may change whether
        /// a grid-location condition counts. So the layout, the computed-location notice and the
        /// caption are all refreshed.
        /// </summary>
        private void ConditionInclusion_Click(object sender, RoutedEventArgs e)
        {
            InvalidatePreview();
            RefreshCanvasLayout();
            UpdateComputedUi();
            UpdateEditState();
        }

        private void PresetSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Filters the catalogue's names by the search text and rebinds the list to the visible
            // names. This TextChanged also reaches WorkshopInput_Changed and clears the preview
            // count.
            _presetCatalog.ApplyFilter(PresetSearchBox.Text);
            PresetList.ItemsSource = _presetCatalog.VisibleNames;
        }

        private void AddCondition_Click(object sender, RoutedEventArgs e)
        {
            // The add button's Tag carries the group it belongs to.
            if ((sender as FrameworkElement)?.Tag is SearchConditionGroupRow group)
            {
                group.AddCondition();
                RefreshCanvasLayout();
                InvalidatePreview();
                UpdateEditState();
            }
        }

        private void RemoveCondition_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The row comes from the button's DataContext, and its owning group is found by
                // scanning. Only the first group that contains it is changed. A group can be left
                // with no conditions; only removing the last group re-seeds the canvas.
                var condition = (sender as FrameworkElement)?.DataContext as SearchConditionRow;
                if (condition == null) return;
                foreach (var group in Groups)
                {
                    if (group.Conditions.Contains(condition))
                    {
                        group.Conditions.Remove(condition);
                        RefreshCanvasLayout();
                        InvalidatePreview();
                        UpdateEditState();
                        break;
                    }
                }
                UpdateComputedUi();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Remove condition failed");
            }
        }

        private void RemoveGroup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if ((sender as FrameworkElement)?.Tag is SearchConditionGroupRow group)
                {
                    Groups.Remove(group);
                    if (Groups.Count == 0) AddGroupWithOneRow(); // always keep the canvas usable
                    RefreshCanvasLayout();
                    InvalidatePreview();
                    UpdateComputedUi();
                    UpdateEditState();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Remove group failed");
            }
        }

        /// <summary>Lets the user pick which source model of the open document a group is scoped to, or clear that scope.</summary>
        private void ChangeSource_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button && button.Tag is SearchConditionGroupRow group)) return;
            try
            {
                var sources = ContextModelPublishService.EnumerateSourceModels(Autodesk.Navisworks.Api.Application.ActiveDocument).ToList();
                // Counts display names case-insensitively, so models that share a name can be told
                // apart in the menu. Example: two sources named "Arch" get headers of the name
                // plus " — " plus each file name, or the source identity when no file name is
                // available.
                var duplicateNameCounts = sources
                    .GroupBy(s => s.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
                var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
                foreach (var source in sources)
                {
                    // The identity is stored on the group as its SourceId and shown as the
                    // tooltip.
                    string identity = NavisworksAssignmentContext.GetSourceIdentity(source.Root);
                    string displayName = source.Name ?? string.Empty;
                    string fileName = null;
                    // A failure reading either file-name property just leaves fileName null.
                    try { fileName = source.Model?.FileName ?? source.Model?.SourceFileName; }
                    catch { }
                    var item = new MenuItem
                    {
                        Header = duplicateNameCounts[displayName] > 1
                            ? displayName + " — " + (string.IsNullOrWhiteSpace(fileName) ? identity : fileName)
                            : displayName,
                        ToolTip = identity
                    };
                    // Picking a source replaces the group's source and clears its level identity,
                    // so a level chosen under another source is not carried over.
                    item.Click += (s, args) =>
                    {
                        group.SourceId = identity;
                        group.SourceName = displayName;
                        group.LevelIdentity = null;
                        InvalidatePreview();
                        UpdateEditState();
                    };
                    menu.Items.Add(item);
                }
                // The separator appears only when there is at least one source above the clear
                // item.
                if (menu.Items.Count > 0) menu.Items.Add(new Separator());
                // Clearing is enabled only when the group has an included condition. Besides the
                // source, it also clears the level identity and WholeSource.
                var clear = new MenuItem
                {
                    Header = LocalizationHelper.GetString("SearchSet_ClearSourceScope"),
                    IsEnabled = group.Conditions.Any(c => c.IsIncluded)
                };
                clear.Click += (s, args) =>
                {
                    group.SourceId = null;
                    group.SourceName = null;
                    group.LevelIdentity = null;
                    group.WholeSource = false;
                    InvalidatePreview();
                    UpdateEditState();
                };
                menu.Items.Add(clear);
                // Attached to the button and opened in code below it, so a normal left click shows
                // the menu.
                button.ContextMenu = menu;
                menu.IsOpen = true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Listing model sources for preset remap failed");
                MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_LoadPresetFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Resets the name, scope radios, prune flag, depth and canvas, and forgets the loaded
        /// preset slot. The clean snapshot is taken after the reset, so an empty new definition
        /// does not count as unsaved.
        /// </summary>
        private void New_Click(object sender, RoutedEventArgs e)
        {
            SetNameBox.Text = string.Empty;
            ScopeWholeModel.IsChecked = true;
            PruneBox.IsChecked = false;
            _scopeDepth = SearchLocationDepth.SelfAndDescendants;
            Groups.Clear();
            AddGroupWithOneRow();
            PresetList.SelectedItem = null;
            _loadedPresetName = null;
            _loadedPresetScopePath = null;
            InvalidatePreview();
            _workshop.MarkClean(BuildDefinition());
            UpdateEditState();
            UpdateComputedUi();
        }

        /// <summary>
        /// The caption is "new" or "editing &lt;preset&gt;", plus the unsaved suffix when ready and
        /// dirty. Example: after loading "Doors" and changing a value, it reads the editing text
        /// for Doors followed by " · " and the unsaved text.
        /// </summary>
        private void UpdateEditState()
        {
            string mode = string.IsNullOrEmpty(_loadedPresetName)
                ? LocalizationHelper.GetString("SearchSet_NewSearchSet")
                : LocalizationHelper.GetFormattedString("SearchSet_EditingPreset", _loadedPresetName);
            EditStateText.Text = _workshopReady && _workshop.IsDirty(BuildDefinition())
                    ? mode + " · " + LocalizationHelper.GetString("SearchSet_UnsavedChanges")
                    : mode;
        }

        /// <summary>
        /// Counts native saved sets in the active document. A null result or any failure counts as
        /// zero, which disables the clash buttons.
        /// </summary>
        private int SavedSetCount()
        {
            try
            {
                return _service.GetSavedSets(Autodesk.Navisworks.Api.Application.ActiveDocument)?.Count ?? 0;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Counting saved sets for clash buttons failed");
                return 0;
            }
        }

        /// <summary>The two clash buttons need at least one saved set.</summary>
        private void UpdateClashButtonsState()
        {
            int saved = SavedSetCount();
            bool enabled = saved >= 1;
            CreateClashSplitButton.IsEnabled = enabled;
            CreateClashSplitButton.ToolTip = enabled ? null : LocalizationHelper.GetString("SearchSet_CreateAtLeastOneFirst");
            CreateMatrixButton.IsEnabled = enabled;
            CreateMatrixButton.ToolTip = enabled ? null : LocalizationHelper.GetString("SearchSet_CreateAtLeastOneFirst");
        }

        // ---------------- Builders / UI ↔ model ----------------

        private SearchScopeDef CurrentScope()
        {
            // Only a checked current-selection radio gives CurrentSelection. Any other state gives
            // EntireModel.
            return new SearchScopeDef
            {
                Kind = ScopeCurrentSelection.IsChecked == true ? SearchScopeKind.CurrentSelection : SearchScopeKind.EntireModel,
                Depth = _scopeDepth,
                PruneBelowMatch = PruneBox.IsChecked == true
            };
        }

        private SearchSetDefinition BuildDefinition()
        {
            // The name is trimmed; a null text gives a null name, which EnsureSetName can later
            // fill.
            return SearchSetWindowModel.ToDefinition(SetNameBox.Text?.Trim(), CurrentScope(), Groups);
        }

        /// <summary>
        /// The callback group rows use to list grid-location values. It runs the service under the
        /// host progress bar, using a definition that carries only the current scope. The values
        /// list is assigned inside the lambda through its out argument.
        /// </summary>
        private List<string> DiscoverLocationValues(GridComponent component)
        {
            var values = new List<string>();
            SearchSetEvaluationResult result = null;
            RunWithProgress(LocalizationHelper.GetString("SearchSet_ProgressLocations"), (report, cancelled) =>
            {
                result = _service.DiscoverLocationValues(component, new SearchSetDefinition { Scope = CurrentScope() },
                    Autodesk.Navisworks.Api.Application.ActiveDocument, report, cancelled, out values);
            });
            // A cancelled discovery returns an empty list and leaves the grid-system label
            // unchanged.
            if (result?.Cancelled == true) return new List<string>();
            // Names the grid system the discovery used, or clears the label when none was
            // reported.
            GridSystemRun.Text = string.IsNullOrWhiteSpace(result?.GridSystemName) ? string.Empty : " " + LocalizationHelper.GetFormattedString("SearchSet_GridSystem", result.GridSystemName);
            return values;
        }

        private void ConditionSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            InvalidatePreview();
            // UpdateComputedUi is queued on the dispatcher at DataBind priority instead of running
            // inside the selection event.
            Dispatcher.BeginInvoke(new Action(UpdateComputedUi), System.Windows.Threading.DispatcherPriority.DataBind);
        }

        private void UpdateComputedUi()
        {
            // The definition counts as computed when any included condition is a grid-location
            // condition. The save button then reads as a selection set, the notice shows, and the
            // grid system resolved from the active document is named.
            bool anyComputed = Groups.SelectMany(g => g.Conditions).Any(c => c.IsIncluded && c.IsGridLocation);
            ComputedLocationNotice.Visibility = anyComputed ? Visibility.Visible : Visibility.Collapsed;
            SaveSetButton.Content = LocalizationHelper.GetString(anyComputed ? "SearchSet_SaveAsSelectionSet" : "SearchSet_SaveAsSearchSet");
            if (anyComputed)
            {
                var grid = GridLocationResolver.ResolveSystem(Autodesk.Navisworks.Api.Application.ActiveDocument);
                GridSystemRun.Text = grid != null ? " " + LocalizationHelper.GetFormattedString("SearchSet_GridSystem", grid.DisplayName) : string.Empty;
            }
            else
            {
                GridSystemRun.Text = string.Empty;
            }
        }

        // ---------------- Name resolution ----------------

        private void EnsureSetName(SearchSetDefinition def, bool uniqueAgainstPresets)
        {
            // Fills only a blank name. The suggestion is written back to the name box so the user
            // sees what was used; that text change also clears the preview count.
            if (def == null) return;
            if (!string.IsNullOrWhiteSpace(def.Name)) return;
            string suggested = SearchSetAutoNamer.Suggest(def);
            if (uniqueAgainstPresets)
            {
                // When uniqueness is asked for, the suggestion is checked against the current
                // file's presets. An unsaved document checks against an empty dictionary, so the
                // suggestion is kept as is.
                suggested = MakeUniquePresetName(suggested, CurrentFilePath() != null ? SearchSetPresetStore.LoadForFile(CurrentFilePath()) : new Dictionary<string, LorleVan.Shared.SearchSets.SearchSetDefinition>());
            }
            def.Name = suggested;
            SetNameBox.Text = suggested;
        }

        /// <summary>
        /// Tries "&lt;name&gt; (2)" through "&lt;name&gt; (999)" and returns the first free one. If
        /// all are taken, it returns the base name. Example: with "Walls" and "Walls (2)" present,
        /// the result is "Walls (3)". Case sensitivity follows the dictionary's comparer.
        /// </summary>
        private static string MakeUniquePresetName(string baseName, Dictionary<string, SearchSetDefinition> existing)
        {
            if (existing == null || !existing.ContainsKey(baseName)) return baseName;
            for (int n = 2; n < 1000; n++)
            {
                string candidate = $"{baseName} ({n})";
                if (!existing.ContainsKey(candidate)) return candidate;
            }
            return baseName;
        }

        /// <summary>
        /// Preview callers pass requireName false, which drops only the missing-name issue. All
        /// remaining issues are shown together in one warning and the method returns false.
        /// </summary>
        private bool ValidateOrWarn(SearchSetDefinition def, bool requireName)
        {
            var issues = SearchSetValidator.Validate(def);
            if (!requireName)
                issues = issues.Where(i => i.Code != SearchSetValidationCode.MissingName).ToList();
            if (issues.Count == 0) return true;
            MessageBox.Show(DescribeIssues(issues), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// One line per issue. Group and condition indexes are shown 1-based: GroupIndex 0 and
        /// ConditionIndex 2 are reported as group 1, condition 3. Unknown codes fall back to a
        /// generic invalid-input line.
        /// </summary>
        private static string DescribeIssues(IEnumerable<SearchSetValidationIssue> issues)
        {
            return string.Join(Environment.NewLine, issues.Select(i =>
            {
                switch (i.Code)
                {
                    case SearchSetValidationCode.MissingName: return LocalizationHelper.GetString("SearchSet_ValidationMissingName");
                    case SearchSetValidationCode.NoGroups: return LocalizationHelper.GetString("SearchSet_ValidationNoGroups");
                    case SearchSetValidationCode.EmptyGroup: return LocalizationHelper.GetFormattedString("SearchSet_ValidationEmptyGroup", i.GroupIndex + 1);
                    case SearchSetValidationCode.IncompleteCondition: return LocalizationHelper.GetFormattedString("SearchSet_ValidationIncompleteCondition", i.GroupIndex + 1, i.ConditionIndex + 1);
                    case SearchSetValidationCode.NoEnabledConditions: return LocalizationHelper.GetString("SearchSet_ValidationNoEnabledConditions");
                    default: return LocalizationHelper.GetString("SearchSet_ValidationInvalidInput");
                }
            }));
        }

        // ---------------- Preview / create ----------------

        private void RefreshPreview_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var def = BuildDefinition();
                if (!ValidateOrWarn(def, requireName: false)) return;
                // Grid-location evaluation gets the progress bar and cancellation. Plain searches
                // call the service directly.
                if (def.RequiresComputedEvaluation)
                {
                    RunWithProgress(LocalizationHelper.GetString("SearchSet_ProgressLocations"), (report, cancelled) =>
                    {
                        _lastPreview = _service.Preview(def, Autodesk.Navisworks.Api.Application.ActiveDocument, report, cancelled);
                    });
                }
                else
                {
                    _lastPreview = _service.Preview(def, Autodesk.Navisworks.Api.Application.ActiveDocument);
                }
                // A cancelled preview is discarded, so SelectInModel_Click will not use it and the
                // count keeps its dash.
                if (_lastPreview?.Cancelled == true) { _lastPreview = null; return; }
                PreviewCountText.Text = $"{LocalizationHelper.GetFormattedString("SearchSet_PreviewMatches", _lastPreview.Count)}";
                if (_lastPreview.UnlocatableItemCount > 0)
                    PreviewCountText.Text += " " + LocalizationHelper.GetFormattedString("SearchSet_UnlocatableItems", _lastPreview.UnlocatableItemCount);
                // The grid-system label is replaced only when the preview reports a system name;
                // otherwise the previous label stays.
                if (!string.IsNullOrWhiteSpace(_lastPreview.GridSystemName))
                    GridSystemRun.Text = " " + LocalizationHelper.GetFormattedString("SearchSet_GridSystem", _lastPreview.GridSystemName);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Preview failed");
                MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_PreviewFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SelectInModel_Click(object sender, RoutedEventArgs e)
        {
            // TryEnter returns null while another operation holds the gate. Disposing the returned
            // handle at the end of the using block releases it.
            using (var operation = RunPublishOperationGate.TryEnter())
            {
                if (operation == null)
                {
                    MessageBox.Show(this, "Another LorleVan operation is running. Wait for it to finish or stop it before making changes.",
                        "LorleVan", MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }
                _nativeMutationActive = true;
            try
            {
                // Runs a preview on demand when none is current. RefreshPreview_Click handles its
                // own errors, so a failed or cancelled preview leaves _lastPreview null and the
                // selection unchanged.
                if (_lastPreview?.Items == null) RefreshPreview_Click(sender, e);
                if (_lastPreview?.Items != null)
                    Autodesk.Navisworks.Api.Application.ActiveDocument.CurrentSelection.CopyFrom(_lastPreview.Items);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Select in model failed");
                MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_SelectInModelFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { _nativeMutationActive = false; }
            }
        }

        private void SaveSet_Click(object sender, RoutedEventArgs e)
        {
            using (var operation = RunPublishOperationGate.TryEnter())
            {
                if (operation == null)
                {
                    MessageBox.Show(this, "Another LorleVan operation is running. Wait for it to finish or stop it before making changes.",
                        "LorleVan", MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }
                _nativeMutationActive = true;
            try
            {
                var def = BuildDefinition();
                // Not made unique against presets; a clash with an existing native set is handled
                // by the overwrite prompt below.
                EnsureSetName(def, uniqueAgainstPresets: false);
                if (!ValidateOrWarn(def, requireName: true)) return;
                Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                bool overwrite = false;
                // Declining the prompt returns without writing anything. Accepting it passes
                // overwrite true to the service.
                if (_service.SetExists(doc, def.Name))
                {
                    if (MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_SetAlreadyExists", def.Name), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return;
                    overwrite = true;
                }
                SearchSetService.NativeSetWriteResult res = null;
                if (def.RequiresComputedEvaluation)
                {
                    RunWithProgress(LocalizationHelper.GetString("SearchSet_ProgressLocations"), (report, cancelled) =>
                    {
                        res = _service.CreateSelectionSets(new List<SearchSetDefinition> { def }, doc, overwrite, report, cancelled);
                    });
                }
                else
                {
                    res = _service.CreateSelectionSets(new List<SearchSetDefinition> { def }, doc, overwrite);
                }
                if (res?.Cancelled == true) return;
                // The workshop is marked clean only when the service reports at least one set
                // created or overwritten.
                if (res.Created > 0 || res.Overwritten > 0) { _workshop.MarkClean(def); UpdateEditState(); }
                UpdateClashButtonsState();
                string suffix = res.UnlocatableItemCount > 0 ? Environment.NewLine + LocalizationHelper.GetFormattedString("SearchSet_UnlocatableItems", res.UnlocatableItemCount) : string.Empty;
                // Overwrite is reported ahead of creation. When neither count is positive the user
                // gets a not-saved warning, without the unlocatable suffix.
                if (res.Overwritten > 0)
                    MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_SetOverwritten", def.Name) + suffix, Title, MessageBoxButton.OK, MessageBoxImage.Information);
                else if (res.Created > 0)
                    MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_SetCreated", def.Name) + suffix, Title, MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_SetNotSaved", def.Name), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Save set failed");
                MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_SaveFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { _nativeMutationActive = false; }
            }
        }

        // ---------------- Presets ----------------

        private void SavePreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Presets are stored per file, so an unsaved document stops here with an
                // explanation.
                if (!EnsureSavedFederation()) return;
                string filePath = CurrentFilePath();
                var def = BuildDefinition();
                // Unlike native sets, a blank preset name is auto-suggested with a numeric suffix,
                // so it does not collide with existing presets.
                EnsureSetName(def, uniqueAgainstPresets: true);
                if (!ValidateOrWarn(def, requireName: true)) return;
                var existing = SearchSetPresetStore.LoadForFile(filePath);
                // Saving back under the loaded preset's own name in the same file
                // (case-insensitive) is treated as updating that slot, so there is no overwrite
                // prompt. Example: "Doors" loaded from A.nwf and saved as "doors" while A.nwf is
                // open writes without asking.
                bool renamingSameSlot = !string.IsNullOrEmpty(_loadedPresetName) &&
                    string.Equals(def.Name, _loadedPresetName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(_loadedPresetScopePath, filePath, StringComparison.OrdinalIgnoreCase);
                if (!renamingSameSlot && existing.ContainsKey(def.Name))
                {
                    if (MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_PresetAlreadyExistsOverwrite", def.Name), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return;
                }
                SearchSetPresetStore.Save(def, filePath);
                _workshop.MarkClean(def);
                // The saved preset becomes the loaded slot, so later saves to it don't prompt and
                // the caption shows it as being edited.
                _loadedPresetName = def.Name;
                _loadedPresetScopePath = filePath;
                UpdateEditState();
                // Show the preset under the file it was saved to.
                _visiblePresetScope = null;
                RefreshPresetList();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Save preset failed");
                MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_SavePresetFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadPreset_Click(object sender, RoutedEventArgs e)
        {
            LoadSelectedPreset();
        }

        private void PresetList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            LoadSelectedPreset();
        }

        // ---------------- Viewer preview of presets ----------------

        private void PresetViewerPreview_Checked(object sender, RoutedEventArgs e)
        {
            SchedulePresetViewerPreview();
        }

        private void PresetViewerPreview_Unchecked(object sender, RoutedEventArgs e)
        {
            CancelPendingPresetPreview();
            RestorePresetViewerPreview();
        }

        /// <summary>
        /// Selection changes schedule a preview only while the preview box is checked.
        /// </summary>
        private void PresetList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PresetViewerPreviewBox?.IsChecked == true)
                SchedulePresetViewerPreview();
        }

        /// <summary>
        /// Runs the actual (potentially grid-range evaluating) preview preparation on the background
        /// dispatcher priority, so clicking a preset paints its highlight BEFORE the evaluation
        /// starts instead of the click appearing to do nothing until the work is done.
        /// </summary>
        private void SchedulePresetViewerPreview()
        {
            // The earlier queued preview is aborted first, so rapid clicks collapse into one
            // evaluation of the latest selection.
            CancelPendingPresetPreview();
            _pendingPresetPreview = Dispatcher.BeginInvoke(new Action(ApplyPresetViewerPreview),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        private void CancelPendingPresetPreview()
        {
            // Only an operation still waiting in the queue is aborted. One that has already
            // started or finished is left alone, and the handle is dropped either way.
            if (_pendingPresetPreview?.Status == System.Windows.Threading.DispatcherOperationStatus.Pending)
                _pendingPresetPreview.Abort();
            _pendingPresetPreview = null;
        }

        /// <summary>
        /// Handle of the queued ApplyPresetViewerPreview, kept so it can be aborted.
        /// </summary>
        private System.Windows.Threading.DispatcherOperation _pendingPresetPreview;

        private void ApplyPresetViewerPreview()
        {
            using (var operation = RunPublishOperationGate.TryEnter())
            {
                if (operation == null)
                {
                    // While the gate is busy, the viewer is left untouched and only the status
                    // text changes.
                    PresetViewerPreviewStatus.Text = "Viewer preview is paused while another LorleVan operation runs.";
                    return;
                }
                _nativeMutationActive = true;
            try
            {
                // The queued call is now running, so its handle no longer needs aborting.
                _pendingPresetPreview = null;
                // The box may have been unchecked between scheduling and running.
                if (PresetViewerPreviewBox?.IsChecked != true) return;
                Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                if (doc == null || doc.Models.Count == 0) return;
                ModelItemCollection previousItems = null;
                try
                {
                    EnsurePresetPreviewSession(doc);
                    // Snapshot of the preview currently shown, taken before anything is undone, so
                    // a cancelled or failed evaluation can reapply it.
                    previousItems = CopyItems(_presetPreviewCurrentItems);
                    // The previous preview's hiding and showing is undone and the original
                    // selection put back before evaluating. Each preset preview therefore starts
                    // from the user's own state instead of stacking on the last one.
                    RestorePresetVisibilityOverrides(doc);
                    doc.CurrentSelection.CopyFrom(_presetPreviewOriginalSelection ?? new ModelItemCollection());
                    // Several presets can be previewed together. Their names are resolved against
                    // the scope the list currently shows.
                    var names = PresetList.SelectedItems.OfType<string>().ToList();
                    var plannedDefinitions = PresetPreviewPlanner.ResolveSelectedDefinitions(LoadVisiblePresets(), names);
                    // With nothing to preview, the viewer stays at the restored original state and
                    // no current items are recorded.
                    if (plannedDefinitions.Count == 0)
                    {
                        _presetPreviewCurrentItems = null;
                        PresetViewerPreviewStatus.Text = string.Empty;
                        return;
                    }
                    SearchSetPreviewResult result = null;
                    // The progress bar is used when any chosen preset needs grid-location
                    // evaluation.
                    if (plannedDefinitions.Any(d => d.RequiresComputedEvaluation))
                    {
                        RunWithProgress(LocalizationHelper.GetString("SearchSet_ProgressLocations"), (report, cancelled) =>
                        {
                            result = _service.PreviewMany(plannedDefinitions, doc, report, cancelled);
                        });
                    }
                    else
                    {
                        result = _service.PreviewMany(plannedDefinitions, doc);
                    }
                    // On cancel, the preview that was showing before the click is put back instead
                    // of leaving the viewer in its restored state.
                    if (result?.Cancelled == true)
                    {
                        ReapplyPreviousPresetPreview(doc, previousItems);
                        return;
                    }
                    ApplyPresetItemsToViewer(doc, result?.Items ?? new ModelItemCollection());
                    PresetViewerPreviewStatus.Text = LocalizationHelper.GetFormattedString("SearchSet_PreviewMatches", result?.Count ?? 0);
                    if (result != null && result.UnlocatableItemCount > 0)
                        PresetViewerPreviewStatus.Text += " " + LocalizationHelper.GetFormattedString(
                            "SearchSet_UnlocatableItems", result.UnlocatableItemCount);
                }
                catch (Exception ex)
                {
                    // The earlier preview is reapplied only if the session still belongs to this
                    // document. A failure while reapplying is logged separately, so the original
                    // error is still reported.
                    try
                    {
                        if (ReferenceEquals(_presetPreviewDocument, doc))
                            ReapplyPreviousPresetPreview(doc, previousItems);
                    }
                    catch (Exception restoreEx)
                    {
                        Logger.Warn(restoreEx, "Reapplying the previous preset preview failed");
                    }
                    Logger.Error(ex, "Preview selected presets in model failed");
                    MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_PreviewFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally { _nativeMutationActive = false; }
            }
        }

        /// <summary>
        /// Starts a preset-preview session (records the document's current data selection so it
        /// can be restored) — unless one is already running, in which case the SAME original is
        /// kept so clicking further presets while the toggle is on restores the true starting
        /// state at the end.
        /// </summary>
        private void EnsurePresetPreviewSession(Document doc)
        {
            if (ReferenceEquals(_presetPreviewDocument, doc)) return;
            RestorePresetViewerPreview(); // different document: close out any session first
            // Copied before any preview replaces the current selection. The live SelectedItems
            // would otherwise follow the later changes.
            var originalSelection = CopyItems(doc.CurrentSelection.SelectedItems);
            _presetPreviewDocument = doc;
            _presetPreviewOriginalSelection = originalSelection;
            CapturePresetGridState(doc);
        }

        /// <summary>
        /// Applies a preset's matched items as the viewer's current selection (with all their
        /// ancestors shown), hides everything else that is currently visible, and switches on the
        /// grids & levels display. Only visibility changes this method had to make are recorded
        /// for restoration.
        /// </summary>
        private void ApplyPresetItemsToViewer(Document doc, ModelItemCollection items)
        {
            // Works on a copy, which is what ends up recorded as the current preview items.
            var matched = CopyItems(items) ?? new ModelItemCollection();

            // Make sure every ancestor of each match is shown.
            var showNeeded = new HashSet<ModelItem>();
            // Collects each hidden match and each hidden ancestor of a match. The set keeps shared
            // ancestors from being counted twice; for example, two matches under one hidden level
            // add that level once. Only these items are shown, and only they are recorded for
            // re-hiding.
            foreach (ModelItem m in matched)
            {
                AddIfHidden(m, showNeeded);
                // A failure walking ancestors is ignored for that item; the match itself has
                // already been checked.
                try { foreach (ModelItem a in m.Ancestors) AddIfHidden(a, showNeeded); } catch { }
            }
            _presetPreviewShownByUs = new ModelItemCollection();
            _presetPreviewShownByUs.AddRange(showNeeded);
            if (_presetPreviewShownByUs.Count > 0)
                doc.Models.SetHidden(_presetPreviewShownByUs, false);

            // Hide everything visible that wasn't part of the match.
            var complement = new ModelItemCollection();
            // Copying the matches and inverting against the document gives every item that did not
            // match.
            complement.CopyFrom(matched);
            complement.Invert(doc);
            _presetPreviewHiddenByUs = new ModelItemCollection();
            foreach (ModelItem m in complement)
            {
                // Only items that are visible at this point are recorded. Restoring then unhides
                // exactly what this preview hid and leaves items the user had hidden alone. Items
                // whose state can't be read are skipped.
                try { if (m != null && !m.IsHidden) _presetPreviewHiddenByUs.Add(m); } catch { }
            }
            if (_presetPreviewHiddenByUs.Count > 0)
                doc.Models.SetHidden(_presetPreviewHiddenByUs, true);

            doc.CurrentSelection.CopyFrom(matched);
            ShowPresetGridContext(doc);
            // The camera is only refocused when something matched. An empty preview keeps the
            // current view.
            if (matched.Count > 0) doc.ActiveView.FocusOnCurrentSelection();
            _presetPreviewCurrentItems = matched;
        }

        /// <summary>
        /// Records the grids & levels display options and the active (possibly no) grid system so
        /// they can be restored after the preview.
        /// </summary>
        private void CapturePresetGridState(Document doc)
        {
            // Reads the global grid options and the document's active grid system. A failure marks
            // the state as not captured, so nothing is written back later.
            try
            {
                var opts = Autodesk.Navisworks.Api.Application.Options.Grids;
                _presetPreviewOriginalGridsEnabled = opts.Enabled;
                _presetPreviewOriginalGridXRayMode = opts.XRayMode;
                _presetPreviewOriginalGridSystem = doc?.Grids?.ActiveSystem;
                _presetPreviewGridStateCaptured = true;
            }
            catch (Exception ex)
            {
                _presetPreviewGridStateCaptured = false;
                Logger.Warn(ex, "Capturing grid display state for preset preview failed");
            }
        }

        /// <summary>
        /// Switches grids on in X-ray mode and activates the system that GridLocationResolver
        /// picks, only when it differs from the active one. Failures are logged and the preview
        /// goes on without grid context.
        /// </summary>
        private static void ShowPresetGridContext(Document doc)
        {
            try
            {
                var opts = Autodesk.Navisworks.Api.Application.Options.Grids;
                opts.Enabled = true;
                opts.XRayMode = true;
                GridSystem system = GridLocationResolver.ResolveSystem(doc);
                if (system != null && doc?.Grids != null && !Equals(doc.Grids.ActiveSystem, system))
                    doc.Grids.ActiveSystem = system;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Showing grids and levels for preset preview failed");
            }
        }

        private void RestorePresetGridState(Document doc)
        {
            // Does nothing unless CapturePresetGridState succeeded. The finally block clears the
            // flag, so a second restore in the same session writes nothing.
            if (!_presetPreviewGridStateCaptured) return;
            try
            {
                var opts = Autodesk.Navisworks.Api.Application.Options.Grids;
                opts.Enabled = _presetPreviewOriginalGridsEnabled;
                opts.XRayMode = _presetPreviewOriginalGridXRayMode;
                // The original active system is written back even when it was null, returning the
                // document to having no active system.
                if (doc?.Grids != null) doc.Grids.ActiveSystem = _presetPreviewOriginalGridSystem;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Restoring grid display state after preset preview failed");
            }
            finally
            {
                _presetPreviewGridStateCaptured = false;
                _presetPreviewOriginalGridSystem = null;
            }
        }

        /// <summary>
        /// A failure reading IsHidden just leaves the item out.
        /// </summary>
        private static void AddIfHidden(ModelItem item, HashSet<ModelItem> hidden)
        {
            try { if (item != null && item.IsHidden) hidden.Add(item); } catch { }
        }

        /// <summary>Re-applies the preview state that was live before a cancelled grid-range
        /// evaluation (or a failed preview), instead of leaving a half-applied state behind.</summary>
        private void ReapplyPreviousPresetPreview(Document doc, ModelItemCollection previousItems)
        {
            // Visibility overrides were already undone before the new evaluation. Reapplying the
            // previous items recomputes and records them again. Without previous items, only the
            // original selection is put back.
            if (previousItems != null)
            {
                ApplyPresetItemsToViewer(doc, previousItems);
                return;
            }
            // No previous preview — back to the original selection.
            doc.CurrentSelection.CopyFrom(_presetPreviewOriginalSelection ?? new ModelItemCollection());
        }

        private void RestorePresetVisibilityOverrides(Document doc)
        {
            // A null document returns without clearing the recorded lists.
            // RestorePresetViewerPreview clears them in its finally block either way.
            if (doc == null) return;
            // Resolve our own visibility changes first (unhide what we hid, hide what we
            // revealed) so ModelItem.IsHidden settles where it started.
            if (_presetPreviewHiddenByUs?.Count > 0) doc.Models.SetHidden(_presetPreviewHiddenByUs, false);
            if (_presetPreviewShownByUs?.Count > 0) doc.Models.SetHidden(_presetPreviewShownByUs, true);
            _presetPreviewHiddenByUs = null;
            _presetPreviewShownByUs = null;
        }

        /// <summary>
        /// Ends the preview session and restores the viewer.
        /// </summary>
        private void RestorePresetViewerPreview()
        {
            // Returning here keeps every session field, so the preview can still be restored
            // later; the Closing handler refuses to close in this state.
            if (RunPublishOperationGate.IsHeld && !_nativeMutationActive)
                return; // A run owns the Navisworks mutation surface; don't force nested UI work.
            Document doc = _presetPreviewDocument;
            try
            {
                RestorePresetVisibilityOverrides(doc);
                RestorePresetGridState(doc);
                // The original selection is restored last, after the visibility and grid changes
                // have been undone.
                if (doc != null && _presetPreviewOriginalSelection != null)
                    doc.CurrentSelection.CopyFrom(_presetPreviewOriginalSelection);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Restoring preset viewer preview failed");
            }
            finally
            {
                // Session fields are cleared even when restoring failed, so a failed restore is
                // not tried again on the next toggle or close.
                _presetPreviewDocument = null;
                _presetPreviewOriginalSelection = null;
                _presetPreviewCurrentItems = null;
                _presetPreviewHiddenByUs = null;
                _presetPreviewShownByUs = null;
                if (PresetViewerPreviewStatus != null) PresetViewerPreviewStatus.Text = string.Empty;
            }
        }

        /// <summary>
        /// Null in, null out. Otherwise it returns a new collection holding the same items, used to
        /// snapshot live collections such as the current selection.
        /// </summary>
        private static ModelItemCollection CopyItems(IEnumerable<ModelItem> items)
        {
            if (items == null) return null;
            var copy = new ModelItemCollection();
            copy.AddRange(items);
            return copy;
        }

        /// <summary>
        /// Without this, a right-click on an unselected row would open the context menu for the old
        /// selection.
        /// </summary>
        private void PresetList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Right-click selects the clicked row when the click isn't already part of the selection.
            if ((e.OriginalSource as FrameworkElement)?.DataContext is string name
                && !PresetList.SelectedItems.Contains(name))
                PresetList.SelectedItem = name;
        }

        private void PresetContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Menu rules follow the selection count and scope. Load needs exactly one preset.
            // Rename and duplicate need one preset in the current file, and delete needs at least
            // one there. Copy-to-current needs another scope and a saved document. Export and
            // create need at least one preset, and overlap checks need two.
            int count = PresetList.SelectedItems.OfType<string>().Count();
            CtxLoad.IsEnabled = count == 1;
            CtxCopyToCurrent.IsEnabled = count >= 1 && !IsCurrentScope && CurrentFilePath() != null;
            CtxRename.IsEnabled = count == 1 && IsCurrentScope;
            CtxDuplicate.IsEnabled = count == 1 && IsCurrentScope;
            CtxDelete.IsEnabled = count >= 1 && IsCurrentScope;
            CtxExport.IsEnabled = count >= 1;
            CtxCreateSets.IsEnabled = count >= 1;
            CtxCheckOverlaps.IsEnabled = count >= 2;
        }

        private void LoadSelectedPreset()
        {
            try
            {
                // Only the single SelectedItem is loaded, even when several rows are selected. A
                // name missing from the store returns quietly.
                if (!(PresetList.SelectedItem is string name)) return;
                var presets = LoadVisiblePresets();
                if (!presets.TryGetValue(name, out var def)) return;
                ApplyDefinitionToUi(def, markClean: true);
                _loadedPresetName = def.Name;
                // The slot's path is the scope being viewed. For the legacy scope it is null, so
                // saving afterwards never matches the slot and prompts when the name already
                // exists in the file.
                _loadedPresetScopePath = _visiblePresetScope?.Path;
                UpdateEditState();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Load preset failed");
                MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_LoadPresetFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CopyToCurrentFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only works from a scope other than the current file, and only with a saved
                // document to copy into.
                if (IsCurrentScope || !EnsureSavedFederation()) return;
                var all = LoadVisiblePresets();
                // Selected names that no longer resolve in the viewed scope are skipped.
                var chosen = PresetList.SelectedItems.OfType<string>()
                    .Where(all.ContainsKey).Select(name => all[name]).ToList();
                if (chosen.Count == 0) return;
                string path = CurrentFilePath();
                var existing = SearchSetPresetStore.LoadForFile(path);
                var collisions = chosen.Select(d => d.Name).Where(existing.ContainsKey).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                bool overwrite = true;
                if (collisions.Count > 0)
                {
                    // At most five names are listed, followed by an ellipsis. Example: seven
                    // collisions show five names and ", …", while the prompt reports seven.
                    string names = string.Join(", ", collisions.Take(5)) + (collisions.Count > 5 ? ", …" : string.Empty);
                    var answer = MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_ImportCollisionPrompt", collisions.Count, names),
                        Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (answer == MessageBoxResult.Cancel) return;
                    // Yes overwrites the colliding presets. No passes overwrite false to SaveMany,
                    // whose result reports skipped entries. Cancel stops before anything is
                    // written.
                    overwrite = answer == MessageBoxResult.Yes;
                }
                var res = SearchSetPresetStore.SaveMany(chosen, overwrite, path);
                // The list jumps to the current file so the copied presets are visible.
                _visiblePresetScope = null;
                RefreshPresetList();
                // The copied preset is selected only when exactly one was chosen and it was
                // actually written.
                if (chosen.Count == 1 && res.Added + res.Overwritten == 1)
                    PresetList.SelectedItem = chosen[0].Name;
                MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_CopyToCurrentFileSummary", res.Added + res.Overwritten, res.Added, res.Overwritten, res.Skipped), Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Copy preset to current file failed");
                MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_ImportPresetFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RenamePreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Renaming only applies to the current file's presets in a saved document.
                if (!IsCurrentScope || !EnsureSavedFederation()) return;
                if (!(PresetList.SelectedItem is string name))
                {
                    MessageBox.Show(LocalizationHelper.GetString("SearchSet_SelectPresetToRename"), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var dialog = new TextInputDialog(LocalizationHelper.GetString("SearchSet_RenamePresetTitle"), LocalizationHelper.GetFormattedString("SearchSet_RenamePresetPrompt", name), name) { Owner = this };
                if (dialog.ShowDialog() != true) return;
                string newName = dialog.Value?.Trim();
                // An empty name or a case-only change is ignored.
                if (string.IsNullOrWhiteSpace(newName) || string.Equals(newName, name, StringComparison.OrdinalIgnoreCase)) return;
                var presets = LoadVisiblePresets();
                if (presets.ContainsKey(newName))
                {
                    MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_PresetAlreadyExists", newName), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                SearchSetPresetStore.Rename(name, newName, CurrentFilePath());
                // If the renamed preset is the loaded slot, the slot, the name box and the caption
                // follow the new name.
                if (string.Equals(_loadedPresetScopePath, CurrentFilePath(), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(_loadedPresetName, name, StringComparison.OrdinalIgnoreCase))
                {
                    _loadedPresetName = newName;
                    SetNameBox.Text = newName;
                    UpdateEditState();
                }
                RefreshPresetList();
                PresetList.SelectedItem = newName;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Rename preset failed");
                MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_RenamePresetFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DuplicatePreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!IsCurrentScope || !EnsureSavedFederation()) return;
                if (!(PresetList.SelectedItem is string name))
                {
                    MessageBox.Show(LocalizationHelper.GetString("SearchSet_SelectPresetToDuplicate"), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var presets = LoadVisiblePresets();
                if (!presets.TryGetValue(name, out var def)) return;
                var copy = SearchSetSerialization.Clone(def);
                // The copy is named "<name> (copy)", or "<name> (copy) (2)" and so on when that is
                // taken. It is saved to the current file and selected.
                copy.Name = MakeUniquePresetName(name + " (copy)", presets);
                SearchSetPresetStore.Save(copy, CurrentFilePath());
                RefreshPresetList();
                PresetList.SelectedItem = copy.Name;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Duplicate preset failed");
                MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_DuplicatePresetFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DeletePreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!IsCurrentScope || !EnsureSavedFederation()) return;
                // Several presets can be deleted at once, after a single confirmation whose text
                // depends on the count.
                var names = PresetList.SelectedItems.OfType<string>().ToList();
                if (names.Count == 0)
                {
                    MessageBox.Show(LocalizationHelper.GetString("SearchSet_SelectPresetToDelete"), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                string prompt = names.Count == 1
                    ? LocalizationHelper.GetFormattedString("SearchSet_DeleteSinglePreset", names[0])
                    : LocalizationHelper.GetFormattedString("SearchSet_DeleteMultiplePresets", names.Count);
                if (MessageBox.Show(prompt, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                SearchSetPresetStore.DeleteMany(names, CurrentFilePath());
                // When the loaded preset was deleted, the workshop keeps its contents but drops
                // the slot, so the caption reads as a new definition.
                if (string.Equals(_loadedPresetScopePath, CurrentFilePath(), StringComparison.OrdinalIgnoreCase) &&
                    _loadedPresetName != null && names.Any(n => string.Equals(n, _loadedPresetName, StringComparison.OrdinalIgnoreCase)))
                {
                    _loadedPresetName = null;
                    _loadedPresetScopePath = null;
                    UpdateEditState();
                }
                RefreshPresetList();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Delete preset failed");
                MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_DeletePresetFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExportPreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var all = LoadVisiblePresets();
                var chosen = PresetList.SelectedItems.OfType<string>()
                    .Where(all.ContainsKey).Select(name => all[name]).ToList();

                // With nothing resolvable selected, the workshop's current definition is exported.
                // It must pass validation, including having a name, since the name becomes the
                // file name.
                if (chosen.Count == 0)
                {
                    // Nothing selected: export the workshop's current (unsaved) definition.
                    var def = BuildDefinition();
                    if (!ValidateOrWarn(def, requireName: true)) return;
                    var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Search set (*.json)|*.json", FileName = def.Name + ".json" };
                    if (dlg.ShowDialog() == true) SearchSetPresetStore.ExportToFile(def, dlg.FileName);
                }
                else if (chosen.Count == 1)
                {
                    var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Search set (*.json)|*.json", FileName = chosen[0].Name + ".json" };
                    if (dlg.ShowDialog() == true) SearchSetPresetStore.ExportToFile(chosen[0], dlg.FileName);
                }
                else
                {
                    // Two or more presets go to a single bundle file, and a summary reports the
                    // count and file name.
                    var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Search set bundle (*.json)|*.json", FileName = "search-sets.json" };
                    if (dlg.ShowDialog() != true) return;
                    SearchSetPresetStore.ExportManyToFile(chosen, dlg.FileName);
                    MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_ExportedPresets", chosen.Count, System.IO.Path.GetFileName(dlg.FileName)), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Export preset failed");
                MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_ExportPresetFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ImportPreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!EnsureSavedFederation()) return;
                string filePath = CurrentFilePath();
                var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Search set (*.json)|*.json" };
                if (dlg.ShowDialog() != true) return;
                // A null import result counts as empty, and entries that are null or unnamed are
                // dropped before the collision check.
                var imported = (SearchSetPresetStore.ImportManyFromFile(dlg.FileName) ?? new List<SearchSetDefinition>())
                    .Where(d => d != null && !string.IsNullOrWhiteSpace(d.Name)).ToList();
                if (imported.Count == 0) return;

                var existing = SearchSetPresetStore.LoadForFile(filePath);
                var collisions = imported.Where(d => existing.ContainsKey(d.Name)).Select(d => d.Name).ToList();
                // Yes and Cancel work as in copy-to-current. Here the collision list is not
                // de-duplicated, so the reported count includes repeated names.
                bool overwrite = true;
                if (collisions.Count > 0)
                {
                    string names = string.Join(", ", collisions.Take(5)) + (collisions.Count > 5 ? ", …" : "");
                    var answer = MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_ImportCollisionPrompt", collisions.Count, names),
                        Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (answer == MessageBoxResult.Cancel) return;
                    overwrite = answer == MessageBoxResult.Yes;
                }
                var result = SearchSetPresetStore.SaveMany(imported, overwrite, filePath);
                _visiblePresetScope = null;
                RefreshPresetList();
                int saved = result.Added + result.Overwritten;
                // A single preset that was actually saved is loaded straight into the workshop as
                // the clean, loaded slot. Other outcomes get a summary instead.
                if (imported.Count == 1 && saved == 1)
                {
                    var def = imported[0];
                    ApplyDefinitionToUi(def, markClean: true);
                    _loadedPresetName = def.Name;
                    _loadedPresetScopePath = filePath;
                    UpdateEditState();
                }
                else
                {
                    MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_ImportSummary", saved, result.Added, result.Overwritten, result.Skipped), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Import preset failed");
                MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_ImportPresetFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CreateSetsFromPresets_Click(object sender, RoutedEventArgs e)
        {
            using (var operation = RunPublishOperationGate.TryEnter())
            {
                if (operation == null)
                {
                    MessageBox.Show(this, "Another LorleVan operation is running. Wait for it to finish or stop it before making changes.",
                        "LorleVan", MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }
                _nativeMutationActive = true;
            try
            {
                var names = PresetList.SelectedItems.OfType<string>().ToList();
                if (names.Count == 0)
                {
                    MessageBox.Show(LocalizationHelper.GetString("SearchSet_SelectPresetToCreate"), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var all = LoadVisiblePresets();
                // Selected names missing from the viewed scope are skipped without notice.
                var defs = names.Where(all.ContainsKey).Select(n => all[n]).ToList();
                Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                // Only native selection sets count as existing names, compared case-insensitively.
                var existingNames = new HashSet<string>(
                    _service.GetSavedSets(doc).OfType<SelectionSet>().Select(s => s.DisplayName),
                    StringComparer.OrdinalIgnoreCase);
                var collisions = defs.Where(d => existingNames.Contains(d.Name)).Select(d => d.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Without collisions, overwrite stays false. Yes overwrites the colliding sets, No
                // passes false, and Cancel creates nothing.
                bool overwrite = false;
                if (collisions.Count > 0)
                {
                    string list = string.Join(", ", collisions.Take(5)) + (collisions.Count > 5 ? ", …" : "");
                    var answer = MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_CreateCollisionPrompt", collisions.Count, list),
                        Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (answer == MessageBoxResult.Cancel) return;
                    overwrite = answer == MessageBoxResult.Yes;
                }
                SearchSetService.NativeSetWriteResult res = null;
                if (defs.Any(d => d.RequiresComputedEvaluation))
                {
                    RunWithProgress(LocalizationHelper.GetString("SearchSet_ProgressLocations"), (report, cancelled) =>
                    {
                        res = _service.CreateSelectionSets(defs, doc, overwrite, report, cancelled);
                    });
                }
                else
                {
                    res = _service.CreateSelectionSets(defs, doc, overwrite);
                }
                // After a cancel there is no summary and the clash buttons are not refreshed.
                if (res?.Cancelled == true) return;
                UpdateClashButtonsState();
                string suffix = res.UnlocatableItemCount > 0 ? Environment.NewLine + LocalizationHelper.GetFormattedString("SearchSet_UnlocatableItems", res.UnlocatableItemCount) : string.Empty;
                MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_CreateSetsSummary", res.Created, res.Overwritten, res.Skipped) + suffix, Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Create sets from presets failed");
                MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_CreateSetsFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { _nativeMutationActive = false; }
            }
        }

        private void ImportFromModel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!EnsureSavedFederation()) return;
                var dlg = new ImportNativeSetsDialog(_service, Autodesk.Navisworks.Api.Application.ActiveDocument) { Owner = this };
                if (dlg.ShowDialog() == true)
                {
                    _visiblePresetScope = null;
                    RefreshPresetList();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Open import-native-sets dialog failed");
                MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_ImportFromModelFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CheckOverlaps_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var names = PresetList.SelectedItems.OfType<string>().ToList();
                if (names.Count < 2)
                {
                    MessageBox.Show(LocalizationHelper.GetString("SearchSet_SelectPresetsToCheckOverlaps"), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var all = LoadVisiblePresets();
                var defs = names.Where(all.ContainsKey).Select(n => all[n]).ToList();
                // Fewer than two selected presets resolve, so the list is reloaded to match the
                // store.
                if (defs.Count < 2)
                {
                    MessageBox.Show(LocalizationHelper.GetString("SearchSet_SelectedPresetsUnavailable"), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    RefreshPresetList(); // drop whatever caused the skip from the list
                    return;
                }
                Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                Mouse.OverrideCursor = Cursors.Wait;
                PresetOverlapReport report;
                // The wait cursor is reset in finally, so a failed analysis doesn't leave it set.
                try { report = _service.AnalyzePresetOverlaps(defs, doc); }
                finally { Mouse.OverrideCursor = null; }
                new PresetOverlapDialog(report, _service, doc) { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Check overlaps failed");
                MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_CheckOverlapsFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ---------------- Lists / loading ----------------

        private void ApplyDefinitionToUi(SearchSetDefinition def, bool markClean = true)
        {
            _loadingDefinition = true;
            try
            {
                SetNameBox.Text = def.Name;
                bool currentSelection = def.Scope?.Kind == SearchScopeKind.CurrentSelection;
                ScopeCurrentSelection.IsChecked = currentSelection;
                ScopeWholeModel.IsChecked = !currentSelection;
                PruneBox.IsChecked = def.Scope?.PruneBelowMatch ?? false;
                _scopeDepth = def.Scope?.Depth ?? SearchLocationDepth.SelfAndDescendants;

                Groups.Clear();
                // The groups are rebuilt through the window model with the current categories and
                // the location callback.
                foreach (var g in SearchSetWindowModel.FromDefinition(def, _categories, DiscoverLocationValues))
                    Groups.Add(g);
                if (Groups.Count == 0) AddGroupWithOneRow();

                RefreshCanvasLayout();
                InvalidatePreview();
                UpdateComputedUi();
                // The clean snapshot comes from BuildDefinition after the rebuild, not from def.
                // The baseline is therefore what the canvas actually represents, and a fresh load
                // does not show as dirty.
                if (markClean) _workshop.MarkClean(BuildDefinition());
            }
            finally { _loadingDefinition = false; }
        }

        private void RefreshPresetList()
        {
            // Runs first, because LoadVisiblePresets reads the scope it settles.
            RefreshPresetScopeChoices();
            // Names are shown sorted case-insensitively; the catalogue reapplies its filter to
            // them.
            var names = LoadVisiblePresets().Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
            _presetCatalog.SetNames(names);
            PresetList.ItemsSource = _presetCatalog.VisibleNames;
        }

        /// <summary>The file the Navisworks app has open, or null for unsaved/unknown.</summary>
        private static string CurrentFilePath()
        {
            string path = Autodesk.Navisworks.Api.Application.ActiveDocument?.CurrentFileName;
            // Normalised through SearchSetPresetLibrary, so it compares against stored scope
            // paths.
            return string.IsNullOrWhiteSpace(path) ? null : SearchSetPresetLibrary.NormalizePath(path);
        }

        /// <summary>
        /// Per-file storage requires a saved federation. If the open document has no file path,
        /// explain instead of silently storing into the legacy global scope.
        /// </summary>
        private bool EnsureSavedFederation()
        {
            if (CurrentFilePath() != null) return true;
            MessageBox.Show(LocalizationHelper.GetString("SearchSet_SaveFederationFirst"), Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        private Dictionary<string, SearchSetDefinition> LoadVisiblePresets()
        {
            // Legacy presets come from their own store. Any other scope loads by path. A null
            // path, such as the current choice of an unsaved document, gives an empty
            // case-insensitive dictionary.
            if (_visiblePresetScope?.IsLegacy == true) return SearchSetPresetStore.LoadLegacy();
            string path = _visiblePresetScope?.Path;
            return path != null ? SearchSetPresetStore.LoadForFile(path) : new Dictionary<string, SearchSetDefinition>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Whether the manager currently shows the current file's presets.</summary>
        private bool IsCurrentScope => _visiblePresetScope?.IsCurrent == true;

        /// <summary>Rebuilds the scope combo: current file, legacy, other files.</summary>
        private void RefreshPresetScopeChoices()
        {
            string current = CurrentFilePath();
            bool documentChanged = !string.Equals(_activePresetDocumentPath, current, StringComparison.OrdinalIgnoreCase);
            // A changed document path drops the remembered scope, so the list opens on the new
            // file's own presets.
            var previous = documentChanged ? null : _visiblePresetScope; // remember unless we just jumped to a new file
            _activePresetDocumentPath = current;

            // The current file always comes first, then the legacy store, then every other stored
            // file except the open one.
            var choices = new List<PresetScopeChoice>
            {
                new PresetScopeChoice { Label = LocalizationHelper.GetString("SearchSet_CurrentFilePresets") + (current == null ? string.Empty : " — " + System.IO.Path.GetFileName(current)), Path = current, IsCurrent = true },
                new PresetScopeChoice { Label = LocalizationHelper.GetString("SearchSet_LegacyPresets"), IsLegacy = true }
            };
            choices.AddRange(SearchSetPresetStore.ListFileScopes()
                .Where(f => !string.Equals(f.DocumentPath, current, StringComparison.OrdinalIgnoreCase))
                .Select(f => new PresetScopeChoice { Label = LocalizationHelper.GetFormattedString("SearchSet_OtherFilePresets", f.DisplayName, f.Count, f.DocumentPath), Path = f.DocumentPath }));

            _updatingScopeChoices = true;
            try
            {
                PresetScopeBox.ItemsSource = choices;
                // The previous choice is matched again by its flags and path. If it is gone, for
                // example another file's presets no longer exist, the current file's choice is
                // used.
                _visiblePresetScope = choices.FirstOrDefault(c => previous != null
                    && c.IsLegacy == previous.IsLegacy && c.IsCurrent == previous.IsCurrent
                    && string.Equals(c.Path, previous.Path, StringComparison.OrdinalIgnoreCase)) ?? choices[0];
                PresetScopeBox.SelectedItem = _visiblePresetScope;
                PresetScopeBox.ToolTip = _visiblePresetScope.Path;
            }
            finally { _updatingScopeChoices = false; }

            // Write actions only make sense in the current file's scope.
            bool writable = IsCurrentScope && current != null;
            RenamePresetButton.IsEnabled = writable;
            DuplicatePresetButton.IsEnabled = writable;
            DeletePresetButton.IsEnabled = writable;
            // Copy-to-current is the only write action for other scopes, and it needs a saved
            // target file.
            CopyToCurrentButton.IsEnabled = !IsCurrentScope && current != null;
        }

        private void PresetScopeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes made while the choices are being rebuilt, and anything that isn't a
            // scope choice.
            if (_updatingScopeChoices || !(PresetScopeBox.SelectedItem is PresetScopeChoice choice)) return;
            _visiblePresetScope = choice;
            // The preview is closed because its presets belong to the old scope.
            CancelPendingPresetPreview();
            RestorePresetViewerPreview();
            RefreshPresetList();
        }

        // ---------------- Clash ----------------

        private void CreateClash_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The saved-set count is checked again at click time, since the button state can
                // lag behind the document.
                if (SavedSetCount() < 1)
                {
                    MessageBox.Show(LocalizationHelper.GetString("SearchSet_CreateAtLeastOneFirst"), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var dlg = new ClashTestManagerWindow(new ClashTestManagerOptions { Mode = ClashTestManagerMode.Create }) { Owner = this };
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Open create clash test dialog failed");
                MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_CreateClashTestFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ValueCombo_DropDownOpened(object sender, EventArgs e)
        {
            // Build the value's dropdown list when it is opened, not at selection time.
            try
            {
                // Value suggestions are built when the dropdown opens. The finally block resets
                // the cursor even when the sender isn't a condition row.
                if ((sender as FrameworkElement)?.DataContext is SearchConditionRow row)
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    row.LoadValueSuggestions();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Loading value suggestions failed");
            }
            finally { Mouse.OverrideCursor = null; }
        }

        /// <summary>Runs work under the native progress bar with cancellation; runs without it if unavailable.</summary>
        private static void RunWithProgress(string caption, Action<Action<int, int, string>, Func<bool>> work)
        {
            // BeginProgress failing only means the work runs without a progress bar or
            // cancellation.
            Progress progress = null;
            try { progress = Autodesk.Navisworks.Api.Application.BeginProgress(caption); }
            catch (Exception ex) { Logger.Warn(ex, "Navisworks progress unavailable; running without it"); }
            try
            {
                // Progress is reported as a fraction: 25 of 100 updates the bar to 0.25. A total
                // of zero is ignored, so there is no division by zero.
                Action<int, int, string> report = (done, total, message) =>
                {
                    if (progress != null && total > 0)
                        progress.Update((double)done / total);
                };
                // Without a progress bar the work can never be cancelled.
                Func<bool> cancelled = () => progress != null && progress.IsCanceled;
                work(report, cancelled);
            }
            finally
            {
                // EndProgress is called only when BeginProgress succeeded, and it runs even when
                // the work throws.
                if (progress != null)
                {
                    try { Autodesk.Navisworks.Api.Application.EndProgress(); }
                    catch (Exception ex) { Logger.Warn(ex, "Ending Navisworks progress failed"); }
                }
            }
        }

        private void CreateMatrix_Click(object sender, RoutedEventArgs e)
        {
            using (var operation = RunPublishOperationGate.TryEnter())
            {
                if (operation == null)
                {
                    MessageBox.Show(this, "Another LorleVan operation is running. Wait for it to finish or stop it before making changes.",
                        "LorleVan", MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }
                _nativeMutationActive = true;
            try
            {
                Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                var dlg = new ClashMatrixDialog(_service, doc) { Owner = this };
                // The test manager opens only when the dialog asks to review and run, and reports
                // at least one affected test.
                if (dlg.ShowDialog() == true && dlg.ReviewAndRun)
                {
                    // Generate what's new, then let the user refine the affected tests before running.
                    if (dlg.Result?.AffectedTestIds.Count > 0)
                    {
                        // The gate and the mutation flag are released before the test manager
                        // opens, so the manager runs without this window holding the gate.
                        operation.Dispose();
                        _nativeMutationActive = false;
                        var manager = new ClashTestManagerWindow(new ClashTestManagerOptions
                        {
                            Mode = ClashTestManagerMode.Manage,
                            ScopeTestIds = dlg.Result.AffectedTestIds,
                            InitiallySelectedTestIds = dlg.Result.AffectedTestIds
                        }) { Owner = this };
                        manager.ShowDialog();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Open clash matrix dialog failed");
                MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_CreateMatrixFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { _nativeMutationActive = false; }
            }
        }

        private void CreateSetsByValue_Click(object sender, RoutedEventArgs e)
        {
            using (var operation = RunPublishOperationGate.TryEnter())
            {
                if (operation == null)
                {
                    MessageBox.Show(this, "Another LorleVan operation is running. Wait for it to finish or stop it before making changes.",
                        "LorleVan", MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }
                _nativeMutationActive = true;
            try
            {
                var def = BuildDefinition();
                // The value-split dialog starts from the current workshop definition and
                // categories. On success the preset list and clash buttons are refreshed.
                var dlg = new ValueSplitDialog(_categories, def) { Owner = this };
                if (dlg.ShowDialog() == true)
                {
                    RefreshPresetList();
                    UpdateClashButtonsState();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Open create-sets-by-value dialog failed");
                MessageBox.Show(LocalizationHelper.GetFormattedString("SearchSet_CreateSetsByValueFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { _nativeMutationActive = false; }
            }
        }
    }
}
