/*
 * Displays a precomputed PresetOverlapReport: a header, one row per overlapping preset pair, and
 * notes listing empty or invalid presets. All of this is built once from the constructor. Choosing
 * a row and pressing the shared-items button asks SearchSetService for the items that pair has in
 * common. Those items are then copied into the document's current selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Navisworks.Api;
using LorleVan.Shared.Localization;
using LorleVan.Shared.SearchSets;
using LorleVan.Shared.Services;
using NLog;

namespace LorleVan.Shared.Windows
{
    /// <summary>
    /// Reports which Search Set presets overlap and lets the user select the items a pair shares.
    /// </summary>
    public partial class PresetOverlapDialog : Window
    {
        private readonly PresetOverlapReport _report;
        private readonly SearchSetService _service;
        private readonly Document _doc;
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        public PresetOverlapDialog(PresetOverlapReport report, SearchSetService service, Document doc)
        {
            InitializeComponent();
            // A null report is replaced by an empty one, so Populate reads its counts without a
            // null check on the report. Its lists are still checked individually.
            _report = report ?? new PresetOverlapReport();
            _service = service;
            _doc = doc;
            Populate();
        }

        private void Populate()
        {
            int overlapCount = _report.Overlaps?.Count ?? 0;
            if (overlapCount == 0)
            {
                // A MatchedCount of 0 or 1 means there was nothing to compare, so the
                // "insufficient" text is used. Otherwise the text states how many presets matched
                // but did not overlap.
                HeaderText.Text = _report.MatchedCount <= 1
                    ? LocalizationHelper.GetString("PresetOverlap_NoOverlapsInsufficient")
                    : LocalizationHelper.GetFormattedString("PresetOverlap_NoOverlapsDistinct", _report.MatchedCount);
                SelectSharedButton.IsEnabled = false;
            }
            else
            {
                HeaderText.Text = LocalizationHelper.GetFormattedString("PresetOverlap_Header", overlapCount, _report.MatchedCount);
                // ToList materializes the rows once, so the OverlapRow objects the list shows are
                // the same instances SelectShared_Click later reads back from SelectedItem.
                OverlapList.ItemsSource = _report.Overlaps.Select(p =>
                    new OverlapRow
                    {
                        Pair = p,
                        Display = LocalizationHelper.GetFormattedString(
                            "PresetOverlap_RowDisplay", p.NameA, p.NameB, p.SharedCount)
                    }).ToList();
                // The first pair is preselected so the shared-items button acts without a click on
                // the list.
                if (OverlapList.Items.Count > 0) OverlapList.SelectedIndex = 0;
            }

            // Always surface empty and invalid presets.
            var notes = new List<string>();
            if (_report.EmptyPresets != null && _report.EmptyPresets.Count > 0)
                notes.Add(LocalizationHelper.GetFormattedString(
                    "PresetOverlap_EmptyPresets",
                    _report.EmptyPresets.Count, Sample(_report.EmptyPresets)));
            if (_report.InvalidPresets != null && _report.InvalidPresets.Count > 0)
                notes.Add(LocalizationHelper.GetFormattedString(
                    "PresetOverlap_InvalidPresets",
                    _report.InvalidPresets.Count, Sample(_report.InvalidPresets)));
            // EmptyNote is only made visible here, when at least one note exists. Multiple notes
            // are separated by newlines.
            if (notes.Count > 0)
            {
                EmptyNote.Text = string.Join("\n", notes);
                EmptyNote.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Lists at most five names, adding ", …" when there are more. For example, six names
        /// produce the first five plus the ellipsis.
        /// </summary>
        private static string Sample(List<string> names)
            => string.Join(", ", names.Take(5)) + (names.Count > 5 ? ", …" : "");

        private void SelectShared_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var row = OverlapList.SelectedItem as OverlapRow;
                // With no row selected, the click does nothing and shows no message.
                if (row == null || row.Pair == null) return;

                // The whole report is passed along with the pair, so the service can resolve the
                // shared items from the report's data.
                ModelItemCollection items = _service.GetSharedItems(_report, row.Pair);
                if (items == null || items.Count == 0)
                {
                    MessageBox.Show(LocalizationHelper.GetString("PresetOverlap_NoSharedItems"), Title,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // CopyFrom replaces the document's current selection with the shared items rather
                // than adding to it.
                _doc.CurrentSelection.CopyFrom(items);
                StatusText.Text = LocalizationHelper.GetFormattedString("PresetOverlap_SelectedSharedItems", items.Count);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Select shared items failed");
                MessageBox.Show(LocalizationHelper.GetFormattedString("PresetOverlap_SelectSharedFailed", ex.Message), Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) { DialogResult = false; }

        /// <summary>
        /// Pairs an overlap with its localized display text; the text is built once when the list
        /// is populated.
        /// </summary>
        private sealed class OverlapRow
        {
            public PresetOverlap Pair { get; set; }
            public string Display { get; set; }
        }
    }
}
