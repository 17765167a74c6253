using System;
using System.IO;
using System.Linq;
using System.Text;
using LorleVan.Shared.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorleVan.Shared.Entitlement
{
    /// <summary>What the online subscription check established.</summary>
    public enum EntitlementOutcome
    {
        /// <summary>The server confirmed a valid subscription for the feature.</summary>
        Confirmed,
        /// <summary>The server answered and refused the feature.</summary>
        Denied,
        /// <summary>The server could not be asked (network failure, timeout, 5xx, 408, 429).</summary>
        Unreachable,
        /// <summary>The server answered 2xx with a body that is not a subscription answer.</summary>
        InvalidResponse
    }

    public sealed class OnlineCheckResult
    {
        public EntitlementOutcome Outcome { get; set; }
        public string Message { get; set; }
        public string EntitlementToken { get; set; }
    }

    /// <summary>
    /// Turns the answer of POST subscription/check into an outcome. Only a deliberate 2xx answer
    /// with hasValidSubscription=true confirms; a refusal stays a refusal, and only answers that
    /// say the server could not decide count as unreachable (where an offline fallback may apply).
    /// </summary>
    public static class OnlineCheckClassifier
    {
        public static OnlineCheckResult Classify(int status, string body)
        {
            if (status >= 200 && status < 300)
            {
                JObject json = null;
                try { json = JObject.Parse(body ?? ""); } catch (JsonException) { }
                var valid = json?.GetValue("hasValidSubscription", StringComparison.OrdinalIgnoreCase);
                if (valid == null || valid.Type != JTokenType.Boolean)
                    return new OnlineCheckResult { Outcome = EntitlementOutcome.InvalidResponse };
                return new OnlineCheckResult
                {
                    Outcome = (bool)valid ? EntitlementOutcome.Confirmed : EntitlementOutcome.Denied,
                    Message = (string)json.GetValue("message", StringComparison.OrdinalIgnoreCase),
                    EntitlementToken = (bool)valid ? (string)json.GetValue("entitlementToken", StringComparison.OrdinalIgnoreCase) : null
                };
            }
            // No answer on the subscription itself: the server was busy, timed out or failed.
            if (status == 0 || status == 408 || status == 429 || status >= 500)
                return new OnlineCheckResult { Outcome = EntitlementOutcome.Unreachable };
            return new OnlineCheckResult { Outcome = EntitlementOutcome.Denied, Message = ReadMessage(body) };
        }

        private static string ReadMessage(string body)
        {
            try
            {
                var json = JObject.Parse(body ?? "");
                return (string)(json["message"] ?? json["detail"] ?? json["error"]);
            }
            catch (JsonException) { return null; }
        }
    }

    /// <summary>
    /// Keeps the entitlement token the server issued at sign-in (DPAPI-protected, current user),
    /// so an offline decision can later rest on what the server last confirmed.
    /// </summary>
    public sealed class EntitlementStore
    {
        private readonly string _path;

        public EntitlementStore(string path = null)
        {
            _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxlaZo", "entitlement.dat");
        }

        /// <summary>Replaces the stored token; an empty token clears it.</summary>
        public void SaveToken(string entitlementToken)
        {
            if (string.IsNullOrWhiteSpace(entitlementToken))
            {
                if (File.Exists(_path)) File.Delete(_path);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, ProtectedSetting.Protect(entitlementToken));
        }

        /// <summary>The token last saved, or null when none is stored.</summary>
        public string LoadToken() => File.Exists(_path) ? ProtectedSetting.Unprotect(File.ReadAllText(_path)) : null;
    }

    /// <summary>The claims of an access token (a JWT) the client reads without verifying it.</summary>
    public sealed class JwtMetadata
    {
        public string Subject { get; private set; }
        public string Email { get; private set; }
        public string OrganizationId { get; private set; }
        public DateTimeOffset? ExpiresAt { get; private set; }
        /// <summary>When the server issued the token ("iat").</summary>
        public DateTimeOffset? IssuedAt { get; private set; }
        /// <summary>The features the token covers ("features"), or null when it names none.</summary>
        public System.Collections.Generic.List<string> Features { get; private set; }

        public static bool TryParse(string jwt, out JwtMetadata metadata)
        {
            metadata = null;
            var parts = jwt?.Split('.');
            if (parts == null || parts.Length != 3) return false;
            try
            {
                var payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                var claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
                var exp = (long?)claims["exp"];
                var iat = (long?)claims["iat"];
                var features = claims["features"];
                metadata = new JwtMetadata
                {
                    Subject = (string)claims["sub"],
                    Email = (string)claims["email"],
                    OrganizationId = (string)claims["organizationId"],
                    ExpiresAt = exp.HasValue ? DateTimeOffset.FromUnixTimeSeconds(exp.Value) : (DateTimeOffset?)null,
                    IssuedAt = iat.HasValue ? DateTimeOffset.FromUnixTimeSeconds(iat.Value) : (DateTimeOffset?)null,
                    Features = features == null ? null : features.Type == JTokenType.Array
                        ? features.Values<string>().ToList() : ((string)features).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).ToList()
                };
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is JsonException || ex is ArgumentException || ex is InvalidCastException)
            {
                return false;
            }
        }
    }
}
