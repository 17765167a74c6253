/*
 * Lets the user pick clash tests from the active Navisworks document, describe an ordered list of
 * grouping rules with a status and distance filter and naming options, preview the folders that
 * would result and then write them into the document. Every action reads the controls through
 * BuildPreset and BuildFilter into a GroupingPreset, which goes with the selected tests to
 * ClashGroupingService for Preview or Apply, each wrapped in RunWithProgress. The service and
 * GatherNumericValues share one snapshot cache, and _testsById maps the ids in the test list back
 * to ClashTest objects. Presets are stored, imported and exported through GroupingPresetStore.
 * Apply holds the shared operation gate, then clears the cache, reloads the tests and redoes the
 * preview.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using LorleVan.Shared.Grouping;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Models;
using LorleVan.Shared.Navisworks;
using LorleVan.Shared.Properties;
using LorleVan.Shared.Localization;
using LorleVan.Shared.Services;
using Microsoft.Win32;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace LorleVan.Shared.Windows
{
    using Settings = LorleVan.Shared.Properties.Settings;
    /// <summary>
    /// Groups the active document's clash results into folders by an ordered list of rules,
    /// with a preview and saved presets.
    /// </summary>
    public partial class ClashGroupingWindow : Window
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Does both preview and apply; the constructor hands it _snapshots so it reads the same
        /// cached snapshots as the bands code here.
        /// </summary>
        private readonly ClashGroupingService _service = new ClashGroupingService();
        /// <summary>
        /// Per-test snapshots read by GatherNumericValues and the service; Apply invalidates them
        /// because grouping rewrites the tests they were taken from.
        /// </summary>
        private readonly GroupingSnapshotCache _snapshots = new GroupingSnapshotCache();
        /// <summary>
        /// Category-to-properties catalogue handed to every GroupingRuleRow so its dropdowns fill;
        /// it stays an empty dictionary until OnLoaded replaces it, and again if the lookup returns
        /// null.
        /// </summary>
        private Dictionary<string, List<string>> _categories = new Dictionary<string, List<string>>();
        /// <summary>
        /// Null when there was no active document or its units could not be read; distances then
        /// pass through without conversion in both directions.
        /// </summary>
        private UnitConverter _units;
        /// <summary>
        /// True while RefreshPresetList swaps the combo's items and selection, so
        /// PresetCombo_SelectionChanged does not load a preset over what the user is editing.
        /// </summary>
        private bool _suppressPresetEvents;
        /// <summary>
        /// Holds the test rows, the search filter and which rows are ticked; SelectedTests and the
        /// counters read the selection from here.
        /// </summary>
        private readonly GroupingTestSelectionPresenter _testSelection =
            new GroupingTestSelectionPresenter();
        /// <summary>
        /// Rebuilt on every LoadTests; a duplicate Guid keeps the last test seen, and ids missing
        /// from it are dropped by SelectedTests.
        /// </summary>
        private readonly Dictionary<Guid, ClashTest> _testsById = new Dictionary<Guid, ClashTest>();
        /// <summary>
        /// Re-entry guard: SyncVisibleSelectionToggle sets IsChecked itself, which raises
        /// VisibleSelectionToggle_Changed, and without the flag that handler would select or clear
        /// every visible row.
        /// </summary>
        private bool _updatingVisibleSelectionToggle;

        // The test list can be collapsed; its width is remembered between sessions.
        private const double TestsMinWidth = 200.0;
        private const double TestsDefaultWidth = 280.0;
        /// <summary>
        /// Width restored when the hidden test pane is shown again; set when the pane is collapsed
        /// and by RestoreTestsPaneWidth.
        /// </summary>
        private GridLength _lastTestsWidth = new GridLength(TestsDefaultWidth);
        /// <summary>
        /// Null when the window was opened without a preselection; read only by the first LoadTests
        /// in OnLoaded.
        /// </summary>
        private readonly HashSet<Guid> _preselectTestGuids;

        /// <summary>The ordered rule list bound to the rules panel.</summary>
        public ObservableCollection<GroupingRuleRow> Rules { get; } = new ObservableCollection<GroupingRuleRow>();

        /// <summary>
        /// Hands the ticked test ids to the run-and-publish window, closing this one first so the
        /// two are not open together.
        /// </summary>
        private void RunPublish_Click(object sender, RoutedEventArgs e)
        {
            if (!CanOpenRunPublish()) return;
            var options = new LorleVan.Shared.RunPublish.RunPublishLaunchOptions
            {
                TestIds = _testSelection.SelectedIds.ToList()
            };
            Close();
            // Queued on the dispatcher, so it runs after this handler returns; if OpenRunPublish
            // is null, nothing opens.
            Dispatcher.BeginInvoke(new Action(() => IxlaZo.Shared.Global.OpenRunPublish?.Invoke(options)));
        }

        private bool CanOpenRunPublish()
        {
            // Only checks whether the gate is held and does not take it; Apply_Click takes it
            // itself.
            if (!RunPublish.RunPublishOperationGate.IsHeld) return true;
            MessageBox.Show(
                this,
                "Another LorleVan operation is running. Wait for it to finish or stop it before continuing.",
                "LorleVan",
                MessageBoxButton.OK,
                MessageBoxImage.Asterisk);
            return false;
        }

        /// <summary>
        /// With no preselection, the first LoadTests keeps whatever the selection presenter already
        /// holds.
        /// </summary>
        public ClashGroupingWindow() : this(null) { }

        public ClashGroupingWindow(IEnumerable<Guid> preselectTestGuids)
        {
            // Named controls exist only after InitializeComponent, so every later line depends on
            // it running first.
            InitializeComponent();
            _preselectTestGuids = preselectTestGuids != null ? new HashSet<Guid>(preselectTestGuids) : null;
            RulesList.ItemsSource = Rules;
            // Hooked before any row is added, so rows added in OnLoaded or from presets get their
            // PropertyChanged handler and keep the buttons up to date.
            Rules.CollectionChanged += Rules_CollectionChanged;
            _service.SnapshotCache = _snapshots;
            Loaded += OnLoaded;
            // The pane width is saved on Closing, while LeftCol still reports its size.
            Closing += (s, e) => SaveTestsPaneWidth();

            SetNavisworksOwner();
        }

        /// <summary>
        /// Localized string for a resource key.
        /// </summary>
        private static string L(string key) => LocalizationHelper.GetString(key);

        /// <summary>
        /// Formats the localized pattern with the current culture, since no format provider is
        /// passed.
        /// </summary>
        private static string Lf(string key, params object[] args) =>
            string.Format(LocalizationHelper.GetString(key), args);

        /// <summary>
        /// Inside this class, Title means this localized caption for message boxes, not the
        /// window's own Title property.
        /// </summary>
        private static string Title => L("ClashGrouping_WindowTitle");

        /// <summary>Parent the window to the Navisworks main window so it stays on top.</summary>
        private void SetNavisworksOwner()
        {
            try
            {
                // Zero when the process has no main window, in which case no owner is set and the
                // window opens on its own.
                var handle = Process.GetCurrentProcess().MainWindowHandle;
                if (handle != IntPtr.Zero)
                    new WindowInteropHelper(this).Owner = handle;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not set the Navisworks window as owner");
            }
        }

        #region Data loading

        /// <summary>
        /// Runs once the window is laid out, so ActualWidth is known for RestoreTestsPaneWidth; any
        /// failure is reported in a message box, but the window stays open.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                ToggleTestsButton.Content = L("ClashGrouping_HideTests");
                RestoreTestsPaneWidth();

                // A null result becomes an empty catalogue, so rule rows still build with empty
                // dropdowns.
                _categories = NavMethods.GetAllAvailablePropertiesForCategorySelection(false) ??
                              new Dictionary<string, List<string>>();

                // Remember the file's length unit now, so the distance filter converts to it.
                try
                {
                    var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                    if (doc != null)
                    {
                        _units = new UnitConverter(doc.Units);
                        // Shows the unit's enum name next to the distance box.
                        DistanceUnitLabel.Text = doc.Units.ToString();
                    }
                }
                catch (Exception ex) { Logger.Warn(ex, "Could not resolve document units for the distance filter"); }

                // Ticks the preselected tests; with null, the presenter's current selection is
                // kept.
                LoadTests(_preselectTestGuids);
                // Null selects no preset and leaves the combo text empty.
                RefreshPresetList(null);

                // Guarantees one blank rule row for the user to start from.
                if (Rules.Count == 0)
                    Rules.Add(new GroupingRuleRow(_categories));

                UpdateSelectedCount();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to initialize grouping window");
                MessageBox.Show(Lf("ClashGrouping_LoadFailed", ex.Message), Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Rebuilds the test list from the active document and restores ticks from selectedIds, or
        /// from the presenter's current selection when null; with no document, or a cleared one,
        /// the list is empty.
        /// </summary>
        private void LoadTests(IEnumerable<Guid> selectedIds = null)
        {
            selectedIds = selectedIds ?? _testSelection.SelectedIds;
            var rows = new List<GroupingTestOption>();
            _testsById.Clear();

            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc != null && !doc.IsClear)
            {
                // OfType keeps only ClashTest entries from what NavCompat returns.
                foreach (var t in NavCompat.GetTests(doc.GetClash().TestsData).OfType<ClashTest>())
                {
                    _testsById[t.Guid] = t;
                    rows.Add(new GroupingTestOption { Id = t.Guid, Name = t.DisplayName, ClashCount = CountClashes(t) });
                }
            }

            _testSelection.SetTests(rows, selectedIds);
            UpdateTestSurface();
        }

        /// <summary>
        /// Counts results at the top of a test plus those directly inside each group, so a test
        /// with groups of 3 and 4 and 5 loose results gives 12; results nested in a group inside a
        /// group are not counted.
        /// </summary>
        private static int CountClashes(ClashTest test)
        {
            int count = 0;
            foreach (SavedItem child in test.Children)
            {
                if (child is ClashResultGroup group) count += group.Children.OfType<ClashResult>().Count();
                else if (child is ClashResult) count++;
            }
            return count;
        }

        /// <summary>
        /// Reads all rows rather than the visible ones, so a search filter hides tests without
        /// unticking them.
        /// </summary>
        private List<ClashTest> SelectedTests() => _testSelection.AllRows
            .Where(row => row.IsSelected)
            .Select(row => _testsById.TryGetValue(row.Id, out var test) ? test : null)
            .Where(test => test != null)
            .ToList();

        /// <summary>Re-tick the tests that were selected before a destructive refresh.</summary>
        private void ReselectTests(HashSet<Guid> guids)
        {
            _testSelection.SetSelectedIds(guids);
            // Refreshes the grid so the restored ticks and counts show.
            UpdateTestSurface();
        }

        private void TestSearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // TextChanged can be raised while InitializeComponent is still building the window,
            // before TestsGrid is assigned.
            if (TestsGrid == null)
                return;
            // The presenter's text filter, not this window's ApplyFilter(GroupingFilter).
            _testSelection.ApplyFilter(TestSearchBox.Text);
            UpdateTestSurface();
        }

        private void TestSelection_Changed(object sender, RoutedEventArgs e)
        {
            // A row checkbox changed, so the header toggle, counters and buttons are brought back
            // in line.
            SyncVisibleSelectionToggle();
            UpdateSelectionState();
        }

        private void VisibleSelectionToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Ignores changes made by SyncVisibleSelectionToggle itself and any raised while the
            // XAML is still loading.
            if (_updatingVisibleSelectionToggle || !IsLoaded)
                return;
            // An indeterminate (null) state is treated as unchecked.
            _testSelection.SelectAllVisible(VisibleSelectionToggle.IsChecked == true);
            SyncVisibleSelectionToggle();
            UpdateSelectionState();
        }

        /// <summary>
        /// Checked only when at least one row is visible and all visible rows are ticked, and
        /// disabled when none are visible; with 3 visible and 2 ticked it shows unchecked with the
        /// select-visible tooltip.
        /// </summary>
        private void SyncVisibleSelectionToggle()
        {
            bool anyVisible = _testSelection.VisibleRows.Count > 0;
            bool allVisible = anyVisible && _testSelection.VisibleRows.All(row => row.IsSelected);
            _updatingVisibleSelectionToggle = true;
            VisibleSelectionToggle.IsEnabled = anyVisible;
            VisibleSelectionToggle.IsChecked = allVisible;
            string label = L(allVisible ? "ClashTestManager_ClearVisibleSelection" : "ClashGrouping_SelectVisible");
            VisibleSelectionToggle.ToolTip = label;
            // Screen readers get the same text as the tooltip.
            System.Windows.Automation.AutomationProperties.SetName(VisibleSelectionToggle, label);
            _updatingVisibleSelectionToggle = false;
        }

        private void ClearTestSearch_Click(object sender, RoutedEventArgs e)
        {
            TestSearchBox.Clear();
            TestSearchBox.Focus();
        }

        private void UpdateTestSurface()
        {
            // Setting null first makes the grid re-read the rows even when VisibleRows is the same
            // instance as before.
            TestsGrid.ItemsSource = null;
            TestsGrid.ItemsSource = _testSelection.VisibleRows;
            VisibleCountLabel.Text = Lf("ClashGrouping_VisibleCount",
                _testSelection.VisibleRows.Count, _testSelection.AllRows.Count);
            TestsEmptyLabel.Visibility = _testSelection.VisibleRows.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;
            // Tells "no tests in the document" apart from "no test matches the search".
            TestsEmptyLabel.Text = _testSelection.HasTests
                ? L("ClashGrouping_NoTestMatches") : L("ClashGrouping_NoTests");
            SyncVisibleSelectionToggle();
            UpdateSelectionState();
        }

        private void UpdateSelectionState()
        {
            UpdateSelectedCount();
            UpdateActionState();
        }

        private void UpdateSelectedCount()
        {
            int n = _testSelection.SelectedCount;
            // Exactly one gets the singular text; zero and any larger count use the plural
            // pattern.
            SelectedCountLabel.Text = n == 1
                ? L("ClashGrouping_SelectedCountOne")
                : Lf("ClashGrouping_SelectedCountMany", n);
        }

        #endregion

        #region Preset and filter bridging

        /// <summary>Build a preset from the current UI. Seeds auto-bands when requested.</summary>
        private GroupingPreset BuildPreset(List<ClashTest> tests, bool seedBands = true)
        {
            // Unparsable text falls back to 2, and parsed values below 1 are raised to 1 further
            // down, so "abc" gives 2 and "0" or "-3" give 1.
            var minSize = int.TryParse(MinGroupSizeBox.Text, out var parsedSize) ? parsedSize : 2;

            var rules = new List<GroupingRule>();
            foreach (var row in Rules.Where(r => r.IsValid))
            {
                // Bands are seeded only when asked, in bands mode and with no bands yet; bands the
                // user edited are never replaced.
                if (seedBands && row.Bucketing == BucketingMode.Bands)
                {
                    if ((row.Bands == null || row.Bands.Count == 0))
                    {
                        // Label for the seeded bands: the distance prefix, or the property name,
                        // falling back to the category when no property is picked.
                        var label = row.Kind == RuleKind.ClashDistance ? L("ClashGrouping_DistanceBandPrefix")
                            : string.IsNullOrWhiteSpace(row.SelectedProperty) ? row.SelectedCategory : row.SelectedProperty;
                        // The seeded bands are written back to the row, so later previews, applies
                        // and the bands editor start from them.
                        row.Bands = NumericBand.AutoSeed(GatherNumericValues(row, tests), 5, label);
                    }
                }
                rules.Add(row.ToRule());
            }

            // "Ad-hoc" is only a placeholder; CaptureCurrentPreset renames it. An empty prefix is
            // stored as null and an empty separator as one space.
            return new GroupingPreset
            {
                Name = "Ad-hoc",
                UngroupExistingFirst = UngroupFirstCheck.IsChecked == true,
                MinGroupSize = minSize < 1 ? 1 : minSize,
                NameTemplate = null,
                NamePrefix = string.IsNullOrEmpty(PrefixBox.Text) ? null : PrefixBox.Text,
                Separator = string.IsNullOrEmpty(SeparatorBox.Text) ? " " : SeparatorBox.Text,
                Rules = rules,
                Filter = BuildFilter(),
            };
        }

        private GroupingFilter BuildFilter()
        {
            // Ticked status boxes in a fixed order; none ticked gives an empty list.
            var statuses = new List<ClashStatus>();
            if (StatusNewCheck.IsChecked == true) statuses.Add(ClashStatus.New);
            if (StatusActiveCheck.IsChecked == true) statuses.Add(ClashStatus.Active);
            if (StatusReviewedCheck.IsChecked == true) statuses.Add(ClashStatus.Reviewed);
            if (StatusApprovedCheck.IsChecked == true) statuses.Add(ClashStatus.Approved);
            if (StatusResolvedCheck.IsChecked == true) statuses.Add(ClashStatus.Resolved);

            // The distance field is in the document's length unit; the converter passed below turns it into metres.
            double? minDistance = null;
            // The text is parsed with the invariant culture, with a comma read as a decimal
            // point, so either separator works whatever the system locale. Zero, negative or
            // unparsable values leave the distance filter off.
            if (double.TryParse((MinDistanceBox.Text ?? string.Empty).Replace(',', '.'), System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var d) && d > 0)
                minDistance = d;

            // Without a unit converter, the typed number is passed on unchanged as metres.
            return GroupingFilterPresenter.Build(statuses, minDistance,
                units => _units != null ? _units.ToMeters(units) : units);
        }

        /// <summary>
        /// Writes a stored filter back into the controls; a null filter unticks every status and
        /// empties the distance box.
        /// </summary>
        private void ApplyFilter(GroupingFilter filter)
        {
            var statuses = filter?.Statuses ?? new List<ClashStatus>();
            StatusNewCheck.IsChecked = statuses.Contains(ClashStatus.New);
            StatusActiveCheck.IsChecked = statuses.Contains(ClashStatus.Active);
            StatusReviewedCheck.IsChecked = statuses.Contains(ClashStatus.Reviewed);
            StatusApprovedCheck.IsChecked = statuses.Contains(ClashStatus.Approved);
            StatusResolvedCheck.IsChecked = statuses.Contains(ClashStatus.Resolved);
            double? storedDistance = filter?.MinDistanceMeters;
            // Stored in metres; display in the document's length unit.
            MinDistanceBox.Text = storedDistance.HasValue
                ? (_units != null ? _units.FromMeters(storedDistance.Value) : storedDistance.Value)
                    .ToString("0.###", CultureInfo.InvariantCulture)
                : string.Empty;
        }

        /// <summary>Create a rule row for <paramref name="rule"/>, wiring the catalogue so its dropdowns populate.</summary>
        private GroupingRuleRow CreateRow(GroupingRule rule)
        {
            var row = new GroupingRuleRow(_categories);
            // The row is built with the catalogue first, so the rule's category and property can
            // be shown in filled dropdowns.
            row.ApplyRule(rule);
            return row;
        }

        /// <summary>Populate the ordered rules and the naming/filter controls from a preset.</summary>
        private void ApplyPreset(GroupingPreset preset)
        {
            // A null preset changes nothing.
            if (preset == null) return;

            // Existing rows are replaced, not merged; a preset with no rules still leaves one
            // blank row.
            Rules.Clear();
            if (preset.Rules != null)
                foreach (var rule in preset.Rules)
                    Rules.Add(CreateRow(rule));
            if (Rules.Count == 0)
                Rules.Add(new GroupingRuleRow(_categories));

            PrefixBox.Text = preset.NamePrefix ?? string.Empty;
            // An empty stored separator is shown as an em dash with a space on each side.
            SeparatorBox.Text = string.IsNullOrEmpty(preset.Separator) ? " — " : preset.Separator;
            UngroupFirstCheck.IsChecked = preset.UngroupExistingFirst;
            // A stored size below 1 is shown as 2.
            MinGroupSizeBox.Text = (preset.MinGroupSize < 1 ? 2 : preset.MinGroupSize)
                .ToString(CultureInfo.InvariantCulture);

            ApplyFilter(preset.Filter);
        }

        private GroupingPreset CaptureCurrentPreset(string name)
        {
            // Bands are not seeded here, so saving or exporting never fills in bands the user has
            // not seen; rules in bands mode with no bands are stored as they are.
            var preset = BuildPreset(SelectedTests(), seedBands: false);
            preset.Name = name;
            return preset;
        }

        /// <summary>
        /// Reloads the names, sorted without regard to case, and selects selectName ignoring case,
        /// so "site" selects a stored "Site"; an unknown name is put into the editable text
        /// instead.
        /// </summary>
        private void RefreshPresetList(string selectName)
        {
            _suppressPresetEvents = true;
            try
            {
                var names = GroupingPresetStore.LoadAll().Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
                PresetCombo.ItemsSource = names;
                if (!string.IsNullOrEmpty(selectName) && names.Contains(selectName, StringComparer.OrdinalIgnoreCase))
                    PresetCombo.SelectedItem = names.First(n => string.Equals(n, selectName, StringComparison.OrdinalIgnoreCase));
                else
                {
                    PresetCombo.SelectedItem = null;
                    PresetCombo.Text = selectName ?? string.Empty;
                }
            }
            finally
            {
                // Reset in finally so a store failure cannot leave preset events switched off for
                // good.
                _suppressPresetEvents = false;
            }
            ShowPresetNameFromStart();
        }

        private void PresetCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Ignores selection changes made by RefreshPresetList.
            if (_suppressPresetEvents) return;

            if (PresetCombo.SelectedItem is string name && !string.IsNullOrEmpty(name))
            {
                // Reads the store again on every pick; a name no longer stored applies nothing.
                var presets = GroupingPresetStore.LoadAll();
                if (presets.TryGetValue(name, out var preset))
                    ApplyPreset(preset);
                ShowPresetNameFromStart();
            }
        }

        private void PresetCombo_DropDownClosed(object sender, EventArgs e)
        {
            ShowPresetNameFromStart();
        }

        /// <summary>
        /// Moves the caret of the combo's editable text box to the start, so a long preset name
        /// shows its beginning instead of its end.
        /// </summary>
        private void ShowPresetNameFromStart()
        {
            // Queued at Loaded priority so it runs after the combo has updated its text and
            // layout; without the template's text box part it does nothing.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                PresetCombo.ApplyTemplate();
                if (!(PresetCombo.Template.FindName("PART_EditableTextBox", PresetCombo) is System.Windows.Controls.TextBox editableTextBox))
                    return;
                editableTextBox.SelectionLength = 0;
                editableTextBox.CaretIndex = 0;
                editableTextBox.ScrollToHome();
            }));
        }

        private void PresetActions_Click(object sender, RoutedEventArgs e)
        {
            // Opens the attached context menu on a normal click, below the button.
            if (!(sender is System.Windows.Controls.Button button) || button.ContextMenu == null)
                return;

            // Anchor the menu to the visible button.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }

        private void SavePreset_Click(object sender, RoutedEventArgs e)
        {
            // The name comes from the editable text, so typing a new name and saving creates a
            // preset under that name.
            var name = (PresetCombo.Text ?? string.Empty).Trim();
            var preset = CaptureCurrentPreset(name);
            // Only valid rows count, so a window with just blank rows cannot be saved.
            if (preset.Rules.Count == 0)
            {
                MessageBox.Show(L("ClashGrouping_AddRuleBeforeSave"), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // With no typed name, one is made from the rules and the file name; if no rule gives a
            // label, the user is asked to type one.
            if (string.IsNullOrEmpty(name))
            {
                name = BuildAutoPresetName(preset.Rules);
                if (string.IsNullOrEmpty(name))
                {
                    MessageBox.Show(L("ClashGrouping_TypePresetName"), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                preset.Name = name;
                PresetCombo.Text = name; // reflect the generated name in the combo box.
            }

            GroupingPresetStore.Save(preset);
            // Selecting the saved name with preset events switched off keeps the current rows as
            // they are.
            RefreshPresetList(name);
            MessageBox.Show(Lf("ClashGrouping_PresetSaved", name), Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Builds a default name from the current rules and the saved file, e.g.
        /// "Site Model — Level · Category (by B, bands)", unless taken, when
        /// " (n)" is appended. Returns empty when no rule has a meaningful label.
        /// </summary>
        private static string BuildAutoPresetName(List<GroupingRule> rules)
        {
            // Null rules count as none; rules whose label is blank are dropped before joining.
            var labels = (rules ?? new List<GroupingRule>())
                .Select(DescribeRule)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList();
            if (labels.Count == 0)
                return string.Empty;

            // Labels are joined with " · " and placed in the localized pattern.
            var name = Lf("ClashGrouping_AutoNameFormat", string.Join(" · ", labels));
            var file = SavedFileBaseName();
            if (!string.IsNullOrEmpty(file))
                name = file + " — " + name;

            // A name already stored gets a number suffix, so auto-naming never picks a name that
            // is already taken.
            return MakeUniquePresetName(name);
        }

        /// <summary>A readable one-liner for a rule: "Level", "Category.Property (by B, bands)", …</summary>
        private static string DescribeRule(GroupingRule rule)
        {
            // Grid/level, status and distance rules have fixed labels, whatever their side or
            // bucketing.
            if (rule.Source == GroupingSource.GridLevel)
                return GridComponentLabel(rule.GridComponent);
            if (rule.Source == GroupingSource.ClashStatus)
                return L("ClashGrouping_ClashStatus");
            if (rule.Source == GroupingSource.ClashDistance)
                return L("ClashGrouping_ClashDistance");

            // The property name is used, or the category when no property is set; with neither,
            // the rule gives no label.
            var field = string.IsNullOrWhiteSpace(rule.Property) ? rule.Category : rule.Property;
            if (string.IsNullOrWhiteSpace(field))
                return null;

            var flags = new List<string>();
            // Side A adds no flag, while B, Pair and Either each add their localized flag, and
            // bands mode adds one more, so a B rule in bands mode reads "Property (B flag, bands
            // flag)".
            if (rule.Side == GroupingSide.B) flags.Add(L("ClashGrouping_SideB"));
            else if (rule.Side == GroupingSide.Pair) flags.Add(L("ClashGrouping_SidePair"));
            else if (rule.Side == GroupingSide.Either) flags.Add(L("ClashGrouping_SideEither"));
            if (rule.Bucketing == BucketingMode.Bands) flags.Add(L("ClashGrouping_BucketBands"));

            return flags.Count > 0 ? field + " (" + string.Join(", ", flags) + ")" : field;
        }

        private static string GridComponentLabel(GridComponent component)
        {
            switch (component)
            {
                case GridComponent.Level: return L("ClashGrouping_LocationLevel");
                case GridComponent.Grid: return L("ClashGrouping_LocationGrid");
                // Any value other than Level or Grid gets the combined grid-and-level label.
                default: return L("ClashGrouping_LocationGridLevel");
            }
        }

        /// <summary>File name (no extension) of the saved NWD/NWF, or null when unsaved.</summary>
        private static string SavedFileBaseName()
        {
            try
            {
                var currentFileName = Autodesk.Navisworks.Api.Application.ActiveDocument?.CurrentFileName;
                // An unsaved document has no file name, so no file prefix is added; read errors
                // are logged and also give null.
                return string.IsNullOrWhiteSpace(currentFileName)
                    ? null
                    : System.IO.Path.GetFileNameWithoutExtension(currentFileName);
            }
            catch (Exception ex) { Logger.Warn(ex, "Could not read active document file name for preset auto-naming"); }
            return null;
        }

        /// <summary>Returns <paramref name="baseName"/>, or "baseName (2)", "(3)" … if the preset name is taken.</summary>
        private static string MakeUniquePresetName(string baseName)
        {
            // Case-insensitive, so "X" is taken when "x" is stored; with "X" and "X (2)" taken,
            // the result is "X (3)".
            var taken = GroupingPresetStore.LoadAll().Keys;
            if (!taken.Contains(baseName, StringComparer.OrdinalIgnoreCase))
                return baseName;
            // Ends at the first free suffix, which exists because the stored names are finite.
            for (int i = 2; ; i++)
            {
                var candidate = baseName + " (" + i.ToString(CultureInfo.InvariantCulture) + ")";
                if (!taken.Contains(candidate, StringComparer.OrdinalIgnoreCase))
                    return candidate;
            }
        }

        private void DeletePreset_Click(object sender, RoutedEventArgs e)
        {
            // Deletes by the typed text, not by the selected item, and only after the user
            // confirms.
            var name = (PresetCombo.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(name))
                return;
            if (MessageBox.Show(Lf("ClashGrouping_DeletePresetConfirm", name), Title,
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;

            GroupingPresetStore.Delete(name);
            // Null clears the combo, since the deleted name is gone.
            RefreshPresetList(null);
        }

        private void ImportPreset_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = L("ClashGrouping_PresetFileFilter"),
                Title = L("ClashGrouping_ImportTitle"),
            };
            if (dialog.ShowDialog(this) != true)
                return;

            try
            {
                // A file with no preset yields null, which is reported as a warning instead of an
                // error.
                var preset = GroupingPresetStore.ImportFromFile(dialog.FileName);
                if (preset == null)
                {
                    MessageBox.Show(L("ClashGrouping_ImportNoPreset"), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A blank name falls back to the file name without its extension.
                if (string.IsNullOrWhiteSpace(preset.Name))
                    preset.Name = Path.GetFileNameWithoutExtension(dialog.FileName);

                // Stored first, then shown in the window and selected in the combo.
                GroupingPresetStore.Save(preset);
                ApplyPreset(preset);
                RefreshPresetList(preset.Name);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Preset import failed");
                MessageBox.Show(Lf("ClashGrouping_ImportFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExportPreset_Click(object sender, RoutedEventArgs e)
        {
            // The file name defaults to "grouping-preset.json" when no name is typed.
            var name = (PresetCombo.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(name))
                name = "grouping-preset";

            var dialog = new SaveFileDialog
            {
                Filter = L("ClashGrouping_PresetFileFilter"),
                FileName = name + ".json",
                Title = L("ClashGrouping_ExportTitle"),
            };
            if (dialog.ShowDialog(this) != true)
                return;

            try
            {
                // Exports what the window currently shows under that name, not the stored preset.
                GroupingPresetStore.ExportToFile(CaptureCurrentPreset(name), dialog.FileName);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Preset export failed");
                MessageBox.Show(Lf("ClashGrouping_ExportFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Rule management

        private void AddRule_Click(object sender, RoutedEventArgs e)
        {
            // The collection change hooks the new row's PropertyChanged.
            Rules.Add(new GroupingRuleRow(_categories));
        }

        private void RemoveRule_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the rule row from the item template.
            if ((sender as FrameworkElement)?.DataContext is GroupingRuleRow row)
                Rules.Remove(row);
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is GroupingRuleRow row)
                GroupingRuleOrderPolicy.TryMove(Rules, Rules.IndexOf(row), -1);
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is GroupingRuleRow row)
                GroupingRuleOrderPolicy.TryMove(Rules, Rules.IndexOf(row), 1);
        }

        private void EditBands_Click(object sender, RoutedEventArgs e)
        {
            // Bands are edited for one row, which is found through the clicked button's
            // DataContext.
            if (!((sender as FrameworkElement)?.DataContext is GroupingRuleRow row))
                return;

            // Distance bands only need a clash-distance rule; otherwise a category + property
            // must be picked so the editor has a property name to quote in its form.
            if (row.Kind != RuleKind.ClashDistance &&
                (string.IsNullOrWhiteSpace(row.SelectedCategory) || string.IsNullOrWhiteSpace(row.SelectedProperty)))
            {
                MessageBox.Show(L("ClashGrouping_PickCatProp"), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The editor gets the row's values across the ticked tests and its current bands; the
            // row changes only when the dialog returns true.
            var editor = new BandsEditorWindow(GatherNumericValues(row, SelectedTests()), row.Bands,
                                               row.SelectedCategory, row.SelectedProperty) { Owner = this };
            if (editor.ShowDialog() == true)
                row.Bands = editor.Bands;
        }

        /// <summary>Collect the numeric property values this rule selects, across the chosen tests, for the bands editor.</summary>
        private List<double> GatherNumericValues(GroupingRuleRow rule, List<ClashTest> tests)
        {
            var values = new List<double>();

            if (rule != null && rule.Kind == RuleKind.ClashDistance)
            {
                foreach (var test in tests)
                    foreach (var item in _snapshots.Get(test, false, null).Items)
                        if (item.DistanceMeters.HasValue) values.Add(item.DistanceMeters.Value);
                return values;
            }

            // With no category or property picked, the list is empty.
            if (rule == null || string.IsNullOrWhiteSpace(rule.SelectedCategory) || string.IsNullOrWhiteSpace(rule.SelectedProperty))
                return values;

            foreach (var test in tests)
            {
                foreach (var item in _snapshots.Get(test, false, null).Items)
                {
                    string raw;
                    switch (rule.Side)
                    {
                        case GroupingSide.B: raw = item.GetB(rule.SelectedCategory, rule.SelectedProperty); break;
                        case GroupingSide.Either:
                            raw = item.GetA(rule.SelectedCategory, rule.SelectedProperty);
                            if (string.IsNullOrWhiteSpace(raw)) raw = item.GetB(rule.SelectedCategory, rule.SelectedProperty);
                            break;
                        default: raw = item.GetA(rule.SelectedCategory, rule.SelectedProperty); break;
                    }
                    // Invariant culture with NumberStyles.Any takes a comma as a thousands
                    // separator, not a decimal point, unlike the distance box.
                    if (double.TryParse(raw, System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out var num))
                        values.Add(num);
                }
            }
            return values;
        }

        #endregion

        #region Preview / apply

        /// <summary>
        /// Stops with a message when no test is ticked or no valid rule exists; preset.Rules holds
        /// only valid rows.
        /// </summary>
        private bool Validate(List<ClashTest> tests, GroupingPreset preset)
        {
            if (tests.Count == 0)
            {
                MessageBox.Show(L("ClashGrouping_SelectTest"), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            if (preset.Rules.Count == 0)
            {
                MessageBox.Show(L("ClashGrouping_AddRuleFirst"), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs <paramref name="work"/> behind a Navisworks progress bar. The caller reports progress by
        /// (done, total) and polls the cancel flag. Runs without a progress bar if it can't be started.
        /// </summary>
        private static void RunWithProgress(string caption, Action<Action<int, int, string>, Func<bool>> work)
        {
            // Stays null when the progress bar cannot be started; then report does nothing and
            // cancelled is always false.
            Progress progress = null;
            try
            {
                progress = Autodesk.Navisworks.Api.Application.BeginProgress(caption);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Navisworks progress unavailable; running without it");
            }

            try
            {
                Action<int, int, string> report = (done, total, message) =>
                {
                    // A total of zero or less is ignored to avoid dividing by zero, and the
                    // message argument is not shown; 30 of 120 gives 0.25.
                    if (progress == null || total <= 0)
                        return;
                    progress.Update((double)done / total);
                };
                Func<bool> cancelled = () => progress != null && progress.IsCanceled;
                work(report, cancelled);
            }
            finally
            {
                // Ended only if it was begun; a failure here is logged so it does not replace an
                // exception thrown by work.
                if (progress != null)
                {
                    try { Autodesk.Navisworks.Api.Application.EndProgress(); }
                    catch (Exception ex) { Logger.Warn(ex, "Ending the Navisworks progress bar failed"); }
                }
            }
        }

        /// <summary>
        /// Rebuilds the preview tree; BuildPreset seeds empty bands here, so a preview can fill in
        /// bands on rows.
        /// </summary>
        private void RefreshPreview_Click(object sender, RoutedEventArgs e)
        {
            List<TestGroupingPreview> previews = null;
            try
            {
                var tests = SelectedTests();
                var preset = BuildPreset(tests);
                // With no tests or no valid rule, the tree is cleared and the label says what is
                // missing.
                if (tests.Count == 0 || preset.Rules.Count == 0)
                {
                    PreviewTree.ItemsSource = null;
                    SummaryLabel.Text = tests.Count == 0
                        ? L("ClashGrouping_SelectTest")
                        : L("ClashGrouping_AddRuleFirst");
                    return;
                }

                RunWithProgress(L("ClashGrouping_ProgressPreview"),
                    (report, cancelled) => previews = _service.Preview(tests, preset, report, cancelled));

                // A null result leaves the tree as it was.
                if (previews == null)
                    return;

                // Ungrouped buckets are shown under one node, listing at most 100 of them.
                var display = new List<TestPreviewNode>();
                foreach (var tp in previews)
                {
                    // Each folder node shows its name and member count, e.g. "Level 2   (14)".
                    var groupNodes = tp.Buckets.Select(b => new GroupPreviewNode
                    {
                        Display = string.Format("{0}   ({1})", b.Name, b.MemberGuids.Count)
                    }).ToList();

                    if (tp.UngroupedBuckets.Count > 0)
                    {
                        var noneNode = new GroupPreviewNode { Display = Lf("ClashGrouping_UngroupedNode", tp.UngroupedCount) };
                        // With 130 ungrouped buckets, 100 are listed and a final "… (+30)" node
                        // stands for the rest.
                        noneNode.Children = tp.UngroupedBuckets.Take(100).Select(b => new GroupPreviewNode
                        {
                            Display = $"{b.Name}   ({b.MemberGuids.Count})"
                        }).ToList();
                        var more = tp.UngroupedBuckets.Count - 100;
                        if (more > 0) noneNode.Children.Add(new GroupPreviewNode { Display = $"… (+{more})" });
                        groupNodes.Add(noneNode);
                    }

                    if (tp.FilteredOutCount > 0)
                        groupNodes.Add(new GroupPreviewNode { Display = Lf("ClashGrouping_FilteredNode", tp.FilteredOutCount) });

                    display.Add(new TestPreviewNode
                    {
                        TestName = tp.TestName,
                        GroupCount = tp.Buckets.Count,
                        GroupedCount = tp.GroupedCount,
                        UngroupedCount = tp.UngroupedCount,
                        FilteredOutCount = tp.FilteredOutCount,
                        Groups = groupNodes,
                    });
                }

                PreviewTree.ItemsSource = display;
                // Totals are summed over all previewed tests; the last figure is the number of
                // tests.
                SummaryLabel.Text = Lf("ClashGrouping_Summary", display.Sum(n => n.GroupCount),
                    display.Sum(n => n.GroupedCount), display.Sum(n => n.UngroupedCount), display.Count);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Grouping preview failed");
                MessageBox.Show(Lf("ClashGrouping_PreviewFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Holding the operation gate for the whole apply keeps any other LorleVan operation
            // from changing clash tests while the grouping is written. Disposing it at the end of
            // the using block releases it on every path, including early returns.
            using (var operation = RunPublish.RunPublishOperationGate.TryEnter())
            {
                // A null handle means another operation holds the gate, so nothing is changed.
                if (operation == null)
                {
                    MessageBox.Show(
                        this,
                        "Another LorleVan operation is running. Wait for it to finish or stop it before making changes.",
                        "LorleVan",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                try
                {
                    var tests = SelectedTests();
                    var preset = BuildPreset(tests);
                    if (!Validate(tests, preset))
                        return;

                    var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
                    if (doc == null || doc.IsClear)
                    {
                        MessageBox.Show(L("ClashGrouping_NoActiveDoc"), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // The prompt gets an extra line when existing groups will be removed first.
                    var prompt = Lf("ClashGrouping_ApplyConfirm", tests.Count);
                    if (preset.UngroupExistingFirst)
                        prompt += "\n" + L("ClashGrouping_ApplyConfirmUngroup");
                    if (MessageBox.Show(prompt, Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                        return;

                    // Captured before LoadTests replaces the rows, so the same tests can be ticked
                    // again.
                    var selectedGuids = new HashSet<Guid>(tests.Select(t => t.Guid));
                    GroupingApplyResult result = null;
                    RunWithProgress(L("ClashGrouping_ProgressApply"),
                        (report, cancelled) => result = _service.Apply(doc, tests, preset, report, cancelled));

                    // A null result skips the reload and the summary.
                    if (result == null)
                        return;

                    // Grouping changed the clash tests, so reload them, re-tick the previous
                    // selection and redo the preview so the new grouping shows straight away.
                    _snapshots.Invalidate();
                    // Null keeps the presenter's selection, and ReselectTests then puts the
                    // captured ticks back.
                    LoadTests(null);
                    ReselectTests(selectedGuids);
                    UpdateSelectedCount();
                    // The preview runs while the gate is still held; its errors are reported by
                    // its own handler.
                    RefreshPreview_Click(null, null);

                    var summary = L("ClashGrouping_Done") + "\n\n" +
                                  Lf("ClashGrouping_ApplyDoneTests", result.TestsProcessed) + "\n" +
                                  Lf("ClashGrouping_ApplyDoneGroups", result.GroupsCreated) + "\n" +
                                  Lf("ClashGrouping_ApplyDoneMoved", result.ResultsMoved) + "\n" +
                                  Lf("ClashGrouping_ApplyDoneSkipped", result.Skipped);
                    if (result.Cancelled)
                        summary += "\n\n" + L("ClashGrouping_CancelledPartial");
                    // Only the first five errors are listed, and any error turns the icon into a
                    // warning.
                    if (result.Errors.Count > 0)
                        summary += "\n\n" + L("ClashGrouping_ErrorsLabel") + "\n" + string.Join("\n", result.Errors.Take(5));

                    MessageBox.Show(summary, Title, MessageBoxButton.OK,
                        result.Errors.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Grouping apply failed");
                    MessageBox.Show(Lf("ClashGrouping_ApplyFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        #endregion

        #region Run control

        /// <summary>Re-evaluate button availability whenever rules are edited or removed.</summary>
        private void Rules_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Removed rows are unhooked and added ones hooked; a move lists the same row as
            // removed and added, so it ends up with one handler.
            if (e.OldItems != null)
                foreach (GroupingRuleRow row in e.OldItems)
                    row.PropertyChanged -= Rule_PropertyChanged;
            if (e.NewItems != null)
                foreach (GroupingRuleRow row in e.NewItems)
                    row.PropertyChanged += Rule_PropertyChanged;

            UpdateActionState();
        }

        private void Rule_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any row edit, such as picking a category, can change whether the row is valid.
            UpdateActionState();
        }

        /// <summary>Disable Preview and Apply until tests are selected and at least one rule is configured.</summary>
        private void UpdateActionState()
        {
            // Guards calls that arrive before the buttons exist.
            if (RefreshPreviewButton == null || ApplyGroupingButton == null)
                return;

            // Only valid rows count, matching what BuildPreset sends to the service.
            var canRun = GroupingPreviewPolicy.CanPreview(
                _testSelection.SelectedCount,
                Rules.Count(rule => rule.IsValid));

            RefreshPreviewButton.IsEnabled = canRun;
            ApplyGroupingButton.IsEnabled = canRun;
        }

        #endregion

        #region Window events

        /// <summary>
        /// Ctrl+Shift with Up, Down or Delete acts on the rule row that holds the focused element;
        /// other modifiers held as well do not block it.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var required = ModifierKeys.Control | ModifierKeys.Shift;
            if ((Keyboard.Modifiers & required) != required)
                return;

            var row = FindRuleRow(e.OriginalSource as DependencyObject);
            if (row == null)
                return;

            if (e.Key == Key.Up)
                e.Handled = GroupingRuleOrderPolicy.TryMove(Rules, Rules.IndexOf(row), -1);
            else if (e.Key == Key.Down)
                e.Handled = GroupingRuleOrderPolicy.TryMove(Rules, Rules.IndexOf(row), 1);
            else if (e.Key == Key.Delete)
            {
                Rules.Remove(row);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Walks up the visual tree from the event source to the first element whose DataContext is
        /// a rule row; outside any row it reaches the root and returns null.
        /// </summary>
        private static GroupingRuleRow FindRuleRow(DependencyObject source)
        {
            for (var current = source; current != null; current = System.Windows.Media.VisualTreeHelper.GetParent(current))
            {
                if (!(current is FrameworkElement element))
                    continue;
                if (element.DataContext is GroupingRuleRow row)
                    return row;
            }
            return null;
        }

        /// <summary>Show/hide the test list, remembering its width while hidden.</summary>
        private void ToggleTests_Click(object sender, RoutedEventArgs e)
        {
            // A width above zero means the pane is showing, so this click hides it.
            bool collapse = LeftCol.Width.Value > 0;
            if (collapse)
            {
                _lastTestsWidth = new GridLength(LeftCol.ActualWidth);
                // MinWidth is cleared first, or the 200 minimum would keep the column from
                // reaching zero.
                LeftCol.MinWidth = 0;
                LeftCol.Width = new GridLength(0);
            }
            else
            {
                LeftCol.MinWidth = TestsMinWidth;
                LeftCol.Width = _lastTestsWidth;
            }

            // When hidden, the splitter goes and a narrow rail is shown in its place.
            TestsSplitter.Visibility = collapse ? Visibility.Collapsed : Visibility.Visible;
            CollapsedTestsRail.Visibility = collapse ? Visibility.Visible : Visibility.Collapsed;
            ToggleTestsButton.Content = collapse ? L("ClashGrouping_ShowTests") : L("ClashGrouping_HideTests");
        }

        private void RestoreTestsPaneWidth()
        {
            try
            {
                var saved = Settings.Default.ClashGroupingTestsPaneWidth;
                // Zero or less means no width was saved, so the XAML width stays.
                if (saved <= 0)
                    return;
                // Clamped between 200 and the window width minus 480, never below 200: in a
                // 1000-wide window, a saved 900 becomes 520 and a saved 150 becomes 200.
                double max = Math.Max(TestsMinWidth, ActualWidth - 480);
                _lastTestsWidth = new GridLength(Math.Min(Math.Max(saved, TestsMinWidth), max));
                LeftCol.Width = _lastTestsWidth;
            }
            catch (Exception ex) { Logger.Warn(ex, "Restoring clash-test list width failed"); }
        }

        private void SaveTestsPaneWidth()
        {
            try
            {
                // Uses the live width when shown and the remembered one when hidden, rounded, so
                // 281.6 is saved as 282.
                int width = (int)Math.Round(LeftCol.Width.Value > 0 ? LeftCol.ActualWidth : _lastTestsWidth.Value);
                // Settings are written only when the width changed.
                if (width > 0 && Settings.Default.ClashGroupingTestsPaneWidth != width)
                {
                    Settings.Default.ClashGroupingTestsPaneWidth = width;
                    Settings.Default.Save();
                }
            }
            catch (Exception ex) { Logger.Warn(ex, "Saving clash-test list width failed"); }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        #endregion
    }
}
