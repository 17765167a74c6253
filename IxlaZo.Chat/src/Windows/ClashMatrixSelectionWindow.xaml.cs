/*
 * Lets the user pick one of their clash priority assignment matrices, which are fetched through
 * Global.ApiClient, and returns the choice to the caller. Matrices load when the window is
 * constructed and again on each Refresh click. Selecting a list item sets SelectedMatrix, enables
 * the add-to-chat button and shows the matrix's rule count. Confirming sets DialogResult to true,
 * so the caller reads SelectedMatrix afterwards. A separate link opens the full matrix list on the
 * web site in the default browser.
 */
using IxlaZo.Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using Telerik.Windows.Controls;
using LorleVan.Shared.Models;
using LorleVan.Shared.Localization;

namespace IxlaZo.Chat.Windows
{
    /// <summary>
    /// Interaction logic for ClashMatrixSelectionWindow.xaml
    /// </summary>
    public partial class ClashMatrixSelectionWindow : Window
    {
        private List<ClashPriorityAssignmentMatrix> matrices;
        public ClashPriorityAssignmentMatrix SelectedMatrix { get; private set; }

        public ClashMatrixSelectionWindow()
        {
            InitializeComponent();
            LoadMatrices();
        }

        /// <summary>
        /// The constructor does not wait for this async void load. API errors are caught here and
        /// shown as a message box so they do not escape the method. A null result leaves the list's
        /// current items in place.
        /// </summary>
        private async void LoadMatrices()
        {
            try
            {
              
                // Call the API to get matrices
                matrices = await Global.ApiClient.GetMatricesByUserAsync();

                // Check if matrices are not null and contain data
                if (matrices != null)
                {
                    // Populate the ListBox with the fetched matrices
                    matrixListBox.ItemsSource = matrices;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{LocalizationHelper.GetFormattedString("Error_UnexpectedError")}\n\n{ex.Message}", LocalizationHelper.GetString("Error_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Event handler for refresh button click
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            LoadMatrices();
        }

        private void MatrixListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The cast gives null when nothing is selected, which disables the button and hides
            // the rule count.
            SelectedMatrix = matrixListBox.SelectedItem as ClashPriorityAssignmentMatrix;
            addToChatButton.IsEnabled = SelectedMatrix != null;
            
            if (SelectedMatrix != null)
            {
                ruleCountText.Text = LocalizationHelper.GetFormattedString("ClashMatrixSelection_TotalRulesFormat", SelectedMatrix.Rules.Count);
                ruleCountText.Visibility = Visibility.Visible;
            }
            else
            {
                ruleCountText.Visibility = Visibility.Collapsed;
            }
        }

        private void AddToChatButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog only closes with a true result once a matrix is selected.
            if (SelectedMatrix != null)
            {
                DialogResult = true;
                Close();
            }
        }

        private void ViewAllMatrices_Click(object sender, RoutedEventArgs e)
        {
            string url = ApiEndpoints.WebBaseUrl + "/my/clash-matrices";
            try
            {
                // UseShellExecute lets the shell open the URL in the default browser instead of
                // treating it as an executable path.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(LocalizationHelper.GetFormattedString("MainWindow_FailedToOpenBrowser", ex.Message), LocalizationHelper.GetString("Error_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
