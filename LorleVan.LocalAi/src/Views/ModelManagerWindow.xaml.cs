using System.ComponentModel;
using System.Windows;
using LorleVan.LocalAi.ViewModels;

namespace LorleVan.LocalAi.Views
{
    /// <summary>
    /// The "AI Models" window: lists the catalog, downloads, activates and deletes local models,
    /// and runs one test title on the active model.
    /// </summary>
    public partial class ModelManagerWindow : Window
    {
        private readonly ModelManagerViewModel _viewModel = new ModelManagerViewModel();

        public ModelManagerWindow()
        {
            InitializeComponent();
            DataContext = _viewModel;
            Loaded += async (s, e) => await _viewModel.LoadAsync();
        }

        /// <summary>
        /// Shows the window modally. Callers check local-AI readiness again after it returns, so
        /// it must not return before the user is done.
        /// </summary>
        public static void Show(Window owner)
        {
            var window = new ModelManagerWindow();
            if (owner != null && owner.IsLoaded)
                window.Owner = owner;
            else
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.ShowDialog();
        }

        // A download left running would keep writing the model file after the window is gone.
        protected override void OnClosing(CancelEventArgs e)
        {
            _viewModel.CancelDownloadCommand.Execute(null);
            base.OnClosing(e);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
