/*
 * Lets the user choose which naming standards the mixed option draws from, showing one checkbox
 * per standard except the mixed option itself. The constructor reads the current choice back
 * through MixedComposition.SelectIncluded, and the OK handler writes the checked names out through
 * MixedComposition.Serialize and saves settings. Cancel closes without touching settings, and
 * Saved lets the caller tell the two apart.
 */
using LorleVan.Shared.Localization;
using LorleVan.Shared.Properties;
using LorleVan.Shared.Services;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LorleVan.Shared.Windows
{
    using Settings = LorleVan.Shared.Properties.Settings;
    /// <summary>
    /// Picks which naming standards the "Mixed (All)" option alternates through. The checked
    /// selection is saved to Settings.Default.mixedIncludedStandards when OK is pressed.
    /// </summary>
    public partial class MixedConfigWindow : Window
    {
        public bool Saved { get; private set; }

        public MixedConfigWindow(NamingStandardService namingStandardService)
        {
            InitializeComponent();

            var mixedName = LocalizationHelper.GetString("NamingStandard_Mixed");
            var allNames = namingStandardService.GetNamingStandards().Select(s => s.Name)
                .Where(n => n != mixedName).ToList();
            var included = new HashSet<string>(MixedComposition.SelectIncluded(allNames, Settings.Default.mixedIncludedStandards));
            // Whatever SelectIncluded yields for a blank setting, no box starts checked until the
            // setting holds something.
            var configured = !string.IsNullOrWhiteSpace(Settings.Default.mixedIncludedStandards);

            foreach (var name in allNames)
            {
                standardsPanel.Children.Add(new CheckBox
                {
                    Content = name,
                    Margin = new Thickness(0, 3, 0, 3),
                    IsChecked = configured && included.Contains(name)
                });
            }
        }

        /// <summary>
        /// The cast back to string holds because the constructor gave every box a standard name as
        /// its Content.
        /// </summary>
        private IEnumerable<string> CheckedNames() => standardsPanel.Children.OfType<CheckBox>()
            .Where(cb => cb.IsChecked == true).Select(cb => (string)cb.Content);

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Settings.Default.mixedIncludedStandards = MixedComposition.Serialize(CheckedNames());
            Settings.Default.Save();
            // Saved is set only after the setting has been written and saved, so it stays false on
            // Cancel or if saving throws.
            Saved = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
