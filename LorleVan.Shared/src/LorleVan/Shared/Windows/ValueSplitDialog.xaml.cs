/*
 * Drives a WPF dialog that turns one or more category/property dimensions into search-set presets
 * built from combinations of the values the user selects. Each dimension row keeps its own
 * category, property, operator and loaded candidate values, while one shared set of editors shows
 * whichever row is selected: CaptureActiveDimension writes editor state back into that row and
 * DimensionsList_SelectionChanged loads a row into the editors. The flags _switchingDimension,
 * _settingSuggestedNameFormat and _updatingSuggestions mark programmatic changes, so the handlers
 * those changes fire do not treat them as user edits. A name format, taken from built-in
 * suggestions, from formats saved for the current dimension count, or typed freely, drives a live
 * sample name and the names of the generated presets. Create_Click checks every row, builds the
 * combined definitions, can drop combinations that find nothing, makes sure the document has a
 * file path and then saves the presets against that file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Navisworks.Api;
using LorleVan.Shared.Grouping;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Localization;
using LorleVan.Shared.Navisworks;
using LorleVan.Shared.SearchSets;
using LorleVan.Shared.Services;
using NLog;

namespace LorleVan.Shared.Windows
{
    public partial class ValueSplitDialog : Window
    {
        /// <summary>
        /// Receives errors and warnings from the actions that catch exceptions; those failures are
        /// also shown to the user in a message box.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Maps each category name to its property names and feeds both the category list and, for
        /// ordinary categories, the property list; never null after construction because a null
        /// argument is replaced by an empty dictionary.
        /// </summary>
        private readonly IReadOnlyDictionary<string, List<string>> _categories;
        /// <summary>
        /// Its conditions are merged into the generated presets only when Combine is checked;
        /// otherwise only its Scope is reused, and a null definition falls back to a new default
        /// scope.
        /// </summary>
        private readonly SearchSetDefinition _baseDefinition;
        /// <summary>
        /// Bound to DimensionsList; once the dialog has loaded it holds at least one row, since
        /// RemoveDimension_Click refuses to remove the last one.
        /// </summary>
        private readonly ObservableCollection<ValueSplitDimensionRow> _dimensions = new ObservableCollection<ValueSplitDimensionRow>();
        /// <summary>
        /// The row currently mirrored by the editors; null before the first selection and briefly
        /// while a row is being removed.
        /// </summary>
        private ValueSplitDimensionRow _activeDimension;
        /// <summary>
        /// True while a row is being loaded into the editors or moved, so CaptureActiveDimension,
        /// the row selection handler and CategoryBox_SelectionChanged leave every row's stored
        /// state untouched.
        /// </summary>
        private bool _switchingDimension;
        /// <summary>
        /// Set once the user types in NameFormatBox or deletes a saved format; while it is true
        /// RefreshSuggestedFormats selects no entry and the delete button stays disabled.
        /// </summary>
        private bool _nameFormatCustomized;
        /// <summary>
        /// Set only around the assignment in ApplySuggestedNameFormat, so the TextChanged handler
        /// can tell that change apart from typing.
        /// </summary>
        private bool _settingSuggestedNameFormat;
        /// <summary>
        /// Set while RefreshSuggestedFormats refills the format combo, so
        /// NameFormatSuggestions_SelectionChanged ignores the selections raised during the refill.
        /// </summary>
        private bool _updatingSuggestions;
        /// <summary>
        /// Position of the last chosen built-in suggestion, or -1 while a saved format or custom
        /// text is in use; RefreshSuggestedFormats clamps it when the number of suggestions
        /// changes.
        /// </summary>
        private int _selectedSuggestionIndex;
        /// <summary>
        /// Name of the saved format currently selected, or null; a refresh reselects it by this
        /// name and it enables the delete button.
        /// </summary>
        private string _selectedSavedName;
        /// <summary>
        /// Last saved name chosen or saved, offered as the default in the save prompt; unlike
        /// _selectedSavedName, typing in the format box does not clear it.
        /// </summary>
        private string _lastSelectedSavedName;
        /// <summary>
        /// One entry of the name-format combo: a built-in suggestion has a null Name and a
        /// SuggestedIndex of zero or more, while a saved format has a Name and keeps SuggestedIndex
        /// at -1.
        /// </summary>
        private sealed class NameFormatOption
        {
            public string Name { get; set; }
            public string Format { get; set; }
            public bool IsSaved => Name != null;
            public int SuggestedIndex { get; set; } = -1;
        }

        /// <summary>
        /// The two pseudo-categories are localized labels, so they are told apart from real
        /// categories only by ordinal equality with the current language's text.
        /// </summary>
        private string LocationCategory => LocalizationHelper.GetString("SearchSet_ModelLocation");
        private string SourceCategory => LocalizationHelper.GetString("ValueSplit_ModelSource");
        /// <summary>
        /// IsLocation and IsSource read the combo's current selection, so they describe the editors
        /// rather than a stored row; Create_Click compares each row's own category instead.
        /// </summary>
        private bool IsLocation => string.Equals(CategoryBox.SelectedItem as string, LocationCategory, System.StringComparison.Ordinal);
        private bool IsSource => string.Equals(CategoryBox.SelectedItem as string, SourceCategory, System.StringComparison.Ordinal);
        /// <summary>
        /// Not readonly because loading a row replaces it with that row's own Values collection, so
        /// loads and checkbox changes go straight into the row.
        /// </summary>
        private ObservableCollection<ValueCheckItem> _values = new ObservableCollection<ValueCheckItem>();
        /// <summary>
        /// Used to discover location values and to preview each combination against the document.
        /// </summary>
        private readonly SearchSetService _service = new SearchSetService();

        /// <summary>
        /// Only stores the arguments and binds the row list; building the category list and the
        /// first row is left to OnLoaded.
        /// </summary>
        public ValueSplitDialog(IReadOnlyDictionary<string, List<string>> categories, SearchSetDefinition baseDefinition)
        {
            InitializeComponent();
            _categories = categories ?? new Dictionary<string, List<string>>();
            _baseDefinition = baseDefinition;
            DimensionsList.ItemsSource = _dimensions;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Order matters here: the category list and text handlers are set up before row 0 is
        /// selected, because that selection runs DimensionsList_SelectionChanged, which loads the
        /// row into the editors and fires their handlers.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The model source and location labels come first, then the real categories sorted
            // case-insensitively; a real category named like either label is dropped so it is not
            // listed twice. E.g. keys Item and Element give source, location, Element, Item.
            CategoryBox.ItemsSource = new[] { SourceCategory, LocationCategory }
                .Concat(_categories.Keys
                    .Where(k => !string.Equals(k, LocationCategory, System.StringComparison.Ordinal)
                             && !string.Equals(k, SourceCategory, System.StringComparison.Ordinal))
                    .OrderBy(k => k, System.StringComparer.OrdinalIgnoreCase))
                .ToList();

            NameFormatBox.TextChanged += (s, ev) =>
            {
                // Only user edits mark the format as customized; programmatic sets from a
                // suggestion or saved format leave the selection intact.
                if (!_settingSuggestedNameFormat)
                {
                    _nameFormatCustomized = true;
                    _selectedSuggestionIndex = -1;
                    _selectedSavedName = null;
                    NameFormatSuggestions.SelectedIndex = -1;
                    UpdateDeleteSavedNameFormatButton();
                }
                UpdatePreview();
            };
            // TextChanged is attached through the routed event because an editable ComboBox raises
            // it from its inner TextBox.
            PropertyBox.AddHandler(
                TextBox.TextChangedEvent,
                new TextChangedEventHandler((s, ev) =>
                {
                    // Each change to the property text is written into the active row (unless a
                    // row is loading), so the row summary and the preview label follow what is
                    // typed.
                    CaptureActiveDimension();
                    UpdatePreview();
                }));
            // Location values depend on the base conditions, so toggling Combine discards them;
            // suggestions are refreshed because the base name may appear or disappear.
            CombineBox.Click += (s, ev) => { if (IsLocation) _values.Clear(); RefreshSuggestedFormats(); };
            // The dialog starts with one empty row, which has no category until the user picks
            // one.
            _dimensions.Add(new ValueSplitDimensionRow());
            RenumberDimensions();
            DimensionsList.SelectedIndex = 0;
            // Suggestions depend on the number of rows, so they are built after the first row
            // exists; with zero rows RefreshSuggestedFormats does nothing.
            RefreshSuggestedFormats();
            UpdatePreview();
        }

        /// <summary>
        /// Copies the editor state into the active row. Skipped while a row is being loaded,
        /// otherwise half-loaded editor values would overwrite it.
        /// </summary>
        private void CaptureActiveDimension()
        {
            if (_activeDimension == null || _switchingDimension)
                return;

            _activeDimension.Category = CategoryBox.SelectedItem as string;
            // Stored trimmed, matching the trimmed text LoadValues_Click records as
            // LoadedProperty, so Create_Click's equality check is not upset by surrounding spaces.
            _activeDimension.Property = PropertyBox.Text?.Trim();
            _activeDimension.OperatorIndex = OpBox.SelectedIndex;
            _activeDimension.RefreshSummary();
        }

        /// <summary>
        /// Saves the editors into the row being left, then loads the new one; the capture must
        /// happen before _activeDimension is reassigned or the old row's edits would be lost.
        /// </summary>
        private void DimensionsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while MoveDimension reorders rows, since reselecting the moved row would
            // otherwise capture and reload it mid-move.
            if (_switchingDimension)
                return;

            CaptureActiveDimension();
            _activeDimension = DimensionsList.SelectedItem as ValueSplitDimensionRow;
            UpdateMoveButtons();
            if (_activeDimension == null)
                return;

            // While switching, editor change handlers must not write the editors' transient values
            // into the row being loaded or clear its values.
            _switchingDimension = true;
            try
            {
                // Setting the category fires CategoryBox_SelectionChanged, which here only
                // reconfigures the property box because _switchingDimension is set.
                CategoryBox.SelectedItem = _activeDimension.Category;
                // ConfigurePropertyBox clears the property text and resets the operator, so the
                // row's stored property and operator are applied after it, not before.
                ConfigurePropertyBox();
                PropertyBox.Text = _activeDimension.Property ?? string.Empty;
                OpBox.SelectedIndex = _activeDimension.OperatorIndex;
                // From here on the values list shows the row's own collection, so its header count
                // is recomputed next.
                _values = _activeDimension.Values;
                ValuesList.ItemsSource = _values;
                UpdateValuesHeader();
            }
            finally
            {
                _switchingDimension = false;
            }
            UpdatePreview();
        }

        /// <summary>
        /// Captures the current row first, then selecting the new row loads its empty state into
        /// the editors; suggestions are refreshed because they are built for the number of
        /// dimensions.
        /// </summary>
        private void AddDimension_Click(object sender, RoutedEventArgs e)
        {
            CaptureActiveDimension();
            var dimension = new ValueSplitDimensionRow();
            _dimensions.Add(dimension);
            RenumberDimensions();
            DimensionsList.SelectedItem = dimension;
            RefreshSuggestedFormats();
            UpdateMoveButtons();
        }

        private void RemoveDimension_Click(object sender, RoutedEventArgs e)
        {
            // The last remaining row can never be removed, so at least one dimension always
            // exists.
            if (_dimensions.Count <= 1)
                return;
            var index = DimensionsList.SelectedIndex;
            if (index < 0)
                return;
            _activeDimension = null;
            _dimensions.RemoveAt(index);
            // Selects the row that moved into the removed one's place, or the new last row; e.g.
            // removing index 2 of three rows selects index 1, and removing index 0 selects the new
            // index 0.
            DimensionsList.SelectedIndex = Math.Min(index, _dimensions.Count - 1);
            // Removal clears _activeDimension first so the removed row is not captured back; the
            // handler is then called directly to load the newly selected row into the editors.
            DimensionsList_SelectionChanged(sender, null);
            // Positions, suggestions (which depend on the row count) and the preview are all
            // rebuilt after the removal.
            RenumberDimensions();
            RefreshSuggestedFormats();
            UpdateMoveButtons();
            UpdatePreview();
        }

        private void MoveDimensionUp_Click(object sender, RoutedEventArgs e) => MoveDimension(-1);
        private void MoveDimensionDown_Click(object sender, RoutedEventArgs e) => MoveDimension(1);

        /// <summary>
        /// Moves the selected row by offset places and does nothing past either end; e.g. moving
        /// index 0 up gives target -1 and returns.
        /// </summary>
        private void MoveDimension(int offset)
        {
            var index = DimensionsList.SelectedIndex;
            var target = index + offset;
            if (index < 0 || target < 0 || target >= _dimensions.Count)
                return;

            // Editor edits are saved into the row before it moves, because the suppressed
            // selection handler will not capture them during the move.
            CaptureActiveDimension();
            var selected = _dimensions[index];
            _switchingDimension = true;
            try
            {
                // _switchingDimension suppresses the selection handler, so moving the row does not
                // capture or reload editor state mid-move.
                _dimensions.Move(index, target);
                DimensionsList.SelectedItem = selected;
            }
            finally
            {
                _switchingDimension = false;
            }
            // Positions and the sample name follow the new row order, so both are refreshed after
            // the move.
            RenumberDimensions();
            RefreshSuggestedFormats();
            UpdateMoveButtons();
            UpdatePreview();
        }

        /// <summary>
        /// Positions are 1-based, e.g. three rows get 1, 2 and 3; called after every add, remove
        /// and move.
        /// </summary>
        private void RenumberDimensions()
        {
            for (var i = 0; i < _dimensions.Count; i++)
                _dimensions[i].Position = i + 1;
        }

        private void UpdateMoveButtons()
        {
            if (MoveDimensionUpButton == null || MoveDimensionDownButton == null)
                return;
            // Up is enabled for any selected row except the first and Down for any selected row
            // except the last; with no selection (index -1) both are disabled.
            var index = DimensionsList.SelectedIndex;
            MoveDimensionUpButton.IsEnabled = index > 0;
            MoveDimensionDownButton.IsEnabled = index >= 0 && index < _dimensions.Count - 1;
        }

        /// <summary>
        /// Rebuilds the name-format list: built-in suggestions first, then formats saved for the
        /// current dimension count. Keeps a saved selection if its name still exists, otherwise
        /// falls back to the first suggestion; a customized format keeps no selection.
        /// </summary>
        private void RefreshSuggestedFormats()
        {
            if (_dimensions.Count == 0) return;
            // Suggestions that include the base name are offered only when Combine is checked and
            // the base definition gives a non-blank summary.
            var withBase = CombineBox.IsChecked == true
                && !string.IsNullOrWhiteSpace(ValueSplitPlanner.BaseNameSummary(_baseDefinition));
            var suggestions = ValueSplitNameFormatter.SuggestedFormats(_dimensions.Count, withBase);
            // Saved formats are loaded for the current dimension count, so a format saved with two
            // dimensions is not offered with three.
            var saved = ValueSplitNameFormatStore.Load(_dimensions.Count);
            // Each suggestion keeps its position as SuggestedIndex so the choice can be remembered
            // across rebuilds; saved entries follow all suggestions.
            var options = suggestions
                .Select((format, index) => new NameFormatOption { Format = format, SuggestedIndex = index })
                .Concat(saved.Select(item => new NameFormatOption { Name = item.Name, Format = item.Format }))
                .ToList();
            var selectedIndex = -1;
            if (!_nameFormatCustomized && _selectedSavedName != null)
            {
                // Saved names match case-insensitively; if the remembered saved format is no
                // longer listed, for instance after the dimension count changed, the first
                // suggestion is selected instead.
                selectedIndex = options.FindIndex(option =>
                    option.IsSaved && string.Equals(option.Name, _selectedSavedName, StringComparison.OrdinalIgnoreCase));
                if (selectedIndex < 0)
                {
                    _selectedSavedName = null;
                    _lastSelectedSavedName = null;
                    _selectedSuggestionIndex = 0;
                    selectedIndex = 0;
                }
            }
            else if (!_nameFormatCustomized)
            {
                // Clamps the remembered suggestion index to the new list, e.g. index 3 with 2
                // suggestions becomes 1, and -1 becomes 0.
                selectedIndex = Math.Max(0, Math.Min(_selectedSuggestionIndex, suggestions.Count - 1));
            }
            // Guards the selection handler so filling the combo does not re-apply a format while
            // the list is incomplete.
            _updatingSuggestions = true;
            try
            {
                NameFormatSuggestions.Items.Clear();
                foreach (var option in options)
                    NameFormatSuggestions.Items.Add(new ComboBoxItem { Tag = option, ToolTip = option.Format });
                NameFormatSuggestions.SelectedIndex = selectedIndex;
            }
            finally
            {
                _updatingSuggestions = false;
            }
            // A selected entry re-applies its format to the text box; with no selection the typed
            // format is kept and only the preview is refreshed.
            if (selectedIndex >= 0)
            {
                // All three fields come from the chosen option, so a saved option sets the
                // suggestion index to -1 and a suggestion sets the saved names to null.
                _selectedSuggestionIndex = options[selectedIndex].SuggestedIndex;
                _selectedSavedName = options[selectedIndex].Name;
                _lastSelectedSavedName = options[selectedIndex].Name;
                ApplySuggestedNameFormat(options[selectedIndex].Format);
            }
            else
            {
                UpdatePreview();
            }
            UpdateDeleteSavedNameFormatButton();
        }

        /// <summary>
        /// Handles the user picking an entry: its format replaces the text box, the customized
        /// state is cleared and the delete button follows the new selection.
        /// </summary>
        private void NameFormatSuggestions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingSuggestions
                || !(NameFormatSuggestions.SelectedItem is ComboBoxItem item)
                || !(item.Tag is NameFormatOption option))
                return;
            _selectedSuggestionIndex = option.SuggestedIndex;
            _selectedSavedName = option.Name;
            _lastSelectedSavedName = option.Name;
            _nameFormatCustomized = false;
            ApplySuggestedNameFormat(option.Format);
            UpdateDeleteSavedNameFormatButton();
        }

        private void ApplySuggestedNameFormat(string format)
        {
            // try/finally restores the flag even if a TextChanged handler throws, so later typing
            // is still recognised as a user edit.
            _settingSuggestedNameFormat = true;
            try
            {
                NameFormatBox.Text = format;
            }
            finally
            {
                _settingSuggestedNameFormat = false;
            }
            UpdatePreview();
        }

        /// <summary>
        /// Drops any custom or saved choice and returns to the first built-in suggestion, whose
        /// format is written into the text box by the refresh.
        /// </summary>
        private void ResetNameFormat_Click(object sender, RoutedEventArgs e)
        {
            _nameFormatCustomized = false;
            _selectedSuggestionIndex = 0;
            _selectedSavedName = null;
            _lastSelectedSavedName = null;
            RefreshSuggestedFormats();
            UpdatePreview();
        }

        private void SaveNameFormat_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Validation throws for a bad format, which the catch below reports, so invalid
                // formats are never saved.
                ValueSplitNameFormatter.ValidateFormat(NameFormatBox.Text, _dimensions.Count);
                // The last saved name is pre-filled, so saving again under the same name leads to
                // the overwrite question below.
                var dialog = new TextInputDialog(
                    LocalizationHelper.GetString("ValueSplit_SaveNameFormat"),
                    LocalizationHelper.GetString("ValueSplit_SaveNameFormatPrompt"),
                    _lastSelectedSavedName ?? string.Empty)
                {
                    Owner = this
                };
                if (dialog.ShowDialog() != true)
                    return;
                var name = dialog.Value?.Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    MessageBox.Show(LocalizationHelper.GetString("ValueSplit_NameFormatNameRequired"),
                        Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // A first save without overwrite returns false when the name exists; the user must
                // confirm before it is replaced.
                if (!ValueSplitNameFormatStore.Save(name, NameFormatBox.Text, _dimensions.Count, overwrite: false))
                {
                    if (MessageBox.Show(LocalizationHelper.GetFormattedString("ValueSplit_OverwriteNameFormat", name),
                            Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return;
                    ValueSplitNameFormatStore.Save(name, NameFormatBox.Text, _dimensions.Count, overwrite: true);
                }
                // The new name is remembered so the refresh below finds and selects the saved
                // entry.
                _selectedSavedName = name;
                _lastSelectedSavedName = name;
                _nameFormatCustomized = false;
                RefreshSuggestedFormats();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to save value-split name format");
                MessageBox.Show(LocalizationHelper.GetFormattedString("ValueSplit_SaveNameFormatFailed", ex.Message),
                    Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Deletes the selected saved format for the current dimension count after confirmation; if
        /// the delete throws, the selection fields are left unchanged.
        /// </summary>
        private void DeleteSavedNameFormat_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_selectedSavedName))
                return;
            var deletedName = _selectedSavedName;
            if (MessageBox.Show(LocalizationHelper.GetFormattedString("ValueSplit_DeleteNameFormatPrompt", deletedName),
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            try
            {
                ValueSplitNameFormatStore.Delete(deletedName, _dimensions.Count);
                _selectedSavedName = null;
                _lastSelectedSavedName = null;
                _selectedSuggestionIndex = -1;
                // After deletion the text box still holds the deleted format, so it is treated as
                // customized and no suggestion is selected over it.
                _nameFormatCustomized = true;
                RefreshSuggestedFormats();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to delete value-split name format");
                MessageBox.Show(LocalizationHelper.GetFormattedString("ValueSplit_DeleteNameFormatFailed", ex.Message),
                    Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UpdateDeleteSavedNameFormatButton()
        {
            // Deleting is possible only while a saved format is selected and its text has not been
            // edited since.
            if (DeleteSavedNameFormatButton != null)
                DeleteSavedNameFormatButton.IsEnabled = !_nameFormatCustomized && !string.IsNullOrWhiteSpace(_selectedSavedName);
        }

        private void UpdateValuesHeader()
        {
            // The second argument is '+' only when the active row's values were truncated when
            // loaded, so the count shown is a lower bound in that case.
            ValuesHeader.Text = LocalizationHelper.GetFormattedString(
                "ValueSplit_ValuesHeader",
                _values.Count,
                (_activeDimension?.Truncated ?? false) ? "+" : string.Empty);
        }

        /// <summary>
        /// Builds a sample name from each dimension's first selected value, or its first value, or
        /// a placeholder. The active row uses the live property text since it may not be captured
        /// yet.
        /// </summary>
        private void UpdatePreview()
        {
            try
            {
                if (PreviewText == null)
                    return;
                var prop = PropertyBox?.Text?.Trim();
                // Labels mirror Create_Click: the source dimension uses its category and the
                // others their property, falling back to the category and then the literal
                // "Property" for rows not filled in yet.
                var dimensions = _dimensions.Select(d => new ValueSplitDimension
                {
                    Label = string.Equals(d.Category, SourceCategory, StringComparison.Ordinal)
                        ? d.Category
                        : FirstNonBlank(ReferenceEquals(d, _activeDimension) ? prop : d.Property, d.Category, "Property")
                }).ToList();
                // Each row contributes its first selected value, else its first value, else
                // "<value>"; e.g. a row with A and B where only B is checked contributes B.
                var choices = _dimensions.Select(d => new ValueSplitChoice
                {
                    Value = d.Values.FirstOrDefault(v => v.IsSelected)?.Value ?? d.Values.FirstOrDefault()?.Value ?? "<value>"
                }).ToList();
                var baseText = CombineBox.IsChecked == true ? ValueSplitPlanner.BaseNameSummary(_baseDefinition) : string.Empty;
                // Each combo entry is relabelled with the sample its own format produces, so the
                // list shows what every format would name the presets.
                foreach (ComboBoxItem item in NameFormatSuggestions.Items)
                {
                    var option = (NameFormatOption)item.Tag;
                    var preview = ValueSplitNameFormatter.Format(option.Format, dimensions, choices, baseText);
                    item.Content = option.IsSaved ? option.Name + " — " + preview : preview;
                }
                PreviewText.Text = LocalizationHelper.GetString("ValueSplit_Example") + " " +
                    ValueSplitNameFormatter.Format(NameFormatBox.Text, dimensions, choices, baseText);
            }
            catch (FormatException ex)
            {
                // A format the formatter rejects shows the error message instead of a sample; only
                // FormatException is caught here.
                PreviewText.Text = ex.Message;
            }
        }

        private void CategoryBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PropertyBox == null) return;
            // Only user category changes clear the row; loading a row sets the category while
            // switching and must keep its values.
            if (!_switchingDimension && _activeDimension != null)
            {
                // Repurposing the active dimension invalidates its loaded candidates.
                _activeDimension.Values.Clear();
                // Clearing the loaded markers makes Create_Click reject the row until values are
                // loaded for the new category.
                _activeDimension.LoadedCategory = null;
                _activeDimension.LoadedProperty = null;
                _activeDimension.Category = CategoryBox.SelectedItem as string;
                UpdateValuesHeader();
                _activeDimension.RefreshSummary();
            }
            ConfigurePropertyBox();
            UpdatePreview();
        }

        private static string FirstNonBlank(params string[] values)
        {
            // Returns null when every value is blank.
            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        }

        /// <summary>
        /// Fills the property choices for the category now in CategoryBox and resets the property
        /// text and operator; callers that load a row set its property afterwards.
        /// </summary>
        private void ConfigurePropertyBox()
        {
            var category = CategoryBox.SelectedItem as string;
            IEnumerable<string> items;
            // Source has one fixed property and location has the three grouping modes that
            // GridComponentFor maps back; a null or unknown category gives an empty list.
            if (IsSource)
                items = new[] { LocalizationHelper.GetString("ValueSplit_SourceFile") };
            else if (IsLocation)
                items = new[]
                {
                    LocalizationHelper.GetString("ClashGrouping_LocationLevel"),
                    LocalizationHelper.GetString("ClashGrouping_LocationGrid"),
                    LocalizationHelper.GetString("ClashGrouping_LocationGridLevel")
                };
            else
                items = category != null && _categories.TryGetValue(category, out var props)
                    ? props.OrderBy(p => p, System.StringComparer.OrdinalIgnoreCase).ToList()
                    : new List<string>();
            PropertyBox.ItemsSource = items;
            PropertyBox.Text = string.Empty;
            // Location and source properties come from a fixed list, so free text is disabled for
            // them; source also has a single fixed property.
            PropertyBox.IsEditable = !IsLocation && !IsSource;
            PropertyBox.IsEnabled = !IsSource;
            if (IsSource)
                PropertyBox.Text = LocalizationHelper.GetString("ValueSplit_SourceFile");
            // Index 0 is forced whenever the operator box is disabled; Create_Click treats index 1
            // as not-equals and any other index as equals.
            OpBox.SelectedIndex = 0;
            OpBox.IsEnabled = !IsLocation && !IsSource;
            LocationNotice.Visibility = IsLocation ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Replaces the active row's candidates with the values found for the chosen category and
        /// property, each starting selected, then records what was loaded so Create_Click can spot
        /// stale values.
        /// </summary>
        private void LoadValues_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var category = CategoryBox.SelectedItem as string;
                var prop = PropertyBox.Text?.Trim();
                if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(prop))
                {
                    MessageBox.Show(LocalizationHelper.GetString("ValueSplit_PickCategoryProperty"), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The wait cursor is reset in finally, so early returns and errors also restore
                // it.
                Mouse.OverrideCursor = Cursors.Wait;
                // _values is the active row's collection, so the row's previous candidates are
                // dropped before the new ones are found.
                _values.Clear();
                var truncated = false;
                var candidates = new List<ValueCheckItem>();
                if (IsSource)
                {
                    var models = ContextModelPublishService.EnumerateSourceModels(Autodesk.Navisworks.Api.Application.ActiveDocument);
                    var groups = models.GroupBy(s =>
                    {
                        // Groups by file path, falling back to the source file name and then the
                        // display name; any exception while reading the model falls back to the
                        // display name.
                        try { return s.Model?.FileName ?? s.Model?.SourceFileName ?? s.Name; }
                        catch { return s.Name; }
                    }, StringComparer.OrdinalIgnoreCase).ToList();
                    var duplicateIndex = 0;
                    foreach (var group in groups)
                    {
                        duplicateIndex++;
                        var sourceName = group.First().Name;
                        var duplicateCount = models.Count(s => string.Equals(s.Name, sourceName, StringComparison.OrdinalIgnoreCase));
                        // A numeric suffix is added only when another group shares this display
                        // name, so two different files with the same name stay distinguishable.
                        // The suffix counts groups in enumeration order, so it can skip numbers,
                        // e.g. groups 1 and 3 become "A [1]" and "A [3]".
                        var value = duplicateCount > group.Count()
                            ? sourceName + " [" + duplicateIndex + "]"
                            : sourceName;
                        // SourceIds keeps each distinct non-blank identity of the group's roots,
                        // so one value can stand for several models loaded from the same file.
                        candidates.Add(new ValueCheckItem
                        {
                            Value = value,
                            SourceName = sourceName,
                            SourceIds = group.Select(s => NavisworksAssignmentContext.GetSourceIdentity(s.Root))
                                .Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList(),
                            IsSelected = true
                        });
                    }
                }
                else if (IsLocation)
                {
                    // Mirror the actual split: honour "Combine" so values switch availability in the
                    // same base context as the buckets, or ignore the base entirely when uncombined.
                    SearchSetEvaluationResult locationResult = null;
                    // Both are initialised because assignments made inside the lambda do not count
                    // as definite assignment for the code after it.
                    List<string> unique = new List<string>();
                    RunWithProgress(LocalizationHelper.GetString("SearchSet_ProgressLocations"), (report, cancelled) =>
                    {
                        var baseDef = CombineBox.IsChecked == true
                            ? _baseDefinition
                            : new SearchSetDefinition { Scope = _baseDefinition?.Scope ?? new SearchScopeDef() };
                        locationResult = _service.DiscoverLocationValues(GridComponentFor(prop), baseDef,
                            Autodesk.Navisworks.Api.Application.ActiveDocument,
                            report, cancelled, out unique);
                    });
                    // On cancel the method returns before any candidate is added or the row's
                    // loaded markers are updated.
                    if (locationResult?.Cancelled == true) return;
                    if (!string.IsNullOrWhiteSpace(locationResult?.GridSystemName))
                        LocationNotice.Text = LocalizationHelper.GetString("SearchSet_StaticSnapshotNotice") + " " +
                            LocalizationHelper.GetFormattedString("SearchSet_GridSystem", locationResult.GridSystemName);
                    candidates.AddRange(unique.Select(v => new ValueCheckItem { Value = v, IsSelected = true }));
                }
                else
                {
                    // Only this branch can report truncation; source and location lists are never
                    // marked truncated.
                    var values = Navisworks.NavMethods.GetUniquePropertyValues(category, prop, out truncated);
                    candidates.AddRange(values.Select(v => new ValueCheckItem { Value = v, IsSelected = true }));
                }

                // The row is captured now so later checkbox toggles refresh the row they belong
                // to, even after another row becomes active.
                var activeRow = _activeDimension;
                // Candidates are added in case-insensitive order, and each one refreshes its row
                // summary and the preview whenever one of its properties changes, such as its
                // checkbox.
                foreach (var item in candidates.OrderBy(v => v.Value, System.StringComparer.OrdinalIgnoreCase))
                {
                    item.PropertyChanged += (s, ev) =>
                    {
                        activeRow.RefreshSummary();
                        UpdatePreview();
                    };
                    _values.Add(item);
                }
                // Setting the loaded category and property to the current ones is what lets
                // Create_Click accept this row.
                _activeDimension.Category = category;
                _activeDimension.Property = prop;
                _activeDimension.LoadedCategory = category;
                _activeDimension.LoadedProperty = prop;
                _activeDimension.Truncated = truncated;
                UpdateValuesHeader();
                _activeDimension.RefreshSummary();
                UpdatePreview();

                // An empty result and a truncated result are reported only after the row and
                // preview have been updated.
                if (_values.Count == 0)
                    MessageBox.Show(LocalizationHelper.GetString("ValueSplit_NoValuesFound"), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                else if (truncated)
                    MessageBox.Show(LocalizationHelper.GetFormattedString("ValueSplit_ValuesTruncated", _values.Count), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Load values failed");
                MessageBox.Show(LocalizationHelper.GetFormattedString("ValueSplit_LoadFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Each change also fires the per-item handlers; the explicit refresh covers the case
            // where the list is empty.
            foreach (var v in _values) v.IsSelected = true;
            _activeDimension?.RefreshSummary();
            UpdatePreview();
        }

        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (var v in _values) v.IsSelected = false;
            _activeDimension?.RefreshSummary();
            UpdatePreview();
        }

        /// <summary>
        /// Turns the rows into split dimensions, plans the combined definitions and saves them
        /// against the document's file; any exception is logged and shown and leaves the dialog
        /// open.
        /// </summary>
        private void Create_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Captures pending editor changes so the active row is checked with what is on
                // screen.
                CaptureActiveDimension();
                var dimensions = new List<ValueSplitDimension>();
                foreach (var row in _dimensions)
                {
                    var selected = row.Values.Where(v => v.IsSelected).ToList();
                    // Each row must have values loaded for its current category and property;
                    // values loaded for a different property would split on the wrong data.
                    if (string.IsNullOrWhiteSpace(row.Category)
                     || string.IsNullOrWhiteSpace(row.Property)
                     || selected.Count == 0
                     || !string.Equals(row.Category, row.LoadedCategory, StringComparison.Ordinal)
                     || !string.Equals(row.Property, row.LoadedProperty, StringComparison.Ordinal))
                    {
                        MessageBox.Show(
                            LocalizationHelper.GetString("ValueSplit_SelectAtLeastOne"),
                            Title, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    var isSource = string.Equals(row.Category, SourceCategory, StringComparison.Ordinal);
                    var isLocation = string.Equals(row.Category, LocationCategory, StringComparison.Ordinal);
                    // Location conditions always use equals, as the operator box is disabled for
                    // them.
                    var op = isLocation ? SearchOperator.Equals
                        : row.OperatorIndex == 1 ? SearchOperator.NotEquals : SearchOperator.Equals;
                    // Model-source dimensions carry no condition template; their choices keep
                    // SourceName and SourceIds instead, while location and property dimensions get
                    // a case-insensitive condition template.
                    dimensions.Add(new ValueSplitDimension
                    {
                        Label = isSource ? row.Category : row.Property,
                        IsModelSource = isSource,
                        ConditionTemplate = isSource ? null
                            : isLocation
                            ? new SearchConditionDef
                            {
                                Source = SearchConditionSource.GridLocation,
                                GridComponent = GridComponentFor(row.Property),
                                Operator = SearchOperator.Equals,
                                IgnoreCase = true
                            }
                            : new SearchConditionDef
                            {
                                Source = SearchConditionSource.ElementProperty,
                                Category = row.Category, Property = row.Property,
                                Operator = op, IgnoreCase = true
                            },
                        Choices = selected.Select(v => new ValueSplitChoice
                        {
                            Value = v.Value,
                            SourceName = v.SourceName,
                            SourceIds = v.SourceIds
                        }).ToList()
                    });
                }

                // The document is read once and reused for previewing, the file check and the
                // save, which is what the later document-changed check compares against.
                var document = Autodesk.Navisworks.Api.Application.ActiveDocument;
                // Same rule as location discovery: base conditions apply only when Combine is
                // checked, otherwise only the base scope is kept.
                var baseDef = CombineBox.IsChecked == true
                    ? _baseDefinition
                    : new SearchSetDefinition { Scope = _baseDefinition?.Scope ?? new SearchScopeDef() };
                // The prefix is empty and the cap is 500; any combinations with colliding names
                // abort before anything is saved.
                var defs = ValueSplitPlanner.BuildCombinedDefinitions(
                    dimensions, string.Empty, baseDef, false, 500, NameFormatBox.Text);
                var duplicateNames = defs.GroupBy(definition => definition.Name, System.StringComparer.OrdinalIgnoreCase)
                    .Where(group => group.Count() > 1)
                    .ToList();
                if (duplicateNames.Any())
                    throw new InvalidOperationException(
                        "Different value combinations generated the same name. Change the name format or selected values.");
                // emptyCount feeds the final summary, and wasCancelled is set inside the progress
                // callback so the caller can stop after it returns.
                var emptyCount = 0;
                var wasCancelled = false;

                // Drop empty combinations before prompting to save the federation.
                if (ExistingOnlyBox.IsChecked == true)
                {
                    var found = new List<SearchSetDefinition>();
                    // Each combination is previewed against the document; cancelling stops without
                    // saving anything.
                    RunWithProgress(LocalizationHelper.GetString("ValueSplit_CheckingCombinations"), (report, cancelled) =>
                    {
                        for (var i = 0; i < defs.Count; i++)
                        {
                            if (cancelled()) { wasCancelled = true; return; }
                            // A combination is kept when previewing it in the document finds at
                            // least one result; e.g. six combinations with two empty keep four and
                            // report two skipped.
                            if (_service.Preview(defs[i], document).Count > 0) found.Add(defs[i]);
                            else emptyCount++;
                            // Progress advances one step per checked combination, out of the total
                            // count.
                            report(i + 1, defs.Count, null);
                        }
                    });
                    if (wasCancelled) return;
                    defs = found;
                }

                // Also reached when every combination was empty after the existence check.
                if (defs.Count == 0)
                {
                    MessageBox.Show(LocalizationHelper.GetString("ValueSplit_NoCombinations"), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Presets are stored per source file, so the model must be saved into a .nwf/.nwd first.
                var sourcePath = document?.CurrentFileName;
                if (string.IsNullOrWhiteSpace(sourcePath))
                {
                    // The suggested file name drops any extension, falling back to "Untitled" when
                    // the document gives no name.
                    var dialog = new Microsoft.Win32.SaveFileDialog
                    {
                        Title = LocalizationHelper.GetString("ValueSplit_SaveFederationFirst"),
                        Filter = "Navisworks working file (*.nwf)|*.nwf|Navisworks published file (*.nwd)|*.nwd",
                        DefaultExt = ".nwf",
                        AddExtension = true,
                        FileName = System.IO.Path.GetFileNameWithoutExtension(document?.SuggestedFileName ?? "Untitled")
                    };
                    if (dialog.ShowDialog(this) != true)
                        return;
                    // The save dialog is modal, but the active document can still change; saving
                    // into a different document would store presets against the wrong file.
                    if (!ReferenceEquals(document, Autodesk.Navisworks.Api.Application.ActiveDocument))
                        throw new InvalidOperationException("The active Navisworks document changed while saving.");
                    document.SaveFile(dialog.FileName);
                    // The path is read back from the document rather than taken from the dialog,
                    // since presets are stored under the document's own file name.
                    sourcePath = document.CurrentFileName;
                    if (string.IsNullOrWhiteSpace(sourcePath))
                        throw new InvalidOperationException("Navisworks saved the file but did not associate it with the current document.");
                }

                // Existing presets for the file are loaded only to find names that would collide.
                var existing = SearchSetPresetStore.LoadForFile(sourcePath);
                var collisions = defs.Where(d => existing.ContainsKey(d.Name)).Select(d => d.Name).ToList();
                // Yes overwrites colliding presets, No keeps the existing ones, Cancel stops
                // before saving.
                var overwrite = true;
                if (collisions.Count > 0)
                {
                    // At most five colliding names are listed; e.g. seven collisions show five
                    // names followed by an ellipsis.
                    var sample = string.Join(", ", collisions.Take(5)) + (collisions.Count > 5 ? ", …" : "");
                    var outcome = MessageBox.Show(
                        LocalizationHelper.GetFormattedString("SearchSet_ImportCollisionPrompt", collisions.Count, sample),
                        Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (outcome == MessageBoxResult.Cancel) return;
                    overwrite = outcome == MessageBoxResult.Yes;
                }

                // The user's overwrite choice is passed through, and the message reports added
                // plus overwritten presets, with the overwritten count as a suffix when non-zero.
                var result = SearchSetPresetStore.SaveMany(defs, overwrite, documentPath: sourcePath);
                var updated = result.Overwritten > 0
                    ? LocalizationHelper.GetFormattedString("ValueSplit_UpdatedSuffix", result.Overwritten)
                    : string.Empty;
                MessageBox.Show(LocalizationHelper.GetFormattedString("ValueSplit_PresetsSaved", result.Added + result.Overwritten, updated)
                    + (emptyCount > 0 ? Environment.NewLine + LocalizationHelper.GetFormattedString("ValueSplit_EmptySkipped", emptyCount) : string.Empty),
                    Title, MessageBoxButton.OK, MessageBoxImage.Information);
                // The dialog closes only when at least one preset was written.
                if (result.Added + result.Overwritten > 0)
                    DialogResult = true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Create sets by value failed");
                MessageBox.Show(LocalizationHelper.GetFormattedString("ValueSplit_CreateFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        // The value-split dialog offers the three location grouping modes; their labels (the
        // PropertyBox items) map back to the matching grid component.
        private static GridComponent GridComponentFor(string label)
        {
            if (string.Equals(label, LocalizationHelper.GetString("ClashGrouping_LocationGrid"), System.StringComparison.Ordinal))
                return GridComponent.Grid;
            if (string.Equals(label, LocalizationHelper.GetString("ClashGrouping_LocationGridLevel"), System.StringComparison.Ordinal))
                return GridComponent.GridLevel;
            // Any other label, including an empty one, maps to Level.
            return GridComponent.Level;
        }

        /// <summary>
        /// Runs work inside a Navisworks progress bar when one can be started; otherwise work still
        /// runs, with reporting ignored and cancellation always false.
        /// </summary>
        private static void RunWithProgress(string caption, Action<System.Action<int, int, string>, System.Func<bool>> work)
        {
            // Starts as null so a failed BeginProgress still lets the work run, only without a
            // progress bar.
            Autodesk.Navisworks.Api.Progress progress = null;
            try { progress = Autodesk.Navisworks.Api.Application.BeginProgress(caption); }
            catch (Exception ex) { Logger.Warn(ex, "Navisworks progress unavailable; running without it"); }
            try
            {
                System.Action<int, int, string> report = (done, total, message) =>
                {
                    // A zero total is skipped to avoid dividing by zero.
                    if (progress != null && total > 0) progress.Update((double)done / total);
                };
                // The work runs synchronously on the calling thread, and cancellation is read from
                // the progress object each time the delegate is called.
                work(report, () => progress != null && progress.IsCanceled);
            }
            finally
            {
                // EndProgress is called only when BeginProgress succeeded, and its failure is
                // logged rather than thrown, so it cannot replace an exception raised by the work.
                if (progress != null)
                    try { Autodesk.Navisworks.Api.Application.EndProgress(); }
                    catch (Exception ex) { Logger.Warn(ex, "Ending Navisworks progress failed"); }
            }
        }
    }
}
