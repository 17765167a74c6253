/*
 * Imports native Navisworks saved selection sets as LorleVan Search Set presets stored against the
 * current federation file. When the window loads, it builds one row per saved SelectionSet, marks
 * which ones NativeSearchSetReader accepts, and preselects those. On Import, each chosen set is
 * read separately and any set that throws is recorded by name. Results without usable conditions
 * are set aside, and names that repeat (ignoring case) are collapsed. The user is asked before
 * existing presets are overwritten, and everything is saved in one SaveMany call. A summary
 * message then reports counts, dropped conditions and failures, and the dialog closes with a true
 * result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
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
    /// <summary>One native saved selection set offered for import.</summary>
    public sealed class NativeSetRow : INotifyPropertyChanged
    {
        public SelectionSet Set { get; set; }
        public string Display { get; set; }

        /// <summary>False for native *static* selection sets (plain lists of object instances). They
        /// carry no rule, so LorleVan cannot import them; they are listed but never imported.</summary>
        public bool IsDynamic { get; set; }

        private bool _isSelected;
        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value does not
        /// change, so bound views refresh when SelectAll_Click or SelectNone_Click change rows from
        /// code.
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Lists the native Navisworks saved selection sets and lets the user import selected ones as
    /// LorleVan Search Sets.
    /// </summary>
    public partial class ImportNativeSetsDialog : Window
    {
        private readonly SearchSetService _service;
        private readonly Document _doc;
        /// <summary>
        /// This collection is the list's ItemsSource. Because it is observable, rows added in
        /// OnLoaded appear without reassigning the source.
        /// </summary>
        private readonly ObservableCollection<NativeSetRow> _rows = new ObservableCollection<NativeSetRow>();
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        public ImportNativeSetsDialog(SearchSetService service, Document doc)
        {
            InitializeComponent();
            _service = service;
            _doc = doc;
            SetsList.ItemsSource = _rows;
            // Rows are filled once the window has loaded rather than in the constructor. Listing
            // errors are caught and shown from that handler.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // OfType drops any saved item that is not a SelectionSet, so only selection sets
                // become rows.
                foreach (var raw in _service.GetSavedSets(_doc).OfType<SelectionSet>())
                {
                    // Rows that cannot be imported are still listed, but they start unselected and
                    // use the localized static-display text instead of the bare name.
                    bool dynamic = NativeSearchSetReader.IsImportable(raw);
                    _rows.Add(new NativeSetRow
                    {
                        Set = raw,
                        IsDynamic = dynamic,
                        IsSelected = dynamic, // select by default when it can be imported
                        Display = dynamic
                            ? raw.DisplayName
                            : LocalizationHelper.GetFormattedString("ImportNativeSets_StaticDisplay", raw.DisplayName)
                    });
                }

                int dynamicCount = _rows.Count(r => r.IsDynamic);
                // The header receives the importable count and the total, for example 3 and 5 when
                // two of five saved sets are static.
                SetsHeader.Text = LocalizationHelper.GetFormattedString("ImportNativeSets_Header", dynamicCount, _rows.Count);
                // With no saved sets, an information message is shown and the dialog stays open
                // with an empty list.
                if (_rows.Count == 0)
                    MessageBox.Show(LocalizationHelper.GetString("ImportNativeSets_NoSavedSets"),
                        Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Listing native sets failed");
                MessageBox.Show(LocalizationHelper.GetFormattedString("ImportNativeSets_ListFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only importable rows are checked here, so static rows are never selected by this button.
        /// Select None, by contrast, clears every row.
        /// </summary>
        private void SelectAll_Click(object sender, RoutedEventArgs e) { foreach (var r in _rows.Where(r => r.IsDynamic)) r.IsSelected = true; }
        private void SelectNone_Click(object sender, RoutedEventArgs e) { foreach (var r in _rows) r.IsSelected = false; }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Search Sets are stored per federation file; without a saved
                // federation there is nowhere to put them.
                if (string.IsNullOrWhiteSpace(_doc?.CurrentFileName))
                {
                    MessageBox.Show(LocalizationHelper.GetString("SearchSet_SaveFederationFirst"),
                        Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // The same normalized path is passed to both LoadForFile and SaveMany, so the
                // collision check and the save address the same federation entry.
                string federationFile = SearchSetPresetLibrary.NormalizePath(_doc.CurrentFileName);

                // IsDynamic is checked again because IsSelected is a public settable property, so
                // a static row could still arrive here marked selected.
                var chosen = _rows.Where(r => r.IsSelected && r.IsDynamic && r.Set != null).Select(r => r.Set).ToList();
                if (chosen.Count == 0)
                {
                    MessageBox.Show(LocalizationHelper.GetString("ImportNativeSets_SelectAtLeastOne"),
                        Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // 1) read every chosen set
                var completeResults = new List<NativeSetImportResult>();
                var failedSets = new List<string>();
                foreach (var set in chosen)
                {
                    // Each set is read in its own try, so one failing set does not stop the
                    // others. A null result is skipped silently: it is neither imported nor
                    // counted as a failure.
                    try
                    {
                        var result = NativeSearchSetReader.Read(set);
                        if (result != null) completeResults.Add(result);
                    }
                    catch (Exception rex)
                    {
                        Logger.Warn(rex, "Reading native set failed");
                        string name = null;
                        // DisplayName is read in a separate guarded try, so a set whose name also
                        // throws is still reported under the localized "unnamed" text.
                        try { name = set?.DisplayName; } catch { }
                        failedSets.Add(name ?? LocalizationHelper.GetString("ImportNativeSets_Unnamed"));
                    }
                }

                // Results are split by HasUsableConditions. Only the first group can become
                // definitions; the second appears only in the summary.
                var imported = completeResults.Where(r => r.HasUsableConditions).ToList();
                var emptied = completeResults.Where(r => !r.HasUsableConditions).ToList();

                // 2) keep the native set's own name, collapsing sets with the same name
                // so nothing imports twice
                var definitions = new List<SearchSetDefinition>();
                var usableNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int collapsedDupes = 0;
                foreach (var r in imported)
                {
                    // HashSet.Add returns false for a name already seen (ignoring case), so the
                    // first occurrence in list order wins. For example, "Walls" followed by
                    // "walls" gives one definition and collapsedDupes = 1.
                    if (usableNames.Add(r.Definition.Name)) definitions.Add(r.Definition);
                    else collapsedDupes++;
                }
                // When nothing usable remains, no save happens. The message gains a failed-read
                // count line only if some reads threw, and the dialog stays open.
                if (definitions.Count == 0)
                {
                    string message = LocalizationHelper.GetString("ImportNativeSets_NoUsableConditions");
                    if (failedSets.Count > 0)
                    {
                        message += Environment.NewLine +
                            LocalizationHelper.GetFormattedString("ImportNativeSets_FailedReadCount", failedSets.Count);
                    }
                    MessageBox.Show(message, Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // 3) ask before overwriting existing federation presets
                var existing = SearchSetPresetStore.LoadForFile(federationFile);
                // ContainsKey uses whatever comparer the stored dictionary has. Distinct is
                // applied case-insensitively, so the prompt counts each colliding name once.
                var overwritten = definitions.Select(d => d.Name).Where(existing.ContainsKey)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                bool overwriteAll = true;
                if (overwritten.Count > 0)
                {
                    // At most five names are shown. With seven collisions, the first five are
                    // listed followed by ", …".
                    string sample = string.Join(", ", overwritten.Take(5)) + (overwritten.Count > 5 ? ", …" : "");
                    var ans = MessageBox.Show(
                        LocalizationHelper.GetFormattedString("ImportNativeSets_CollisionPrompt", overwritten.Count, sample),
                        Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (ans == MessageBoxResult.Cancel) return;
                    // Cancel returns without saving anything. Yes passes overwriteAll = true, and
                    // No passes false. How SaveMany handles false is decided there; the summary
                    // reports its Skipped count.
                    overwriteAll = ans == MessageBoxResult.Yes;
                }

                // 4) save as Federation presets, then report
                var res = SearchSetPresetStore.SaveMany(definitions, overwriteAll, federationFile);
                MessageBox.Show(BuildSummary(res, emptied, imported, failedSets, collapsedDupes), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                // Setting DialogResult closes the window only after a successful save and summary.
                // Any exception leaves the dialog open after the error message.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Import native sets failed");
                MessageBox.Show(LocalizationHelper.GetFormattedString("ImportNativeSets_ImportFailed", ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds the summary from a fixed first line plus optional lines, each added only when its
        /// count is nonzero. For example, Added 4 and Overwritten 2 give a total of 6 in the first
        /// line.
        /// </summary>
        private static string BuildSummary(SearchSetPresetStore.SaveManyResult res,
                                           List<NativeSetImportResult> emptied,
                                           List<NativeSetImportResult> imported,
                                           List<string> failedSets,
                                           int collapsedDupes)
        {
            // The sum runs over imported, which still includes name duplicates that were
            // collapsed, so their dropped conditions are counted too.
            int dropped = imported.Sum(r => r.Report.DroppedConditions.Count);
            int simplifiedScopeCount = imported.Count(r => r.Report.ScopeSimplified);

            var sb = new System.Text.StringBuilder();
            sb.Append(LocalizationHelper.GetFormattedString(
                "ImportNativeSets_Summary",
                res.Added + res.Overwritten,
                res.Added,
                res.Overwritten,
                res.Skipped));
            if (collapsedDupes > 0)
                sb.Append(Environment.NewLine + LocalizationHelper.GetFormattedString(
                    "ImportNativeSets_CollapsedDuplicates", collapsedDupes));
            if (dropped > 0)
                sb.Append(Environment.NewLine + LocalizationHelper.GetFormattedString("ImportNativeSets_DroppedConditions", dropped));
            if (simplifiedScopeCount > 0)
                sb.Append(Environment.NewLine + LocalizationHelper.GetFormattedString("ImportNativeSets_ScopeSimplified", simplifiedScopeCount));
            if (emptied.Count > 0)
                sb.Append(Environment.NewLine + LocalizationHelper.GetFormattedString("ImportNativeSets_EmptyConditions", emptied.Count));
            if (failedSets.Count > 0)
                sb.Append(Environment.NewLine + LocalizationHelper.GetFormattedString(
                    "ImportNativeSets_FailedSetDetails",
                    failedSets.Count,
                    string.Join(", ", failedSets.Take(5)) + (failedSets.Count > 5 ? ", …" : "")));

            // List the dropped conditions of the imported sets.
            var detailLines = imported
                .Where(r => r.Report.DroppedConditions.Count > 0)
                .Select(r => "• " + r.Definition.Name + ": " + string.Join("; ", r.Report.DroppedConditions))
                .Take(6).ToList();
            // Detail lines are capped at six sets with no ellipsis, so further sets with dropped
            // conditions are reported only in the count above.
            if (detailLines.Count > 0)
                sb.Append(Environment.NewLine + Environment.NewLine + LocalizationHelper.GetString("ImportNativeSets_DroppedHeader")
                    + Environment.NewLine + string.Join(Environment.NewLine, detailLines));

            // also surface the sets that *did* read but came out empty (nothing translatable)
            var emptyLines = emptied
               .Where(r => r.Report.DroppedConditions.Count > 0)
               .Select(r => "• " + r.Definition?.Name + ": " + string.Join("; ", r.Report.DroppedConditions))
                .Take(6).ToList();
            // Definition is read with ?. here because emptied results may lack one; such lines
            // show only the bullet and the dropped conditions.
            if (emptyLines.Count > 0)
                sb.Append(Environment.NewLine + Environment.NewLine + LocalizationHelper.GetString("ImportNativeSets_SkippedHeader")
                    + Environment.NewLine + string.Join(Environment.NewLine, emptyLines));
            return sb.ToString();
        }

        /// <summary>
        /// Closes the dialog with a false result and imports nothing.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; }
    }
}
