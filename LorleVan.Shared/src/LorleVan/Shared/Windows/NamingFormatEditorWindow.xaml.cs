/*
 * Edits custom naming formats held in a CustomNamingStandardStore: a list of saved formats, name,
 * description and template fields, clickable token chips and a live preview. LoadIntoEditor fills
 * the fields under _loading so the resulting text events are not counted as edits. Real edits set
 * _dirty, and changing the selection, pressing New or closing the window all ask before throwing
 * those edits away. Save validates through the store, then adds or updates depending on whether a
 * format is loaded. The preview renders the template against sample values, overlaid with a real
 * clash's two items when one is available.
 */
using LorleVan.Shared.Localization;
using LorleVan.Shared.Services;
using IxlaZo.Shared;
using NLog;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LorleVan.Shared.Windows
{
    /// <summary>
    /// Naming-format authoring screen: creates, edits and deletes custom naming formats in the
    /// CustomNamingStandardStore and sets FormatsChanged so the caller can refresh its naming choices.
    /// </summary>
    public partial class NamingFormatEditorWindow : Window
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly CustomNamingStandardStore _store = new CustomNamingStandardStore();
        /// <summary>
        /// Passed to the store's Validate on every save together with the name being checked.
        /// </summary>
        private readonly System.Collections.Generic.List<string> _builtInNames = NamingStandardService.GetBuiltInNames();

        /// <summary>
        /// Sample token values for the live preview, overlaid with a real clash's item properties when
        /// one is available.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> _previewValues;
        /// <summary>
        /// Decides which of the two preview-source captions is shown.
        /// </summary>
        private readonly bool _previewIsRealClash;

        /// <summary>
        /// True only while LoadIntoEditor is writing the fields.
        /// </summary>
        private bool _loading;
        private bool _dirty;
        /// <summary>
        /// Null means the editor holds a new, unsaved format, so Save adds it. Otherwise this is
        /// the stored name that Update and Delete act on, which lets a rename replace the old
        /// entry.
        /// </summary>
        private string _editingName;
        /// <summary>
        /// Set while the list selection is changed in code, so the selection handler does not
        /// prompt again.
        /// </summary>
        private bool _suppressSelectionPrompt;

        /// <summary>
        /// Set after any successful save or delete and never cleared, so it reports whether
        /// anything changed during the window's lifetime.
        /// </summary>
        public bool FormatsChanged { get; private set; }

        public NamingFormatEditorWindow()
        {
            InitializeComponent();
            _previewValues = NamingTemplatePreview.SampleValues();
            // The delegate may be null or return null; in either case the preview stays on sample
            // values.
            var sampleRequest = Global.GetSampleClashRequest?.Invoke();
            // At least two clash items are needed; with only one, every token keeps its sample
            // value.
            if (sampleRequest?.ClashData?.ClashModelItems is { Count: >= 2 } realItems)
            {
                _previewIsRealClash = true;
                OverlayItem(realItems[0], "1");
                OverlayItem(realItems[1], "2");
                // A non-blank grid location replaces both level tokens with the same text.
                if (!string.IsNullOrWhiteSpace(sampleRequest.ClashData.GridLocation))
                {
                    _previewValues["[Level1/ Layer1]"] = sampleRequest.ClashData.GridLocation;
                    _previewValues["[Level2/ Layer2]"] = sampleRequest.ClashData.GridLocation;
                }
            }
            previewSourceLabel.Text = LocalizationHelper.GetString(_previewIsRealClash
                ? "NamingEditor_PreviewReal"
                : "NamingEditor_PreviewSample");

            BuildTokenChips();
            RefreshList(null);
            // Runs last so the window opens with empty fields, a cleared preview and _dirty reset
            // to false.
            LoadIntoEditor(null);
        }

        /// <summary>Overlays a clash item's fields onto the preview values for the given
        /// element number (1 or 2). Only non-empty fields are overlaid - anything missing keeps its
        /// sample value instead of going blank.</summary>
        private void OverlayItem(IxlaZo.Shared.Models.ClashModelItem item, string n)
        {
            if (item is null) return;
            void Set(string token, string value)
            {
                if (!string.IsNullOrWhiteSpace(value)) _previewValues[token] = value;
            }
            Set($"[Name{n}]", item.Name);
            // Falls back to Category when Type is blank; if both are blank, the sample value is
            // kept.
            Set($"[Element{n}_Type/Category]", string.IsNullOrWhiteSpace(item.Type) ? item.Category : item.Type);
            Set($"[Element{n}_ID]", item.ElementId);
            Set($"[Discipline{n}]", item.Discipline);
            Set($"[Source{n}]", item.SourceLabel);
        }

        private void BuildTokenChips()
        {
            foreach (var token in NamingTemplatePreview.KnownTokens)
            {
                var button = new Button
                {
                    Content = token,
                    Margin = new Thickness(0, 0, 6, 6),
                    Padding = new Thickness(8, 3, 8, 3),
                    FontSize = 11,
                    Tag = token
                };
                button.Click += (s, e) => InsertTokenAtCaret((string)((Button)s).Tag);
                tokenChipsPanel.Children.Add(button);
            }
        }

        private void InsertTokenAtCaret(string token)
        {
            // Inserts at the caret without replacing any selected text. For example, text "AB"
            // with the caret at 1 and token "[X]" gives "A[X]B" with the caret moved to 4, just
            // after the token.
            var index = templateBox.CaretIndex;
            templateBox.Text = templateBox.Text.Insert(index, token);
            templateBox.CaretIndex = index + token.Length;
            // Clicking the chip takes focus away from the box, so it is handed back here for
            // further typing.
            templateBox.Focus();
        }

        private void RefreshList(string selectName)
        {
            // Clearing first and then binding a fresh snapshot makes the list show the store's
            // current contents.
            formatsList.ItemsSource = null;
            formatsList.ItemsSource = _store.All.ToList();
            if (selectName is not null)
                formatsList.SelectedItem = _store.All.FirstOrDefault(sd => string.Equals(sd.Name, selectName, StringComparison.OrdinalIgnoreCase));
        }

        private void LoadIntoEditor(CustomNamingStandard standard)
        {
            _loading = true;
            try
            {
                _editingName = standard?.Name;
                nameBox.Text = standard?.Name ?? string.Empty;
                descriptionBox.Text = standard?.Description ?? string.Empty;
                templateBox.Text = standard?.Template ?? string.Empty;
                // Delete is only possible for a format that already exists in the store.
                deleteButton.IsEnabled = standard is not null;
                validationText.Text = string.Empty;
                UpdatePreview();
            }
            finally
            {
                _loading = false;
                _dirty = false;
            }
        }

        private bool ConfirmDiscardIfDirty()
        {
            // With no unsaved edits the caller proceeds without asking.
            if (!_dirty) return true;
            return MessageBox.Show(LocalizationHelper.GetString("NamingEditor_DiscardEdits"),
                LocalizationHelper.GetString("NamingEditor_WindowTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        private void UpdatePreview()
        {
            previewText.Text = NamingTemplatePreview.Render(templateBox.Text, _previewValues);
        }

        private void FormatsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressSelectionPrompt) return;
            // A null selection, such as the one RefreshList causes by rebinding, loads nothing.
            if (formatsList.SelectedItem is not CustomNamingStandard selected) return; // ignore programmatic deselect
            if (!ConfirmDiscardIfDirty())
            {
                // Putting back the previous item re-enters this handler. The flag stops a second
                // prompt, and the list goes back to matching the format still shown in the editor.
                _suppressSelectionPrompt = true;
                try { formatsList.SelectedItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null; }
                finally { _suppressSelectionPrompt = false; }
                return;
            }
            LoadIntoEditor(selected);
        }

        private void NewButton_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmDiscardIfDirty()) return;
            // Clearing the selection in code must not trigger another discard prompt.
            _suppressSelectionPrompt = true;
            try { formatsList.SelectedItem = null; }
            finally { _suppressSelectionPrompt = false; }
            LoadIntoEditor(null);
            nameBox.Focus();
        }

        private void AnyField_Changed(object sender, TextChangedEventArgs e)
        {
            // The preview and validation message update on every change, including the ones
            // LoadIntoEditor makes, while only user edits mark the editor dirty.
            if (!_loading) _dirty = true;
            validationText.Text = string.Empty;
            UpdatePreview();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var name = nameBox.Text;
                // A null result means the input is valid. _editingName is passed so that the
                // format being edited can keep its own name.
                var validationError = _store.Validate(name, templateBox.Text, _builtInNames, _editingName);
                if (validationError is not null)
                {
                    // Any code other than the two empty-field codes is shown as the name-taken
                    // message.
                    validationText.Text = LocalizationHelper.GetString(validationError switch
                    {
                        "name_required" => "NamingEditor_NameRequired",
                        "template_required" => "NamingEditor_TemplateRequired",
                        _ => "NamingEditor_NameTaken"
                    });
                    return;
                }

                // Name and template are stored trimmed, and a blank description is stored as null.
                var standard = new CustomNamingStandard
                {
                    Name = name.Trim(),
                    Template = templateBox.Text.Trim(),
                    Description = string.IsNullOrWhiteSpace(descriptionBox.Text) ? null : descriptionBox.Text.Trim()
                };

                if (_editingName is null) _store.Add(standard);
                else _store.Update(_editingName, standard);

                FormatsChanged = true;
                _dirty = false;
                // Follows the saved name, so after a rename or a first save the next save updates
                // this entry instead of adding a new one.
                _editingName = standard.Name;
                // Reselecting fires SelectionChanged, which reloads the stored, trimmed values. No
                // prompt appears because _dirty was already cleared.
                RefreshList(standard.Name);
            }
            catch (Exception ex)
            {
                // The error is only logged. _dirty stays as it was, so closing or switching still
                // prompts about the unsaved edits.
                Logger.Error(ex, "Failed to save custom naming format");
            }
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is loaded from the store, so there is nothing to delete.
            if (_editingName is null) return;
            // The localized confirmation text takes the format name as its placeholder.
            if (MessageBox.Show(string.Format(LocalizationHelper.GetString("NamingEditor_DeleteConfirm"), _editingName),
                LocalizationHelper.GetString("NamingEditor_WindowTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            try
            {
                _store.Delete(_editingName);
                FormatsChanged = true;
                RefreshList(null);
                // After a delete the list is left unselected and the editor is emptied back to
                // new-format mode.
                LoadIntoEditor(null);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to delete custom naming format");
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Runs for every way of closing, not only the Close button, and declining the prompt
            // cancels the close.
            if (!ConfirmDiscardIfDirty())
            {
                e.Cancel = true;
                return;
            }
            base.OnClosing(e);
        }
    }
}
