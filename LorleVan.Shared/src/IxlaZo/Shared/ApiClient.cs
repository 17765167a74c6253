/*
 * Acts as the HTTP client for a remote API. It signs a user in, with an optional second-factor
 * step, keeps the returned access and refresh tokens in fields and copies the session into Global.
 * It then serves model-source mapping reads, saves and validations, plus clash-set viewpoint,
 * context-tile and trigger calls. The constructor builds two HttpClients from one factory: a
 * shared client for ordinary calls, and an operation client that allows more connections per
 * server and has no built-in timeout. ApplyLoginResponse, reached only after a successful login or
 * MFA verification, is where the tokens and the bearer header get set. Mapping calls throw
 * ModelSourceMappingApiException on failure, while most other calls log and return false or null.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using LorleVan.Shared.Entitlement;
using LorleVan.Shared.Models;
using LorleVan.Shared.Security;
using LorleVan.Shared.Services;
using LorleVan.Shared.Settings;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using ByteArrayImageRequest = IxlaZo.Shared.Models.ByteArrayImageRequest;
using LoginDto = IxlaZo.Shared.Models.LoginDto;
using LoginResponseDto = IxlaZo.Shared.Models.LoginResponseDto;
using LoginResult = IxlaZo.Shared.Models.LoginResult;
using LoginResultParser = IxlaZo.Shared.Models.LoginResultParser;
using MfaVerifyDto = IxlaZo.Shared.Models.MfaVerifyDto;
using UploadImageResponse = IxlaZo.Shared.Models.UploadImageResponse;

namespace IxlaZo.Shared {
    public partial class ApiClient : IModelSourceMappingsApi, IPreparedMatrixClient {
        /// <summary>
        /// Shared client for login, uploads and triggers. It is built in the constructor, and its
        /// default headers are also copied onto the per-attempt clients in UploadContextTileAsync.
        /// </summary>
        private HttpClient _httpClient;
        /// <summary>
        /// Client with up to four connections per server and an infinite HttpClient timeout, so any
        /// time limit on its requests has to come from cancellation tokens.
        /// </summary>
        private readonly HttpClient _operationHttpClient;
        /// <summary>
        /// Current bearer token, set only in ApplyLoginResponse here; UploadContextTileAsync reads
        /// it to know which token a failed attempt was sent with.
        /// </summary>
        private string _accessToken;
        private string _refreshToken;
        /// <summary>
        /// Expiry taken from the prepared login result; it is stored alongside the two tokens in
        /// the same callback.
        /// </summary>
        private DateTime _tokenExpirationTime;

        /// <summary>
        /// Organization id read from the current access token, or null when no token is held or
        /// JwtMetadata cannot parse it.
        /// </summary>
        public string CurrentMappingOrganizationIdentity {
            get {
                if (string.IsNullOrWhiteSpace(_accessToken)) return null;
                return JwtMetadata.TryParse(_accessToken, out var metadata) ? metadata.OrganizationId : null;
            }
        }

        /// <summary>
        /// Plain GET of the capabilities resource with no body and no If-Match, so any HTTP failure
        /// surfaces as a ModelSourceMappingApiException.
        /// </summary>
        public Task<ModelSourceMappingCapabilities> GetCapabilitiesAsync(CancellationToken ct)
        {
            return ModelSourceMappingRequestAsync<ModelSourceMappingCapabilities>(
                HttpMethod.Get, "model-source-mappings/capabilities", payload: null, expectedETag: null, ct);
        }

        /// <summary>
        /// Costs two round trips on every call, because capabilities are fetched again each time
        /// rather than cached.
        /// </summary>
        public async Task<ModelSourceMappingSet> ReadAsync(ModelSourceMappingScope scope, CancellationToken ct)
        {
            var capabilities = await GetCapabilitiesAsync(ct).ConfigureAwait(false);
            // Anything other than an explicit true, including a null result, stops the read before
            // the mapping request is sent.
            if (capabilities?.CanUseExplicitAssignments != true) {
                throw new ModelSourceMappingApiException(426, "This server does not support explicit source assignments.");
            }
            // allowMissing lets a 404, or a 204 with no body, come back as null, meaning no
            // mapping set exists yet for this scope.
            return await ModelSourceMappingRequestAsync<ModelSourceMappingSet>(
                HttpMethod.Get, MappingPath(scope), payload: null, expectedETag: null, ct, allowMissing: true).ConfigureAwait(false);
        }

        /// <summary>
        /// Optimistic concurrency: the caller's ETag goes out as If-Match unless ExpectedRevision
        /// is 0, in which case the save is sent without a precondition. A null expectedETag also
        /// sends none.
        /// </summary>
        public Task<ModelSourceMappingSet> SaveAsync(ModelSourceMappingScope scope, SaveModelSourceMappingsRequest request, string expectedETag, CancellationToken ct)
        {
            return ModelSourceMappingRequestAsync<ModelSourceMappingSet>(
                HttpMethod.Put, MappingPath(scope), request, request.ExpectedRevision == 0 ? null : expectedETag, ct);
        }

        /// <summary>
        /// Posts the request to the validate resource; allowMissing stays false, so a 404 is raised
        /// as an exception.
        /// </summary>
        public Task<ModelSourceMappingValidationResult> ValidateModelSourceMappingsAsync(
            ValidateModelSourceMappingsRequest request, CancellationToken ct)
        {
            return ModelSourceMappingRequestAsync<ModelSourceMappingValidationResult>(
                HttpMethod.Post, "model-source-mappings/validate", request,
                expectedETag: null, ct);
        }

        /// <summary>
        /// Builds the scoped query string with both values percent-escaped. For example, project "a
        /// b" and federation "x&amp;y" become projectId=a%20b&amp;federationIdentity=x%26y.
        /// Uri.EscapeDataString throws on a null value.
        /// </summary>
        private static string MappingPath(ModelSourceMappingScope scope)
        {
            return "model-source-mappings"
                + $"?projectId={Uri.EscapeDataString(scope.ProjectId)}"
                + $"&federationIdentity={Uri.EscapeDataString(scope.FederationIdentity)}";
        }

        /// <summary>
        /// Shared pipeline for every mapping call. It serializes the payload, sends it with a
        /// 20-second limit and an optional If-Match, maps failures to
        /// ModelSourceMappingApiException, and parses the body into T.
        /// </summary>
        private async Task<T> ModelSourceMappingRequestAsync<T>(
            HttpMethod method,
            string endpoint,
            object payload,
            string expectedETag,
            CancellationToken ct,
            bool allowMissing = false)
            where T : class
        {
            // The JSON is serialized once, and the content factory below wraps that same string
            // each time it is invoked, so a re-sent request gets fresh HttpContent.
            var json = payload == null ? null : JsonConvert.SerializeObject(payload);
            using var response = await SendPublishOperationAsync(
                method,
                endpoint,
                json == null ? (Func<HttpContent>)null : () => BuildJsonContent(json),
                request =>
                {
                    // Only add a precondition when one is given, so reads, validations and first
                    // saves go out without If-Match.
                    if (expectedETag != null)
                    {
                        request.Headers.TryAddWithoutValidation("If-Match", expectedETag);
                    }
                },
                TimeSpan.FromSeconds(20),
                ct).ConfigureAwait(false);

            // The 404 check comes before the body is read, so a missing resource never reaches the
            // error-message parsing below.
            if (allowMissing && response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            var body = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Cancellation is checked after the body read, so a request cancelled mid-flight is
            // not reported as an HTTP failure.
            ct.ThrowIfCancellationRequested();
            if (!response.IsSuccessStatusCode)
            {
                // Takes the first non-null of detail, title, message and reason from a JSON error
                // body. A body of {"title":"Conflict"} yields "Conflict", and a non-JSON body
                // falls back to the generic message built from the status code.
                string detail = null;
                try
                {
                    var error = JObject.Parse(body ?? "{}");
                    detail = (string)error["detail"]
                        ?? (string)error["title"]
                        ?? (string)error["message"]
                        ?? (string)error["reason"];
                }
                catch (JsonException)
                {
                    // ignore non-JSON error bodies
                }

                // The HTTP status is kept on the exception. For example, a 412 from a stale
                // If-Match surfaces as code 412 with the server's text, or with the generic text
                // that says the draft is retained.
                throw new ModelSourceMappingApiException(
                    (int)response.StatusCode,
                    detail ?? "Mapping request failed (HTTP " + (int)response.StatusCode + "). Your draft is retained.");
            }

            // A 204 is treated as "no data" only when the caller allowed missing results;
            // otherwise its empty body reaches the deserializer and is reported as an empty
            // response.
            if (response.StatusCode == HttpStatusCode.NoContent && allowMissing)
            {
                return null;
            }

            try
            {
                // Newtonsoft returns null for an empty string, which is why a missing body lands
                // in the 502 "empty response" branch rather than the JSON catch.
                var parsed = JsonConvert.DeserializeObject<T>(body ?? "");
                if (parsed == null)
                {
                    throw new ModelSourceMappingApiException(502, "The mapping server returned an empty response.");
                }

                // The ETag header is copied in its textual form, quotes included, so it can be
                // passed back unchanged as expectedETag on the next SaveAsync.
                if (parsed is ModelSourceMappingSet set && response.Headers.ETag != null)
                {
                    set.ETag = response.Headers.ETag.ToString();
                }
                return parsed;
            }
            catch (JsonException)
            {
                // Malformed JSON is reported as 502. The exception thrown above for an empty
                // response is not a JsonException, so it passes through this catch unchanged.
                throw new ModelSourceMappingApiException(502, "The mapping server returned an invalid response.");
            }
        }

        /// <summary>
        /// Public and settable. The constructor assigns it, but the upload and trigger methods
        /// still use Logger?. so a null value there does not throw.
        /// </summary>
        public NLog.Logger Logger { get; set; }

        private readonly RefreshTokenCoordinator _refreshTokenCoordinator = new RefreshTokenCoordinator();

        /// <summary>
        /// Builds both clients before the logger is assigned; the operation client's infinite
        /// timeout is set after creation.
        /// </summary>
        public ApiClient()
        {
            _httpClient = CreateHttpClient(false);
            _operationHttpClient = CreateHttpClient(true);
            _operationHttpClient.Timeout = Timeout.InfiniteTimeSpan;
            new LoggingService();
            Logger = NLog.LogManager.GetCurrentClassLogger();
            Logger.Info("ApiClient initialized with version {version}", Assembly.GetExecutingAssembly().GetName().Version);
        }

        /// <summary>
        /// Every client made here wraps a fresh HttpClientHandler in VersionGateHandler and carries
        /// the assembly version in both User-Agent and X-Client-Version. Relative endpoints such as
        /// "auth/login" resolve against ApiEndpoints.BaseUrl.
        /// </summary>
        private HttpClient CreateHttpClient(bool publishing = false)
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            var handler = new HttpClientHandler();
            if (publishing)
            {
                // The cap of 4 applies only to the operation client; the shared client keeps the
                // handler's default connection limit.
                handler.MaxConnectionsPerServer = 4;
            }

            var client = new HttpClient(new VersionGateHandler(handler));
            client.DefaultRequestHeaders.UserAgent.ParseAdd("IxlaZo/" + version);
            client.DefaultRequestHeaders.Add("X-Client-Version", version);
            client.DefaultRequestHeaders.Add("X-LorleVan-Surface", "Navisworks");
            client.BaseAddress = new Uri(ApiEndpoints.BaseUrl);
            return client;
        }

        /// <summary>
        /// Returns a LoginResult in every case instead of throwing. It fails with the transport
        /// message, fails on a success response that has no access token, or returns whatever
        /// LoginResultParser makes of an error status, which may ask for a second factor.
        /// </summary>
        public async Task<LoginResult> LoginAsync(string email = "", string password = "", string autodeskUserId = "")
        {
            try
            {
                Logger.Info("Attempting login");
                var loginDto = new LoginDto { Email = email, Password = password, AutodeskUserId = autodeskUserId };
                HttpResponseMessage httpResponse;
                // A transport failure is kept apart from later errors so that its message gets the
                // "Login failed:" prefix rather than "Unexpected error:".
                try
                {
                    httpResponse = await _httpClient.PostAsync(
                        "auth/login",
                        new StringContent(JsonConvert.SerializeObject(loginDto), Encoding.UTF8, "application/json"));
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Login failed");
                    return LoginResult.Fail("Login failed: " + ex.Message);
                }

                if (httpResponse.IsSuccessStatusCode)
                {
                    var loginResponse = JsonConvert.DeserializeObject<LoginResponseDto>(await httpResponse.Content.ReadAsStringAsync());
                    // A 2xx response without an access token is treated as failure, so no session
                    // state is touched.
                    if (loginResponse == null || string.IsNullOrEmpty(loginResponse.AccessToken))
                    {
                        Logger.Error("Login failed: Access token is empty");
                        return LoginResult.Fail("Login failed: Access token is empty");
                    }

                    ApplyLoginResponse(loginResponse);
                    Logger.Info("Login successful");
                    return LoginResult.Ok();
                }

                var errorBody = await httpResponse.Content.ReadAsStringAsync();
                // The status code and raw body are handed to the parser, and its result decides
                // whether the caller goes on to VerifyMfaAsync.
                var result = LoginResultParser.Parse((int)httpResponse.StatusCode, errorBody);
                if (result.RequiresMfa)
                {
                    Logger.Info("Login requires a second factor");
                }
                else
                {
                    Logger.Warn("Login failed: {Message}", result.Message);
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unexpected error during login");
                return LoginResult.Fail("Unexpected error: " + ex.Message);
            }
        }

        /// <summary>
        /// Snapshots the current Global profile and passes it, together with persistence callbacks
        /// for the refresh and entitlement tokens and a UTC clock, to LoginSessionPreparation. The
        /// final callback receives the prepared values and is the only place this client's tokens
        /// and the Global session are written.
        /// </summary>
        private void ApplyLoginResponse(LoginResponseDto response)
        {
            var previousProfile = new LoginSessionProfileSnapshot(
                Global.UserId,
                Global.UserFullName,
                Global.UserClashDataLimit,
                Global.UserClashDataCount);

            LoginSessionPreparation.PrepareAndApply(
                response,
                previousProfile,
                refreshToken => RefreshTokenStore.Save(refreshToken),
                entitlementToken => new EntitlementStore().SaveToken(entitlementToken),
                () => DateTime.UtcNow,
                prepared =>
                {
                    // The tier is parsed case-insensitively. An empty or unrecognized value leaves
                    // the last-known tier and its fetch time unchanged.
                    if (!string.IsNullOrWhiteSpace(response.SubscriptionTier)
                        && Enum.TryParse<SubscriptionTier>(response.SubscriptionTier, true, out var tier))
                    {
                        LocalAiSettings.LastKnownSubscriptionTier = tier;
                        LocalAiSettings.LastKnownSubscriptionTierFetchedUtc = DateTime.UtcNow;
                    }

                    _accessToken = prepared.AccessToken;
                    _refreshToken = prepared.RefreshToken;
                    _tokenExpirationTime = prepared.ExpiresUtc;
                    // Sets the bearer header on the shared client from the token just stored,
                    // which later calls and the copied headers in UploadContextTileAsync rely on.
                    SetAuthorizationHeader(_accessToken);
                    Global.UserId = prepared.UserId;
                    Global.UserFullName = prepared.FullName;
                    Global.UserClashDataLimit = prepared.ClashDataLimit;
                    Global.UserClashDataCount = prepared.ClashDataCount;
                    Global.IsOfflineSession = false;
                    // Registers this instance as the global client and marks the session online
                    // and logged in, after the profile fields are set.
                    Global.ApiClient = this;
                    Global.IsLoggedIn = true;
                });
        }

        /// <summary>
        /// Completes the second-factor step with the challenge token from the earlier login result.
        /// On success it applies the session exactly as LoginAsync does.
        /// </summary>
        public async Task<LoginResult> VerifyMfaAsync(string challengeToken, string code)
        {
            try
            {
                var mfaDto = new MfaVerifyDto { ChallengeToken = challengeToken, Code = code };
                var httpResponse = await _httpClient.PostAsync(
                    "auth/mfa/verify",
                    new StringContent(JsonConvert.SerializeObject(mfaDto), Encoding.UTF8, "application/json"));
                // The body is read before the status check because both the success and the error
                // branch need it.
                var body = await httpResponse.Content.ReadAsStringAsync();

                if (httpResponse.IsSuccessStatusCode)
                {
                    var loginResponse = JsonConvert.DeserializeObject<LoginResponseDto>(body);
                    if (loginResponse == null || string.IsNullOrEmpty(loginResponse.AccessToken))
                    {
                        return LoginResult.Fail("Sign-in failed: no access token was returned.");
                    }

                    ApplyLoginResponse(loginResponse);
                    Logger.Info("MFA verification succeeded");
                    return LoginResult.Ok();
                }

                var errorCode = LoginResultParser.ReadErrorCode(body);
                Logger.Warn("MFA verification failed: " + errorCode);
                // Falls back to "invalid_code" when the error body yields no code.
                return LoginResult.Fail(errorCode ?? "invalid_code");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unexpected error verifying MFA");
                return LoginResult.Fail("Unexpected error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the uploaded image's URL, or null on invalid input, a non-success status, an
        /// unparsable body or any exception. Failures are written to the console rather than to
        /// Logger.
        /// </summary>
        public async Task<string> UploadImageAsync(byte[] imageDataByteArray, string fileName, string contentType)
        {
            if (imageDataByteArray == null || imageDataByteArray.Length == 0)
            {
                Console.Error.WriteLine("Image data cannot be null or empty.");
                return null;
            }
            if (string.IsNullOrWhiteSpace(fileName))
            {
                Console.Error.WriteLine("File name is required.");
                return null;
            }
            if (string.IsNullOrWhiteSpace(contentType))
            {
                Console.Error.WriteLine("Content type is required.");
                return null;
            }

            try
            {
                // The image travels inside a JSON body; Newtonsoft writes the byte array as a
                // base64 string, so the request is roughly a third larger than the raw bytes.
                var requestJson = JsonConvert.SerializeObject(new ByteArrayImageRequest
                {
                    FileName = fileName,
                    FileBytes = imageDataByteArray
                });

                using (var httpContent = new StringContent(requestJson, Encoding.UTF8, "application/json"))
                {
                    var endpoint = "images/upload?resize=true";
                    Console.WriteLine("Sending POST request to " + _httpClient.BaseAddress + endpoint);

                    using (var response = await _httpClient.PostAsync(endpoint, httpContent))
                    {
                        var responseBody = await response.Content.ReadAsStringAsync();
                        if (response.IsSuccessStatusCode)
                        {
                            Console.WriteLine("Success Response: " + response.StatusCode);
                            Console.WriteLine("Response Body: " + responseBody);
                            try
                            {
                                var uploadResponse = JsonConvert.DeserializeObject<UploadImageResponse>(responseBody);
                                // A success body without ImageUrl yields null, the same as a
                                // failure.
                                return uploadResponse?.ImageUrl;
                            }
                            catch (JsonException ex)
                            {
                                Console.Error.WriteLine("Error deserializing response: " + ex.Message);
                                return null;
                            }
                        }

                        Console.Error.WriteLine("Error Response: " + response.StatusCode + " - " + response.ReasonPhrase);
                        Console.Error.WriteLine("Error Body: " + responseBody);
                        return null;
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                Console.Error.WriteLine("HTTP Request Error: " + ex.Message);
                return null;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Unexpected error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Upload the viewpoint PNG for a single clash, with the camera as an
        /// optional multipart part. Returns true on 204. A 404 (clash not yet
        /// persisted) is retried briefly; any other HTTP or transport failure
        /// returns false.
        /// </summary>
        public async Task<bool> UploadClashViewpointAsync(
            string clashSetId,
            string clashGuid,
            byte[] pngBytes,
            NavCamera camera,
            CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(clashGuid)) return false;
            if (pngBytes == null || pngBytes.Length == 0) return false;

            string endpoint = $"clash-sets/{clashSetId}/clashes/{clashGuid}/viewpoint";

            // The clash row may not be persisted yet when the upload fires, so
            // retry a few times on 404 with a short backoff. Anything else
            // fails fast.
            const int MaxRetries = 5;
            // Attempt n waits n seconds after a 404, so four retries add at most 1+2+3+4 = 10
            // seconds before the fifth and last try.
            for (int attempt = 1; attempt <= MaxRetries; attempt++)
            {
                try
                {
                    // The multipart content is built inside the delegate, so each run of it
                    // creates and disposes its own content instead of reusing a sent one.
                    var response = await ExecuteWithTokenRefreshAsync(async () =>
                    {
                        using var content = new MultipartFormDataContent();
                        var fileContent = new ByteArrayContent(pngBytes);
                        fileContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                        content.Add(fileContent, "file", "viewpoint.png");

                        if (camera != null)
                        {
                            var cameraJson = JsonConvert.SerializeObject(camera);
                            content.Add(new StringContent(cameraJson), "camera");
                        }

                        // Combining the base address with the relative endpoint gives an absolute
                        // URL, and the query is cleared before posting.
                        var builder = new UriBuilder(new Uri(_httpClient.BaseAddress, endpoint));
                        builder.Query = string.Empty;
                        return await _httpClient.PostAsync(builder.ToString(), content, ct);
                    });

                    if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        return true;
                    }

                    // A 404 on the fifth attempt skips this branch and is logged and returned as
                    // failure below.
                    if (response.StatusCode == HttpStatusCode.NotFound && attempt < MaxRetries)
                    {
                        // Clash row hasn't been persisted server-side yet — back
                        // off and try again. The next loop iteration re-issues the
                        // multipart upload from scratch.
                        Logger?.Debug(
                            "Viewpoint upload 404 for clash {ClashGuid} (attempt {Attempt}/{Max}); clash not persisted yet, retrying",
                            clashGuid, attempt, MaxRetries);
                        await Task.Delay(TimeSpan.FromSeconds(attempt), ct);
                        continue;
                    }

                    string body = await SafeReadResponseContentAsync(response, "viewpoint upload");
                    Logger?.Warn(
                        "Viewpoint upload failed for clash {ClashGuid} in set {ClashSetId}: {Status} {Body}",
                        clashGuid, clashSetId, response.StatusCode, body);
                    return false;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Logger?.Warn(ex, "Viewpoint upload threw for clash {ClashGuid} in set {ClashSetId}", clashGuid, clashSetId);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Upload the 3-D viewpoint (.glb) for a single clash. <paramref name="metadata"/>
        /// rides as a JSON multipart part, and the anchor position (meters) travels as
        /// query parameters. True on 204; 404 and 5xx responses are retried briefly;
        /// false on any other HTTP or transport failure.
        /// </summary>
        public async Task<bool> UploadClashViewpointModelAsync(
            string clashSetId,
            string clashGuid,
            byte[] glbBytes,
            double[] anchorWorldMeters,
            CancellationToken ct,
            ClashViewpointModelMetadata metadata = null)
        {
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(clashGuid)) return false;
            if (glbBytes == null || glbBytes.Length == 0) return false;

            string endpoint = $"clash-sets/{clashSetId}/clashes/{clashGuid}/viewpoint-model";

            // Same five-attempt loop as the PNG upload, with 1, 2, 3 and 4 second waits, but 5xx
            // responses are retried as well as 404.
            const int MaxRetries = 5;
            for (int attempt = 1; attempt <= MaxRetries; attempt++)
            {
                try
                {
                    var response = await ExecuteWithTokenRefreshAsync(async () =>
                    {
                        using var content = new MultipartFormDataContent();
                        var fileContent = new ByteArrayContent(glbBytes);
                        fileContent.Headers.ContentType = new MediaTypeHeaderValue("model/gltf-binary");
                        content.Add(fileContent, "file", "viewpoint.glb");

                        if (metadata != null)
                        {
                            // Metadata is sent as an application/json part named "metadata" only
                            // when supplied.
                            var metadataContent = new StringContent(
                                JsonConvert.SerializeObject(metadata),
                                System.Text.Encoding.UTF8,
                                "application/json");
                            content.Add(metadataContent, "metadata");
                        }

                        var builder = new UriBuilder(new Uri(_httpClient.BaseAddress, endpoint));
                        var anchorParts = new System.Collections.Generic.Dictionary<string, string>();
                        // Anchor parameters are added only for exactly three coordinates;
                        // otherwise the query ends up empty. The "R" format with invariant culture
                        // keeps full precision and a dot separator, so {1.5, -0.25, 3} gives
                        // ax=1.5&ay=-0.25&az=3.
                        if (anchorWorldMeters != null && anchorWorldMeters.Length == 3)
                        {
                            anchorParts["ax"] = Uri.EscapeDataString(anchorWorldMeters[0].ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                            anchorParts["ay"] = Uri.EscapeDataString(anchorWorldMeters[1].ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                            anchorParts["az"] = Uri.EscapeDataString(anchorWorldMeters[2].ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                        }
                        builder.Query = string.Join("&", anchorParts.Select(kvp => kvp.Key + "=" + kvp.Value));
                        return await _httpClient.PostAsync(builder.ToString(), content, ct);
                    });

                    if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        return true;
                    }

                    // Here a 5xx is treated as transient, unlike the PNG upload, which gives up on
                    // any status other than 404.
                    if ((response.StatusCode == HttpStatusCode.NotFound ||
                        (int)response.StatusCode >= 500) &&
                        attempt < MaxRetries)
                    {
                        Logger?.Debug(
                            "Viewpoint model upload {Status} for clash {ClashGuid} (attempt {Attempt}/{Max}); retrying complete generation",
                            response.StatusCode, clashGuid, attempt, MaxRetries);
                        await Task.Delay(TimeSpan.FromSeconds(attempt), ct);
                        continue;
                    }

                    string body = await SafeReadResponseContentAsync(response, "viewpoint model upload");
                    Logger?.Warn(
                        "Viewpoint model upload failed for clash {ClashGuid} in set {ClashSetId}: {Status} {Body}",
                        clashGuid, clashSetId, response.StatusCode, body);
                    return false;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Logger?.Warn(ex, "Viewpoint model upload threw for clash {ClashGuid} in set {ClashSetId}", clashGuid, clashSetId);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Fire POST /compute-locations on a clash set. Best-effort: any HTTP /
        /// transport failure just logs and returns false.
        /// </summary>
        public async Task<bool> TriggerComputeLocationsAsync(string clashSetId, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(clashSetId))
            {
                return false;
            }

            string endpoint = $"clash-sets/{clashSetId}/compute-locations";
            try
            {
                var response = await ExecuteWithTokenRefreshAsync(async () =>
                {
                    return await _httpClient.PostAsync(
                        endpoint,
                        new StringContent(string.Empty),
                        ct);
                });

                if (response.IsSuccessStatusCode)
                {
                    Logger?.Info("Location computation queued for set {ClashSetId}", clashSetId);
                    return true;
                }
                Logger?.Warn(
                    "Compute-locations trigger failed for set {ClashSetId}: {Status}",
                    clashSetId, response.StatusCode);
                return false;
            }
            catch (Exception ex)
            {
                Logger?.Warn(ex, "Compute-locations trigger threw for set {ClashSetId}", clashSetId);
                return false;
            }
        }

        /// <summary>
        /// Mark a clash set as sync-confirmed with Navisworks.
        /// Best-effort — HTTP failure just logs and returns false.
        /// </summary>
        public async Task<bool> ConfirmSyncToNavisworksAsync(string clashSetId, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(clashSetId))
            {
                return false;
            }

            // The linked source ends the call when either the caller cancels or
            // ProjectsLookupTimeout elapses; both cases are swallowed into false.
            string endpoint = $"clash-sets/{clashSetId}/sync-confirm";
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            attemptCts.CancelAfter(ProjectsLookupTimeout);
            try
            {
                // The deadline is set once before the delegate, so it covers every invocation of
                // it rather than restarting.
                var response = await ExecuteWithTokenRefreshAsync(async () =>
                {
                    return await _httpClient.PostAsync(
                        endpoint,
                        new StringContent(string.Empty),
                        attemptCts.Token);
                });

                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
                Logger?.Warn(
                    "Sync-confirm failed for set {ClashSetId}: {Status}",
                    clashSetId, response.StatusCode);
                return false;
            }
            catch (Exception ex)
            {
                Logger?.Warn(ex, "Sync-confirm threw for set {ClashSetId}", clashSetId);
                return false;
            }
        }

        /// <summary>
        /// Fetch the server's expected context-tile list for a clash set.
        /// Returns null on transport / HTTP failure or when the set has no tiles.
        /// </summary>
        public async Task<ContextManifest> GetContextManifestAsync(string clashSetId, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(clashSetId))
            {
                return null;
            }

            var endpoint = $"clash-sets/{clashSetId}/context-manifest";
            try
            {
                var response = await ExecuteWithTokenRefreshAsync(async () =>
                {
                    return await _httpClient.GetAsync(endpoint, ct);
                });
                if (!response.IsSuccessStatusCode)
                {
                    Logger?.Warn("Context manifest fetch failed for set {ClashSetId}: {Status}", clashSetId, response.StatusCode);
                    return null;
                }
                var json = await response.Content.ReadAsStringAsync();
                var manifest = JsonConvert.DeserializeObject<ContextManifest>(json);
                return manifest != null && manifest.Tiles != null && manifest.Tiles.Count > 0 ? manifest : null;
            }
            catch (Exception ex)
            {
                Logger?.Warn(ex, "Context manifest fetch threw for set {ClashSetId}", clashSetId);
                return null;
            }
        }

        /// <summary>
        /// Upload one context-tile GLB for a clash set. Returns true on 204; on a
        /// transport failure or non-2xx status it logs and returns false.
        ///
        /// Uses a fresh HttpClient per upload so parallel uploads don't serialize
        /// through the shared <see cref="System.Net.ServicePoint.ConnectionLimit"/> pool;
        /// base URL and default headers (including the bearer token) are copied from the
        /// shared client before sending.
        /// </summary>
        public async Task<bool> UploadContextTileAsync(string clashSetId, string tileKey, byte[] glbBytes, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(tileKey))
            {
                return false;
            }
            if (glbBytes == null || glbBytes.Length == 0)
            {
                return false;
            }

            // Each attempt checks cancellation, makes sure a token is valid, builds a fresh client
            // and content, and posts. A 401 leads to a refresh and an immediate retry, a 5xx leads
            // to a delay and a retry, and any other outcome ends the loop.
            var endpoint = $"clash-sets/{clashSetId}/context/{tileKey}";
            // Transient 5xx responses and transport failures are retried a bounded
            // number of times with backoff; the token is re-read on every attempt.
            const int MaxRetries = 3;
            for (int attempt = 1; attempt <= MaxRetries; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    await EnsureValidTokenAsync();
                    // This client uses the default handler, so the VersionGateHandler wrapper on
                    // the shared clients is not in its pipeline; only the headers are copied.
                    using var httpClient = new HttpClient();
                    httpClient.BaseAddress = _httpClient.BaseAddress;
                    httpClient.Timeout = LongOperationTimeout;
                    // Captured right after EnsureValidTokenAsync so that RefreshTokenAsync is told
                    // which token this attempt went out with.
                    var attemptedAccessToken = _accessToken;
                    foreach (var header in _httpClient.DefaultRequestHeaders)
                    {
                        httpClient.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
                    }

                    using var content = new MultipartFormDataContent();
                    var fileContent = new ByteArrayContent(glbBytes);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("model/gltf-binary");
                    content.Add(fileContent, "file", $"{tileKey}.glb");

                    var response = await httpClient.PostAsync(endpoint, content, ct);
                    // A 401 on the attempt we just stamped gets a token refresh + retry.
                    if (response.StatusCode == HttpStatusCode.Unauthorized && attempt < MaxRetries)
                    {
                        // If the refresh fails, the 401 falls through, is logged and returns
                        // false, because it is not a 5xx. A 401 retry uses up an attempt without
                        // any delay.
                        bool refreshed = await RefreshTokenAsync(attemptedAccessToken);
                        if (refreshed)
                        {
                            response.Dispose();
                            continue;
                        }
                    }
                    if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        return true;
                    }
                    var body = await SafeReadResponseContentAsync(response, "context tile upload");
                    Logger?.Warn("Context tile upload failed for {TileKey} in set {ClashSetId}: {Status} {Body}", tileKey, clashSetId, response.StatusCode, body);
                    // Only 5xx is retried; any other status is treated as permanent.
                    if (((int)response.StatusCode >= 500) && (attempt < MaxRetries))
                    {
                        await DelayBeforeRetryAsync(attempt, ct);
                        continue;
                    }
                    return false;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex) when (attempt < MaxRetries)
                {
                    Logger?.Debug(ex, "Context tile upload attempt {Attempt}/{Max} failed for {TileKey} — retrying", attempt, MaxRetries, tileKey);
                    await DelayBeforeRetryAsync(attempt, ct);
                }
                catch (Exception ex)
                {
                    Logger?.Warn(ex, "Context tile upload threw for {TileKey} in set {ClashSetId}", tileKey, clashSetId);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Waits 2×attempt seconds, so 2 s after the first attempt and 4 s after the second.
        /// Cancellation of the caller's token ends the wait with an exception.
        /// </summary>
        private static async Task DelayBeforeRetryAsync(int attempt, CancellationToken ct)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(2 * attempt), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
        }
    }
}
