/*
 * Shows the document's saved search sets and creates a matrix of clash tests from the ones the
 * user selects. Sets are loaded and selected when the window loads, and only then do selection and
 * option changes refresh a live count of the tests that would be created. Create reads type,
 * tolerance, self-intersection and conflict options from the controls, hands them to
 * SearchSetService, reports the counts and closes the dialog. Result and ReviewAndRun are set only
 * after a successful create.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using LorleVan.Shared.Localization;
using LorleVan.Shared.SearchSets;
using LorleVan.Shared.Services;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace LorleVan.Shared.Windows
{
    public partial class ClashMatrixDialog : Window
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly SearchSetService _service;
        private readonly Autodesk.Navisworks.Api.Document _doc;
        private List<SavedItem> _sets = new List<SavedItem>();
        /// <summary>
        /// Guards UpdateSummary so it does nothing until OnLoaded has filled the list, whichever
        /// handler calls it first.
        /// </summary>
        private bool _loaded;

        public ClashMatrixResult Result { get; private set; }
        public bool ReviewAndRun { get; private set; }

        public ClashMatrixDialog(SearchSetService service, Autodesk.Navisworks.Api.Document doc)
        {
            InitializeComponent();
            _service = service;
            _doc = doc;
            this.Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _sets = _service.GetSavedSets(_doc);
                SetsList.ItemsSource = _sets;

                // Every set starts selected; the SelectionChanged handler is attached after this
                // loop, so selecting them here does not trigger a summary per item.
                foreach (var set in _sets)
                    SetsList.SelectedItems.Add(set);

                SelfBox.Checked += Options_Changed;
                SelfBox.Unchecked += Options_Changed;
                SetsList.SelectionChanged += (s, a) => UpdateSummary();

                _loaded = true;
                UpdateSummary();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Matrix dialog load failed");
                MessageBox.Show(
                    LocalizationHelper.GetFormattedString("ClashMatrix_LoadFailed", ex.Message),
                    Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private List<SavedItem> SelectedSets()
        {
            return SetsList.SelectedItems.Cast<SavedItem>().ToList();
        }

        private void Options_Changed(object sender, RoutedEventArgs e)
        {
            UpdateSummary();
        }

        private void Options_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateSummary();
        }

        private void UpdateSummary()
        {
            if (!_loaded) return;

            try
            {
                var names = SelectedSets().Select(s => s.DisplayName).ToList();
                // The preview passes an empty name set with Skip mode, so its count is worked out
                // without reading the document's existing tests.
                var items = ClashMatrixPlanner.Plan(
                    names,
                    SelfBox.IsChecked == true,
                    new System.Collections.Generic.HashSet<string>(),
                    MatrixConflictMode.Skip);

                SummaryText.Text = $"{items.Count} clash test(s) will be created from {names.Count} set(s).";
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "UpdateSummary failed");
                if (SummaryText != null)
                    SummaryText.Text = string.Empty;
            }
        }

        private void Create_Click(object sender, RoutedEventArgs e) => Create(false);

        private void CreateReview_Click(object sender, RoutedEventArgs e) => Create(true);

        private void Create(bool reviewAfter)
        {
            try
            {
                var selected = SelectedSets();
                if (selected.Count < 1)
                {
                    MessageBox.Show(
                        LocalizationHelper.GetString("ClashMatrix_SelectAtLeastOneSet"),
                        Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Parsed in the invariant culture, so "0.05" works but "0,05" fails and falls back
                // to 0.001.
                double tolerance = double.TryParse(
                    ToleranceBox.Text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var tol) ? tol : 0.001;

                var options = new ClashMatrixOptions
                {
                    TestType = TypeBox.SelectedIndex == 1 ? ClashTestType.Clearance : ClashTestType.Hard,
                    Tolerance = tolerance,
                    IncludeSelfIntersection = SelfBox.IsChecked == true,
                    Conflict = ConflictBox.SelectedIndex == 1 ? MatrixConflictMode.Overwrite : MatrixConflictMode.Skip,
                };

                Result = _service.CreateClashTestMatrix(selected, options, _doc);
                // Review is requested only when at least one test was actually affected, so a run
                // where all tests were skipped returns false here.
                ReviewAndRun = reviewAfter && Result.AffectedTestIds.Count > 0;

                MessageBox.Show(
                    LocalizationHelper.GetFormattedString(
                        "ClashMatrix_CreateSummary",
                        Result.Created, Result.Overwritten, Result.Skipped, Result.Failed)
                        .Replace("\\n", Environment.NewLine),
                    Title, MessageBoxButton.OK,
                    Result.Failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);

                // Only reached when creation did not throw; on an exception the dialog stays open
                // so the user can change options and retry.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Create clash matrix failed");
                MessageBox.Show(
                    LocalizationHelper.GetFormattedString("ClashMatrix_CreateFailed", ex.Message),
                    Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
