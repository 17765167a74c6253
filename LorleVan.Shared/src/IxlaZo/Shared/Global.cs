using System;
using System.ComponentModel;
using System.Threading.Tasks;
using IxlaZo.Shared.Models;
using LorleVan.Shared.RunPublish;
using LorleVan.Shared.Security;
using LorleVan.Shared.Services;
using NLog;

namespace IxlaZo.Shared
{
    /// <summary>
    /// The process-wide session: the shared API client, the signed-in user, the sign-in attempts,
    /// and the delegates the host plug-in assigns for the other parts to call.
    /// </summary>
    public static class Global
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly object SessionGate = new object();
        private static bool _isLoggedIn, _isOfflineSession;
        // Each sign-in attempt takes the next number; an attempt whose number is no longer the
        // latest has been superseded and reports so instead of its own result.
        private static int _attempt, _signedOutAt, _signedInAt;
        private static Task<SessionStartupOutcome> _startup;

        public static event PropertyChangedEventHandler PropertyChanged;

        public static ApiClient ApiClient { get; set; }
        // The two members that name WPF types are held as object so that Global loads where WPF is
        // absent (Mono, the tests); a field of a window type makes the whole class fail to load there.
        private static object _loginView;
        public static LorleVan.Shared.Windows.LoginView LoginView { get => (LorleVan.Shared.Windows.LoginView)_loginView; set => _loginView = value; }
        public static string UserId { get; set; } = string.Empty;
        public static string UserFullName { get; set; } = string.Empty;
        public static double UserClashDataLimit { get; set; }
        public static double UserClashDataCount { get; set; }

        public static bool IsLoggedIn
        {
            get => _isLoggedIn;
            set { if (_isLoggedIn == value) return; _isLoggedIn = value; Raise(nameof(IsLoggedIn)); }
        }

        /// <summary>Signed in from the stored token while the server could not be reached.</summary>
        public static bool IsOfflineSession
        {
            get => _isOfflineSession;
            set { if (_isOfflineSession == value) return; _isOfflineSession = value; Raise(nameof(IsOfflineSession)); }
        }

        public static Func<IClashTitleProvider> ClashTitleProviderFactory { get; set; }
        public static Func<string, IClashTitleProvider> LocalBatchTitleProviderFactory { get; set; }
        /// <summary>Null or empty when the local model is ready; otherwise why it is not.</summary>
        public static Func<string, string> LocalTitleReadiness { get; set; }
        public static Func<Guid, Task<TitleHistorySnapshot>> LookupTitleHistoryAsync { get; set; }
        public static Func<string, Task<string>> LookupOriginalClashTitleAsync { get; set; }
        public static Func<Task> SyncModificationsAsync { get; set; }
        public static Func<LorleVan.Shared.Models.TitleAuditEntry, Task> AppendTitleAuditAsync { get; set; }
        public static Func<ClashTitleRequest> GetSampleClashRequest { get; set; }
        private static object _openModelManagerWindow;
        public static Action<System.Windows.Window> OpenModelManagerWindow { get => (Action<System.Windows.Window>)_openModelManagerWindow; set => _openModelManagerWindow = value; }
        public static Action OpenSearchSetWindow { get; set; }
        public static Action<RunPublishLaunchOptions> OpenRunPublish { get; set; }
        public static Func<Autodesk.Navisworks.Api.Document, IPreparedClashPublisher> PreparedClashPublisherFactory { get; set; }

        /// <summary>Makes sure there is a shared API client.</summary>
        public static void InitializeSession()
        {
            lock (SessionGate)
            {
                if (ApiClient == null) ApiClient = new ApiClient();
            }
        }

        /// <summary>
        /// The one startup sign-in: restores the stored refresh token, else tries the Autodesk
        /// sign-in id. Every caller shares the same attempt and its outcome.
        /// </summary>
        public static Task<SessionStartupOutcome> EnsureStartupSessionAsync(string autodeskUserId)
        {
            lock (SessionGate)
            {
                return _startup ?? (_startup = RunStartupAsync(++_attempt, autodeskUserId));
            }
        }

        public static async Task<LoginResult> LoginInteractivelyAsync(string email, string password, string autodeskUserId)
        {
            int attempt = NextAttempt();
            var result = await ApiClient.LoginAsync(email, password, autodeskUserId).ConfigureAwait(false);
            return Settle(attempt, result);
        }

        public static async Task<LoginResult> VerifyMfaInteractivelyAsync(string challengeToken, string code)
        {
            int attempt = NextAttempt();
            var result = await ApiClient.VerifyMfaAsync(challengeToken, code).ConfigureAwait(false);
            return Settle(attempt, result);
        }

        /// <summary>
        /// Supersedes every attempt still running (before a sign-out), so none of them can sign the
        /// user in afterwards; a startup still running is forgotten, so the next caller starts anew.
        /// </summary>
        public static void CancelPendingSessionAttempts()
        {
            lock (SessionGate)
            {
                _signedOutAt = ++_attempt;
                if (_startup != null && !_startup.IsCompleted) _startup = null;
            }
        }

        /// <summary>Drops the local session (online or offline) and the stored refresh token.</summary>
        public static void ClearSession()
        {
            try { RefreshTokenStore.Clear(); }
            catch (Exception ex) { Logger.Warn(ex, "Could not remove the stored refresh token"); }
            // Signed out, the offline fallback has no entitlement to rest on.
            try { new LorleVan.Shared.Entitlement.EntitlementStore().SaveToken(null); }
            catch (Exception ex) { Logger.Warn(ex, "Could not remove the stored entitlement token"); }
            lock (SessionGate) ApiClient = new ApiClient();
            UserId = string.Empty;
            UserFullName = string.Empty;
            UserClashDataLimit = 0;
            UserClashDataCount = 0;
            IsOfflineSession = false;
            IsLoggedIn = false;
        }

        private static async Task<SessionStartupOutcome> RunStartupAsync(int attempt, string autodeskUserId)
        {
            try
            {
                InitializeSession();
                var client = ApiClient;
                if (IsLoggedIn) return new SessionStartupOutcome { IsLoggedIn = true };
                bool restored = await client.TryRefreshSessionAsync().ConfigureAwait(false);
                if (IsSuperseded(attempt, restored)) return new SessionStartupOutcome { IsSuperseded = true };
                if (restored) return new SessionStartupOutcome { IsLoggedIn = true };
                if (!string.IsNullOrWhiteSpace(RefreshTokenStore.Load()))
                {
                    // The stored token was neither used nor refused: the server is unreachable.
                    IsOfflineSession = true;
                    IsLoggedIn = true;
                    return new SessionStartupOutcome { IsLoggedIn = true };
                }
                if (string.IsNullOrWhiteSpace(autodeskUserId)) return new SessionStartupOutcome();
                var login = await client.LoginAsync(autodeskUserId: autodeskUserId).ConfigureAwait(false);
                if (IsSuperseded(attempt, login.Success)) return new SessionStartupOutcome { IsSuperseded = true };
                if (login.Success) return new SessionStartupOutcome { IsLoggedIn = true };
                return login.RequiresMfa
                    ? new SessionStartupOutcome { RequiresMfa = true, ChallengeToken = login.ChallengeToken }
                    : new SessionStartupOutcome { ShouldInviteManualSignIn = true };
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Startup sign-in failed");
                return new SessionStartupOutcome { ShouldInviteManualSignIn = !string.IsNullOrWhiteSpace(autodeskUserId) };
            }
        }

        private static int NextAttempt()
        {
            InitializeSession();
            lock (SessionGate) return ++_attempt;
        }

        private static LoginResult Settle(int attempt, LoginResult result)
        {
            return IsSuperseded(attempt, result.Success) ? LoginResult.Fail("session_superseded") : result;
        }

        /// <summary>
        /// True when a newer attempt has started. A superseded attempt that signed in after a
        /// sign-out (and before any newer sign-in) does not get to keep its session.
        /// </summary>
        private static bool IsSuperseded(int attempt, bool signedIn)
        {
            bool undo;
            lock (SessionGate)
            {
                if (attempt == _attempt)
                {
                    if (signedIn) _signedInAt = attempt;
                    return false;
                }
                undo = signedIn && attempt < _signedOutAt && _signedInAt < _signedOutAt;
            }
            if (undo) ClearSession();
            return true;
        }

        private static void Raise(string name) => PropertyChanged?.Invoke(null, new PropertyChangedEventArgs(name));
    }
}
