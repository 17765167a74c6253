using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace LorleVan.Shared.Windows
{
    /// <summary>
    /// One row in the context-model picker, with tick-to-include. Checked =
    /// keep it in the context.
    /// </summary>
    public class ContextModelChoice
    {
        /// <summary>Stable model key.</summary>
        public string Name { get; set; }

        /// <summary>Human-readable name shown in the list.</summary>
        public string DisplayName { get; set; }

        /// <summary>Triangle cost of the model, shown to help the user judge the call.</summary>
        public long TriangleEstimate { get; set; }

        /// <summary>Ticked = keep in the context.</summary>
        public bool IsSelected { get; set; }

        /// <summary>
        /// Zero or negative estimates show nothing; 1234567 shows "(~1,234,567 triangles)" in an
        /// en-US culture.
        /// </summary>
        public string TriangleSummary =>
            TriangleEstimate > 0 ? $"(~{TriangleEstimate:N0} triangles)" : "";
    }

    /// <summary>
    /// Interaction logic for ContextModelPickerWindow.xaml. Lists the candidate
    /// context models so the user can tick which ones to keep.
    /// </summary>
    public partial class ContextModelPickerWindow : Window
    {
        /// <summary>
        /// Holds the same row objects the caller passed in, so checkbox edits change those objects
        /// directly.
        /// </summary>
        public ObservableCollection<ContextModelChoice> Choices { get; }

        /// <summary>
        /// The choices as confirmed, or null when the user skipped the window.
        /// </summary>
        public List<ContextModelChoice> Result { get; private set; }

        public ContextModelPickerWindow(IEnumerable<ContextModelChoice> choices)
        {
            InitializeComponent();
            Choices = new ObservableCollection<ContextModelChoice>(choices);
            // Rows are bound to IsSelected directly, so ticking a box updates the choice with no
            // extra handler.
            ModelsList.ItemsSource = Choices;

            // Called after InitializeComponent so the window exists before its owner is set.
            SetNavisworksOwner();
        }

        /// <summary>
        /// Make the dialog modal to the hosting Navisworks app so it cannot be pushed
        /// behind the main window or clicked past. Without an owner it can end up
        /// parented to nothing — visible from the taskbar but never painting in front.
        /// </summary>
        private void SetNavisworksOwner()
        {
            try
            {
                // Zero means the process has no main window; the dialog is then shown without an
                // owner.
                var owner = Process.GetCurrentProcess().MainWindowHandle;
                if (owner != IntPtr.Zero)
                {
                    new System.Windows.Interop.WindowInteropHelper(this) { Owner = owner };
                }
            }
            catch
            {
                // Non-fatal — fall back to a non-owned dialog rather than block the flow.
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // A snapshot of every row, ticked or not; callers filter on IsSelected.
            Result = Choices.ToList();
            // Setting DialogResult also closes a window shown with ShowDialog.
            DialogResult = true;
        }

        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            // Null, unlike an empty list, tells callers the user skipped rather than confirmed no
            // models.
            Result = null;
            DialogResult = false;
        }
    }
}
