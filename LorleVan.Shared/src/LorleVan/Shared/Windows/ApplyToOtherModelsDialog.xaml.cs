/*
 * Shows a modal checklist of models built from the given items, where every row starts unchecked
 * and a select-all box sets or clears every row's flag through property change notification. On
 * Apply, the source file names of the checked rows are collected into SelectedModels and
 * DialogResult becomes true; Cancel sets it false. The shorter constructor fills the title, button
 * and checkbox texts from localized resources and formats the source model name into the
 * description before delegating to the full constructor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using LorleVan.Shared.Localization;

namespace LorleVan.Shared.Windows
{
    public partial class ApplyToOtherModelsDialog : Window
    {
        public ObservableCollection<ModelSelectionViewModel> Models { get; set; }
        /// <summary>
        /// Stays null until Apply is clicked, so after Cancel or closing the window callers should
        /// check DialogResult before reading it.
        /// </summary>
        public List<string> SelectedModels { get; private set; }

        public ApplyToOtherModelsDialog(string sourceModelName, IEnumerable<ModelSelectionItem> availableModels)
            : this(availableModels,
                   LocalizationHelper.GetString("ApplyToOtherModels_Title"),
                   string.Format(LocalizationHelper.GetString("ApplyToOtherModels_Description"), sourceModelName),
                   LocalizationHelper.GetString("ApplyToOtherModels_ApplyButton"),
                   LocalizationHelper.GetString("ApplyToOtherModels_SelectAll"))
        {
        }

        public ApplyToOtherModelsDialog(
            IEnumerable<ModelSelectionItem> availableModels,
            string title,
            string description,
            string applyButtonText,
            string selectAllText)
        {
            InitializeComponent();
            Title = title;
            DescriptionTextBlock.Text = description;
            ApplyButton.Content = applyButtonText;
            SelectAllCheckBox.Content = selectAllText;
            // Each item is copied into a new view model, so ticking rows never changes the
            // caller's items.
            Models = new ObservableCollection<ModelSelectionViewModel>(
                availableModels.Select(m => new ModelSelectionViewModel
                {
                    DisplayName = m.DisplayName,
                    SourceFileName = m.SourceFileName,
                    IsSelected = false
                }));
            ModelItemsControl.ItemsSource = Models;
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // Collects SourceFileName rather than DisplayName; with nothing checked this is an
            // empty list, and DialogResult is still set to true.
            SelectedModels = Models
                .Where(m => m.IsSelected)
                .Select(m => m.SourceFileName)
                .ToList();
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SelectAllCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Each assignment raises PropertyChanged, which is what refreshes the bound row
            // checkboxes.
            foreach (var model in Models)
                model.IsSelected = true;
        }

        private void SelectAllCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            foreach (var model in Models)
                model.IsSelected = false;
        }
    }

    public class ModelSelectionViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private string _displayName;
        private bool _isSelected;

        public string DisplayName
        {
            get => _displayName;
            set { _displayName = value; OnPropertyChanged(nameof(DisplayName)); }
        }

        /// <summary>
        /// Raises no change notification, unlike the other two properties, so changing it after
        /// binding would not refresh anything bound to it.
        /// </summary>
        public string SourceFileName { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
