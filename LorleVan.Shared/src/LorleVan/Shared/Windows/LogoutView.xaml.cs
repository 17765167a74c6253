/*
 * Signs the user out as soon as the window's Initialized event runs its handler, with no button
 * press. It clears the stored refresh token, asks the API to end the session, and resets the
 * global login state. On success it shows a confirmation and closes; on failure it shows the error
 * text and stays open. IsLoading drives the bound busy indicator through PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using IxlaZo.Shared;

namespace LorleVan.Shared.Windows
{
    /// <summary>
    /// Interaction logic for LogoutView.xaml
    /// </summary>
    public partial class LogoutView : Window, INotifyPropertyChanged
    {
        private bool _isLoading = false;
        private ApiClient _apiClient;

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public LogoutView()
        {
            InitializeComponent();
            // Read here and again inside Logout, so the call uses whatever client Global holds at
            // that moment.
            this._apiClient = Global.ApiClient;
            this.Initialized += LogoutWindow_Initialized;
        }

        private async void LogoutWindow_Initialized(object sender, EventArgs e)
        {
            await Logout();
        }

        private async Task Logout()
        {
            _apiClient = Global.ApiClient;
            // Start loading animation and disable UI elements
            IsLoading = true;
            try
            {
                // The local refresh token is cleared before the server call, so it is gone even if
                // LogoutAsync then throws.
                LorleVan.Shared.Security.RefreshTokenStore.Clear();
                await _apiClient.LogoutAsync();
                // Global state is reset only after the server call completes; on an exception the
                // catch leaves IsLoggedIn unchanged.
                Global.IsLoggedIn = false;
                Global.ClearSession();
                MessageBox.Show(
                    LorleVan.Shared.Localization.LocalizationHelper.GetString("Logout_Success"), 
                    LorleVan.Shared.Localization.LocalizationHelper.GetString("Logout_Title"), 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Information);
                this.Close();
            }
            catch (Exception ex)
            {
                // The exception message is put into the localized failure text, and the window
                // stays open.
                MessageBox.Show(
                    LorleVan.Shared.Localization.LocalizationHelper.GetFormattedString("Logout_Failed", ex.Message), 
                    LorleVan.Shared.Localization.LocalizationHelper.GetString("Logout_ErrorTitle"), 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Error);
            }
            finally
            {
                // Stop loading animation and enable UI elements
                IsLoading = false;
            }
        }

        private void LogoutWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
