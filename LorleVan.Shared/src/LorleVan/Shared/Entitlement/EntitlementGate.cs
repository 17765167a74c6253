using System;
using System.Linq;
using System.Threading.Tasks;
using IxlaZo.Shared;
using LorleVan.Shared.Localization;
using NLog;

namespace LorleVan.Shared.Entitlement
{
    /// <summary>Whether a feature may be used, and on what evidence.</summary>
    public sealed class EntitlementDecision
    {
        public bool Allowed { get; internal set; }
        /// <summary>Decided from the stored entitlement token because the server could not be reached.</summary>
        public bool IsOffline { get; internal set; }
        /// <summary>When the server last confirmed the subscription (now for an online confirmation).</summary>
        public DateTimeOffset? VerifiedAt { get; internal set; }
        /// <summary>The server's own words for a refusal, when it gave any.</summary>
        public string Message { get; internal set; }
        public EntitlementOutcome Outcome { get; internal set; }
    }

    /// <summary>
    /// Asks the server whether the subscription covers a feature. Only a confirmed subscription
    /// allows it; a refusal refuses it. When the server cannot be reached the entitlement token the
    /// server issued at sign-in decides: it must still be unexpired (and name the feature when it
    /// lists features), otherwise the feature is refused.
    /// </summary>
    public sealed class EntitlementGate
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly ApiClient _apiClient;
        private readonly EntitlementStore _store;

        internal EntitlementGate(ApiClient apiClient, EntitlementStore store)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _store = store ?? new EntitlementStore();
        }

        public async Task<EntitlementDecision> EvaluateAsync(string featureName)
        {
            if (!Enum.TryParse(featureName, false, out FeatureName feature))
                return new EntitlementDecision { Outcome = EntitlementOutcome.Denied };
            var online = await _apiClient.CheckFeatureSubscriptionResilient(feature).ConfigureAwait(false);
            switch (online?.Outcome)
            {
                case EntitlementOutcome.Confirmed:
                    return new EntitlementDecision { Allowed = true, VerifiedAt = DateTimeOffset.UtcNow, Outcome = EntitlementOutcome.Confirmed };
                case EntitlementOutcome.Unreachable:
                    return Offline(feature);
                default:
                    return new EntitlementDecision { Outcome = online?.Outcome ?? EntitlementOutcome.InvalidResponse, Message = online?.Message };
            }
        }

        private EntitlementDecision Offline(FeatureName feature)
        {
            var refused = new EntitlementDecision { IsOffline = true, Outcome = EntitlementOutcome.Unreachable };
            string token;
            try { token = _store.LoadToken(); }
            catch (Exception ex) { Logger.Warn(ex, "The stored entitlement could not be read"); return refused; }
            if (!JwtMetadata.TryParse(token, out var claims) || !(claims.ExpiresAt > DateTimeOffset.UtcNow)
                || (claims.Features != null && !claims.Features.Contains(feature.ToString(), StringComparer.OrdinalIgnoreCase)))
                return refused;
            Logger.Info("Server unreachable; {Feature} allowed from the stored entitlement valid until {Expiry}", feature, claims.ExpiresAt);
            return new EntitlementDecision { Allowed = true, IsOffline = true, VerifiedAt = claims.IssuedAt, Outcome = EntitlementOutcome.Unreachable };
        }
    }

    public static class EntitlementGateFactory
    {
        /// <summary>A gate over the given client; the offline fallback reads <paramref name="store"/> (the user's store when null).</summary>
        public static EntitlementGate Create(ApiClient apiClient, EntitlementStore store = null) => new EntitlementGate(apiClient, store);
    }

    public static class EntitlementMessages
    {
        /// <summary>The text shown for a decision: the server's refusal when it gave one.</summary>
        public static string ForDecision(EntitlementDecision decision)
        {
            if (decision == null) return LocalizationHelper.GetString("ClashTestList_SubscriptionCheckFailed");
            if (decision.Allowed)
                return decision.IsOffline
                    ? LocalizationHelper.GetFormattedString("ClashTestList_OfflineVerified",
                        (int)Math.Floor((DateTimeOffset.UtcNow - (decision.VerifiedAt ?? DateTimeOffset.UtcNow)).TotalDays))
                    : LocalizationHelper.GetString("Entitlement_Allowed");
            if (!string.IsNullOrWhiteSpace(decision.Message)) return decision.Message;
            return LocalizationHelper.GetString(decision.IsOffline ? "Entitlement_Unverifiable" : "Entitlement_Denied");
        }
    }
}
