using System;
using System.Windows;
using System.Windows.Controls;
using LorleVan.Shared.Localization;

namespace LorleVan.Shared.Windows
{
    /// <summary>
    /// Interaction logic for ConfirmationDialogWindow.xaml
    /// </summary>
    public partial class ConfirmationDialogWindow : Window
    {
        /// <summary>
        /// Only meaningful after OK; Cancel and closing the window leave it false.
        /// </summary>
        public bool DoNotShowAgain { get; private set; }

        // Properties to be set from code-behind
        public string WindowTitle { get; set; }
        public string HeaderText { get; set; }
        public string MessageText { get; set; }
        public string CheckboxText { get; set; }
        public string OkButtonText { get; set; }
        public string CancelButtonText { get; set; }

        public ConfirmationDialogWindow()
        {
            InitializeComponent();
            // Every binding in the XAML reads these properties from the window itself.
            DataContext = this; // Set DataContext for bindings

            // Set default localized strings
            WindowTitle = LocalizationHelper.GetString("ConfirmationDialog_Title");
            // Defaults for when the window is created directly instead of through Show.
            HeaderText = LocalizationHelper.GetString("AnalyzedClashSummary_Information");
            MessageText = LocalizationHelper.GetString("ConfirmationDialog_DefaultMessage");
            CheckboxText = LocalizationHelper.GetString("ConfirmationDialog_DoNotShowAgain");
            OkButtonText = LocalizationHelper.GetString("Button_OK");
            CancelButtonText = LocalizationHelper.GetString("Button_Cancel");
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so a null (indeterminate) state counts as unchecked.
            DoNotShowAgain = doNotShowAgainCheckbox.IsChecked == true;
            // Setting DialogResult makes ShowDialog return this value to the caller.
            this.DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel records no checkbox state, so "don't show again" applies only to a confirmed
            // action.
            this.DialogResult = false;
            Close();
        }

        /// <summary>
        /// Shows a confirmation dialog with customizable text and returns the result and "do not show again" setting
        /// </summary>
        /// <param name="messageText">The main message text</param>
        /// <param name="windowTitle">Window title (optional)</param>
        /// <param name="headerText">Header text (optional)</param>
        /// <param name="checkboxText">Checkbox text (optional)</param>
        /// <param name="okButtonText">OK button text (optional)</param>
        /// <param name="cancelButtonText">Cancel button text (optional)</param>
        /// <returns>Tuple containing (dialog result, do not show again setting)</returns>
        public static (bool result, bool doNotShowAgain) Show(
            string messageText,
            string windowTitle = null,
            string headerText = null,
            string checkboxText = null,
            string okButtonText = null,
            string cancelButtonText = null)
        {
            // Null arguments fall back to the same localized defaults the constructor uses.
            var dialog = new ConfirmationDialogWindow
            {
                MessageText = messageText,
                WindowTitle = windowTitle ?? LocalizationHelper.GetString("ConfirmationDialog_Title"),
                HeaderText = headerText ?? LocalizationHelper.GetString("AnalyzedClashSummary_Information"),
                CheckboxText = checkboxText ?? LocalizationHelper.GetString("ConfirmationDialog_DoNotShowAgain"),
                OkButtonText = okButtonText ?? LocalizationHelper.GetString("Button_OK"),
                CancelButtonText = cancelButtonText ?? LocalizationHelper.GetString("Button_Cancel")
            };
            // Re-assign the DataContext so the bindings pick up the texts set above.
            dialog.DataContext = null;
            dialog.DataContext = dialog;

            // ShowDialog returns a nullable bool; closing with the window's close box counts as
            // false.
            // Callers get both values at once and decide for themselves whether to store the
            // preference.
            return (dialog.ShowDialog() == true, dialog.DoNotShowAgain);
        }
    }
}
