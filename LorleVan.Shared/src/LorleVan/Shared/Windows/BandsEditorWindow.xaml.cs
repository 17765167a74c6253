/*
 * Lets the user edit a list of numeric bands over a set of sampled values and returns them as
 * NumericBand objects when confirmed. The constructor copies the values, picks a label prefix and
 * fills an observable row collection bound to the grid, auto-seeding five bands when none are
 * given. The seed button rebuilds the rows, and OK turns every row back into a band using the same
 * prefix. The numeric-cell handlers check each keystroke or paste against the text it would
 * produce.
 */
using LorleVan.Shared.Grouping;
using LorleVan.Shared.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace LorleVan.Shared.Windows
{
    public partial class BandsEditorWindow : Window
    {
        private readonly System.Collections.ObjectModel.ObservableCollection<BandRow> _rows =
            new System.Collections.ObjectModel.ObservableCollection<BandRow>();
        /// <summary>
        /// Materialized once so Min, Max and Count in UpdateInfo and every AutoSeed call work on
        /// the same snapshot.
        /// </summary>
        private readonly List<double> _values;
        private readonly string _labelPrefix;

        /// <summary>
        /// Stays null unless OK was clicked, so callers should read it only after a true dialog
        /// result.
        /// </summary>
        public List<NumericBand> Bands { get; private set; }

        public BandsEditorWindow(IEnumerable<double> values,
            IEnumerable<NumericBand> initialBands,
            string category = null,
            string property = null)
        {
            InitializeComponent();
            _values = (values ?? Enumerable.Empty<double>()).ToList();
            _labelPrefix = BuildLabelPrefix(category, property);

            var initial = (initialBands ?? Enumerable.Empty<NumericBand>()).ToList();
            if (initial.Count == 0)
                initial = NumericBand.AutoSeed(_values, 5, _labelPrefix);
            foreach (var b in initial) _rows.Add(BandRow.From(b));

            BandsGrid.ItemsSource = _rows;
            UpdateInfo();
        }

        /// <summary>
        /// Property wins over category, and whitespace-only input counts as absent, so ("Pipes", "
        /// Diameter ") gives "Diameter" and two blanks give null.
        /// </summary>
        private static string BuildLabelPrefix(string category, string property)
        {
            if (!string.IsNullOrWhiteSpace(property)) return property.Trim();
            if (!string.IsNullOrWhiteSpace(category)) return category.Trim();
            return null;
        }

        /// <summary>
        /// Values are formatted with "0.###" in the invariant culture, so 2.34567 shows as 2.346
        /// whatever the user's locale.
        /// </summary>
        private void UpdateInfo()
        {
            if (_values.Count == 0)
                InfoLabel.Text = LocalizationHelper.GetString("ClashGrouping_BandsNoNumeric");
            else
                InfoLabel.Text = string.Format(
                    LocalizationHelper.GetString("ClashGrouping_BandsRange"),
                    _values.Count,
                    _values.Min().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                    _values.Max().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
        }

        private void AutoSeed_Click(object sender, RoutedEventArgs e)
        {
            // Unparseable, zero or negative input falls back to 5 bands, so "abc" or "-3" seeds
            // five.
            int n = int.TryParse(BandCountBox.Text, out var count) && count > 0 ? count : 5;
            _rows.Clear();
            foreach (var b in NumericBand.AutoSeed(_values, n, _labelPrefix))
                _rows.Add(BandRow.From(b));
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (BandsGrid.SelectedItem is BandRow row)
                _rows.Remove(row);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Pending cell and row edits are committed first so values still being typed reach the
            // BandRow objects before ToBand reads them.
            BandsGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
            BandsGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            Bands = _rows.Where(r => r != null)
                         .Select(r => r.ToBand(_labelPrefix))
                         .ToList();
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Accepts intermediate states such as "-", "12." or ".5", so the user can type a number
        /// one character at a time.
        /// </summary>
        private static readonly Regex Numericish =
            new Regex(@"^-?[0-9]*\.?[0-9]*$", RegexOptions.Compiled);

        private void NumericCell_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            e.Handled = !WouldStayNumeric(sender as System.Windows.Controls.TextBox, e.Text);
        }

        private void NumericCell_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true))
            {
                string pasted = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string;
                if (WouldStayNumeric(sender as System.Windows.Controls.TextBox, pasted)) return;
            }
            e.CancelCommand();
        }

        private static bool WouldStayNumeric(System.Windows.Controls.TextBox tb, string incoming)
        {
            if (incoming == null) return false;
            string current = tb?.Text ?? string.Empty;
            int start = tb?.SelectionStart ?? current.Length;
            int len = tb?.SelectionLength ?? 0;
            // Builds the text as it would be after replacing the current selection, e.g. "12" with
            // the caret at 2 and "." typed gives "12.", which passes, while "1-2" fails.
            string proposed = current.Substring(0, start) + incoming + current.Substring(start + len);
            return Numericish.IsMatch(proposed);
        }
    }
}
