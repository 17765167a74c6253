using System;
using IxlaZo.Shared.Models;
using NLog;

namespace IxlaZo.Shared
{
    /// <summary>The signed-in user's profile as it stood before a sign-in or refresh.</summary>
    public class LoginSessionProfileSnapshot
    {
        public LoginSessionProfileSnapshot(string userId, string fullName, double clashDataLimit, double clashDataCount)
        {
            UserId = userId;
            FullName = fullName;
            ClashDataLimit = clashDataLimit;
            ClashDataCount = clashDataCount;
        }

        public string UserId { get; }
        public string FullName { get; }
        public double ClashDataLimit { get; }
        public double ClashDataCount { get; }
    }

    /// <summary>The session values a sign-in answer establishes.</summary>
    public class PreparedLoginSession
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime ExpiresUtc { get; set; }
        public string UserId { get; set; }
        public string FullName { get; set; }
        public double ClashDataLimit { get; set; }
        public double ClashDataCount { get; set; }
    }

    /// <summary>
    /// Turns a sign-in (or refresh) answer into session values, persists the tokens the server
    /// issued, and hands the values to <c>apply</c>. A refresh answer that leaves out the profile
    /// keeps the previous profile of the same user.
    /// </summary>
    public static class LoginSessionPreparation
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>Used when the answer does not say how long the access token lives.</summary>
        public static readonly TimeSpan DefaultLifetime = TimeSpan.FromMinutes(60);

        public static void PrepareAndApply(LoginResponseDto response, LoginSessionProfileSnapshot previous,
            Action<string> saveRefreshToken, Action<string> saveEntitlementToken, Func<DateTime> utcNow,
            Action<PreparedLoginSession> apply)
        {
            if (response == null || string.IsNullOrEmpty(response.AccessToken))
                throw new InvalidOperationException("The sign-in answer carries no access token.");
            bool sameUser = previous != null && (string.IsNullOrEmpty(response.UserId) || response.UserId == previous.UserId);
            var prepared = new PreparedLoginSession
            {
                AccessToken = response.AccessToken,
                RefreshToken = response.RefreshToken,
                ExpiresUtc = utcNow() + (response.ExpiresIn > 0 ? TimeSpan.FromSeconds(response.ExpiresIn) : DefaultLifetime),
                UserId = string.IsNullOrEmpty(response.UserId) ? previous?.UserId : response.UserId,
                FullName = response.FullName ?? (sameUser ? previous.FullName : null),
                ClashDataLimit = response.ClashDataLimit ?? (sameUser ? previous.ClashDataLimit : 0),
                ClashDataCount = response.ClashDataCount ?? (sameUser ? previous.ClashDataCount : 0)
            };
            // A token that cannot be stored only costs the silent sign-in of the next start.
            Persist(saveRefreshToken, response.RefreshToken, "refresh");
            // The entitlement token is always the last sign-in's: an answer without one clears the stored one.
            Persist(saveEntitlementToken, response.EntitlementToken ?? string.Empty, "entitlement", clearWhenEmpty: true);
            apply(prepared);
        }

        private static void Persist(Action<string> save, string token, string kind, bool clearWhenEmpty = false)
        {
            if (string.IsNullOrEmpty(token) && !clearWhenEmpty || save == null) return;
            try { save(token); }
            catch (Exception ex) { Logger.Warn(ex, "Could not store the {Kind} token", kind); }
        }
    }
}
