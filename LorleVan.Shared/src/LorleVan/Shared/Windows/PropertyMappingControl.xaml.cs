using Autodesk.Navisworks.Api;
using IxlaZo.Shared.Models;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Localization;
using LorleVan.Shared.Models;
using LorleVan.Shared.Navisworks;
using LorleVan.Shared.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NLog;
using IxlaZo.Shared;

namespace LorleVan.Shared.Windows
{
    /// <summary>
    /// Interaction logic for PropertyMappingControl.xaml
    /// </summary>
    public partial class PropertyMappingControl : UserControl
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Mirror of the element draft's configs, keyed by model file name. It is reassigned from
        /// _elementDraft.Configs after each staging step. GetCurrentModelConfig and the clear
        /// action also store entries in it directly.
        /// </summary>
        private Dictionary<string, IxlaZo.Shared.Models.PropertyMappingConfig> _propertyMappingConfigs;
        /// <summary>
        /// File name of the selected source, shared by a source row and its levels. Together with
        /// _currentLevelName it is the key every draft lookup and staging call uses.
        /// </summary>
        private string _currentModelFileName;
        /// <summary>
        /// Display name of the selected level, or null when a source row is selected. Null means
        /// edits go to the source's base config instead of a level override.
        /// </summary>
        private string _currentLevelName;
        /// <summary>
        /// Built by BuildModelTree: one entry per distinct source identity, each carrying its level
        /// children, sorted by display name.
        /// </summary>
        private List<ModelTreeSource> _modelTree;
        /// <summary>
        /// Set to the parent source when a level is chosen, so source-scoped actions such as badge
        /// refresh and copy still have a target.
        /// </summary>
        private ModelTreeSource _selectedSource;
        /// <summary>
        /// Null while a source row is selected; GetRootItemsForCurrentNode uses this to choose
        /// between a level root and the whole source.
        /// </summary>
        private ModelTreeLevel _selectedLevel;
        private bool _suppressTreeReload; // guard: programmatic tree selection must not reload the editor
        private bool _loadingEditor;      // guard: programmatic combo fills must not register as a user mapping change
        /// <summary>
        /// Category name to property names, read from the whole document. It fills the category and
        /// property combos and the option list of each binding row.
        /// </summary>
        private Dictionary<string, List<string>> _availableProperties;
        /// <summary>
        /// Set only by the preview toggle. Selection changes and binding edits re-run the
        /// extraction only while it is true.
        /// </summary>
        private bool _isLivePreviewActive;

        // Workbench scope: the document and account the drafts belong to.
        private Document _workbenchDocument;
        /// <summary>
        /// Holds the environment tag and user id joined by "|". LoadForModel compares it to detect
        /// a change of account.
        /// </summary>
        private string _workbenchAccount;
        /// <summary>
        /// Editors for the selected node's source-label and discipline bindings, rebuilt by
        /// LoadExplicitEditors. Saving is enabled only when every row reports IsValid.
        /// </summary>
        private readonly List<AssignmentBindingRow> _bindingRows = new List<AssignmentBindingRow>();
        /// <summary>
        /// Set only after the subscription succeeds, so a failed hook attempt is retried on the
        /// next Loaded event.
        /// </summary>
        private bool _selectionChangedHooked;        // guard: hook CurrentSelection.Changed at most once
        private bool _updatingNavSelection;          // guard: preview row clicks must not re-extract preview

        /// <summary>
        /// Raised whenever the mapping configuration changes in a way that affects whether
        /// all required properties are mapped. Hosts subscribe to keep their Save button's
        /// enabled state in sync with <see cref="AreAllRequiredPropertiesMapped"/>.
        /// </summary>
        public event EventHandler MappingChanged;

        /// <summary>
        /// Maximum number of leaf rows rendered by the live preview.
        /// Multi-hundred-MB federations can yield tens of thousands of
        /// leaves; rendering all of them stalls the UI tremendously.
        /// </summary>
        private const int MaxLivePreviewRows = 500;

        /// <summary>
        /// Safety cap on visited model-tree nodes per pick during the live
        /// preview. Past this many nodes the preview stops with what it has
        /// and notes truncation.
        /// </summary>
        private const int MaxLivePreviewVisitedNodes = 20000;

        /// <summary>Element budget for the Sample preview (reservoir-sampled across the selected subtree).</summary>
        private const int SampleElementCount = 15;

        /// <summary>Hard cap on physical nodes scanned during sampling - a guard for huge federations.</summary>
        private const int MaxSampleScan = 200000;

        /// <summary>Model/level currently isolated by the Isolate button (toggle guard).</summary>
        private string _isolatedNodeKey;

        /// <summary>True when live preview is active (read-only check by external caller).</summary>
        public bool IsLivePreviewActive => _isLivePreviewActive;

        /// <summary>
        /// Staged element configs for this federation. It is created from
        /// PropertyMappingManager.LoadAllConfigs, and LoadAssignmentsAsync layers this scope's
        /// cached edits on top. It is null until the first load, and reset to null when the
        /// document or account changes.
        /// </summary>
        private MappingElementDraft _elementDraft;
        /// <summary>
        /// Deep copy (via CloneMapping) of the assignment context's draft. SetExplicitBinding and
        /// ModelSourceBindingCopier edit it in place, and it is then restaged with
        /// NavisworksAssignmentContext.StageDraft.
        /// </summary>
        private ModelSourceMappingSet _assignmentDraft;
        /// <summary>
        /// True while projects or assignments load or save. UpdateAssignmentState disables the
        /// editors while it is set, and the selection, copy and save handlers return early.
        /// </summary>
        private bool _assignmentBusy;
        /// <summary>
        /// Lets LoadAssignmentProjectsAsync fetch the project list once per document/account scope;
        /// LoadForModel clears it when the scope changes.
        /// </summary>
        private bool _projectListLoaded;
        /// <summary>
        /// Cache file for unsaved element edits, derived from organization, project and federation.
        /// While null, PersistElementDraft writes nothing.
        /// </summary>
        private string _elementDraftScopePath;
        /// <summary>Create a new <see cref="PropertyMappingControl"/> host.</summary>
        public PropertyMappingControl()
        {
            // InitializeComponent must run first: the hooks below and every handler use the named
            // controls it creates.
            InitializeComponent();
            // Hooking on Loaded and unhooking on Unloaded ties the Navisworks selection handler to
            // the control's time in the visual tree. Loaded can fire again after a reload, and the
            // hooked flag stops a second subscription.
            Loaded += (s, e) => HookSelectionChanged();
            Unloaded += (s, e) => UnhookSelectionChanged();
        }

        /// <summary>
        /// Loads the mapping workbench: the saved element-mapping configurations for
        /// the federation plus the project's source/discipline assignments (fetched
        /// by <see cref="LoadAssignmentProjectsAsync"/>).
        /// </summary>
        public void LoadForModel(string preselectedModel = null)
        {
            var activeDocument = Autodesk.Navisworks.Api.Application.ActiveDocument;
            // Scope key for the drafts, for example "prod|42" for environment tag "prod" and user
            // id 42. A change of document or user is treated as a new workbench.
            var accountScope = ApiEndpoints.EnvironmentTag + "|" + Global.UserId;
            // The document is compared by reference, so reopening the same file as a new Document
            // object also resets every draft and selection below.
            if (!ReferenceEquals(_workbenchDocument, activeDocument) || _workbenchAccount != accountScope)
            {
                _workbenchDocument = activeDocument;
                _workbenchAccount = accountScope;
                _elementDraft = null;
                _assignmentDraft = null;
                _elementDraftScopePath = null;
                _projectListLoaded = false;
                _currentModelFileName = null;
                _currentLevelName = null;
                // Drops preview rows whose ModelItems belong to the previous document.
                PropertyPreviewGridView.ItemsSource = null;
            }

            // Load existing element mapping configurations (once per federation).
            if (_elementDraft == null)
            {
                // The element draft is null on first use and after a scope reset, so saved configs
                // are loaded once per scope and later calls keep unsaved edits. This call also
                // builds the tree and selects a node.
                LoadPropertyMappingConfiguration();
            }

            // When launched from a clash row, auto-select that clash's A or B model.
            if (!string.IsNullOrWhiteSpace(preselectedModel))
            {
                // Matches the requested model by file name, display name or source id, with
                // ordinal case-sensitive comparison. If the tree was never built nothing is
                // selected.
                var match = _modelTree?.FirstOrDefault(s =>
                    s.SourceFileName == preselectedModel || s.DisplayName == preselectedModel || s.SourceId == preselectedModel);
                if (match != null)
                {
                    // The tree node is focused first, then the editor state is applied explicitly
                    // for the same node.
                    SelectNativeTreeItem(match);
                    ApplyTreeSelection(match);
                }
            }

            // Not awaited: LoadForModel returns while projects and assignments load. The async
            // method returns early when the list is already loaded or a load is under way.
            _ = LoadAssignmentProjectsAsync();
        }

        /// <summary>
        /// Subscribes to <c>Application.ActiveDocument.CurrentSelection.Changed</c>. Idempotent.
        /// Safe to call repeatedly — guard flag prevents double-subscription.
        /// </summary>
        private void HookSelectionChanged()
        {
            // Guard against a second subscription when Loaded fires repeatedly.
            if (_selectionChangedHooked) return;
            // If ActiveDocument isn't ready yet, bail silently. Next Loaded event retries.
            // Any other transient failure is also swallowed: this method is called from
            // the Loaded handler and must never crash the host window.
            try
            {
                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                // Returns without setting the flag, so a later Loaded event tries again once a
                // document with a selection exists.
                if (doc?.CurrentSelection == null) return;

                doc.CurrentSelection.Changed += CurrentSelection_Changed;
                // Marked only after the += succeeded, so a throw above leaves the control ready to
                // retry.
                _selectionChangedHooked = true;
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Could not hook CurrentSelection.Changed");
            }
        }

        /// <summary>
        /// Removes the CurrentSelection.Changed handler if we hooked one.
        /// Safe to call repeatedly — guarded by hook flag.
        /// </summary>
        private void UnhookSelectionChanged()
        {
            if (!_selectionChangedHooked) return;

            try
            {
                // Unhooks from whichever document is active now; any failure is logged at debug
                // level.
                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                if (doc?.CurrentSelection != null)
                    doc.CurrentSelection.Changed -= CurrentSelection_Changed;
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Could not unhook CurrentSelection.Changed");
            }

            // Cleared even when unhooking threw, so the next Loaded subscribes again.
            _selectionChangedHooked = false;
        }

        /// <summary>
        /// CurrentSelection.Changed handler. Re-runs live preview when active.
        /// No-op when _updatingNavSelection is set (avoids loops from
        /// grid-row-click → Navisworks-selection → Changed-fires → re-extract).
        /// </summary>
        private void CurrentSelection_Changed(object sender, EventArgs e)
        {
            // Set while a preview row click pushes its element into the Navisworks selection; that
            // change must not rebuild the grid the user just clicked in.
            if (_updatingNavSelection) return;

            // With live preview off, viewport selection changes are ignored; the Sample button
            // runs the extraction itself.
            if (_isLivePreviewActive)
            {
                RunLivePreviewExtraction();
            }
        }

        /// <summary>
        /// Enumerates the top-level source container file names currently merged into
        /// the Navisworks document, so every loaded file is counted.
        /// A federation can load a model more than once (the same file merged under
        /// several containers); duplicates are removed case-insensitively, preserving
        /// first-seen order.
        /// </summary>
        public static List<string> EnumerateSourceFileNames()
        {
            // names keeps first-seen order and seen rejects repeats case-insensitively, so
            // "Tower.nwc" followed by "tower.NWC" yields a single entry.
            var names = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var activeDoc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                // No document or no models gives an empty list, not null.
                if (activeDoc?.Models == null) return names;

                // Current file path, if saved — used to skip a stray record standing
                // for the open project itself rather than for one of its sources.
                string containerFile = null;
                // If the current file name cannot be read, containerFile stays null and no name is
                // filtered out as the container.
                try { containerFile = activeDoc.CurrentFileName; }
                catch { }

                foreach (var documentModel in activeDoc.Models)
                {
                    var rootItem = documentModel?.RootItem;
                    if (rootItem == null) continue;

                    // Prefer each model-backed child level over the outer container wrapper.
                    List<ModelItem> modelBackedLevels = null;
                    try
                    {
                        // A child whose HasModel read throws counts as not model-backed, and a
                        // failure enumerating children leaves the list null so the root fallback
                        // below is used.
                        modelBackedLevels = rootItem.Children?
                            .Where(c =>
                            {
                                try { return c != null && c.HasModel; }
                                catch { return false; }
                            })
                            .ToList();
                    }
                    catch { }

                    // When the root has model-backed children, each contributes the source name
                    // found recursively under it and the root itself is skipped by the continue.
                    if (modelBackedLevels != null && modelBackedLevels.Count > 0)
                    {
                        foreach (var levelItem in modelBackedLevels)
                        {
                            AddSourceName(NavMethods.GetSourceFileNameRecursive(levelItem), names, seen, containerFile);
                        }
                        continue;
                    }

                    // Otherwise the root's own recursive source name is used, falling back to the
                    // model's SourceFileName when that is blank.
                    var modelFileName = NavMethods.GetSourceFileNameRecursive(rootItem);
                    if (string.IsNullOrWhiteSpace(modelFileName))
                        modelFileName = documentModel.SourceFileName;
                    AddSourceName(modelFileName, names, seen, containerFile);
                }
            }
            catch (Exception ex)
            {
                // An unexpected error is logged and the names gathered up to that point are still
                // returned.
                Logger.Error(ex, "Error enumerating source file names");
            }

            return names;
        }

        /// <summary>
        /// Case-insensitive match against the open file's path; with no container path nothing
        /// matches.
        /// </summary>
        private static bool IsContainerFile(string s, string containerFile)
            => !string.IsNullOrEmpty(containerFile)
                && string.Equals(s, containerFile, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Rejects in order: blank names, the container file itself, then duplicates. HashSet.Add
        /// returns false for a name already seen.
        /// </summary>
        private static void AddSourceName(string s, List<string> names, HashSet<string> seen, string containerFile)
        {
            if (string.IsNullOrWhiteSpace(s)) return;
            if (IsContainerFile(s, containerFile)) return;
            if (!seen.Add(s)) return;
            names.Add(s);
        }

        /// <summary>
        /// True when every source model of the active document has a ready element mapping
        /// and confirmed source/discipline assignment. <paramref name="firstUnmapped"/>
        /// receives the name of the first source that does not.
        /// </summary>
        public static bool AreAllModelsMapped(out string firstUnmapped)
        {
            // With no active document or no source models the result is false and firstUnmapped
            // stays null, so callers get no name to report.
            firstUnmapped = null;
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null) return false;
            List<ContextModelPublishService.ContextSourceModel> sources = ContextModelPublishService.EnumerateSourceModels(doc);
            if (sources.Count == 0) return false;
            // Static, so it judges readiness from the confirmed assignment set and the configs
            // PropertyMappingManager.LoadConfig returns, not from this control's unsaved drafts.
            ModelSourceMappingSet confirmed = NavisworksAssignmentContext.CurrentConfirmed;
            foreach (ContextModelPublishService.ContextSourceModel source in sources)
            {
                // Assignments are matched by exact source identity; a source absent from the
                // confirmed set passes a null assignment to IsReady.
                string sourceId = NavisworksAssignmentContext.GetSourceIdentity(source.Root);
                ModelSourceAssignment assignment = confirmed == null
                    ? null
                    : confirmed.Sources.FirstOrDefault(a =>
                        a.SourceId == sourceId);
                // The config is looked up by the file name read from the source root, falling back
                // to the source display name. The first source that is not ready stops the loop
                // and is reported.
                if (!MappingWorkbenchReadiness.IsReady(
                    PropertyMappingManager.LoadConfig(
                        PropertyMappingManager.GetModelFileName(source.Root) ?? source.Name),
                    assignment))
                {
                    firstUnmapped = source.Name;
                    return false;
                }
            }
            return true;
        }

        private void ModelTreeView_SelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // A null selection passes through to ApplyTreeSelection, which ignores anything that
            // is not a source or level row.
            ApplyTreeSelection(ModelTreeView?.SelectedItem);
        }

        /// <summary>
        /// Resolve the chosen row (a source or one of its levels) to a Navisworks model
        /// and auto-detect its properties so the pickers below show real values.
        /// </summary>
        private void ApplyTreeSelection(object node)
        {
            // Set by PopulateModelFileDropdown while it selects a node programmatically; that
            // method then calls this method itself once the flag is cleared.
            if (_suppressTreeReload) return;
            try
            {
                // A source row clears the level, so edits and staging target the source's base
                // config.
                if (node is ModelTreeSource source)
                {
                    _selectedSource = source;
                    _selectedLevel = null;
                    _currentModelFileName = source.SourceFileName;
                    _currentLevelName = null;
                }
                else if (node is ModelTreeLevel lvl)
                {
                    // A level row finds its parent source by ordinal SourceId match; if none is
                    // found _selectedSource is null and source-scoped refreshes skip.
                    _selectedSource = _modelTree?.FirstOrDefault(s =>
                        string.Equals(s.SourceId, lvl.SourceId, StringComparison.Ordinal));
                    _selectedLevel = lvl;
                    _currentModelFileName = lvl.SourceFileName;
                    _currentLevelName = lvl.DisplayName;
                }
                else return;

                // The order matters: the combos are filled and the mapping editor loaded first,
                // and then the binding editors are rebuilt for the new _selectedSource and
                // _selectedLevel.
                DetectPropertiesForCurrentModel();
                LoadExplicitEditors();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error applying model tree selection");
            }
        }

        /// <summary>
        /// Render the level (or source, when no level is selected) editor and load the
        /// effective mapping for the selection.
        /// </summary>
        private void DetectPropertiesForCurrentModel()
        {
            try
            {
                // Nothing to load without a selected model; the editors keep their previous
                // contents.
                if (string.IsNullOrWhiteSpace(_currentModelFileName))
                {
                    Logger.Warn("No model selected");
                    return;
                }

                // Level scope uses the level's short name for the status line; source scope uses
                // the source display name, falling back to the file name.
                bool isLevel = !string.IsNullOrWhiteSpace(_currentLevelName);
                string displayModel = isLevel ? (_selectedLevel?.ShortName ?? _currentLevelName)
                                              : (_selectedSource?.DisplayName ?? _currentModelFileName);

                // One catalog for the whole federation: basing it on a single model hid
                // every property that model lacks, so its tree showed empty pickers
                // while other models still had the saved mapping.
                _availableProperties =
                    PropertyMappingManager.GetAvailablePropertiesFromDocument(10) ?? new Dictionary<string, List<string>>();
                Logger.Info("Detected {Count} unique properties from document", _availableProperties.Count);

                // While _loadingEditor is true the combo SelectionChanged and LostFocus handlers
                // return at once, so filling and selecting values here stages nothing. The finally
                // clears it even when loading throws.
                _loadingEditor = true;
                try
                {
                    // Filling replaces every category list and empties and disables every property
                    // combo, so the editor load below must re-select each field.
                    PopulatePropertyMappingComboBoxes(_availableProperties);

                    if (isLevel)
                        LoadLevelEditor(displayModel);
                    else
                        LoadSourceEditor(displayModel);
                }
                finally
                {
                    _loadingEditor = false;
                }

                // Runs after the flag is cleared and after the editor has picked the scope,
                // because shading depends on whether a level is selected and what it overrides.
                UpdateFieldOverrideAdornments();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error detecting properties for model");
                // Detection failures reach the user as a message box with the exception text; the
                // editor may be left partly filled.
                MessageBox.Show(LocalizationHelper.GetFormattedString("PropertyMapping_DetectionError", ex.Message),
                    LocalizationHelper.GetString("Error_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Source scope: a saved config valid for the current culture is only displayed, not
        /// staged. A missing config, or one saved under another culture, is auto-detected and
        /// staged, so it becomes a draft change and lands in the cache.
        /// </summary>
        private void LoadSourceEditor(string displayModel)
        {
            bool needsDetection = false;

            // Before falling back to the automatic guess, check whether a
            // previously-saved configuration exists for the current model.
            if (_propertyMappingConfigs != null &&
                _propertyMappingConfigs.TryGetValue(_currentModelFileName, out var savedConfig))
            {
                // IsValidForCurrentCulture compares the culture stored with the config against the
                // one running now; a mismatch goes to re-detection.
                if (savedConfig.IsValidForCurrentCulture())
                {
                    ApplyPropertyMappingToUI(savedConfig);
                    Logger.Info("Loaded saved configuration for model: {ModelFile}", _currentModelFileName);
                    CurrentModelTextBlock.Text = LocalizationHelper.GetFormattedString(
                        "PropertyMapping_ConfiguringBaseStatus", displayModel);
                }
                else
                {
                    // Saved config is from a different culture than the one
                    // we're running under now. The auto-detection below knows how
                    // to recognise the current culture's spelling, so use
                    // that instead of replaying localized keywords the
                    // current model can't satisfy.
                    Logger.Warn("Saved config for model {ModelFile} is from a different culture ({SavedCulture} vs current {CurrentCulture}). Re-detecting...",
                        _currentModelFileName,
                        savedConfig.CultureName ?? "unknown",
                        System.Globalization.CultureInfo.CurrentCulture.Name);
                    needsDetection = true;
                }
            }
            else
            {
                needsDetection = true;
            }

            if (needsDetection)
            {
                // Auto-detection works from the whole-document property catalog and the current
                // file name.
                var autoConfig = PropertyMappingManager.AutoDetectConfiguration(_availableProperties, _currentModelFileName);
                // Staged before it is shown, so the draft, cache file and Save button state
                // already reflect the detected mapping when the combos update.
                StageElementConfig(autoConfig);
                ApplyPropertyMappingToUI(autoConfig);
                Logger.Info("Auto-detected new configuration for model: {ModelFile}", _currentModelFileName);
                CurrentModelTextBlock.Text = LocalizationHelper.GetFormattedString(
                    "PropertyMapping_AutoDetectedStatus", displayModel);
            }
        }

        /// <summary>
        /// Level scope: shows the effective config for the source and level, or a blank default
        /// when nothing resolves. Nothing is staged here, so viewing a level creates no override.
        /// </summary>
        private void LoadLevelEditor(string displayLevel)
        {
            // Load the effective config, else a fresh one, then seed the dropdowns.
            var config = _elementDraft.Resolve(_currentModelFileName, _currentLevelName)
                ?? PropertyMappingConfig.CreateDefault(_currentModelFileName);
            ApplyPropertyMappingToUI(config);

            // Label fallback chain: tree display name, then the file's base name, then the raw
            // file name.
            string displaySource = _selectedSource?.DisplayName
                ?? DisplayFromFileName(_currentModelFileName)
                ?? _currentModelFileName;
            CurrentModelTextBlock.Text = LocalizationHelper.GetFormattedString(
                "PropertyMapping_ConfiguringLevelStatus", displayLevel, displaySource);
        }

        /// <summary>
        /// Build the model tree grouped into <see cref="ModelTreeSource"/> rows with their
        /// <see cref="ModelTreeLevel"/> children. Sources are de-duplicated by
        /// <see cref="ModelTreeSource.SourceId"/>.
        /// </summary>
        private List<ModelTreeSource> BuildModelTree()
        {
            // No document gives an empty tree, and PopulateModelFileDropdown then disables the
            // tree view.
            var result = new List<ModelTreeSource>();
            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null) return result;

            foreach (ContextModelPublishService.ContextSourceModel entry in ContextModelPublishService.EnumerateSourceModels(doc))
            {
                string sourceId = NavisworksAssignmentContext.GetSourceIdentity(entry.Root);
                // A second entry with an identity already present is skipped, so the first one
                // enumerated supplies the file name, display name and root.
                if (result.Any(s => s.SourceId == sourceId)) continue;

                var source = new ModelTreeSource
                {
                    SourceId = sourceId,
                    SourceFileName = PropertyMappingManager.GetModelFileName(entry.Root) ?? entry.Name,
                    DisplayName = entry.Name,
                    RootItem = entry.Root
                };

                foreach (ModelItem child in entry.Root.Children)
                {
                    // Children without a level identity are not shown as levels.
                    string levelIdentity = NavisworksAssignmentContext.GetLevelIdentity(child);
                    if (string.IsNullOrWhiteSpace(levelIdentity)) continue;
                    source.Levels.Add(new ModelTreeLevel
                    {
                        SourceId = sourceId,
                        LevelIdentity = levelIdentity,
                        SourceFileName = source.SourceFileName,
                        DisplayName = child.DisplayName,
                        ShortName = child.DisplayName,
                        RootItem = child,
                        HasOverride = _elementDraft.GetLevel(source.SourceFileName, child.DisplayName) != null,
                    });
                }

                // Recomputed once all levels are added, so the source row reflects whether any
                // level has an override.
                source.RefreshHasAnyOverride();
                result.Add(source);
            }

            // Sorted by display name with the default string comparer.
            return result.OrderBy(s => s.DisplayName).ToList();
        }

        /// <summary>
        /// All source rows flattened into a simple selection list (e.g. for the
        /// "apply to other models" dialog).
        /// </summary>
        private List<ModelSelectionItem> GetSourceSelectionItems()
        {
            // An unbuilt tree yields an empty list.
            return (_modelTree ?? new List<ModelTreeSource>())
                .Select(s => new ModelSelectionItem { DisplayName = s.DisplayName, SourceFileName = s.SourceFileName })
                .ToList();
        }

        /// <summary>
        /// Derive a friendly label from a source file name: the file's base name.
        /// </summary>
        private static string DisplayFromFileName(string fileOrName)
        {
            // Example: "Tower-ARC.nwc" gives "Tower-ARC". A blank base name, or a path that makes
            // Path throw, returns the input unchanged; blank input returns null.
            if (string.IsNullOrWhiteSpace(fileOrName)) return null;
            try
            {
                var baseName = Path.GetFileNameWithoutExtension(fileOrName);
                return string.IsNullOrWhiteSpace(baseName) ? fileOrName : baseName;
            }
            catch
            {
                return fileOrName;
            }
        }

        /// <summary>
        /// COM-safe ModelItem.DisplayName read. A stale COM wrapper can throw when
        /// DisplayName is accessed — returning null avoids that cascading failure.
        /// </summary>
        private static string SafeItemDisplayName(ModelItem item)
        {
            // Empty names are also returned as null, so callers need only one check.
            try { return string.IsNullOrEmpty(item?.DisplayName) ? null : item.DisplayName; }
            catch { return null; }
        }

        /// <summary>
        /// Auto-detect and stage mappings for sources that have none, or only one saved
        /// under a different culture, then refresh every source's mapping badge.
        /// </summary>
        private void AutoMapUnmappedSources()
        {
            // Needs the tree, since only sources listed in it are auto-mapped.
            if (_modelTree == null || _modelTree.Count == 0) return;
            try
            {
                // Reads the document catalog when it has not been read yet; still empty means
                // there is nothing to detect against.
                if (_availableProperties == null || _availableProperties.Count == 0)
                    _availableProperties = PropertyMappingManager.GetAvailablePropertiesFromDocument(10);
                if (_availableProperties == null || _availableProperties.Count == 0)
                    return;  // no readable metadata anywhere

                // Configs currently in the element draft, including staged ones.
                var allConfigs = _elementDraft.Configs;
                foreach (var source in _modelTree)
                {
                    string fileName = source.SourceFileName;
                    if (string.IsNullOrWhiteSpace(fileName)) continue;
                    allConfigs.TryGetValue(fileName, out var cfg);

                    // Same rule as LoadSourceEditor: a source with no config, or one from another
                    // culture, is re-detected.
                    bool needsDetection = cfg == null || !cfg.IsValidForCurrentCulture();
                    if (needsDetection)
                    {
                        var autoConfig = PropertyMappingManager.AutoDetectConfiguration(
                            _availableProperties, fileName);
                        // Only a detected config that passes IsValid is staged; a source without
                        // one stays unmapped and shows that on its badge.
                        if (autoConfig != null && autoConfig.IsValid())
                        {
                            StageElementConfig(autoConfig);
                            Logger.Info("Auto-mapped source on load: {Source}", fileName);
                        }
                    }
                }

                // The mirror and the badges are refreshed once, after every source has been
                // staged.
                _propertyMappingConfigs = _elementDraft.Configs;
                // Refresh badges for all sources so unmapped ones show warning state.
                foreach (var source in _modelTree)
                    ApplyMappingStatus(source, _propertyMappingConfigs);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error auto-mapping unmapped sources");
            }
        }

        private void RefreshSourceMappingStatus(ModelTreeSource source)
        {
            if (source == null) return;
            // Badge state comes from the element draft's configs, not from the saved files.
            ApplyMappingStatus(source, _elementDraft.Configs);
        }

        /// <summary>
        /// Badge a source and each of its levels as mapped / unmapped. A level with no
        /// entry of its own inherits the source entry.
        /// </summary>
        private static void ApplyMappingStatus(ModelTreeSource source,
            Dictionary<string, PropertyMappingConfig> allConfigs)
        {
            if (source == null || allConfigs == null) return;
            // A null file name is looked up as an empty string, because Dictionary throws on a
            // null key.
            allConfigs.TryGetValue(source.SourceFileName ?? string.Empty, out var sourceCfg);
            source.IsMapped = sourceCfg != null && sourceCfg.IsValid();
            foreach (var child in source.Levels)
            {
                PropertyMappingConfig levelCfg = null;
                // Level overrides sit inside the source config, keyed by level display name; a
                // missing override leaves levelCfg null.
                sourceCfg?.LevelOverrides?.TryGetValue(child.DisplayName, out levelCfg);
                // The resolver combines the source config with the level override, and the level
                // is badged from that combined result.
                var effective = PropertyMappingResolver.Resolve(sourceCfg, levelCfg);
                child.IsMapped = effective != null && effective.IsValid();
            }
        }

        /// <summary>
        /// Handles property ComboBox selection changes to update configuration immediately
        /// </summary>
        private void PropertyMappingComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Combo fills during editor loads must not count as user mappings.
            if (_loadingEditor) return;
            if (sender is ComboBox propertyComboBox)
            {
                // Both the property and its category must be selected strings; otherwise nothing
                // is staged.
                var selectedProperty = propertyComboBox.SelectedItem as string;
                if (selectedProperty != null)
                {
                    var categoryComboBox = FindAssociatedCategoryComboBox(propertyComboBox);
                    if (categoryComboBox != null)
                    {
                        var selectedCategory = categoryComboBox.SelectedItem as string;
                        if (selectedCategory != null)
                        {
                            SetFieldMapping(propertyComboBox.Name, new PropertyIdentifier(selectedCategory, selectedProperty));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Write a field mapping to the correct scope: the level override while a level is
        /// selected (the base is left untouched), otherwise the base config (pushed to every
        /// level as the fallback). This keeps a level edit from overwriting the source.
        /// </summary>
        private void SetFieldMapping(string propertyComboBoxName, PropertyIdentifier propertyIdentifier)
        {
            // A level edit changes only that level's override, built from a clone of the existing
            // override or a blank default. The clone keeps the change off the object GetLevel
            // returned until it is staged.
            if (!string.IsNullOrWhiteSpace(_currentLevelName))
            {
                var over = _elementDraft.GetLevel(_currentModelFileName, _currentLevelName)?.Clone()
                           ?? PropertyMappingConfig.CreateDefault(_currentModelFileName);
                ApplyIdentifierToField(over, propertyComboBoxName, propertyIdentifier);
                // Staging writes the draft and the cache; the selected level's override badge is
                // then refreshed.
                StageElementLevel(_currentModelFileName, _currentLevelName, over);
                RefreshCurrentLevelOverrideState();
                Logger.Debug("Level override changed for {Source}/{Level}: {Field} -> {Cat}/{Prop}",
                    _currentModelFileName, _currentLevelName, propertyComboBoxName,
                    propertyIdentifier?.Category, propertyIdentifier?.Property);
            }
            else
            {
                // Source scope edits the config object held in _propertyMappingConfigs in place
                // and then stages it.
                var config = GetCurrentModelConfig();
                ApplyIdentifierToField(config, propertyComboBoxName, propertyIdentifier);
                StageElementConfig(config);
                Logger.Debug("Base mapping changed for {Source}: {Field} -> {Cat}/{Prop}",
                    _currentModelFileName, propertyComboBoxName, propertyIdentifier?.Category, propertyIdentifier?.Property);
            }
            // For both scopes: refresh badges, raise MappingChanged, and re-shade inherited
            // fields.
            RefreshSourceMappingStatus(_selectedSource);
            UpdateButtonStates();
            UpdateFieldOverrideAdornments();
        }

        /// <summary>
        /// Fields are chosen by the property combo's Name; an unrecognized name leaves the config
        /// unchanged. The reset buttons rely on this, since their Tag must hold the property
        /// combo's name.
        /// </summary>
        private static void ApplyIdentifierToField(PropertyMappingConfig config, string propertyComboBoxName, PropertyIdentifier id)
        {
            switch (propertyComboBoxName)
            {
                case "NamePropertyComboBox": config.SetNameIdentifier(id); break;
                case "ElementIdPropertyComboBox": config.SetElementIdIdentifier(id); break;
                case "CategoryPropertyComboBox": config.SetCategoryIdentifier(id); break;
                case "LayerLevelPropertyComboBox": config.SetLayerLevelIdentifier(id); break;
                case "TypePropertyComboBox": config.SetTypeIdentifier(id); break;
                case "DisciplinePropertyComboBox": config.SetDisciplineIdentifier(id); break;
            }
        }

        /// <summary>
        /// Finds the category ComboBox associated with a property ComboBox
        /// </summary>
        private ComboBox FindAssociatedCategoryComboBox(ComboBox propertyComboBox)
        {
            // Maps each of the six property combos to its category combo by control name; other
            // names return null and the caller does nothing.
            switch (propertyComboBox.Name)
            {
                case "NamePropertyComboBox":
                    return NameCategoryComboBox;
                case "ElementIdPropertyComboBox":
                    return ElementIdCategoryComboBox;
                case "CategoryPropertyComboBox":
                    return CategoryCategoryComboBox;
                case "LayerLevelPropertyComboBox":
                    return LayerLevelCategoryComboBox;
                case "TypePropertyComboBox":
                    return TypeCategoryComboBox;
                case "DisciplinePropertyComboBox":
                    return DisciplineCategoryComboBox;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Handles category ComboBox selection changes to populate corresponding property ComboBox
        /// </summary>
        private void PropertyCategoryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Filling the property list does not stage anything, so this handler does not check
            // _loadingEditor.
            if (sender is ComboBox categoryComboBox)
            {
                var selectedCategory = categoryComboBox.SelectedItem as string;
                if (selectedCategory != null)
                {
                    // Find the corresponding property ComboBox based on naming convention
                    ComboBox propertyComboBox = FindAssociatedPropertyComboBox(categoryComboBox);

                    // A category missing from the catalog empties and disables the property
                    // picker, so no property can be picked under it.
                    if (propertyComboBox != null && _availableProperties.TryGetValue(selectedCategory, out var properties))
                    {
                        propertyComboBox.ItemsSource = properties;
                        propertyComboBox.IsEnabled = true;
                    }
                    else if (propertyComboBox != null)
                    {
                        propertyComboBox.ItemsSource = null;
                        propertyComboBox.IsEnabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the property ComboBox associated with a category ComboBox
        /// </summary>
        private ComboBox FindAssociatedPropertyComboBox(ComboBox categoryComboBox)
        {
            // Inverse of FindAssociatedCategoryComboBox for the six category combos.
            switch (categoryComboBox.Name)
            {
                case "NameCategoryComboBox":
                    return NamePropertyComboBox;
                case "ElementIdCategoryComboBox":
                    return ElementIdPropertyComboBox;
                case "CategoryCategoryComboBox":
                    return CategoryPropertyComboBox;
                case "LayerLevelCategoryComboBox":
                    return LayerLevelPropertyComboBox;
                case "TypeCategoryComboBox":
                    return TypePropertyComboBox;
                case "DisciplineCategoryComboBox":
                    return DisciplinePropertyComboBox;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Handles when user manually types into property ComboBox (for editable ComboBoxes)
        /// </summary>
        private void PropertyMappingComboBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Reads Text rather than SelectedItem, so a typed property name that is not in the
            // list can still be mapped.
            if (_loadingEditor) return;
            if (sender is ComboBox propertyComboBox)
            {
                var typedProperty = propertyComboBox.Text;
                if (!string.IsNullOrWhiteSpace(typedProperty))
                {
                    var categoryComboBox = FindAssociatedCategoryComboBox(propertyComboBox);
                    if (categoryComboBox != null)
                    {
                        var selectedCategory = categoryComboBox.Text;
                        if (!string.IsNullOrWhiteSpace(selectedCategory))
                        {
                            // The category also comes from its combo's Text.
                            var typedIdentifier = new PropertyIdentifier(selectedCategory, typedProperty);
                            // The combo shows the field's effective value (at a level, the inherited
                            // one), so leaving it unchanged stages nothing.
                            var effective = _elementDraft.Resolve(_currentModelFileName, _currentLevelName);
                            var edited = effective.Clone();
                            ApplyIdentifierToField(edited, propertyComboBox.Name, typedIdentifier);
                            // Compares serialized JSON to detect a real change. Example: a level
                            // inheriting a Name mapping loses focus with the same text, both
                            // serializations match, and no level override is created.
                            if (JsonConvert.SerializeObject(edited) == JsonConvert.SerializeObject(effective)) return;
                            // A real change goes through the same scope rules as a picked value.
                            SetFieldMapping(propertyComboBox.Name, typedIdentifier);
                        }
                    }
                }
            }
        }

        // ---- Inheritance UX: per-field reset-to-inherit + inherited styling ----

        /// <summary>Clear a single field from the level override so it inherits from the source.</summary>
        private void ResetFieldOverride_Click(object sender, RoutedEventArgs e)
        {
            // Only level scope has overrides to reset.
            if (string.IsNullOrWhiteSpace(_currentLevelName)) return;
            // The clicked element's Tag must be the property combo name of its field.
            if (!(sender is FrameworkElement fe && fe.Tag is string fieldName)) return;

            var over = _elementDraft.GetLevel(_currentModelFileName, _currentLevelName)?.Clone();
            // A level without an override has nothing to reset.
            if (over == null) return;

            // An empty identifier clears the field, so FieldIsSet treats it as not overridden and
            // resolution falls back to the source.
            ApplyIdentifierToField(over, fieldName, new PropertyIdentifier()); // clear the field
            StageElementLevel(_currentModelFileName, _currentLevelName, over);
            RefreshCurrentLevelOverrideState();

            // Re-render the levels so the cleared field falls back to the source value.
            _loadingEditor = true;
            // The editor re-renders under _loadingEditor, so the inherited values it selects are
            // not staged back as overrides.
            try { LoadLevelEditor(_selectedLevel?.ShortName ?? _currentLevelName); }
            finally { _loadingEditor = false; }

            RefreshSourceMappingStatus(_selectedSource);
            UpdateButtonStates();
            UpdateFieldOverrideAdornments();
        }

        private void RefreshCurrentLevelOverrideState()
        {
            // Only a selected level carries an override badge.
            if (_selectedLevel == null) return;
            // HasOverride follows whether the element draft still holds an override for this
            // level; the parent source is then recomputed.
            _selectedLevel.HasOverride =
                _elementDraft.GetLevel(_currentModelFileName, _currentLevelName) != null;
            _selectedSource?.RefreshHasAnyOverride();
        }

        /// <summary>The (comboBox, resetButton) pairs, one per mapped field.</summary>
        private IEnumerable<(ComboBox combo, Control resetButton)> FieldRows()
        {
            // One pair per mapped field, in the order the editor shows them.
            yield return (NamePropertyComboBox, NameResetButton);
            yield return (ElementIdPropertyComboBox, ElementIdResetButton);
            yield return (CategoryPropertyComboBox, CategoryResetButton);
            yield return (LayerLevelPropertyComboBox, LayerLevelResetButton);
            yield return (TypePropertyComboBox, TypeResetButton);
            yield return (DisciplinePropertyComboBox, DisciplineResetButton);
        }

        /// <summary>
        /// While a level is selected, shade inherited fields and show a reset arrow only on
        /// fields the level actually overrides. Always shows "Apply to other models": when the
        /// tree is at source level it applies the configuration to other sources (models); once
        /// a level is selected it applies the configuration to other levels within this source.
        /// </summary>
        private void UpdateFieldOverrideAdornments()
        {
            bool atLevel = !string.IsNullOrWhiteSpace(_currentLevelName);
            // Overrides only exist at level scope; at source scope over stays null.
            var over = atLevel ? _elementDraft.GetLevel(_currentModelFileName, _currentLevelName) : null;

            // "Apply to other models" is relevant at BOTH source and level.
            if (applyToOtherModelsButton != null)
                applyToOtherModelsButton.Visibility = Visibility.Visible;

            foreach (var (combo, resetButton) in FieldRows())
            {
                // A missing control is skipped.
                if (combo == null) continue;
                // A field counts as overridden only when the level override holds a non-empty
                // identifier for it.
                bool overridden = atLevel && FieldIsSet(over, combo.Name);
                if (atLevel && !overridden)
                {
                    // Inherited fields are drawn gray and italic with an explanatory tooltip.
                    combo.Foreground = Brushes.Gray;
                    combo.FontStyle = FontStyles.Italic;
                    combo.ToolTip = LocalizationHelper.GetString("PropertyMapping_InheritedTooltip");
                }
                else
                {
                    // ClearValue removes the local values, so the combo's normal style applies
                    // again.
                    combo.ClearValue(Control.ForegroundProperty);
                    combo.ClearValue(Control.FontStyleProperty);
                }
                // Reset appears only on overridden fields, and is hidden for every field at source
                // scope.
                if (resetButton != null)
                    resetButton.Visibility = overridden ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private static bool FieldIsSet(PropertyMappingConfig over, string propertyComboBoxName)
        {
            if (over == null) return false;
            var id = propertyComboBoxName switch
            {
                "NamePropertyComboBox" => over.GetNameIdentifier(),
                "ElementIdPropertyComboBox" => over.GetElementIdIdentifier(),
                "CategoryPropertyComboBox" => over.GetCategoryIdentifier(),
                "LayerLevelPropertyComboBox" => over.GetLayerLevelIdentifier(),
                "TypePropertyComboBox" => over.GetTypeIdentifier(),
                "DisciplinePropertyComboBox" => over.GetDisciplineIdentifier(),
                _ => null
            };
            // A missing override, an unknown combo name, or an empty identifier all count as not
            // set.
            return id != null && !id.IsEmpty();
        }

        /// <summary>
        /// Populate all mapping ComboBoxes with detected categories
        /// </summary>
        private void PopulatePropertyMappingDropDowns()
        {
            // Same filling as PopulatePropertyMappingComboBoxes, taken from the
            // _availableProperties field instead of a parameter.
            var categoryComboBoxes = new[]
            {
                NameCategoryComboBox,
                ElementIdCategoryComboBox,
                CategoryCategoryComboBox,
                LayerLevelCategoryComboBox,
                TypeCategoryComboBox,
                DisciplineCategoryComboBox
            };

            // Populate categories
            var categories = _availableProperties?.Keys.OrderBy(k => k).ToList() ?? new List<string>();
            foreach (var comboBox in categoryComboBoxes)
            {
                comboBox.ItemsSource = categories;
            }

            // Clear property ComboBoxes
            var propertyComboBoxes = new[]
            {
                NamePropertyComboBox,
                ElementIdPropertyComboBox,
                CategoryPropertyComboBox,
                LayerLevelPropertyComboBox,
                TypePropertyComboBox,
                DisciplinePropertyComboBox
            };

            foreach (var comboBox in propertyComboBoxes)
            {
                comboBox.ItemsSource = null;
                comboBox.IsEnabled = false;
            }
        }

        /// <summary>
        /// Populate all mapping ComboBoxes with detected categories
        /// </summary>
        private void PopulatePropertyMappingComboBoxes(Dictionary<string, List<string>> propertiesByCategory)
        {
            // Every category combo gets the same sorted list instance; a null catalog gives empty
            // lists.
            var categoryComboBoxes = new[]
            {
                NameCategoryComboBox,
                ElementIdCategoryComboBox,
                CategoryCategoryComboBox,
                LayerLevelCategoryComboBox,
                TypeCategoryComboBox,
                DisciplineCategoryComboBox
            };

            // Populate categories
            var categories = propertiesByCategory?.Keys.OrderBy(k => k).ToList() ?? new List<string>();
            foreach (var comboBox in categoryComboBoxes)
            {
                comboBox.ItemsSource = categories;
            }

            // Clear property ComboBoxes
            var propertyComboBoxes = new[]
            {
                NamePropertyComboBox,
                ElementIdPropertyComboBox,
                CategoryPropertyComboBox,
                LayerLevelPropertyComboBox,
                TypePropertyComboBox,
                DisciplinePropertyComboBox
            };

            // Property lists are cleared and disabled until a category is chosen or a config is
            // applied.
            foreach (var comboBox in propertyComboBoxes)
            {
                comboBox.ItemsSource = null;
                comboBox.IsEnabled = false;
            }
        }

        /// <summary>
        /// Apply existing property mapping configuration to UI ComboBoxes
        /// </summary>
        private void ApplyPropertyMappingToUI(IxlaZo.Shared.Models.PropertyMappingConfig config)
        {
            // A null config leaves all combos as they are.
            if (config == null) return;

            // Set each mapping ComboBox
            ApplyPropertyToComboBoxes(config.GetNameIdentifier(), NameCategoryComboBox, NamePropertyComboBox);
            ApplyPropertyToComboBoxes(config.GetElementIdIdentifier(), ElementIdCategoryComboBox, ElementIdPropertyComboBox);
            ApplyPropertyToComboBoxes(config.GetCategoryIdentifier(), CategoryCategoryComboBox, CategoryPropertyComboBox);
            ApplyPropertyToComboBoxes(config.GetLayerLevelIdentifier(), LayerLevelCategoryComboBox, LayerLevelPropertyComboBox);
            ApplyPropertyToComboBoxes(config.GetTypeIdentifier(), TypeCategoryComboBox, TypePropertyComboBox);
            ApplyPropertyToComboBoxes(config.GetDisciplineIdentifier(), DisciplineCategoryComboBox, DisciplinePropertyComboBox);
        }

        /// <summary>
        /// Apply a single property identifier to its corresponding category and property ComboBoxes
        /// </summary>
        private void ApplyPropertyToComboBoxes(PropertyIdentifier propertyIdentifier, ComboBox categoryComboBox, ComboBox propertyComboBox)
        {
            // A missing or invalid identifier clears both selections and disables the property
            // combo, so the field shows as unmapped.
            if (propertyIdentifier == null || !propertyIdentifier.IsValid())
            {
                categoryComboBox.SelectedIndex = -1;
                propertyComboBox.SelectedIndex = -1;
                propertyComboBox.IsEnabled = false;
                return;
            }

            // Set the category selection
            categoryComboBox.SelectedItem = propertyIdentifier.Category;

            // Populate and select the corresponding property
            if (_availableProperties.TryGetValue(propertyIdentifier.Category, out var properties))
            {
                // The property list is loaded before the property is selected, because
                // SelectedItem only takes an item present in ItemsSource. A category missing from
                // the catalog skips this and leaves the property combo as it was.
                propertyComboBox.ItemsSource = properties;
                propertyComboBox.IsEnabled = true;
                propertyComboBox.SelectedItem = propertyIdentifier.Property;
            }
        }

        /// <summary>
        /// Get or create property mapping configuration for the current model
        /// </summary>
        private PropertyMappingConfig GetCurrentModelConfig()
        {
            // Without a model a throwaway default is returned and nothing is stored.
            if (string.IsNullOrWhiteSpace(_currentModelFileName))
            {
                Logger.Warn("No current model file name set");
                return PropertyMappingConfig.CreateDefault(string.Empty);
            }

            if (_propertyMappingConfigs == null)
            {
                _propertyMappingConfigs = new Dictionary<string, PropertyMappingConfig>();
            }

            // The first request for a model stores a default, and later edits change that stored
            // object in place.
            if (!_propertyMappingConfigs.TryGetValue(_currentModelFileName, out var config))
            {
                config = PropertyMappingConfig.CreateDefault(_currentModelFileName);
                _propertyMappingConfigs[_currentModelFileName] = config;
            }

            return config;
        }

        /// <summary>
        /// Checks if all required properties are mapped for every source model
        /// </summary>
        public bool AreAllRequiredPropertiesMapped()
        {
            // Checks the active document's confirmed state through the static check; the discarded
            // out value is the first unmapped source name.
            return AreAllModelsMapped(out _);
        }

        /// <summary>
        /// Updates button states based on mapping completeness
        /// </summary>
        private void UpdateButtonStates()
        {
            // Only raises MappingChanged; hosts recompute the state by calling
            // AreAllRequiredPropertiesMapped.
            MappingChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Extract property identifier from category and property ComboBoxes
        /// </summary>
        private PropertyIdentifier GetPropertyIdentifierFromComboBoxes(ComboBox categoryComboBox, ComboBox propertyComboBox)
        {
            var category = categoryComboBox?.SelectedItem as string;
            var property = propertyComboBox?.SelectedItem as string;

            // Both a category and a property are needed; otherwise the result is null.
            if (!string.IsNullOrWhiteSpace(category) && !string.IsNullOrWhiteSpace(property))
            {
                return new PropertyIdentifier(category, property);
            }

            return null;
        }

        /// <summary>
        /// Load existing property mapping configurations from saved files
        /// </summary>
        private void LoadPropertyMappingConfiguration()
        {
            try
            {
                Logger.Debug("Loading saved property mapping configurations");

                // Starts a new element draft from every saved config, discarding any earlier
                // in-memory draft.
                _elementDraft = new MappingElementDraft(PropertyMappingManager.LoadAllConfigs());
                _propertyMappingConfigs = _elementDraft.Configs;
                Logger.Info("Loaded {Count} property mapping configuration(s)", _propertyMappingConfigs.Count);
                // Building and selecting the tree needs the draft above, because tree rows read
                // override state from it.
                PopulateModelFileDropdown();
            }
            catch (Exception ex)
            {
                // On failure _elementDraft can remain null, and methods that read it will throw
                // into their own handlers.
                Logger.Error(ex, "Error loading property mapping configurations");
            }
        }

        /// <summary>
        /// Populate the model tree. Preserves the selected source/level across reloads when
        /// the federation still contains it, otherwise selects the first source.
        /// </summary>
        private void PopulateModelFileDropdown()
        {
            try
            {
                _modelTree = BuildModelTree();

                if (_modelTree.Count > 0)
                {
                    ModelTreeView.ItemsSource = _modelTree;
                    ModelTreeView.IsEnabled = true;

                    object preferred = null;
                    // Keeps the previous selection when the rebuilt tree still contains it
                    // (case-insensitive). A vanished level falls back to its source.
                    if (!string.IsNullOrWhiteSpace(_currentModelFileName))
                    {
                        var src = _modelTree.FirstOrDefault(s => string.Equals(s.SourceFileName, _currentModelFileName, StringComparison.OrdinalIgnoreCase));
                        if (src != null)
                        {
                            preferred = !string.IsNullOrWhiteSpace(_currentLevelName)
                                ? (object)(src.Levels.FirstOrDefault(l => string.Equals(l.DisplayName, _currentLevelName, StringComparison.OrdinalIgnoreCase)) ?? (object)src)
                                : src;
                        }
                    }
                    // No explicit node preselected: start on the FIRST model, not its
                    // first level.
                    var toSelect = preferred ?? (object)_modelTree[0];

                    // Programmatic selection, not navigation: suppress the
                    // reload handler for the focus operation and ignore a
                    // tree-update failure; the selection is applied explicitly below.
                    _suppressTreeReload = true;
                    // The inner catch ignores container lookup failures; the finally clears the
                    // suppression flag whatever happens.
                    try { try { SelectNativeTreeItem(toSelect); } catch { } }
                    finally { _suppressTreeReload = false; }
                    // Applied once, explicitly, after suppression ends, so the editors load
                    // exactly for the chosen node.
                    ApplyTreeSelection(toSelect);

                    Logger.Debug("Populated model tree with {Count} source(s)", _modelTree.Count);
                }
                else
                {
                    // An empty federation leaves the tree disabled and unbound.
                    ModelTreeView.ItemsSource = null;
                    ModelTreeView.IsEnabled = false;
                    Logger.Debug("No model files found to populate tree");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error populating model tree");
            }
        }

        /// <summary>
        /// Handle the "Apply to other models" button click. The recipients list depends on
        /// what is currently selected:
        ///  - source: other source files (models).
        ///  - level: other levels within this same source.
        /// </summary>
        private void ApplyToOtherModelsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Level: copy this level's override to other levels in THIS model.
                if (!string.IsNullOrWhiteSpace(_currentLevelName))
                {
                    // At a level the action copies that level's override within the same source.
                    ApplyLevelOverrideToOtherLevels();
                    return;
                }

                var sample = new ModelSelectionItem
                {
                    SourceFileName = _currentModelFileName,
                    DisplayName = _selectedSource?.DisplayName ?? DisplayFromFileName(_currentModelFileName) ?? _currentModelFileName
                };

                // Needs at least a file name or a display name to describe the source.
                if (string.IsNullOrWhiteSpace(sample.SourceFileName) && string.IsNullOrWhiteSpace(sample.DisplayName))
                {
                    MessageBox.Show(LocalizationHelper.GetString("ApplyToOtherModels_SelectModelFirst"),
                        LocalizationHelper.GetString("ApplyToOtherModels_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // May create and store a blank config for the current model; an empty one has
                // nothing worth copying.
                var currentConfig = GetCurrentModelConfig();
                if (currentConfig.IsEmpty())
                {
                    MessageBox.Show(LocalizationHelper.GetString("ApplyToOtherModels_ConfigurationEmpty"),
                        LocalizationHelper.GetString("ApplyToOtherModels_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var sourceModels = GetSourceSelectionItems();
                // Targets exclude any source matching the current one by file name or by display
                // name, case-insensitively.
                var otherModels = sourceModels
                    ?.Where(m => !string.Equals(m.SourceFileName, sample.SourceFileName, StringComparison.OrdinalIgnoreCase) &&
                                 !string.Equals(m.DisplayName, sample.DisplayName, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (otherModels == null || otherModels.Count == 0)
                {
                    MessageBox.Show(LocalizationHelper.GetString("ApplyToOtherModels_NoOtherModels"),
                        LocalizationHelper.GetString("ApplyToOtherModels_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The dialog is owned by the host window so it stays in front of it.
                var dialog = new ApplyToOtherModelsDialog(sample.DisplayName, otherModels)
                {
                    Owner = Window.GetWindow(this)
                };

                if (dialog.ShowDialog() == true)
                {
                    var selectedModels = dialog.SelectedModels;
                    if (selectedModels == null || selectedModels.Count == 0)
                    {
                        MessageBox.Show(LocalizationHelper.GetString("ApplyToOtherModels_NoModelsSelected"),
                            LocalizationHelper.GetString("ApplyToOtherModels_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    int appliedCount = 0;
                    foreach (var targetModelFileName in selectedModels)
                    {
                        // Each target gets its own clone with its file name and the current
                        // culture, so IsValidForCurrentCulture accepts it under this culture.
                        var configCopy = currentConfig.Clone();
                        configCopy.ModelFileName = targetModelFileName;
                        configCopy.CultureName = System.Globalization.CultureInfo.CurrentCulture.Name;

                        // Targets are staged one by one, and each call rewrites the cache file.
                        StageElementConfig(configCopy);
                        appliedCount++;

                        Logger.Info("Applied configuration to model: {ModelFile}", targetModelFileName);
                    }

                    // Badges are refreshed for all sources once every target is staged.
                    _propertyMappingConfigs = _elementDraft.Configs;
                    // Refresh every source's badge so the targets show their new state.
                    if (_modelTree != null)
                        foreach (var source in _modelTree)
                            ApplyMappingStatus(source, _propertyMappingConfigs);

                    UpdateButtonStates();
                    // The localized message takes the applied count as {0}.
                    MessageBox.Show(string.Format(LocalizationHelper.GetString("ApplyToOtherModels_SuccessMessage"), appliedCount),
                        LocalizationHelper.GetString("ApplyToOtherModels_Title"), MessageBoxButton.OK, MessageBoxImage.Information);

                    Logger.Info("Configuration applied from {SourceModel} to {Count} other model(s)", _currentModelFileName, appliedCount);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error applying configuration to other models");
                MessageBox.Show(LocalizationHelper.GetString("ApplyToOtherModels_ErrorMessage"),
                    LocalizationHelper.GetString("ApplyToOtherModels_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copy this level's override to other levels within THIS source.
        /// </summary>
        private void ApplyLevelOverrideToOtherLevels()
        {
            // The current level's override; it may be null when the level only inherits.
            var current = _elementDraft.GetLevel(_currentModelFileName, _currentLevelName);

            // Candidate levels are the selected source's other levels, compared by display name
            // case-insensitively.
            var others = _selectedSource?.Levels?
                .Where(l => !string.Equals(l.DisplayName, _currentLevelName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (others == null || others.Count == 0)
            {
                MessageBox.Show(LocalizationHelper.GetString("ApplyToOtherModels_NoOtherLevels"),
                    LocalizationHelper.GetString("ApplyToOtherModels_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Reuse the dialog: each level is one row (SourceFileName = key, DisplayName = label).
            var sampleItems = others.Select(l => new ModelSelectionItem
            {
                SourceFileName = l.DisplayName,
                DisplayName = l.ShortName ?? l.DisplayName,
            }).ToList();
            var dialog = new ApplyToOtherModelsDialog(
                _selectedLevel?.ShortName ?? _currentLevelName, sampleItems)
            { Owner = Window.GetWindow(this) };

            // Cancel or closing the dialog returns without changes.
            if (!dialog.ShowDialog().GetValueOrDefault()) return;
            var selectedLevels = dialog.SelectedModels;
            if (selectedLevels == null || selectedLevels.Count == 0)
            {
                MessageBox.Show(LocalizationHelper.GetString("ApplyToOtherModels_NoModelsSelected"),
                    LocalizationHelper.GetString("ApplyToOtherModels_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A level with no delta ends up identical to its source, so clear rather than
            // storing a duplicate.
            bool hasDelta = current != null && !current.IsEmpty();
            int applied = 0;
            foreach (string levelKey in selectedLevels)
            {
                // Each target receives its own clone, so later edits to one level do not reach
                // another.
                StageElementLevel(_currentModelFileName, levelKey,
                    hasDelta ? current.Clone() : null);

                var lvl = _selectedSource.Levels.FirstOrDefault(l => string.Equals(l.DisplayName, levelKey, StringComparison.OrdinalIgnoreCase));
                // Badge state is set directly from hasDelta for targets found in the tree.
                if (lvl != null) lvl.HasOverride = hasDelta;
                applied++;
                Logger.Info("Applied level override from {Level} to {Target} under {Source} (hasDelta={HasDelta})",
                    _currentLevelName, levelKey, _currentModelFileName, hasDelta);
            }

            _propertyMappingConfigs = _elementDraft.Configs;
            _selectedSource?.RefreshHasAnyOverride();
            RefreshSourceMappingStatus(_selectedSource);
            UpdateButtonStates();

            // Falls back to a built-in format string when the localized one is missing.
            MessageBox.Show(string.Format(
                    LocalizationHelper.GetString("ApplyToOtherModels_SuccessLevels") ?? "Configuration applied to {0} level(s).",
                    applied),
                LocalizationHelper.GetString("ApplyToOtherModels_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Toggle live preview mode on. While checked, every selection change in the
        /// Navisworks viewport re-extracts the mapped properties of the selected
        /// elements and refreshes the preview grid.
        /// </summary>
        private void PreviewToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            // Preview needs a selected model; the toggle is reset and preview stays off.
            if (string.IsNullOrWhiteSpace(_currentModelFileName))
            {
                MessageBox.Show(
                    LocalizationHelper.GetString("PropertyMapping_NoModelSelectedError") ?? "Please select a model file first.",
                    "IxlaZo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                previewToggleButton.IsChecked = false;
                return;
            }

            // Live mode is on from here; the first extraction runs immediately for whatever is
            // already selected.
            _isLivePreviewActive = true;
            previewToggleButton.Content = LocalizationHelper.GetString("PropertyMapping_StopPreviewButton") ?? "Stop Preview";
            Logger.Info("Live property preview enabled for model: {ModelFile}", _currentModelFileName);

            RunLivePreviewExtraction();
        }

        /// <summary>
        /// Toggle live preview mode off.
        /// </summary>
        private void PreviewToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            // Logs only a real transition, then resets the flag and the label.
            if (_isLivePreviewActive)
                Logger.Info("Live property preview disabled");
            _isLivePreviewActive = false;
            previewToggleButton.Content = LocalizationHelper.GetString("PropertyMapping_PreviewButton") ?? "Preview";
        }

        /// <summary>
        /// Sample the properties of real elements under the selected model so users
        /// can map from values that exist (when properties are missing or their
        /// display names differ - e.g. German "Name" vs "Bezeichnung"). An explicit,
        /// one-shot action - it never extracts while the user is editing, so it cannot
        /// stall the picking they are trying to do.
        /// </summary>
        private void SampleElementsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Sampling needs a selected source or level.
                if (string.IsNullOrWhiteSpace(_currentModelFileName))
                {
                    MessageBox.Show(LocalizationHelper.GetString("PropertyMapping_NoModelSelectedError") ?? "Please select a model first.",
                        "IxlaZo", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                if (doc == null) return;

                // Walk this model's geometry subtree(s) with a bounded reservoir sample -
                // uniform over actual objects, in bounded memory, with an element budget so
                // a huge model never enumerates its entire object subtree. A level node
                // samples that level only; a source node samples across its levels. The
                // sample comes from the selected scope only.
                var roots = GetRootItemsForCurrentNode();

                // Roots come from the selected scope: a level samples that level, a source samples
                // its root or, when unresolved, all its level roots.
                List<ModelItem> sample;
                bool cancelled = false;
                // Navisworks progress is optional: when BeginProgress fails, progress stays null,
                // nothing is reported and sampling cannot be cancelled.
                Autodesk.Navisworks.Api.Progress progress = null;
                try
                {
                    // Show Navisworks' own progress UI.
                    progress = Autodesk.Navisworks.Api.Application.BeginProgress(
                        LocalizationHelper.GetString("PropertyMapping_SamplingProgress")
                        ?? "Sampling model elements…");
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Navisworks progress unavailable; sampling without it");
                }

                try
                {
                    // Progress updates are wrapped so a closed progress UI does not abort
                    // sampling.
                    Action<double> report = f =>
                    {
                        try { progress?.Update(f); } catch { /* UI gone - keep sampling */ }
                    };
                    Func<bool> isCancelled = () => progress != null && progress.IsCanceled;
                    sample = ReservoirSampleGeometry(roots, SampleElementCount, report, isCancelled);
                    // Read again after sampling so a partial sample caused by cancelling is
                    // recognised as such.
                    cancelled = isCancelled();
                }
                finally
                {
                    // EndProgress is called only when BeginProgress succeeded.
                    if (progress != null)
                    {
                        try { Autodesk.Navisworks.Api.Application.EndProgress(); }
                        catch (Exception ex)
                        {
                            Logger.Warn(ex, "Ending the Navisworks progress bar failed");
                        }
                    }
                }

                // A cancelled sample is discarded rather than shown, even if some elements were
                // collected.
                if (cancelled)
                {
                    Logger.Info("Element sampling canceled by user");
                    PropertyPreviewGridView.Visibility = Visibility.Collapsed;
                    PreviewStatusTextBlock.Text = LocalizationHelper.GetString("PropertyMapping_SampleCanceled")
                        ?? "Sampling canceled.";
                    PreviewStatusTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0x00, 0x78, 0xD4));
                    return;
                }

                // Nodes with no geometry are never sampled, so a scope without geometry ends here.
                if (sample.Count == 0)
                {
                    PropertyPreviewGridView.Visibility = Visibility.Collapsed;
                    PreviewStatusTextBlock.Text = LocalizationHelper.GetString("PropertyMapping_SampleNoElements")
                        ?? "No geometry elements were found under the selected model to sample.";
                    PreviewStatusTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0xFF, 0x98, 0x00));
                    return;
                }

                // The sampled elements replace the Navisworks selection, which is what the preview
                // extraction reads.
                var selection = new Autodesk.Navisworks.Api.ModelItemCollection();
                selection.AddRange(sample);
                doc.CurrentSelection.CopyFrom(selection);
                Logger.Info("Sampled {Count} element(s) under {Model} for mapping preview",
                    sample.Count, _currentLevelName ?? _currentModelFileName);

                // Called directly so the grid refreshes whether or not live preview is on.
                RunLivePreviewExtraction();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error sampling elements for preview");
                PropertyPreviewGridView.Visibility = Visibility.Collapsed;
                PreviewStatusTextBlock.Text = LocalizationHelper.GetString("PropertyMapping_PreviewSelectedError") ?? "An error occurred while sampling elements for the preview.";
                PreviewStatusTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Colors.Red);
            }
        }

        /// <summary>
        /// Resolve the tree node into the model items a sample/isolate action should
        /// target: a single level node, or - for a source node - the source's own root
        /// item (falling back to its level roots when the source root is unresolved).
        /// </summary>
        private List<ModelItem> GetRootItemsForCurrentNode()
        {
            // A selected level with a root wins; otherwise the source root is used.
            var roots = new List<ModelItem>();
            if (_selectedLevel?.RootItem != null)
            {
                roots.Add(_selectedLevel.RootItem);
            }
            else if (_selectedSource != null)
            {
                if (_selectedSource.RootItem != null)
                    roots.Add(_selectedSource.RootItem);
                // Only when the source has no root are the level roots used; levels without a root
                // are skipped. An empty list means nothing to sample or isolate.
                if (_selectedSource.RootItem == null)
                {
                    // Source had no root item resolved - fall back
                    // to the union of its level roots.
                    foreach (var level in _selectedSource.Levels)
                        if (level.RootItem != null) roots.Add(level.RootItem);
                }
            }
            return roots;
        }

        /// <summary>Clear the element mapping of the selected source or level after confirmation.</summary>
        private void ClearMappingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing to clear without a selected model, and cancelling the confirmation changes
            // nothing.
            if (string.IsNullOrWhiteSpace(_currentModelFileName)) return;
            if (MessageBox.Show(
                LocalizationHelper.GetString("PropertyMapping_ClearConfirm") ?? "Clear the property mapping for the selected model?",
                "IxlaZo", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;

            PropertyMappingConfig resolved;
            // At a level a blank default is staged as the level's override, and the effective
            // config is then re-read for display.
            if (!string.IsNullOrWhiteSpace(_currentLevelName))
            {
                // Clear the level override only; the source entry and other levels remain.
                StageElementLevel(
                    _currentModelFileName,
                    _currentLevelName,
                    PropertyMappingConfig.CreateDefault(_currentModelFileName));
                RefreshCurrentLevelOverrideState();
                resolved = _elementDraft.Resolve(_currentModelFileName, _currentLevelName)
                    ?? PropertyMappingConfig.CreateDefault(_currentModelFileName);
            }
            else
            {
                // At source scope the blank config replaces the mirror entry and is staged like
                // any other edit.
                var empty = PropertyMappingConfig.CreateDefault(_currentModelFileName);
                if (_propertyMappingConfigs == null) _propertyMappingConfigs = new Dictionary<string, PropertyMappingConfig>();
                _propertyMappingConfigs[_currentModelFileName] = empty;
                StageElementConfig(empty);
                resolved = empty;
            }
            // The cleared values are shown under _loadingEditor so the combo handlers do not stage
            // them again.
            _loadingEditor = true;
            try { ApplyPropertyMappingToUI(resolved); }
            finally { _loadingEditor = false; }
            RefreshSourceMappingStatus(_selectedSource);
            UpdateButtonStates();
            UpdateFieldOverrideAdornments();
            Logger.Info("Cleared property mapping for {Source}/{Level}", _currentModelFileName, _currentLevelName ?? "(base)");
        }

        /// <summary>
        /// Hide every loaded model except the currently selected level (or the whole
        /// source, when no level is selected). A second click restores all.
        /// </summary>
        private void IsolateModelButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                // No document or no models means there is nothing to show or hide.
                if (doc == null || doc.Models.Count == 0) return;

                // Always start from a fully visible scene.
                doc.Models.ResetAllHidden();

                // Toggle: if this exact model/level is already isolated, leave everything visible.
                string nodeKey = (_currentModelFileName ?? string.Empty) + "|" + (_currentLevelName ?? string.Empty);
                // The key joins file and level, e.g. "Tower.nwc|Level 02" or "Tower.nwc|" for a
                // source. Clicking the same node again only unhides, because ResetAllHidden
                // already ran above.
                if (string.Equals(_isolatedNodeKey, nodeKey, StringComparison.OrdinalIgnoreCase))
                {
                    _isolatedNodeKey = null;
                    return;
                }

                var roots = GetRootItemsForCurrentNode();
                // With no roots nothing is hidden and the toggle state is cleared.
                if (roots.Count == 0) { _isolatedNodeKey = null; return; }

                var focus = new ModelItemCollection();
                foreach (var r in roots) focus.Add(r);

                // Hide the complement of the focus set in one call.
                var toHide = new ModelItemCollection();
                // Invert turns the copy into its complement within the document, and that
                // complement is hidden in one SetHidden call.
                toHide.CopyFrom(focus);
                toHide.Invert(doc);
                doc.Models.SetHidden(toHide, true);
                // Remembered so the next click on the same node acts as restore.
                _isolatedNodeKey = nodeKey;
                Logger.Info("Isolated {Source}/{Level} in view", _currentModelFileName, _currentLevelName ?? "(base)");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to isolate model in view");
            }
        }

        /// <summary>
        /// Bounded, uniform sample from the geometry of one or more item subtrees. Walks
        /// <c>DescendantsAndSelf</c> lazily up to <see cref="MaxSampleScan"/> nodes, so
        /// memory is bounded by the sample size, and nodes without geometry are not
        /// counted as candidates.
        /// </summary>
        private static List<ModelItem> ReservoirSampleGeometry(
            List<ModelItem> roots, int sampleSize, Action<double> report, Func<bool> isCancelled)
        {
            // The list is created at its final capacity; a null root list or a non-positive size
            // returns it empty.
            var sample = new List<ModelItem>(sampleSize);
            if (roots == null || sampleSize <= 0) return sample;
            // A fresh time-seeded generator per call, so repeated samples differ.
            var rng = new Random();
            // candidates counts geometry nodes seen so far; scanned counts every node visited,
            // with or without geometry.
            int candidates = 0;
            int scanned = 0;
            foreach (var root in roots)
            {
                if (root == null) continue;
                System.Collections.Generic.IEnumerable<ModelItem> desc;
                // A root whose DescendantsAndSelf cannot be read is skipped.
                try { desc = root.DescendantsAndSelf; } catch { continue; }
                foreach (var node in desc)
                {
                    // The scan cap counts every visited node, so a subtree of mostly non-geometry
                    // nodes can stop sampling early.
                    if (scanned >= MaxSampleScan) return sample;
                    // Checked before the increment, so the first report is at node 0. Example: at
                    // 102,400 scanned nodes the reported fraction is 102,400 / 200,000 = 0.512.
                    if ((scanned & 0x3FF) == 0)  // report + cancel poll every 1,024 nodes
                    {
                        report?.Invoke(Math.Min(1.0, scanned / (double)MaxSampleScan));
                        // Cancelling returns the partial sample; the caller then discards it.
                        if (isCancelled != null && isCancelled()) return sample;
                    }
                    scanned++;
                    if (node == null) continue;
                    bool hasGeom;
                    // A node whose HasGeometry read throws is treated as having none.
                    try { hasGeom = node.HasGeometry; } catch { hasGeom = false; }
                    if (!hasGeom) continue;
                    candidates++;
                    // The first sampleSize geometry nodes fill the sample directly.
                    if (sample.Count < sampleSize) sample.Add(node);
                    else
                    {
                        // Reservoir step: the nth candidate replaces slot j only when j <
                        // sampleSize. Example with 15 slots: the 16th candidate draws j in 0..15
                        // and is kept with probability 15/16, and the nth with 15/n, so every
                        // candidate ends up equally likely.
                        int j = rng.Next(candidates);
                        if (j < sampleSize) sample[j] = node;
                    }
                }
            }
            return sample;
        }

        /// <summary>
        /// Refresh the preview grid from the current Navisworks selection, extracting
        /// every mapped property of the selected elements.
        /// </summary>
        public void RunLivePreviewExtraction()
        {
            try
            {
                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                // Any missing link in the chain counts as no selection.
                int selectedCount = doc?.CurrentSelection?.SelectedItems?.Count ?? 0;

                // No selection => nothing to preview.
                if (selectedCount == 0)
                {
                    PropertyPreviewGridView.Visibility = Visibility.Collapsed;
                    PreviewStatusTextBlock.Text = LocalizationHelper.GetString("PropertyMapping_PreviewClickPrompt")
                        ?? "Click objects in the model to preview their mapped properties.";
                    PreviewStatusTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0x00, 0x78, 0xD4));
                    return;
                }

                // Source scope reads the base config; level scope reads the resolved override.
                // Inside the extraction each element is still resolved with its own model's
                // config.
                var config = string.IsNullOrWhiteSpace(_currentLevelName)
                    ? _elementDraft.Get(_currentModelFileName)
                    : _elementDraft.Resolve(_currentModelFileName, _currentLevelName);
                var (previewItems, truncated) = ExtractPreviewItemsFromSelection(doc, config);

                // Selected elements exist but none yields a mapped value, assignment label or
                // diagnostic.
                if (previewItems.Count == 0)
                {
                    PropertyPreviewGridView.Visibility = Visibility.Collapsed;
                    PreviewStatusTextBlock.Text = LocalizationHelper.GetFormattedString(
                            "PropertyMapping_PreviewSelectedNoProperties",
                            selectedCount)
                        ?? $"No properties could be extracted from the {selectedCount} selected object(s) using the current mappings. The configured properties may not exist on the selected items, or they may live on a different model than the one chosen above.";
                    PreviewStatusTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0xFF, 0x98, 0x00));
                    return;
                }

                // Rows are shown; the header names the cap when extraction stopped early.
                PropertyPreviewGridView.ItemsSource = previewItems;
                PropertyPreviewGridView.Visibility = Visibility.Visible;
                PreviewStatusTextBlock.Text = truncated
                    ? (LocalizationHelper.GetFormattedString(
                            "PropertyMapping_PreviewSelectedHeaderTruncated",
                            previewItems.Count,
                            selectedCount,
                            MaxLivePreviewRows)
                        ?? $"Showing {previewItems.Count} extracted row(s) from {selectedCount} selected object(s) (results capped at {MaxLivePreviewRows}).")
                    : (LocalizationHelper.GetFormattedString(
                            "PropertyMapping_PreviewSelectedHeader",
                            previewItems.Count,
                            selectedCount)
                        ?? $"Showing {previewItems.Count} extracted row(s) from {selectedCount} selected object(s).");
                PreviewStatusTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x4C, 0xAF, 0x50));

                Logger.Info("Live property preview: {Count} rows from {SelectedCount} selected (truncated={Truncated})",
                    previewItems.Count, selectedCount, truncated);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error during live property preview extraction");
                PropertyPreviewGridView.Visibility = Visibility.Collapsed;
                PreviewStatusTextBlock.Text = LocalizationHelper.GetString("PropertyMapping_PreviewSelectedError") ?? "An error occurred while generating the property preview for the selected items.";
                PreviewStatusTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Colors.Red);
            }
        }

        /// <summary>
        /// DataGrid SelectionChanged handler: when the user clicks a row in
        /// the result grid, highlight the corresponding element in the
        /// Navisworks viewport by setting <c>ActiveDocument.CurrentSelection</c>
        /// to that single ModelItem. The selection hook is suppressed so it does
        /// not immediately re-extract the preview.
        /// </summary>
        private void PropertyPreviewGridView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Rows without a source item, or a cleared grid selection, do nothing.
            var item = (PropertyPreviewGridView.SelectedItem as PropertyPreviewItem)?.SourceItem;
            if (item == null) return;
            try
            {
                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                if (doc == null) return;

                // Set before CopyFrom so the selection-changed handler returns at once.
                _updatingNavSelection = true;
                var sel = new Autodesk.Navisworks.Api.ModelItemCollection
                {
                    item
                };
                doc.CurrentSelection.CopyFrom(sel);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to select preview element in Navisworks");
            }
            finally
            {
                // The reset is posted at Background priority, so it runs after selection
                // notifications already queued at higher priority, and it runs even when selecting
                // failed.
                Dispatcher.BeginInvoke(new Action(() => { _updatingNavSelection = false; }),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Extract preview items by walking the current Navisworks viewport selection.
        /// Each element is resolved with its own model's (and level's) mapping and its
        /// source/discipline assignment from the current draft.
        /// </summary>
        private (List<PropertyPreviewItem>, bool) ExtractPreviewItemsFromSelection(
            Autodesk.Navisworks.Api.Document doc, PropertyMappingConfig config)
        {
            var previewItems = new List<PropertyPreviewItem>();
            bool truncated = false;
            int visitedNodes = 0;
            // Extraction targets already turned into a row, so two selected children with the same
            // target give one row.
            var seenTargets = new HashSet<ModelItem>();

            PropertyMappingConfig ResolveConfig(ModelItem item)
            {
                // Each element uses its own model's config, falling back to the selected model's
                // file name when it cannot be read.
                var normalizedModelFileName = PropertyMappingManager.GetModelFileName(item)
                    ?? _currentModelFileName;
                var baseConfig = _elementDraft.Get(normalizedModelFileName);
                // The nearest node, the item first and then its ancestors, whose display name is a
                // key of the source's level overrides picks the level. With no such node the level
                // name is null and the base config is used.
                var levelNode = item.AncestorsAndSelf.FirstOrDefault(node =>
                    baseConfig.LevelOverrides != null && baseConfig.LevelOverrides.ContainsKey(node.DisplayName));
                return _elementDraft.Resolve(normalizedModelFileName, levelNode?.DisplayName);
            }

            bool TryExtract(ModelItem item)
            {
                if (item == null) return false;
                // The discipline is resolved WITH the item: it routinely comes from a
                // level- or source-node override.
                var source = PropertyMappingManager.ResolveExtractionTarget(item) ?? item;
                // A repeat target counts as extracted, so Visit does not descend into it again.
                if (!seenTargets.Add(source)) return true;
                var elementConfig = ResolveConfig(source);
                var name = PropertyMappingManager.ExtractPropertyValue(source, elementConfig.GetNameIdentifier());
                var elementId = PropertyMappingManager.ExtractPropertyValue(source, elementConfig.GetElementIdIdentifier());
                var category = PropertyMappingManager.ExtractPropertyValue(source, elementConfig.GetCategoryIdentifier());
                var layerLevel = PropertyMappingManager.ExtractPropertyValue(source, elementConfig.GetLayerLevelIdentifier());
                var type = PropertyMappingManager.ExtractPropertyValue(source, elementConfig.GetTypeIdentifier());
                // Resolved against the unsaved assignment draft, so the preview shows bindings
                // before they are saved.
                var assignment = NavisworksAssignmentContext.Resolve(source, _assignmentDraft);
                var discipline = assignment.Discipline;
                // Nothing mapped, no discipline and no diagnostics: the caller walks the children
                // instead.
                if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(elementId) &&
                    string.IsNullOrWhiteSpace(category) && string.IsNullOrWhiteSpace(layerLevel) &&
                    string.IsNullOrWhiteSpace(type) && string.IsNullOrWhiteSpace(discipline) &&
                    assignment.Diagnostics.Count == 0)
                    return false;

                previewItems.Add(new PropertyPreviewItem
                {
                    SourceItem = source,
                    SourceLabel = assignment.SourceLabel ?? "Unresolved",
                    AssignmentStatus = assignment.Diagnostics.Count == 0
                        ? "Resolved (draft preview)"
                        : string.Join("; ", assignment.Diagnostics.Select(d => d.Message)),
                    SourceFileName = PropertyMappingManager.GetModelFileName(source) ?? _currentModelFileName,
                    Name = string.IsNullOrWhiteSpace(name) ? "-" : name,
                    ElementId = string.IsNullOrWhiteSpace(elementId) ? "-" : elementId,
                    Category = string.IsNullOrWhiteSpace(category) ? "-" : category,
                    LayerLevel = string.IsNullOrWhiteSpace(layerLevel) ? "-" : layerLevel,
                    Type = string.IsNullOrWhiteSpace(type) ? "-" : type,
                    Discipline = string.IsNullOrWhiteSpace(discipline) ? "-" : discipline,
                });
                return true;
            }

            void Visit(ModelItem item)
            {
                if (item == null) return;
                // Visits are counted before extraction; past 20,000 visits or at 500 rows the walk
                // stops and the result is marked truncated.
                if (++visitedNodes > MaxLivePreviewVisitedNodes) { truncated = true; return; }
                if (previewItems.Count >= MaxLivePreviewRows) { truncated = true; return; }
                if (TryExtract(item)) return;

                // Walk down only when a node itself is not extractable.
                foreach (ModelItem child in item.Children)
                {
                    // Row cap re-checked between siblings so a large node stops promptly.
                    if (previewItems.Count >= MaxLivePreviewRows) { truncated = true; return; }
                    Visit(child);
                }
            }

            foreach (ModelItem seed in doc.CurrentSelection.SelectedItems)
            {
                // The row cap also stops the outer loop over selected seeds.
                if (previewItems.Count >= MaxLivePreviewRows) { truncated = true; break; }

                // Live preview follows the click/marquee selection only.
                Visit(seed);
            }

            return (previewItems, truncated);
        }

        private async Task LoadAssignmentProjectsAsync()
        {
            if (_projectListLoaded || _assignmentBusy) return;
            // The local project id gives a project-independent choice that is available offline.
            var localOption = new ProjectSummaryDto { Id = NavisworksAssignmentContext.LocalProjectId, Name = "This federation (local)" };
            // Busy while setting the list and selection, so AssignmentProject_SelectionChanged
            // ignores this programmatic change.
            _assignmentBusy = true;
            AssignmentProjectComboBox.ItemsSource = new List<ProjectSummaryDto> { localOption };
            AssignmentProjectComboBox.SelectedItem = localOption;
            // Cleared first, because LoadAssignmentsAsync sets and clears the busy flag itself.
            _assignmentBusy = false;
            // Local assignments load before the network fetch, so the editors work even when the
            // project list never arrives.
            await LoadAssignmentsAsync (NavisworksAssignmentContext.LocalProjectId);
            _assignmentBusy = true;
            try
            {
                // The session is initialized here, after the local load, before the API client is
                // used.
                Global.InitializeSession();
                string projectsPath = WorkspaceCachePath("projects");
                List<ProjectSummaryDto> projects = null;
                try
                {
                    // The server is queried only when the session is online and has a client; a
                    // non-empty reply refreshes the cache.
                    if (!Global.IsOfflineSession && Global.ApiClient != null)
                        projects = await Global.ApiClient.GetProjectsAsync();
                    if (projects != null && projects.Count > 0)
                        WriteWorkspaceCache(projectsPath, projects);
                }
                catch (Exception ex)
                {
                    // A failed fetch falls back to the cached list below.
                    Logger.Debug(ex, "Using cached mapping project choices");
                }
                // With nothing from the server, the cached list is used, or an empty list when
                // there is no cache.
                if (projects == null || projects.Count == 0)
                {
                    projects = ReadWorkspaceCache<List<ProjectSummaryDto>>(projectsPath)
                        ?? new List<ProjectSummaryDto>();
                }
                // Any entry with the local id is removed and the local choice is put first, so it
                // appears exactly once.
                projects.RemoveAll(p => p.Id == NavisworksAssignmentContext.LocalProjectId);
                projects.Insert(0, localOption);
                // Still busy here, so setting the selection does not reload the local assignments
                // just loaded.
                AssignmentProjectComboBox.ItemsSource = projects;
                AssignmentProjectComboBox.SelectedItem = localOption;
                _projectListLoaded = true;
            }
            catch (Exception ex)
            {
                // Marked loaded even on failure, so no retry happens until the scope changes.
                _projectListLoaded = true;
                AssignmentStatusText.Text = "Local mappings are available. Shared project choices could not be loaded. " + ex.Message;
            }
            finally { _assignmentBusy = false; UpdateAssignmentState(false); }
        }

        private async void AssignmentProject_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while busy, or when the selected value is not a string project id.
            if (_assignmentBusy || !(AssignmentProjectComboBox.SelectedValue is string projectId)) return;
            await LoadAssignmentsAsync(projectId);
        }

        private async Task LoadAssignmentsAsync(string projectId)
        {
            // Busy disables the editors until the finally block.
            _assignmentBusy = true; UpdateAssignmentState();
            try
            {
                var result = await NavisworksAssignmentContext.RefreshAsync(projectId);
                // A JSON deep copy, so edits here do not touch the context's own draft object.
                _assignmentDraft = CloneMapping(NavisworksAssignmentContext.CurrentDraft);
                if (_assignmentDraft != null)
                {
                    // The scope string, e.g. "elements|org|proj|fed", is hashed by
                    // WorkspaceCachePath, so each organization, project and federation has its own
                    // cache file.
                    _elementDraftScopePath = WorkspaceCachePath(
                        "elements|" + _assignmentDraft.OrganizationId + "|" + _assignmentDraft.ProjectId
                        + "|" + _assignmentDraft.FederationIdentity);
                    var cachedConfigs = ReadWorkspaceCache<Dictionary<string, PropertyMappingConfig>>(
                        _elementDraftScopePath);
                    // A fresh draft from disk replaces the in-memory one; this scope's cached
                    // changes are then saved back on top of it.
                    _elementDraft = new MappingElementDraft(PropertyMappingManager.LoadAllConfigs());
                    if (cachedConfigs != null)
                        foreach (var config in cachedConfigs.Values)
                            _elementDraft.Save(config);
                    _propertyMappingConfigs = _elementDraft.Configs;
                    // Re-renders the editor from the rebuilt draft.
                    DetectPropertiesForCurrentModel();
                }
                // Status text and binding editors update even when no draft was returned.
                AssignmentStatusText.Text = result.Message; LoadExplicitEditors();
            }
            catch (Exception ex) { _assignmentDraft = null; AssignmentStatusText.Text = "Mappings could not be loaded. " + ex.Message; }
            finally { _assignmentBusy = false; UpdateAssignmentState(false); }
        }

        /// <summary>
        /// A JSON round trip gives an independent copy; null stays null.
        /// </summary>
        private static ModelSourceMappingSet CloneMapping(ModelSourceMappingSet mapping)
            => mapping == null ? null : JsonConvert.DeserializeObject<ModelSourceMappingSet>(
                JsonConvert.SerializeObject(mapping));

        private void LoadExplicitEditors()
        {
            // Old rows are dropped before building, so _bindingRows matches the panel.
            ExplicitBindingsPanel.Children.Clear(); _bindingRows.Clear();
            RefreshExplicitTree();
            // Until assignments load, disabled placeholder rows are shown. They are not binding
            // rows, so _bindingRows stays empty, and Save still needs a loaded draft.
            if (_assignmentDraft == null || _selectedSource == null)
            {
                AssignmentInheritanceText.Text = "Loading source and discipline assignments…";
                AddUnavailableBindingRow("Source label"); AddUnavailableBindingRow("Discipline"); return;
            }
            // The source identity falls back to one computed from the root or first level root
            // when the tree row has none.
            var model = _selectedSource.RootItem ?? _selectedSource.Levels.FirstOrDefault()?.RootItem;
            string sourceId = _selectedSource.SourceId ?? NavisworksAssignmentContext.GetSourceIdentity(model);
            var source = _assignmentDraft.Sources.FirstOrDefault(x => x.SourceId == sourceId);
            // A source missing from the draft gets no editors.
            if (source == null)
            {
                AssignmentInheritanceText.Text = "This source identity is not present in the current federation. Reload mappings to review it.";
                return;
            }
            // A level identity falls back to one computed from the level's root; at source scope
            // it is null.
            string levelId = _selectedLevel == null ? null : (_selectedLevel.LevelIdentity ?? NavisworksAssignmentContext.GetLevelIdentity(_selectedLevel.RootItem));
            // The level's assignment override, matched by identity; null when the level only
            // inherits.
            var over = levelId == null ? null : source.LevelOverrides.FirstOrDefault(x => x.LevelIdentity == levelId);
            AssignmentInheritanceText.Text = levelId == null
                ? "Source bindings apply to every element. Levels inherit these values unless overridden."
                : "This level inherits source bindings. Choose a mode to override a field, or reset it to inherit.";
            // Each row writes back through SetExplicitBinding for this source and level. Copy to
            // other sources is offered only at source scope.
            AddBindingRow("Source label", source.SourceLabelBinding, over?.SourceLabelBinding, levelId != null,
                binding => SetExplicitBinding(source, levelId, true, binding), levelId == null
                    ? () => CopyExplicitBindingToOtherSources(source, ModelAssignmentField.SourceLabel) : null);
            AddBindingRow("Discipline", source.DisciplineBinding, over?.DisciplineBinding, levelId != null,
                binding => SetExplicitBinding(source, levelId, false, binding), levelId == null
                    ? () => CopyExplicitBindingToOtherSources(source, ModelAssignmentField.Discipline) : null);
        }

        private void AddUnavailableBindingRow(string label)
        {
            var grid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 8),
                IsEnabled = false
            };
            // A fixed 112-pixel label column, matching the placeholder layout.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center
            });
            var value = new TextBlock
            {
                Text = "Loading the mapping save location…",
                Foreground = (Brush)FindResource("CwSteelBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 6, 8, 6)
            };
            Grid.SetColumn(value, 1);
            grid.Children.Add(value);
            ExplicitBindingsPanel.Children.Add(grid);
        }

        /// <summary>True when the binding defines how its label is supplied.</summary>
        private static bool BindingHasDefinition(ModelLabelBinding binding)
            => MappingWorkbenchReadiness.HasBindingDefinition(binding);

        /// <summary>Refresh each tree node's mapped and override badges from the current
        /// assignment draft and element draft.</summary>
        private void RefreshExplicitTree()
        {
            if (_modelTree == null) return;
            foreach (var node in _modelTree)
            {
                var source = _assignmentDraft?.Sources.FirstOrDefault(x => x.SourceId == node.SourceId);
                // Overwrites IsMapped on every source and level with the binding-based result:
                // both the source-label and the discipline binding must define how their value is
                // supplied.
                node.IsMapped = BindingHasDefinition(source?.SourceLabelBinding)
                    && BindingHasDefinition(source?.DisciplineBinding);
                foreach (var child in node.Levels)
                {
                    var over = source?.LevelOverrides.FirstOrDefault(x => x.LevelIdentity == child.LevelIdentity);
                    // Each field inherits separately: a level override with only a discipline
                    // still takes the source's label binding.
                    var label = over?.SourceLabelBinding ?? source?.SourceLabelBinding;
                    var discipline = over?.DisciplineBinding ?? source?.DisciplineBinding;
                    child.IsMapped = BindingHasDefinition(label) && BindingHasDefinition(discipline);
                    // An override in either the assignment draft (by identity) or the element
                    // draft (by display name) counts.
                    child.HasOverride = over != null
                        || _elementDraft?.GetLevel(node.SourceFileName, child.DisplayName) != null;
                }
                // Recomputed after the level flags so the source row reflects them.
                node.RefreshHasAnyOverride();
            }
        }

        private void AddBindingRow(string label, ModelLabelBinding source, ModelLabelBinding over, bool isLevel,
            Action<ModelLabelBinding> update, Action copyToOtherSources)
        {
            // The row gets the property catalog for its picker and reports validity changes
            // through UpdateAssignmentState.
            var row = new AssignmentBindingRow(label, source, over, isLevel,
                _availableProperties, update, () => UpdateAssignmentState(), copyToOtherSources);
            _bindingRows.Add(row);
            ExplicitBindingsPanel.Children.Add(row.View);
        }

        private void CopyExplicitBindingToOtherSources(
            ModelSourceAssignment source, ModelAssignmentField field)
        {
            // Needs an idle workbench, a loaded draft and a source.
            if (_assignmentBusy || _assignmentDraft == null || source == null) return;
            ModelLabelBinding binding = field == ModelAssignmentField.SourceLabel
                ? source.SourceLabelBinding : source.DisciplineBinding;
            string displayField = field == ModelAssignmentField.SourceLabel
                ? "source label" : "discipline";
            // Only a complete binding can be copied.
            if (!BindingHasDefinition(binding))
            {
                MessageBox.Show(Window.GetWindow(this), "Complete the " + displayField
                    + " mapping before copying it.", "Copy " + displayField + " mapping",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Recipients are the draft's other sources, compared by id case-insensitively. Each
            // row carries the source id in SourceFileName and a display name taken from the tree
            // when available.
            var sampleItems = _assignmentDraft.Sources
                .Where(item => !string.Equals(item.SourceId, source.SourceId,
                    StringComparison.OrdinalIgnoreCase))
                .Select(item => new ModelSelectionItem
                {
                    SourceFileName = item.SourceId,
                    DisplayName = _modelTree?.FirstOrDefault(node => string.Equals(
                        node.SourceId, item.SourceId, StringComparison.OrdinalIgnoreCase))?.DisplayName
                        ?? item.SourceFileName ?? item.SourceId
                })
                .OrderBy(item => item.DisplayName)
                .ToList();
            if (sampleItems.Count == 0)
            {
                MessageBox.Show(Window.GetWindow(this), "There are no other source files to copy this mapping to.",
                    "Copy " + displayField + " mapping", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string sourceDisplayName = _selectedSource?.DisplayName
                ?? source.SourceFileName ?? source.SourceId;
            var dialog = new ApplyToOtherModelsDialog(sampleItems,
                "Copy " + displayField + " mapping",
                "Choose the files that should use the " + displayField + " mapping from \""
                    + sourceDisplayName + "\". Existing " + displayField
                    + " mappings on those files will be replaced.",
                "Copy mapping", "Select all files")
            { Owner = Window.GetWindow(this) };
            // Cancel or an empty choice returns silently.
            if (!dialog.ShowDialog().GetValueOrDefault() ||
                dialog.SelectedModels == null || dialog.SelectedModels.Count == 0)
            {
                return;
            }
            // The copier reports how many sources changed; zero means nothing was staged.
            int applied = ModelSourceBindingCopier.Copy(
                _assignmentDraft, source.SourceId, dialog.SelectedModels, field);
            if (applied == 0)
            {
                // Nothing was copied; leave the draft untouched.
                return;
            }
            // A staging failure disables Save and shows the reason; the copied bindings stay in
            // _assignmentDraft.
            try { NavisworksAssignmentContext.StageDraft(_assignmentDraft); }
            catch (Exception ex)
            {
                // The draft could not be staged; tell the user why.
                SaveAssignmentsButton.IsEnabled = false;
                AssignmentStatusText.Text = ex.Message;
                return;
            }
            // Badges are refreshed before the status line is written, because
            // UpdateAssignmentState(false) keeps the text.
            RefreshExplicitTree();
            UpdateAssignmentState(false);
            AssignmentStatusText.Text = "Copied the " + displayField + " mapping to " + applied
                + (applied == 1 ? " source file." : " source files.");
            // Copied bindings feed the preview's source and discipline columns.
            if (_isLivePreviewActive) RunLivePreviewExtraction();
            Logger.Info("Copied {Field} binding from {SourceId} to {Count} source(s)",
                field, source.SourceId, applied);
        }

        private void SetExplicitBinding(ModelSourceAssignment source, string levelId, bool sourceLabel, ModelLabelBinding binding)
        {
            if (levelId == null)
            {
                // Source scope writes the binding straight onto the source assignment.
                if (sourceLabel) source.SourceLabelBinding = binding; else source.DisciplineBinding = binding;
            }
            else
            {
                // Level scope finds or creates the level's override, labelled with the level's
                // short name.
                var over = source.LevelOverrides.FirstOrDefault(x => x.LevelIdentity == levelId);
                if (over == null)
                {
                    over = new ModelSourceLevelOverride { LevelIdentity = levelId, LevelLabel = _selectedLevel?.ShortName };
                    source.LevelOverrides.Add(over);
                }
                if (sourceLabel) over.SourceLabelBinding = binding; else over.DisciplineBinding = binding;
                // An override with both fields null is removed. Example: a level overriding only
                // discipline is set back to inherit, its discipline becomes null, and the override
                // disappears.
                if (over.SourceLabelBinding == null && over.DisciplineBinding == null) source.LevelOverrides.Remove(over);
                // The badge stays on when the element draft still holds a level override.
                _selectedLevel.HasOverride = source.LevelOverrides.Any(x => x.LevelIdentity == levelId) ||
                    _elementDraft.GetLevel(_currentModelFileName, _currentLevelName) != null;
                _selectedSource.RefreshHasAnyOverride();
            }
            // Each change is staged at once; a failure disables Save and returns before any
            // refresh.
            try { NavisworksAssignmentContext.StageDraft(_assignmentDraft); }
            catch (Exception ex) { SaveAssignmentsButton.IsEnabled = false; AssignmentStatusText.Text = ex.Message; return; }
            UpdateAssignmentState();
            // Explicit bindings feed the preview's source and discipline columns.
            if (_isLivePreviewActive) RunLivePreviewExtraction();
        }

        private void UpdateAssignmentState(bool updateText = true)
        {
            // Returns when the named controls do not exist yet.
            if (SaveAssignmentsButton == null) return;
            RefreshExplicitTree();
            // Save needs an idle workbench, a loaded draft, no revision conflict, and every
            // binding row valid.
            SaveAssignmentsButton.IsEnabled = !_assignmentBusy && _assignmentDraft != null
                && !NavisworksAssignmentContext.HasConflict
                && _bindingRows.All(x => x.IsValid);
            AssignmentProjectComboBox.IsEnabled = !_assignmentBusy;
            ExplicitBindingsPanel.IsEnabled = !_assignmentBusy;
            ElementMappingRows.IsEnabled = !_assignmentBusy;
            applyToOtherModelsButton.IsEnabled = !_assignmentBusy;
            clearMappingsButton.IsEnabled = !_assignmentBusy;
            ReloadAssignmentsButton.IsEnabled = !_assignmentBusy && AssignmentProjectComboBox.SelectedItem != null;
            if (!updateText) return;
            // Status priority: busy, then conflict, then an invalid row, then no draft, then the
            // context's own state text.
            AssignmentStatusText.Text = _assignmentBusy ? "Loading mappings…"
                : NavisworksAssignmentContext.HasConflict ? "A newer revision is saved. Your draft is retained. Reload saved mappings to discard it and review the latest revision."
                : _bindingRows.Any(x => !x.IsValid) ? "Complete the highlighted binding before saving."
                : _assignmentDraft == null ? "Loading mappings for this federation."
                : NavisworksAssignmentContext.State;
        }

        private async void SaveAssignments_Click(object sender, RoutedEventArgs e)
        {
            // Refuses while busy, without a draft, or with an invalid row.
            if (_assignmentBusy || _assignmentDraft == null || _bindingRows.Any(x => !x.IsValid)) return;
            _assignmentBusy = true; UpdateAssignmentState(); AssignmentStatusText.Text = "Saving mappings…";
            try
            {
                // Source files whose physical binding changed must be confirmed before saving.
                var physicalChanges =
                    NavisworksAssignmentContext.ReviewPhysicalRebindings(_assignmentDraft);
                if (physicalChanges.Count > 0)
                {
                    string warning = "Review these source file changes before applying the existing bindings:"
                        + Environment.NewLine + Environment.NewLine
                        + string.Join(Environment.NewLine,
                            physicalChanges.Select(x => x.Message))
                        + Environment.NewLine + Environment.NewLine
                        + "Keep these bindings for the listed source files?";
                    // Declining leaves the draft unsaved; the finally block still clears busy.
                    if (MessageBox.Show(Window.GetWindow(this), warning,
                        "Confirm source file changes", MessageBoxButton.YesNo,
                        MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        AssignmentStatusText.Text = "Mappings were not saved. Review the source file changes before continuing.";
                        return;
                    }
                    // Only the listed sources are confirmed, and only after the user answers Yes.
                    NavisworksAssignmentContext.ConfirmPhysicalRebindings(_assignmentDraft,
                        physicalChanges.Select(x => x.SourceId));
                }
                // The assignment save decides whether element configs are written at all.
                var result = await NavisworksAssignmentContext.SaveAsync(_assignmentDraft);
                // Element configs are written only after the assignment save reports Ready (saved). A
                // rejected or conflicting save leaves them as draft and keeps the cache file.
                if (result.State == LorleVan.Shared.Services.ModelSourceMappingOperationState.Ready)
                {
                    // Commit only after the confirmed mapping is durable.
                    foreach (var config in _elementDraft.ChangedConfigs)
                        PropertyMappingManager.SaveConfig(config);
                    // MarkSaved follows writing every changed config; the cache file is then
                    // deleted.
                    _elementDraft.MarkSaved();
                    if (_elementDraftScopePath != null && File.Exists(_elementDraftScopePath))
                        File.Delete(_elementDraftScopePath);
                    // Keep the editor/preview usable after a second save. The confirmed
                    // baseline is retained separately, so Reload still discards edits.
                    _assignmentDraft = CloneMapping(
                        NavisworksAssignmentContext.CurrentDraft
                        ?? NavisworksAssignmentContext.CurrentConfirmed);
                    // Hosts re-check readiness after a successful save.
                    MappingChanged?.Invoke(this, EventArgs.Empty);
                }
                // Editors are rebuilt for both outcomes.
                AssignmentStatusText.Text = result.Message; LoadExplicitEditors();
            }
            catch (Exception ex) { AssignmentStatusText.Text = "Mappings were not saved. Your draft is retained. " + ex.Message; }
            finally { _assignmentBusy = false; UpdateAssignmentState(false); }
        }

        private async void ReloadAssignments_Click(object sender, RoutedEventArgs e)
        {
            if (!(AssignmentProjectComboBox.SelectedValue is string projectId)) return;
            // Dirty means unsaved element edits, a revision conflict, or assignment sources that
            // differ from the confirmed set once both are serialized to JSON.
            bool dirty = _elementDraft?.IsDirty == true || NavisworksAssignmentContext.HasConflict
                || JsonConvert.SerializeObject(_assignmentDraft?.Sources) !=
                   JsonConvert.SerializeObject(NavisworksAssignmentContext.CurrentConfirmed?.Sources);
            if (dirty && MessageBox.Show(Window.GetWindow(this),
                "Discard the unsaved source, discipline and element mapping edits for this project and federation, and load the latest saved mappings?",
                "Discard draft and reload", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Both drafts are dropped: the context draft here and the element cache file below.
            NavisworksAssignmentContext.DiscardDraft();
            if (_elementDraftScopePath != null && File.Exists(_elementDraftScopePath))
                File.Delete(_elementDraftScopePath);
            // Element configs restart from the saved files.
            _elementDraft = new MappingElementDraft(PropertyMappingManager.LoadAllConfigs());
            _propertyMappingConfigs = _elementDraft.Configs;
            await LoadAssignmentsAsync(projectId);
            // Re-renders the editor from the reloaded draft.
            DetectPropertiesForCurrentModel();
        }

        private void StageElementConfig(PropertyMappingConfig config)
        {
            // Save, mirror, persist and refresh happen in this order so the cache and Save state
            // match the draft.
            _elementDraft.Save(config);
            _propertyMappingConfigs = _elementDraft.Configs;
            PersistElementDraft();
            UpdateAssignmentState();
        }

        private void StageElementLevel(string source, string level, PropertyMappingConfig value)
        {
            // Passing null as the value clears the level override.
            _elementDraft.SaveLevel(source, level, value);
            _propertyMappingConfigs = _elementDraft.Configs;
            PersistElementDraft();
            UpdateAssignmentState();
        }

        private static string WorkspaceCachePath(string scope)
        {
            string digest;
            using (var hasher = SHA256.Create())
                digest = BitConverter.ToString(hasher.ComputeHash(Encoding.UTF8.GetBytes(
                    ApiEndpoints.EnvironmentTag + "|" + Global.UserId + "|" + scope))).Replace("-", "");
            // The file lives under the user's local application data, in a fixed product folder
            // and a MappingWorkbench subfolder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "IxlaZo", "MappingWorkbench", digest + ".json");
        }

        private static T ReadWorkspaceCache<T>(string path) where T : class
        {
            // A missing file returns null; an unreadable or unparsable one is logged at debug
            // level and also returns null.
            try { return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : null; }
            catch (Exception ex) { Logger.Debug(ex, "Mapping workbench draft cache could not be read"); return null; }
        }

        private static void WriteWorkspaceCache(string path, object value)
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tempPath = path + ".tmp";
            File.WriteAllText(tempPath, JsonConvert.SerializeObject(value));
            // Written to a temporary file first and then swapped in, so a failed write leaves the
            // previous cache intact.
            if (File.Exists(path)) File.Replace(tempPath, path, null); else File.Move(tempPath, path);
        }

        private void PersistElementDraft()
        {
            // No cache before assignments have loaded a scope.
            if (_elementDraftScopePath == null) return;
            try
            {
                // Only changed configs are cached, keyed by model file name. A duplicate name
                // makes ToDictionary throw, which the catch below reports.
                WriteWorkspaceCache(_elementDraftScopePath,
                    _elementDraft.ChangedConfigs.ToDictionary(x => x.ModelFileName, x => x));
            }
            catch (Exception ex)
            {
                // Caching failures leave the draft in memory and tell the user.
                AssignmentStatusText.Text = "The draft is in memory but could not be cached. " + ex.Message;
            }
        }

        /// <summary>Focus the tree node for a source or level after automatic selection.</summary>
        private void SelectNativeTreeItem(object value)
        {
            // Layout is forced so the tree has generated containers for its rows.
            ModelTreeView.UpdateLayout();
            foreach (var source in _modelTree)
            {
                // Sources whose container has not been generated are skipped.
                if (!(ModelTreeView.ItemContainerGenerator.ContainerFromItem(source) is TreeViewItem sourceItem))
                    continue;
                if (ReferenceEquals(source, value))
                {
                    sourceItem.IsSelected = true;
                    sourceItem.BringIntoView();
                    return;
                }
                if (!source.Levels.Any(level => ReferenceEquals(level, value))) continue;
                // The parent is expanded and laid out so the level's container exists before it is
                // selected.
                sourceItem.IsExpanded = true;
                sourceItem.UpdateLayout();
                if (sourceItem.ItemContainerGenerator.ContainerFromItem(value) is TreeViewItem child)
                {
                    child.IsSelected = true; child.BringIntoView(); return;
                }
            }
        }

        /// <summary>
        /// A code-built editor for one binding: mode combo, typed value box, filterable property
        /// picker with an optional segment rule, and an error line. Every edit runs Commit, which
        /// validates and reports the binding through the update and stateChanged callbacks.
        /// </summary>
        private sealed class AssignmentBindingRow
        {
            private readonly ComboBox mode, property;
            private readonly TextBox typed, delimiter, part;
            private readonly CheckBox fromEnd;
            private readonly StackPanel propertyPanel;
            private readonly TextBlock summary, error;
            private readonly bool isLevel;
            /// <summary>
            /// The source binding, shown as the inherited value at level scope.
            /// </summary>
            private readonly ModelLabelBinding inherited;
            private readonly Action<ModelLabelBinding> update;
            private readonly Action stateChanged;
            /// <summary>
            /// The level override at level scope, otherwise the source binding; it seeds every
            /// field.
            /// </summary>
            private ModelLabelBinding initial;
            private readonly List<PropertyOption> options;
            private static Button CreateCopyButton(string label, Action copy)
            {
                // Two overlapping 8-by-9 outlined borders inside a 14-pixel grid form the copy
                // icon.
                var icon = new Grid { Width = 14, Height = 14 };
                var back = new Border
                {
                    Width = 8,
                    Height = 9,
                    BorderThickness = new Thickness(1),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Bottom
                };
                back.SetResourceReference(Border.BorderBrushProperty, "CwActionBlueBrush");
                var front = new Border
                {
                    Width = 8,
                    Height = 9,
                    BorderThickness = new Thickness(1),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Background = System.Windows.Media.Brushes.White
                };
                front.SetResourceReference(Border.BorderBrushProperty, "CwActionBlueBrush");
                icon.Children.Add(back);
                icon.Children.Add(front);
                var button = new Button
                {
                    Content = icon,
                    Width = 28,
                    Height = 28,
                    MinWidth = 28,
                    MinHeight = 28,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0, 0, 0, 8),
                    ToolTip = "Copy this " + label.ToLowerInvariant()
                        + " mapping to other source files"
                };
                button.SetResourceReference(FrameworkElement.StyleProperty, "CwQuietButton");
                System.Windows.Automation.AutomationProperties.SetName(button,
                    "Copy " + label.ToLowerInvariant() + " mapping to other source files");
                button.Click += (s, e) => copy();
                return button;
            }
            public FrameworkElement View { get; }
            /// <summary>
            /// Starts valid; the Commit(false) at the end of the constructor sets the real value.
            /// </summary>
            public bool IsValid { get; private set; } = true;
            /// <summary>
            /// True while the constructor and the filter set values, so the change events they fire
            /// do not commit.
            /// </summary>
            private bool loading = true;
            public AssignmentBindingRow(string label, ModelLabelBinding source, ModelLabelBinding over,
                bool level, Dictionary<string, List<string>> available,
                Action<ModelLabelBinding> changed, Action state, Action copy)
            {
                isLevel = level; inherited = source; update = changed; stateChanged = state;
                // A level edits its own override, a source its own binding.
                initial = level ? over : source;
                var root = new StackPanel { Margin = new Thickness(0, 0, 0, 16) }; View = root;
                var headerPanel = new DockPanel();
                if (level)
                {
                    var clear = new Button
                    {
                        Content = "Reset to source",
                        MinHeight = 24,
                        Padding = new Thickness(8, 2, 8, 2),
                        HorizontalAlignment = HorizontalAlignment.Right
                    };
                    DockPanel.SetDock(clear, Dock.Right);
                    // Reset selects mode 0, which at level scope commits a null binding meaning
                    // inherit.
                    clear.Click += (s, e) => { mode.SelectedIndex = 0; };
                    headerPanel.Children.Add(clear);
                }
                var titlePanel = new StackPanel { Orientation = Orientation.Horizontal };
                titlePanel.Children.Add(new TextBlock
                {
                    Text = label,
                    FontSize = 17,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 8, 8),
                    VerticalAlignment = VerticalAlignment.Center
                });
                // The copy button is added only when a copy action is supplied, which happens at
                // source scope only.
                if (copy != null) titlePanel.Children.Add(CreateCopyButton(label, copy));
                headerPanel.Children.Add(titlePanel);
                root.Children.Add(headerPanel);
                var grid = new Grid(); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
                grid.ColumnDefinitions.Add(new ColumnDefinition()); root.Children.Add(grid);
                // The item order is the mode order: SelectedIndex is set from (int)initial.Mode
                // below, and Commit reads 1 as typed and 2 as property.
                mode = new ComboBox { IsEditable = false, VerticalAlignment = VerticalAlignment.Top,
                    ItemsSource = new[] { level ? "Inherit from source" : "Choose a mode", "Type a value", "Read property" } };
                mode.SetResourceReference(FrameworkElement.StyleProperty, "CwComboBox");
                grid.Children.Add(mode);
                var fields = new StackPanel(); Grid.SetColumn(fields, 2); grid.Children.Add(fields);
                typed = new TextBox { Text = initial?.Value ?? "", ToolTip = "Type the exact label for this scope" }; fields.Children.Add(typed);
                summary = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }; fields.Children.Add(summary);
                propertyPanel = new StackPanel(); fields.Children.Add(propertyPanel);
                // Options are flattened and sorted by category, then by property name.
                options = (available ?? new Dictionary<string, List<string>>()).OrderBy(x => x.Key).SelectMany(x => x.Value.OrderBy(y => y)
                    .Select(y => new PropertyOption { Key = new PropertyKey { Category = x.Key, Name = y } })).ToList();
                // A saved property absent from the catalog is inserted first so it stays
                // selectable.
                if (initial?.Property != null && !options.Any(x => Same(x.Key, initial.Property)))
                    options.Insert(0, new PropertyOption { Key = initial.Property });
                // Filter the properties as the user types, keeping the current pick selected.
                var filter = new TextBox
                {
                    ToolTip = "Filter available properties by category or name",
                    MinHeight = 28,
                    Padding = new Thickness(8, 2, 8, 2),
                    Margin = new Thickness(0, 0, 0, 4)
                };
                var filterRow = new DockPanel();
                filterRow.Children.Add(new TextBlock
                {
                    Text = "Find property",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 4)
                });
                filterRow.Children.Add(filter);
                propertyPanel.Children.Add(filterRow);
                property = new ComboBox { ItemsSource = options, DisplayMemberPath = "Label", IsEditable = false,
                    IsTextSearchEnabled = true, ToolTip = "Choose an actual model property" };
                propertyPanel.Children.Add(property);
                // Options are matched by value, and the matching option then holds the saved key
                // instance.
                var selected = options.FirstOrDefault(x => Same(x.Key, initial?.Property));
                if (selected != null && initial?.Property != null) selected.Key = initial.Property;
                property.SelectedItem = selected;
                // Filtering keeps the current pick even when it no longer matches. Example: typing
                // "wall" keeps every label containing "wall" plus the selected option.
                filter.TextChanged += (s, e) =>
                {
                    // Resetting ItemsSource and SelectedItem would fire SelectionChanged; loading
                    // stops that from committing.
                    loading = true;
                    try
                    {
                        var previous = property.SelectedItem;
                        property.ItemsSource = options.Where(x =>
                            ReferenceEquals(x, previous) || x.Label.IndexOf(filter.Text,
                                StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                        property.SelectedItem = previous;
                    }
                    finally
                    {
                        loading = false;
                    }
                };
                var segment = new Expander { Header = "Optional property segment",
                    Margin = new Thickness(0, 8, 0, 0) };
                propertyPanel.Children.Add(segment);
                var row = new WrapPanel(); segment.Content = row;
                row.Children.Add(new TextBlock { Text = "Delimiter", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
                delimiter = new TextBox { Width = 48, Text = initial?.Segment?.Delimiter ?? "",
                    Margin = new Thickness(0, 0, 12, 0) }; row.Children.Add(delimiter);
                row.Children.Add(new TextBlock { Text = "Part (1 = first)", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
                // Shown one-based: PartIndex 0, or no segment at all, appears as "1".
                part = new TextBox { Width = 44, Text = ((initial?.Segment?.PartIndex ?? 0) + 1).ToString(), Margin = new Thickness(0, 0, 12, 0) }; row.Children.Add(part);
                fromEnd = new CheckBox { Content = "Count from end", IsChecked = initial?.Segment?.FromEnd ?? false,
                    VerticalAlignment = VerticalAlignment.Center }; row.Children.Add(fromEnd);
                error = new TextBlock { Visibility = Visibility.Collapsed, Foreground = System.Windows.Media.Brushes.Firebrick,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) }; root.Children.Add(error);
                // No initial binding starts at index 0, inherit or choose.
                mode.SelectedIndex = initial == null ? 0 : (int)initial.Mode;
                mode.SelectionChanged += (s, e) =>
                {
                    // Every mode change validates and reports the new binding.
                    Commit();
                    // The typed value field is hidden until this selection is applied, so
                    // focus it once it is visible and select its text: the first printable
                    // key replaces it.
                    if (!loading && mode.SelectedIndex == 1)
                    {
                        typed.Dispatcher.BeginInvoke(
                            System.Windows.Threading.DispatcherPriority.Input,
                            (System.Action)(() =>
                            {
                                if (mode.SelectedIndex == 1 && typed.IsVisible && typed.IsEnabled)
                                {
                                    typed.Focus();
                                    typed.SelectAll();
                                }
                            }));
                    }
                };
                // Every field change commits, so the draft follows each keystroke.
                typed.TextChanged += (s, e) => Commit(); property.SelectionChanged += (s, e) => Commit();
                delimiter.TextChanged += (s, e) => Commit(); part.TextChanged += (s, e) => Commit();
                fromEnd.Checked += (s, e) => Commit(); fromEnd.Unchecked += (s, e) => Commit();
                // Ends loading, then renders and validates once without notifying, so opening a
                // row stages nothing.
                loading = false; Commit(false);
            }
            /// <summary>
            /// A null on either side is never a match.
            /// </summary>
            private static bool Same(PropertyKey left, PropertyKey right)
                => left != null && right != null && left.Category == right.Category && left.Name == right.Name;
            private void Render()
            {
                // Mode 1 shows the typed box, mode 2 the property panel, and mode 0 the summary.
                typed.Visibility = mode.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
                propertyPanel.Visibility = mode.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
                summary.Visibility = mode.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
                summary.Text = isLevel ? "Inherited: " + Describe(inherited) : "Unresolved. Choose how to supply this label.";
            }
            private static string Describe(ModelLabelBinding value)
            {
                // Missing or unspecified bindings read "unresolved".
                if (value == null || value.Mode == ModelLabelBindingMode.Unspecified) return "unresolved";
                return value.Mode == ModelLabelBindingMode.TypedValue ? value.Value : value.Property?.Category + " / " + value.Property?.Name;
            }
            private void Commit(bool notify = true)
            {
                // Skipped while loading; otherwise the row re-renders and starts valid with an
                // empty error before checking the mode.
                if (loading) return; Render(); IsValid = true; error.Text = ""; ModelLabelBinding result = null;
                if (mode.SelectedIndex == 1)
                {
                    result = new ModelLabelBinding { Mode = ModelLabelBindingMode.TypedValue, Value = typed.Text.Trim() };
                    if (string.IsNullOrWhiteSpace(result.Value)) { IsValid = false; error.Text = "Enter a value for this binding."; }
                }
                else if (mode.SelectedIndex == 2)
                {
                    var option = property.SelectedItem as PropertyOption;
                    result = new ModelLabelBinding { Mode = ModelLabelBindingMode.ModelProperty, Property = option?.Key };
                    if (option == null) { IsValid = false; error.Text = "Choose a property from the model."; }
                    // A segment is built only when a delimiter is entered. Example: part "2" gives
                    // PartIndex 1; "0" or "x" marks the row invalid.
                    if (!string.IsNullOrEmpty(delimiter.Text))
                    {
                        if (!int.TryParse(part.Text, out int p) || p < 1) { IsValid = false; error.Text = "Enter a segment part of 1 or greater."; }
                        else result.Segment = new SegmentRule { Delimiter = delimiter.Text, PartIndex = p - 1, FromEnd = fromEnd.IsChecked ?? false };
                    }
                }
                else if (!isLevel)
                {
                    // Source scope with no mode chosen reports an Unspecified binding and is
                    // invalid.
                    result = new ModelLabelBinding { Mode = ModelLabelBindingMode.Unspecified };
                    IsValid = false; error.Text = "Choose how to supply this label.";
                }
                else if (!BindingHasDefinition(inherited))
                {
                    // Inheriting at a level is valid only when the source binding itself is
                    // defined; either way the result stays null.
                    IsValid = false; error.Text = "The source binding is unresolved. Set it on the source or override it here.";
                }
                error.Visibility = IsValid ? Visibility.Collapsed : Visibility.Visible;
                // Notifies even when invalid, so the draft holds the partial binding while Save
                // stays disabled.
                if (notify) { update(result); stateChanged(); }
            }
            /// <summary>
            /// Label shows as "Category / Name", which is also the text the filter searches.
            /// </summary>
            private sealed class PropertyOption { public PropertyKey Key { get; set; } public string Label => Key.Category + " / " + Key.Name; }
        }
    }
}
