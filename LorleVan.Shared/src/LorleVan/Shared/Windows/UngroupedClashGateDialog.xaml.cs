using System;
using System.Windows;
using LorleVan.Shared.Localization;

namespace LorleVan.Shared.Windows
{
    /// <summary>
    /// The user's answer to the warning shown before publishing or updating while clashes are ungrouped.
    /// </summary>
    public enum GroupingGateChoice
    {
        /// <summary>Open the grouping tool instead of continuing.</summary>
        OpenGroupingTool,

        /// <summary>Continue with publish/update as it is.</summary>
        ContinueAnyway,

        /// <summary>Cancel without continuing.</summary>
        Cancel
    }

    public partial class UngroupedClashGateDialog : Window
    {
        public string WindowTitle { get; set; }
        public string HeaderText { get; set; }
        public string MessageText { get; set; }
        public string BenefitsText { get; set; }
        public string OpenToolText { get; set; }
        public string ContinueText { get; set; }
        public string CancelText { get; set; }

        /// <summary>
        /// Starts as Cancel, so closing the window any other way than the three buttons reads as a
        /// cancel.
        /// </summary>
        public GroupingGateChoice Choice { get; private set; } = GroupingGateChoice.Cancel;

        public UngroupedClashGateDialog()
        {
            InitializeComponent();
            DataContext = this;

            // Make the dialog modal to the hosting app (Navisworks). Without an owner it can
            // end up parented to nothing — visible from the taskbar but never painting in front.
            try
            {
                // The host's top-level window handle; it is zero when the process has no main
                // window.
                var owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (owner != IntPtr.Zero)
                {
                    // Setting Owner through WindowInteropHelper parents a WPF window to a native
                    // Win32 handle, which a WPF Owner property cannot take.
                    new System.Windows.Interop.WindowInteropHelper(this) { Owner = owner };
                }
            }
            catch
            {
                // Non-fatal — fall back to a non-owned dialog rather than block the flow.
            }
        }

        private void OpenTool_Click(object sender, RoutedEventArgs e)
        {
            Choice = GroupingGateChoice.OpenGroupingTool;
            // Both OpenTool and Continue return true from ShowDialog; callers must read Choice to
            // tell them apart.
            DialogResult = true;
            Close();
        }

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            Choice = GroupingGateChoice.ContinueAnyway;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Choice = GroupingGateChoice.Cancel;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Convenience factory — builds and shows the dialog with localized text and returns the choice.
        /// </summary>
        public static GroupingGateChoice Prompt(int total, int ungrouped, int ungroupedPercent, bool isUpdate)
        {
            // The title depends on whether the action is an update or a first publish.
            var dialog = new UngroupedClashGateDialog
            {
                WindowTitle = LocalizationHelper.GetString(isUpdate ? "GroupingGate_TitleUpdate" : "GroupingGate_TitlePublish"),
                HeaderText = LocalizationHelper.GetString("GroupingGate_Header"),
                MessageText = string.Format(LocalizationHelper.GetString("GroupingGate_Message"), ungrouped, total, ungroupedPercent),
                BenefitsText = LocalizationHelper.GetString("GroupingGate_Benefits"),
                OpenToolText = LocalizationHelper.GetString("GroupingGate_OpenTool"),
                ContinueText = LocalizationHelper.GetString("GroupingGate_ContinueAnyway"),
                CancelText = LocalizationHelper.GetString("Button_Cancel")
            };
            // The ShowDialog result is ignored because Choice already holds every outcome.
            dialog.ShowDialog();
            return dialog.Choice;
        }
    }
}
