/*
 * Holds the request and answer shapes of sign-in, second-factor verification and token refresh,
 * with LoginResult and the parser that turns a refused sign-in body into one. Parse reads the JSON
 * body first: an mfa_required error with a challenge token becomes an MFA result, a server message
 * becomes a failure carrying that text, and only then does the HTTP status pick a fixed message. A
 * body that is empty, malformed or not a JSON object reads as null, so the status alone decides.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxlaZo.Shared.Models
{
    /// <summary>POST auth/login.</summary>
    public class LoginDto
    {
        [JsonProperty("email")] public string Email { get; set; }
        [JsonProperty("password")] public string Password { get; set; }
        [JsonProperty("autodeskUserId")] public string AutodeskUserId { get; set; }
    }

    /// <summary>POST auth/mfa/verify.</summary>
    public class MfaVerifyDto
    {
        [JsonProperty("challengeToken")] public string ChallengeToken { get; set; }
        [JsonProperty("code")] public string Code { get; set; }
    }

    /// <summary>POST auth/refresh and users/logout.</summary>
    public class RefreshTokenDto
    {
        [JsonProperty("refreshToken")] public string RefreshToken { get; set; }
    }

    /// <summary>The answer to auth/login, auth/mfa/verify and auth/refresh.</summary>
    public class LoginResponseDto
    {
        [JsonProperty("accessToken")] public string AccessToken { get; set; }
        [JsonProperty("refreshToken")] public string RefreshToken { get; set; }
        /// <summary>Lifetime of the access token in seconds.</summary>
        [JsonProperty("expiresIn")] public int ExpiresIn { get; set; }
        [JsonProperty("userId")] public string UserId { get; set; }
        [JsonProperty("fullName")] public string FullName { get; set; }
        /// <summary>
        /// Nullable, so an answer that omits the limit or count can be told apart from a real 0.
        /// </summary>
        [JsonProperty("clashDataLimit")] public double? ClashDataLimit { get; set; }
        [JsonProperty("clashDataCount")] public double? ClashDataCount { get; set; }
        [JsonProperty("entitlementToken")] public string EntitlementToken { get; set; }
        [JsonProperty("subscriptionTier")] public string SubscriptionTier { get; set; }
    }

    public class LoginResult
    {
        /// <summary>
        /// Private setters: a result comes only from the three factories, and both Fail and Mfa
        /// leave Success false.
        /// </summary>
        public bool Success { get; private set; }
        public string Message { get; private set; }
        public bool RequiresMfa { get; private set; }
        public string ChallengeToken { get; private set; }

        public static LoginResult Ok() => new LoginResult { Success = true };
        public static LoginResult Fail(string message) => new LoginResult { Message = message };
        public static LoginResult Mfa(string challengeToken) => new LoginResult { RequiresMfa = true, ChallengeToken = challengeToken };
    }

    /// <summary>
    /// Reads a refused sign-in. The server answers {"error": code, "message": text}; a second
    /// factor is asked for with error "mfa_required" and a challengeToken.
    /// </summary>
    public static class LoginResultParser
    {
        public static LoginResult Parse(int status, string body)
        {
            // Null when the body is not a JSON object; the null-conditional reads below then give
            // null for every key.
            var json = Read(body);
            var code = (string)json?["error"];
            var challenge = (string)json?["challengeToken"];
            // An mfa_required error without a challenge token is not treated as MFA and falls
            // through to the message and status checks.
            if (code == "mfa_required" && !string.IsNullOrWhiteSpace(challenge)) return LoginResult.Mfa(challenge);
            var message = (string)json?["message"];
            if (!string.IsNullOrWhiteSpace(message)) return LoginResult.Fail(message);
            // Example: 401 gives the wrong-credentials text, 502 gives "The sign-in service is
            // unavailable (502). Try again later." and 404 gives "Sign-in failed (404)."
            switch (status)
            {
                case 400:
                case 401: return LoginResult.Fail("The e-mail address or password is incorrect.");
                case 403: return LoginResult.Fail("This account may not sign in.");
                case 429: return LoginResult.Fail("Too many sign-in attempts. Wait a moment and try again.");
                default: return LoginResult.Fail(status >= 500 ? "The sign-in service is unavailable (" + status + "). Try again later." : "Sign-in failed (" + status + ").");
            }
        }

        /// <summary>The error code of a refused request, or null when the body has none.</summary>
        public static string ReadErrorCode(string body)
        {
            var code = (string)Read(body)?["error"];
            // A blank code is reported as null, the same as no code.
            return string.IsNullOrWhiteSpace(code) ? null : code;
        }

        private static JObject Read(string body)
        {
            // A null body becomes "", which Parse refuses with a JsonReaderException (a
            // JsonException) and so yields null; valid JSON that is an array or value also yields
            // null through the as cast.
            try { return JToken.Parse(body ?? "") as JObject; }
            catch (JsonException) { return null; }
        }
    }
}
