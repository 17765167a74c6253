/*
 * Keeps a clash test picker's controls and a ClashTestSelectionPresenter in step, in both
 * directions. Input from the search box, the comparison combo, the threshold box, the select-all
 * checkbox and grid clicks is written into the presenter. Every presenter property change calls
 * UpdatePresentation, which rewrites the controls while _updatingControls is set, so their change
 * handlers ignore those writes instead of sending them back. Changes to the selected counts or
 * CanConfirm are passed on to the host as SelectionChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LorleVan.Shared.Localization;
using LorleVan.Shared.Services;
using IxlaZo.Shared.Models;

namespace LorleVan.Shared.Windows
{
    /// <summary>
    /// Reusable clash test selection control.
    /// The host owns available tests and receives the chosen subset through SelectedTests
    /// or SelectionChanged. The control intentionally contains no Navisworks-specific logic.
    /// </summary>
    public partial class ClashTestSelectionView : UserControl
    {
        /// <summary>
        /// Matches any run of non-digit characters, so typing "7" passes while "-", "." or "a" is
        /// blocked.
        /// </summary>
        private static readonly Regex NonDigitRegex = new Regex("[^0-9]+", RegexOptions.Compiled);

        /// <summary>
        /// True only while UpdatePresentation writes to controls, so the TextChanged and
        /// SelectionChanged handlers skip those writes.
        /// </summary>
        private bool _updatingControls;

        public ClashTestSelectionView()
        {
            // Created before InitializeComponent so that handlers wired in XAML which fire during
            // loading already find a presenter.
            Presenter = new ClashTestSelectionPresenter();
            InitializeComponent();

            DataContext = Presenter;
            Presenter.PropertyChanged += Presenter_PropertyChanged;
            // _updatingControls is false here, so if this changes the selection its handler pushes
            // AtLeast into the presenter as the starting comparison.
            ResultComparisonBox.SelectedValue = ClashResultCountComparison.AtLeast;
            UpdatePresentation();
        }

        /// <summary>
        /// Raised only for changes to SelectedTestCount, SelectedResultCount or CanConfirm, not for
        /// search or filter changes alone.
        /// </summary>
        public event EventHandler SelectionChanged;

        public ClashTestSelectionPresenter Presenter { get; }

        public IReadOnlyList<TestData> SelectedTests => Presenter.SelectedTests;

        public void SetTests(IEnumerable<TestData> tests, bool initiallySelectAll = false)
        {
            Presenter.SetTests(tests, initiallySelectAll);
            UpdatePresentation();
        }

        public void SetResultFilter(ClashResultCountComparison comparison, int threshold = 0)
        {
            Presenter.ResultThreshold = threshold;
            Presenter.ResultComparison = comparison;
            UpdatePresentation();
        }

        public void FocusSearch()
        {
            SearchBox.Focus();
            Keyboard.Focus(SearchBox);
        }

        private void Presenter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The whole view is redrawn for every property, so one action that changes several
            // properties redraws it several times.
            UpdatePresentation();
            if (e.PropertyName == nameof(Presenter.SelectedTestCount) ||
                e.PropertyName == nameof(Presenter.SelectedResultCount) ||
                e.PropertyName == nameof(Presenter.CanConfirm))
            {
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_updatingControls)
            {
                return;
            }

            Presenter.SearchText = SearchBox.Text;
        }

        private void ResultComparisonBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingControls)
            {
                return;
            }

            if (ResultComparisonBox.SelectedValue is ClashResultCountComparison comparison)
            {
                Presenter.ResultComparison = comparison;
            }
        }

        private void ResultThresholdBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_updatingControls)
            {
                return;
            }

            // Text that fails to parse, such as an empty box or a number too large for int, leaves
            // the threshold unchanged. Pasted text skips PreviewTextInput, and a pasted "-5" is
            // clamped to 0.
            if (int.TryParse(ResultThresholdBox.Text, out var threshold))
            {
                Presenter.ResultThreshold = Math.Max(0, threshold);
            }
        }

        private void ResultThresholdBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled cancels the typed characters before they reach the box.
            e.Handled = NonDigitRegex.IsMatch(e.Text);
        }

        private void SelectAllVisibleCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Both true and null (indeterminate) select every visible row; only false clears them.
            Presenter.SelectAllVisible(SelectAllVisibleCheckBox.IsChecked != false);
        }

        /// <summary>
        /// A click on a row outside its checkbox toggles that row. A shift-click anywhere on the
        /// row, including the checkbox, toggles it as a range from the anchor.
        /// </summary>
        private void TestsGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var original = e.OriginalSource as DependencyObject;
            var row = FindVisualParent<DataGridRow>(original);
            if (!(row?.Item is ClashTestSelectionRow selectionRow))
            {
                return;
            }

            var isRangeSelection = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            var clickedCheckBox = FindVisualParent<CheckBox>(original);
            if (clickedCheckBox != null && !isRangeSelection)
            {
                // CheckBox.Click handles the normal click and is the support point for shift-click.
                return;
            }

            // If the presenter reports no toggle, the event goes on to the grid's normal handling.
            if (!Presenter.ToggleVisibleRow(selectionRow, isRangeSelection))
            {
                return;
            }

            // Marking it handled stops the DataGrid's own click selection, so the grid's current
            // item and the focus are moved to the row here instead.
            e.Handled = true;
            TestsGrid.SelectedItem = selectionRow;
            row.Focus();
        }

        private void SelectionCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is ClashTestSelectionRow row)
            {
                // Stores the row of a plain checkbox click as the anchor that a later shift-click
                // range starts from.
                Presenter.RememberSelectionAnchor(row);
            }
        }

        private void UpdatePresentation()
        {
            // Before InitializeComponent finishes, the named controls are not yet set, so an early
            // call would fail on them.
            if (!IsInitialized)
            {
                return;
            }

            _updatingControls = true;
            try
            {
                ResultComparisonBox.SelectedValue = Presenter.ResultComparison;
                ResultThresholdBox.Text = Presenter.ResultThreshold.ToString();
                ResultThresholdBox.IsEnabled = Presenter.ResultComparison != ClashResultCountComparison.None;

                SelectAllVisibleCheckBox.IsEnabled = Presenter.VisibleTestCount > 0;
                // Three states: no visible rows or none selected gives false, all visible selected
                // gives true, and a partial selection gives null (indeterminate). For example, 3
                // visible rows with 1 selected gives null.
                SelectAllVisibleCheckBox.IsChecked = Presenter.VisibleTestCount == 0
                    ? false
                    : Presenter.AreAllVisibleSelected
                        ? true
                        : Presenter.VisibleRows.Any(row => row.IsSelected)
                            ? default(bool?)
                            : false;

                VisibleSummaryText.Text = LocalizationHelper.GetFormattedString(
                    "ClashTestSelection_VisibleSummary",
                    Presenter.VisibleTestCount,
                    Presenter.VisibleResultCount);
                SelectedSummaryText.Text = LocalizationHelper.GetFormattedString(
                    "ClashTestSelection_SelectedSummary",
                    Presenter.SelectedTestCount,
                    Presenter.SelectedResultCount);

                var showNoTests = Presenter.EmptyState == ClashTestSelectionEmptyState.NoTests;
                var showNoMatches = Presenter.EmptyState == ClashTestSelectionEmptyState.NoFilterMatches;

                EmptyStatePanel.Visibility = showNoTests || showNoMatches
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                // Any other empty state falls to the no-tests texts, which are also written while
                // the panel is collapsed.
                if (showNoMatches)
                {
                    EmptyStateTitle.Text = LocalizationHelper.GetString("ClashTestSelection_NoMatches");
                    EmptyStateMessage.Text = LocalizationHelper.GetString("ClashTestSelection_NoMatchesHelp");
                }
                else
                {
                    EmptyStateTitle.Text = LocalizationHelper.GetString("ClashTestManager_NoTests");
                    EmptyStateMessage.Text = LocalizationHelper.GetString("ClashTestSelection_NoTestsHelp");
                }
            }
            finally
            {
                _updatingControls = false;
            }
        }

        /// <summary>
        /// Includes the starting element itself and returns null when neither it nor any ancestor
        /// is a T, or when child is null.
        /// </summary>
        private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T match)
                {
                    return match;
                }

                // Content elements such as a Run inside a TextBlock are not Visuals, so their
                // logical Parent is followed in place of VisualTreeHelper.GetParent.
                child = child is FrameworkContentElement
                    ? ((FrameworkContentElement)child).Parent
                    : VisualTreeHelper.GetParent(child);
            }

            return null;
        }
    }
}
