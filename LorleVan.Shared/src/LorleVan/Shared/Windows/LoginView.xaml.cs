/*
 * Runs the sign-in window in two steps: a credential form, then an email-code step when the server
 * asks for one. The Login button is enabled only while the email parses as an address and the
 * password is non-empty. Credentials go through Global.LoginInteractivelyAsync, and a code goes
 * through Global.VerifyMfaInteractivelyAsync. BeginMfaChallenge stores the challenge token and
 * email, VerifyMfaAsync reads them, and EndMfaChallenge clears them. The window registers itself
 * in Global.LoginView so that a sign-in already under way can report to it through
 * ApplyStartupOutcome, and a successful sign-in saves the email and closes the window.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LorleVan.Shared.Localization;
using IxlaZo.Shared;
using IxlaZo.Shared.Models;
using NLog;

namespace LorleVan.Shared.Windows
{
    /// <summary>
    /// Interaction logic for LoginView.xaml
    /// </summary>
    public partial class LoginView : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Bound busy flag; set while a credential or code request is in flight.
        /// </summary>
        private bool _isLoading = false;
        private bool _isMfaChallenge = false;
        /// <summary>
        /// Token the server issued with its code request; VerifyMfaAsync sends it back along with
        /// the typed code.
        /// </summary>
        private string _mfaChallengeToken;
        /// <summary>
        /// Email that started the challenge, kept so it can be saved once the code succeeds; empty
        /// when the challenge came from ApplyStartupOutcome.
        /// </summary>
        private string _mfaEmail;

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                // Raises PropertyChanged on every set, even when the value is unchanged.
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        // Second step of the email-OTP challenge: shows "enter your 2FA code" over the login form.
        public bool IsMfaChallenge
        {
            get => _isMfaChallenge;
            set
            {
                _isMfaChallenge = value;
                OnPropertyChanged(nameof(IsMfaChallenge));
            }
        }

        // 2FA challenge copy, read by the OTP panel's bindings.
        public string MfaTitle => LocalizationHelper.GetString("Mfa_Title");
        public string MfaPrompt => LocalizationHelper.GetString("Mfa_Prompt");
        public string MfaHint => LocalizationHelper.GetString("Mfa_Hint");
        public string MfaVerifyLabel => LocalizationHelper.GetString("Mfa_Verify");
        public string MfaCancelLabel => LocalizationHelper.GetString("Mfa_Cancel");

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public LoginView()
        {
            InitializeComponent();
            DataContext = this;
            
            if (!ApiEndpoints.IsProduction)
            {
                envIndicator.Text = $"Connected to: {ApiEndpoints.ActiveEnvironment}";
                // Staging gets one colour and any other non-production environment gets the other,
                // so testers can see at a glance which server they are signed in to.
                envIndicator.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                    ApiEndpoints.ActiveEnvironment == DeployEnvironment.Staging ? "#F9A825" : "#607D8B"));
                envIndicator.Visibility = Visibility.Visible;
            }

            // Monitor TextChanged and PasswordChanged events
            EmailTextBox.TextChanged += OnInputChanged;
            PasswordBox.PasswordChanged += OnInputChanged;

            // Validate initial state
            ValidateInputs();

            // Runs after the validation call above, so a prefilled email alone still leaves Login
            // disabled until a password is typed and PasswordChanged re-validates.
            LoadCredentialsFromSettings();

            Global.LoginView = this;
            // Clears the global reference only if it still points at this window, so an older
            // window closing cannot unregister a newer one.
            Closed += (sender, args) =>
            {
                if (ReferenceEquals(Global.LoginView, this))
                {
                    Global.LoginView = null;
                }
            };
        }

        /// <summary>
        /// Present the outcome of a sign-in attempt that completed after this window
        /// was already shown: either switch to the email-code step or show why the
        /// automatic sign-in did not succeed.
        /// </summary>
        public void ApplyStartupOutcome(LorleVan.Shared.Services.SessionStartupOutcome outcome)
        {
            // A superseded outcome belongs to an attempt that has been replaced, so it must not
            // change what this window shows.
            if (outcome == null || outcome.IsSuperseded)
            {
                return;
            }

            // The code step is entered only when a usable token exists; with a blank token the
            // code could never be verified.
            if (outcome.RequiresMfa && !string.IsNullOrWhiteSpace(outcome.ChallengeToken))
            {
                // No email is passed, so a later successful code does not overwrite the saved
                // email.
                BeginMfaChallenge(outcome.ChallengeToken);
                return;
            }

            if (outcome.ShouldInviteManualSignIn)
            {
                ShowLoginError(LocalizationHelper.GetString("Login_AutomaticSignInUnavailable"));
            }
        }

        private void LoadCredentialsFromSettings()
        {
            EmailTextBox.Text = Properties.Settings.Default.Email;
        }

        /// <summary>
        /// Locks the inputs before awaiting; LoginUserAsync unlocks them again on failure, and on
        /// success the window closes instead.
        /// </summary>
        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            EmailTextBox.IsEnabled = false;
            PasswordBox.IsEnabled = false;
            LoginButton.IsEnabled = false;
            IsLoading = true;

            try
            {
                await LoginUserAsync(false, EmailTextBox.Text, PasswordBox.Password);
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void forgotPassword_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(ApiEndpoints.WebBaseUrl + "/forgot-password");
        }

        /// <summary>
        /// Shared by the Login button and automatic sign-in. isAutodeskUserIdLogin chooses whether
        /// a failure shows an inline note or a blocking message box.
        /// </summary>
        public async Task LoginUserAsync(bool isAutodeskUserIdLogin = false, string email = "", string password = "", string autodeskUserId = "")
        {
            try
            {
                ShowLoginError(null);
                LoginResult loginResult = await Global.LoginInteractivelyAsync(email, password, autodeskUserId);

                // A superseded attempt returns at once, with no message and no change to the
                // controls.
                if (string.Equals(loginResult.Message, "session_superseded", StringComparison.Ordinal))
                {
                    return;
                }

                if (loginResult.Success)
                {
                    SaveEmailToSettings(email);
                    LoginButton.IsEnabled = true;
                    Close();
                    return;
                }

                if (loginResult.RequiresMfa)
                {
                    // Not a failure — the server has emailed a code. Swap to the OTP step.
                    BeginMfaChallenge(loginResult.ChallengeToken, email);
                    return;
                }

                // Falls back to a generic localized message when the server gives no text.
                string loginError = string.IsNullOrEmpty(loginResult.Message)
                    ? LocalizationHelper.GetString("Login_UnableToLogIn")
                    : loginResult.Message;

                if (isAutodeskUserIdLogin)
                {
                    // Automatic sign-in runs without the user acting, so it is logged and shown
                    // inline rather than as a modal error.
                    Logger.Warn("Automatic Autodesk sign-in did not establish a session");
                    ShowLoginError(LocalizationHelper.GetString("Login_AutomaticSignInUnavailable"));
                }
                else
                {
                    MessageBox.Show(loginError, LocalizationHelper.GetString("Login_AuthenticationFailedTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
                EmailTextBox.IsEnabled = true;
                PasswordBox.IsEnabled = true;
                LoginButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Login failed unexpectedly");
                MessageBox.Show(LocalizationHelper.GetString("Login_UnableToLogIn"), LocalizationHelper.GetString("Login_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                EmailTextBox.IsEnabled = true;
                PasswordBox.IsEnabled = true;
                LoginButton.IsEnabled = true;
            }
        }

        // ----- Email-OTP (MFA) step ------------------------------------------------------

        /// <summary>
        /// Switches the window from the credential form to the code-entry step.
        /// </summary>
        public void BeginMfaChallenge(string challengeToken, string email = "")
        {
            // The credential inputs stay disabled here; only EndMfaChallenge turns them back on.
            _mfaChallengeToken = challengeToken;
            _mfaEmail = email;
            MfaCodeTextBox.Text = string.Empty;
            ShowMfaError(null);
            IsMfaChallenge = true;
            // Puts the cursor in the code box so the user can type and press Enter at once.
            MfaCodeTextBox.Focus();
        }

        private void ShowMfaError(string message)
        {
            // Passing null or an empty string hides the error line; ShowLoginError below uses the
            // same rule.
            MfaErrorText.Text = message ?? string.Empty;
            MfaErrorText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ShowLoginError(string message)
        {
            LoginErrorText.Text = message ?? string.Empty;
            LoginErrorText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Drops the challenge and re-enables the credential form. It does not re-run validation,
        /// so Login is enabled even if a field is empty.
        /// </summary>
        private void EndMfaChallenge()
        {
            _mfaChallengeToken = null;
            _mfaEmail = null;
            IsMfaChallenge = false;
            EmailTextBox.IsEnabled = true;
            PasswordBox.IsEnabled = true;
            LoginButton.IsEnabled = true;
        }

        private async void MfaVerifyButton_Click(object sender, RoutedEventArgs e)
        {
            await VerifyMfaAsync();
        }

        private async void MfaCodeTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                await VerifyMfaAsync();
            }
        }

        private void MfaCancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Abandons the code step and returns to the credential form.
            EndMfaChallenge();
        }

        private async Task VerifyMfaAsync()
        {
            // Surrounding whitespace is removed, and a blank code returns without calling the
            // server or showing busy.
            string code = (MfaCodeTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(code))
            {
                return;
            }

            IsLoading = true;
            MfaVerifyButton.IsEnabled = false;
            ShowMfaError(null);

            try
            {
                LoginResult loginResult = await Global.VerifyMfaInteractivelyAsync(_mfaChallengeToken, code);

                if (string.Equals(loginResult.Message, "session_superseded", StringComparison.Ordinal))
                {
                    return;
                }

                if (loginResult.Success)
                {
                    // Saves the email captured when the challenge began; SaveEmailToSettings skips
                    // null or empty, as with a challenge from ApplyStartupOutcome.
                    SaveEmailToSettings(_mfaEmail);
                    EndMfaChallenge();
                    Close();
                    return;
                }

                // Server message codes pick the reaction. A wrong code keeps the step open with
                // the text selected for retyping, and a lock shows its own message.
                switch (loginResult.Message)
                {
                    case "invalid_code":
                        ShowMfaError(LocalizationHelper.GetString("Mfa_IncorrectCode"));
                        MfaCodeTextBox.SelectAll();
                        MfaCodeTextBox.Focus();
                        break;

                    case "mfa_locked":
                        ShowMfaError(LocalizationHelper.GetString("Mfa_Locked"));
                        break;

                    case "invalid_challenge":
                        // Expired or spent — the code can never work now, so restart the form.
                        EndMfaChallenge();
                        MessageBox.Show(LocalizationHelper.GetString("Mfa_ChallengeExpired"), LocalizationHelper.GetString("Mfa_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        break;

                    // Any other failure message is shown as an incorrect code, and the step stays
                    // open.
                    default:
                        ShowMfaError(LocalizationHelper.GetString("Mfa_IncorrectCode"));
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "MFA verification failed unexpectedly");
                ShowMfaError(LocalizationHelper.GetString("Login_UnableToLogIn"));
            }
            finally
            {
                IsLoading = false;
                // Runs on every path, including after a successful Close.
                MfaVerifyButton.IsEnabled = true;
            }
        }

        private void SaveEmailToSettings(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return;
            }

            // Save persists the settings, so the email is prefilled the next time a LoginView is
            // built.
            Properties.Settings.Default.Email = email;
            Properties.Settings.Default.Save();
        }

        private void UpdateLoginButtonContent()
        {
            LoginButton.Content = Global.IsLoggedIn ? "Log Out" : "Log In";
        }

        private void OnInputChanged(object sender, RoutedEventArgs e)
        {
            ValidateInputs();
        }

        private void ValidateInputs()
        {
            string email = EmailTextBox.Text;
            string password = PasswordBox.Password;

            // The empty check comes first because && then skips MailAddress, whose constructor
            // rejects an empty string with an ArgumentException that the FormatException catch
            // would not handle.
            bool isEmailValid = !string.IsNullOrEmpty(email) && IsValidEmail(email);
            bool isPasswordValid = !string.IsNullOrEmpty(password);

            // Enable or disable the Login button based on input validity
            LoginButton.IsEnabled = isEmailValid && isPasswordValid;
        }

        /// <summary>
        /// Uses MailAddress parsing as the test: anything it accepts counts as valid, and a
        /// FormatException means invalid.
        /// </summary>
        private bool IsValidEmail(string email)
        {
            try
            {
                _ = new MailAddress(email);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
