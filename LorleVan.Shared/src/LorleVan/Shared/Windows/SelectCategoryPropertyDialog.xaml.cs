/*
 * Lets the user pick a category and one of its properties, plus an optional second "discipline"
 * category and property pair, from a dictionary that maps each category name to its property
 * names. Picking a category fills the matching property combo box through the SelectionChanged
 * handlers. The longer constructors chain to the shorter ones and queue Loaded handlers that apply
 * preselected values in order. OK checks the choice and copies it into the read-only Selected*
 * properties. Refresh reloads the dictionary through NavMethods, rebinds both category lists and
 * puts the user's current choices back where they still exist.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using LorleVan.Shared.Navisworks;

namespace LorleVan.Shared.Windows
{
    /// <summary>
    /// Dialog for selecting category and property combination from all available properties
    /// </summary>
    public partial class SelectCategoryPropertyDialog : Window
    {
        /// <summary>
        /// Replaced as a whole by RefreshButton_Click; every lookup in the handlers reads whatever
        /// dictionary is current.
        /// </summary>
        private Dictionary<string, List<string>> _propertiesByCategory;
        
        /// <summary>
        /// Gets the selected category
        /// </summary>
        public string SelectedCategory { get; private set; }
        
        /// <summary>
        /// Gets the selected property
        /// </summary>
        public string SelectedProperty { get; private set; }

        /// <summary>
        /// Gets the selected discipline category
        /// </summary>
        public string SelectedDisciplineCategory { get; private set; }

        /// <summary>
        /// Gets the selected discipline property
        /// </summary>
        public string SelectedDisciplineProperty { get; private set; }
        
        /// <summary>
        /// Initializes a new instance of the SelectCategoryPropertyDialog
        /// </summary>
        /// <param name="propertiesByCategory">Dictionary of all properties organized by category</param>
        public SelectCategoryPropertyDialog(Dictionary<string, List<string>> propertiesByCategory)
        {
            InitializeComponent();
            
            // A null argument becomes an empty dictionary, so later ContainsKey and TryGetValue
            // calls don't throw and both category lists start empty.
            _propertiesByCategory = propertiesByCategory ?? new Dictionary<string, List<string>>();
            
            // Populate category dropdown
            var categories = _propertiesByCategory.Keys.OrderBy(k => k).ToList();
            CategoryComboBox.ItemsSource = categories;
            DisciplineCategoryComboBox.ItemsSource = _propertiesByCategory.Keys.OrderBy(k => k).ToList();
        }
        
        /// <summary>
        /// Initializes a new instance of the SelectCategoryPropertyDialog with pre-selected values
        /// </summary>
        /// <param name="propertiesByCategory">Dictionary of all properties organized by category</param>
        /// <param name="preselectedCategory">Category to pre-select (optional)</param>
        /// <param name="preselectedProperty">Property to pre-select (optional)</param>
        public SelectCategoryPropertyDialog(Dictionary<string, List<string>> propertiesByCategory, string preselectedCategory, string preselectedProperty)
            : this(propertiesByCategory)
        {
            // Pre-select values after initialization
            var preselectCategory = preselectedCategory;
            // Copied into locals that the Loaded lambda captures, so the values are applied when
            // the window loads.
            var preselectProperty = preselectedProperty;
            
            // The category is selected before the property because the property list is filled
            // from the chosen category; only then can SelectedItem find the preselected property
            // among the items.
            this.Loaded += (s, e) =>
            {
                if (!string.IsNullOrEmpty(preselectCategory) && _propertiesByCategory.ContainsKey(preselectCategory))
                {
                    CategoryComboBox.SelectedItem = preselectCategory;
                    
                    if (!string.IsNullOrEmpty(preselectProperty))
                    {
                        var properties = _propertiesByCategory[preselectCategory];
                        if (properties.Contains(preselectProperty))
                        {
                            PropertyComboBox.SelectedItem = preselectProperty;
                        }
                        else
                        {
                            // A property missing from the category's list is kept as plain text,
                            // so OkButton_Click still picks it up through its Text fallback.
                            PropertyComboBox.Text = preselectProperty;
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Chains to the three-argument constructor, so its own Loaded handler is added after that
        /// one's and runs after it. The first pair is restored before the discipline pair.
        /// </summary>
        public SelectCategoryPropertyDialog(
            Dictionary<string, List<string>> propertiesByCategory,
            string preselectedCategory,
            string preselectedProperty,
            string preselectedDisciplineCategory,
            string preselectedDisciplineProperty)
            : this(propertiesByCategory, preselectedCategory, preselectedProperty)
        {
            var preselectDisciplineCategory = preselectedDisciplineCategory;
            var preselectDisciplineProperty = preselectedDisciplineProperty;

            this.Loaded += (s, e) =>
            {
                // Same rules as the first pair: an unknown or empty category is ignored and leaves
                // the discipline combo boxes unselected.
                if (!string.IsNullOrEmpty(preselectDisciplineCategory) && _propertiesByCategory.ContainsKey(preselectDisciplineCategory))
                {
                    DisciplineCategoryComboBox.SelectedItem = preselectDisciplineCategory;

                    if (!string.IsNullOrEmpty(preselectDisciplineProperty))
                    {
                        var properties = _propertiesByCategory[preselectDisciplineCategory];
                        if (properties.Contains(preselectDisciplineProperty))
                        {
                            DisciplinePropertyComboBox.SelectedItem = preselectDisciplineProperty;
                        }
                        else
                        {
                            DisciplinePropertyComboBox.Text = preselectDisciplineProperty;
                        }
                    }
                }
            };
        }

        /// <summary>
        /// The property combo box is bound to the dictionary's own list, not a copy. A null or
        /// unknown category clears the property list and disables the box.
        /// </summary>
        private void CategoryComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var selectedCategory = CategoryComboBox.SelectedItem as string;
            if (selectedCategory != null && _propertiesByCategory.TryGetValue(selectedCategory, out var properties))
            {
                PropertyComboBox.ItemsSource = properties;
                PropertyComboBox.IsEnabled = true;
            }
            else
            {
                PropertyComboBox.ItemsSource = null;
                PropertyComboBox.IsEnabled = false;
            }
        }

        /// <summary>
        /// Mirrors CategoryComboBox_SelectionChanged for the discipline pair, using the same
        /// dictionary.
        /// </summary>
        private void DisciplineCategoryComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var selectedCategory = DisciplineCategoryComboBox.SelectedItem as string;
            if (selectedCategory != null && _propertiesByCategory.TryGetValue(selectedCategory, out var properties))
            {
                DisciplinePropertyComboBox.ItemsSource = properties;
                DisciplinePropertyComboBox.IsEnabled = true;
            }
            else
            {
                DisciplinePropertyComboBox.ItemsSource = null;
                DisciplinePropertyComboBox.IsEnabled = false;
            }
        }
        
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // SelectedItem is used first and Text is the fallback for values typed or preset
            // outside the list. For example, "Foo" not in the list gives a null SelectedItem, so
            // Text "Foo" is used.
            var selectedProperty = PropertyComboBox.SelectedItem as string ?? PropertyComboBox.Text;
            var selectedDisciplineProperty = DisciplinePropertyComboBox.SelectedItem as string ?? DisciplinePropertyComboBox.Text;
            var selectedCategory = CategoryComboBox.SelectedItem as string;
            
            // A category and a property that isn't blank or whitespace are both required. The
            // discipline pair is optional and is stored only when both its parts are present;
            // otherwise those properties keep their previous values.
            if (selectedCategory != null && !string.IsNullOrWhiteSpace(selectedProperty))
            {
                SelectedCategory = selectedCategory;
                SelectedProperty = selectedProperty;

                var selectedDisciplineCategory = DisciplineCategoryComboBox.SelectedItem as string;
                if (selectedDisciplineCategory != null && !string.IsNullOrWhiteSpace(selectedDisciplineProperty))
                {
                    SelectedDisciplineCategory = selectedDisciplineCategory;
                    SelectedDisciplineProperty = selectedDisciplineProperty;
                }

                // Setting DialogResult closes a window shown with ShowDialog and returns true to
                // the caller.
                DialogResult = true;
            }
            else
            {
                // On a missing choice, a warning is shown and the dialog stays open with no result
                // set.
                System.Windows.MessageBox.Show(
                    LorleVan.Shared.Localization.LocalizationHelper.GetString("SelectCategoryProperty_SelectionRequired"),
                    LorleVan.Shared.Localization.LocalizationHelper.GetString("SelectCategoryProperty_SelectionRequiredTitle"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }


        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The current choices are read before the lists are rebound, because replacing
                // ItemsSource below can drop the selection.
                var currentCategory = CategoryComboBox.SelectedItem as string;
                var currentProperty = PropertyComboBox.SelectedItem as string ?? PropertyComboBox.Text;
                var currentDisciplineCategory = DisciplineCategoryComboBox.SelectedItem as string;
                var currentDisciplineProperty = DisciplinePropertyComboBox.SelectedItem as string ?? DisciplinePropertyComboBox.Text;

                RefreshButton.IsEnabled = false;
                RefreshButton.Content = LorleVan.Shared.Localization.LocalizationHelper.GetString("SelectCategoryProperty_Refreshing");
                // DoEvents processes pending window messages so the disabled button and its new
                // label are drawn before the reload call blocks this thread.
                System.Windows.Forms.Application.DoEvents();

                // Whatever this reload returns decides the path below: a non-empty dictionary
                // replaces the current one, while null or empty only triggers a warning.
                var refreshedProperties = NavMethods.GetAllAvailablePropertiesForCategorySelection(true);

                // On a null or empty result, the old dictionary and lists stay as they were.
                if (refreshedProperties != null && refreshedProperties.Count > 0)
                {
                    _propertiesByCategory = refreshedProperties;
                    var categories = _propertiesByCategory.Keys.OrderBy(k => k).ToList();
                    CategoryComboBox.ItemsSource = categories;
                    // After a refresh, both combo boxes use the same sorted list instance, unlike
                    // the constructor, which builds one list per box.
                    DisciplineCategoryComboBox.ItemsSource = categories;

                    // The earlier choices are restored with the same category-then-property order
                    // and text fallback as the preselection handlers. A category that no longer
                    // exists stays unselected.
                    if (!string.IsNullOrEmpty(currentCategory) && _propertiesByCategory.ContainsKey(currentCategory))
                    {
                        CategoryComboBox.SelectedItem = currentCategory;
                        if (!string.IsNullOrEmpty(currentProperty))
                        {
                            var properties = _propertiesByCategory[currentCategory];
                            if (properties.Contains(currentProperty))
                            {
                                PropertyComboBox.SelectedItem = currentProperty;
                            }
                            else
                            {
                                PropertyComboBox.Text = currentProperty;
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(currentDisciplineCategory) && _propertiesByCategory.ContainsKey(currentDisciplineCategory))
                    {
                        DisciplineCategoryComboBox.SelectedItem = currentDisciplineCategory;
                        if (!string.IsNullOrEmpty(currentDisciplineProperty))
                        {
                            var properties = _propertiesByCategory[currentDisciplineCategory];
                            if (properties.Contains(currentDisciplineProperty))
                            {
                                DisciplinePropertyComboBox.SelectedItem = currentDisciplineProperty;
                            }
                            else
                            {
                                DisciplinePropertyComboBox.Text = currentDisciplineProperty;
                            }
                        }
                    }

                    // Reports the number of categories and the total number of properties. For
                    // example, categories with 4, 5 and 6 properties give 3 and 15.
                    System.Windows.MessageBox.Show(
                        LorleVan.Shared.Localization.LocalizationHelper.GetFormattedString(
                            "SelectCategoryProperty_RefreshSucceeded",
                            _propertiesByCategory.Count,
                            _propertiesByCategory.Sum(kvp => kvp.Value.Count)),
                        LorleVan.Shared.Localization.LocalizationHelper.GetString("SelectCategoryProperty_RefreshCompleteTitle"),
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }
                else
                {
                    System.Windows.MessageBox.Show(
                        LorleVan.Shared.Localization.LocalizationHelper.GetString("SelectCategoryProperty_NoPropertiesFound"),
                        LorleVan.Shared.Localization.LocalizationHelper.GetString("SelectCategoryProperty_RefreshCompleteTitle"),
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from the reload or rebinding is shown with its message, and the
                // dialog stays open.
                System.Windows.MessageBox.Show(
                    LorleVan.Shared.Localization.LocalizationHelper.GetFormattedString("SelectCategoryProperty_RefreshFailed", ex.Message),
                    LorleVan.Shared.Localization.LocalizationHelper.GetString("Error_Title"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success, warning and failure alike, so the button is always enabled
                // again with its normal label.
                RefreshButton.IsEnabled = true;
                RefreshButton.Content = LorleVan.Shared.Localization.LocalizationHelper.GetString("SelectCategoryPropertyDialog_RefreshButton");
            }
        }
        
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog with a false result; the Selected* properties are not set here.
            DialogResult = false;
        }
    }
}
