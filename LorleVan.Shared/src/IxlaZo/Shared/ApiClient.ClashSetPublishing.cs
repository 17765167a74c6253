/*
 * Calls the cloud HTTP API for clash sets and projects. It starts clash-set creation in two ways:
 * a plain start, and a reliable start that sends an idempotency key and can look that key up to
 * recover a request whose result is unknown. It also polls checkpoint status, uploads element
 * properties, lists and deletes clash sets, and lists and creates projects. The reliable path
 * fetches server capabilities first, then hands a submit delegate and a lookup delegate to a
 * coordinator. Every request uses the shared _httpClient base address, and the publish sends also
 * use the cached _accessToken. Most public methods log failures and return a failure tuple, an
 * empty list or an outcome object instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Navisworks.Api.Clash;
using LorleVan.Shared.Helper;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Models;
using LorleVan.Shared.Properties;
using LorleVan.Shared.Services;
using Newtonsoft.Json;

namespace IxlaZo.Shared
{
    public partial class ApiClient : LorleVan.Shared.Services.IModelSourceMappingsApi, LorleVan.Shared.Services.IPreparedMatrixClient
    {
        /// <summary>
        /// Sends the DTO to the start-creation route and reports success only when a management
        /// payload can be built, either from the JSON body or from the Location header. Every
        /// failure path, including any exception, is logged and returns (null, false), so callers
        /// never see an exception from this method.
        /// </summary>
        public async Task<(HttpManagementPayload Payload, bool Success)> StartCreateClashSetAsync(CreateClashSetDto createClashSetDto)
        {
            try
            {
                // The DTO is serialized once, so the factory passed to PostAsync only wraps the
                // same string each time it is invoked.
                var json = JsonConvert.SerializeObject(createClashSetDto);

                var response = await PostAsync("clash-sets/start-creation", () =>
                {
                    return BuildJsonContent(json);
                });

                // Handle both 200 OK and 202 Accepted responses (DF orchestrations return 202)
                if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Accepted)
                {
                    string responseContent;
                    try
                    {
                        responseContent = await SafeReadResponseContentAsync(response, "clash set creation");

                        // Try to parse the response content if it exists
                        HttpManagementPayload payload = null;
                        // A blank body skips parsing and leaves payload null, which lets the
                        // Location header fallback below run.
                        if (!string.IsNullOrWhiteSpace(responseContent))
                        {
                            try
                            {
                                // A JSON error is only logged, so payload stays null and the
                                // Location header still gets a chance.
                                payload = JsonConvert.DeserializeObject<HttpManagementPayload>(responseContent);
                            }
                            catch (JsonException jsonEx)
                            {
                                Logger.Warn("Failed to deserialize response content: {JsonError}. Response: {Response}", jsonEx.Message, responseContent);
                            }
                        }

                        // If no content or parsing failed, try to extract from Location header
                        if (payload == null && response.Headers.Location != null)
                        {
                            // The header carries only a URI, so Id is set to the literal
                            // "unknown". Callers that poll through StatusQueryGetUri can still
                            // proceed.
                            payload = new HttpManagementPayload
                            {
                                Id = "unknown",
                                StatusQueryGetUri = response.Headers.Location.ToString()
                            };
                            Logger.Info("Created management payload from Location header since content parsing failed");
                        }

                        if (payload != null)
                        {
                            Logger.Info("Successfully started clash set creation with orchestration ID: {OrchestrationId}",
                                payload.Id);
                            return (payload, true);
                        }
                        else
                        {
                            Logger.Warn("Started clash set creation but could not parse response content or headers");
                            return (null, false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception thrown while reading or handling the success body,
                        // including from SafeReadResponseContentAsync, becomes a plain failure
                        // instead of reaching the outer catch blocks.
                        Logger.Warn("Error processing response content for HTTP 202: {Error}",
                            ex.Message);
                        return (null, false);
                    }
                }
                else
                {
                    // Reached only for status codes outside 2xx. The body is read just so it can
                    // be logged.
                    var errorContent = await SafeReadResponseContentAsync(response, "clash set creation error");
                    Logger.Warn("Failed to start clash set creation. Status code: {StatusCode}, Error: {Error}",
                        response.StatusCode, errorContent);
                    return (null, false);
                }
            }
            catch (HttpRequestException httpEx) when (httpEx.InnerException is IOException)
            {
                // Only an HttpRequestException wrapping an IOException is logged as a closed
                // connection. Other request exceptions fall through to the general catch below.
                Logger.Error(httpEx, "Network error starting clash set creation - connection was closed");
                return (null, false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error starting clash set creation");
                return (null, false);
            }
        }

        /// <summary>
        /// Unlike the plain start, this variant throws on bad arguments. It sends the creation
        /// request once with an idempotency key through a coordinator. The coordinator receives the
        /// server capabilities, a submit delegate and a recovery delegate. The recovery delegate
        /// returns null when the server has no record of the key, and otherwise returns an outcome
        /// flagged as recovered.
        /// </summary>
        public async Task<ClashPublishStartOutcome> StartCreateClashSetReliableAsync(
            CreateClashSetDto createClashSetDto,
            Guid requestKey,
            CancellationToken cancellationToken)
        {
            if (createClashSetDto == null) throw new ArgumentNullException(nameof(createClashSetDto));
            // The key becomes both the Idempotency-Key header and the lookup path segment, so
            // Guid.Empty is rejected up front.
            if (requestKey == Guid.Empty) throw new ArgumentException("A non-empty request key is required.", nameof(requestKey));

            // Capabilities are fetched before anything is submitted. A null result means the
            // lookup failed or hit its own deadline, while cancellation by the caller propagates
            // out of this method.
            var capabilities = await GetClashPublishCapabilitiesAsync(cancellationToken).ConfigureAwait(false);
            var json = JsonConvert.SerializeObject(createClashSetDto);
            var coordinator = new ClashPublishReliableStartCoordinator();

            return await coordinator.StartAsync(
                requestKey,
                capabilities,
                (key, token) => SubmitClashSetCreationOnceAsync(json, key, token),
                async (key, token) =>
                {
                    // The lookup throws on any failure other than 404, so such errors reach the
                    // coordinator instead of being read as "nothing stored".
                    var recoveredPayload = await LookupClashSetCreationRequestAsync(key, token).ConfigureAwait(false);
                    return recoveredPayload == null ? null : ToStartOutcome(recoveredPayload, key, recovered: true);
                },
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Makes exactly one creation attempt and maps it to one of three outcomes: accepted with a
        /// clash-set id, a parsed failure for a non-2xx status, or ambiguous. The outcome is
        /// ambiguous when a 2xx reply lacks an id, or when the deadline, a transport error or a
        /// closed connection leaves the server's state unknown. Cancellation by the caller is not
        /// caught and propagates.
        /// </summary>
        private async Task<ClashPublishStartOutcome> SubmitClashSetCreationOnceAsync(
            string json,
            Guid requestKey,
            CancellationToken cancellationToken)
        {
            try
            {
                // The key is sent in "D" format (32 hex digits in 8-4-4-4-12 hyphenated groups),
                // the same format the lookup route uses. The whole attempt is bounded by
                // LongOperationTimeout.
                using (var response = await SendPublishOperationAsync(
                    HttpMethod.Post,
                    "clash-sets/start-creation",
                    () => BuildJsonContent(json),
                    request => request.Headers.TryAddWithoutValidation("Idempotency-Key", requestKey.ToString("D")),
                    LongOperationTimeout,
                    cancellationToken).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Accepted)
                    {
                        var payload = await ReadManagementPayloadAsync(response, "reliable clash set creation").ConfigureAwait(false);
                        // A payload built only from the Location header has no ClashSetId, so it
                        // is treated as ambiguous and not as accepted.
                        if (payload != null && !string.IsNullOrWhiteSpace(payload.ClashSetId))
                        {
                            return ToStartOutcome(payload, requestKey, recovered: false);
                        }

                        // A 2xx response is the acknowledgement contract, so a missing id is ambiguous
                        // rather than a failure to reach the cloud.
                        return new ClashPublishStartOutcome
                        {
                            Ambiguous = true,
                            RequestKey = requestKey,
                            FailureDetail = "The cloud accepted the request but did not return its clash-set id."
                        };
                    }

                    var errorContent = await SafeReadResponseContentAsync(response, "reliable clash set creation error").ConfigureAwait(false);
                    Logger.Warn("Reliable clash set creation got HTTP {StatusCode}: {Error}", response.StatusCode, errorContent);
                    // The numeric status and the raw body go to the failure parser, which builds
                    // the outcome for this rejected request.
                    return ClashPublishFailureParser.Parse((int)response.StatusCode, errorContent, requestKey);
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Our local deadline expired after the request may already have reached
                // the server. This is not a "nothing happened" failure: recovery must
                // query the idempotency key before the client is allowed to replay.
                Logger.Warn("Clash set creation request {RequestKey} exceeded its operation deadline", requestKey);
            }
            catch (HttpRequestException ex)
            {
                // Transport errors are only logged here, and execution continues to the ambiguous
                // outcome below.
                Logger.Warn(ex, "Ambiguous transport failure for clash set creation request {RequestKey}", requestKey);
            }
            catch (IOException ex)
            {
                // A closed connection is handled the same way as the transport error above.
                Logger.Warn(ex, "Ambiguous connection close for clash set creation request {RequestKey}", requestKey);
            }

            // This single ambiguous outcome is shared by the three caught exception cases, and it
            // tells the coordinator to look up the key before it replays the request.
            return new ClashPublishStartOutcome
            {
                Ambiguous = true,
                RequestKey = requestKey,
                FailureDetail = "The cloud did not confirm whether the request was accepted."
            };
        }

        /// <summary>
        /// Returns null whenever capabilities cannot be determined: a non-success status, a "null"
        /// JSON body, a timeout on its own deadline, or any other error. Only cancellation
        /// requested by the caller is rethrown. The catch order matters: the filtered clause
        /// handles deadline expiry, the plain clause rethrows caller cancellation, and only after
        /// both can the general catch swallow the rest.
        /// </summary>
        public async Task<ClashPublishCapabilities> GetClashPublishCapabilitiesAsync(CancellationToken cancellationToken)
        {
            try
            {
                using (var response = await SendPublishOperationAsync(
                    HttpMethod.Get,
                    "clash-sets/creation-capabilities",
                    null,
                    null,
                    ClashPublishStatusTimeout,
                    cancellationToken).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode) return null;
                    // The body is read directly rather than through SafeReadResponseContentAsync,
                    // so a read or JSON error lands in the general catch and yields null.
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return JsonConvert.DeserializeObject<ClashPublishCapabilities>(json);
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A stale/pre-capability server may simply not answer this route quickly.
                Logger.Warn("Clash publish capability lookup timed out; using old-server behavior");
                return null;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Clash publish capability lookup failed; using old-server behavior");
                return null;
            }
        }

        /// <summary>
        /// Unlike the capability lookup, every failure except 404 propagates, including a deadline
        /// timeout, so callers cannot mistake an unknown state for "not stored".
        /// </summary>
        public async Task<HttpManagementPayload> LookupClashSetCreationRequestAsync(Guid requestKey, CancellationToken cancellationToken)
        {
            try
            {
                // The key is formatted with "D" to match the Idempotency-Key header that
                // SubmitClashSetCreationOnceAsync sends.
                var endpoint = $"clash-sets/creation-requests/{requestKey:D}";
                using (var response = await SendPublishOperationAsync(
                    HttpMethod.Get,
                    endpoint,
                    null,
                    null,
                    ClashPublishStatusTimeout,
                    cancellationToken).ConfigureAwait(false))
                {
                    // 404 means the server has no record of the key, so null here signals that
                    // nothing was stored under it. Any other failure leaves that unknown, so it is
                    // thrown (and logged below) rather than read as "not stored".
                    if (response.StatusCode == HttpStatusCode.NotFound) return null;
                    // Throws HttpRequestException for every other non-2xx status; the general
                    // catch below logs it and rethrows.
                    response.EnsureSuccessStatusCode();
                    // This can also return null when a 2xx body is empty or unparseable and no
                    // Location header is present.
                    return await ReadManagementPayloadAsync(response, "clash set creation request lookup").ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A timeout on the operation deadline is logged and then rethrown.
                Logger.Warn("Creation request lookup {RequestKey} timed out", requestKey);
                throw;
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation is rethrown without a log entry.
                throw;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Creation request lookup {RequestKey} failed", requestKey);
                throw;
            }
        }

        /// <summary>
        /// Prefers the JSON body and falls back to the Location header, setting only
        /// StatusQueryGetUri. A body that is literally "null" deserializes to null and is returned
        /// directly, without trying the header.
        /// </summary>
        private async Task<HttpManagementPayload> ReadManagementPayloadAsync(HttpResponseMessage response, string context)
        {
            var content = await SafeReadResponseContentAsync(response, context).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(content))
            {
                try
                {
                    return JsonConvert.DeserializeObject<HttpManagementPayload>(content);
                }
                catch (JsonException ex)
                {
                    Logger.Warn(ex, "Could not parse {Context} response", context);
                }
            }

            if (response.Headers.Location != null)
            {
                return new HttpManagementPayload { StatusQueryGetUri = response.Headers.Location.ToString() };
            }

            return null;
        }

        /// <summary>
        /// Accepted is true only when ClashSetId is non-blank. JobId prefers JobId and falls back
        /// to Id; for example, a payload with JobId null and Id "abc" gives JobId "abc". A null
        /// payload gives Accepted false and leaves every copied field null.
        /// </summary>
        private static ClashPublishStartOutcome ToStartOutcome(
            HttpManagementPayload payload,
            Guid requestKey,
            bool recovered)
        {
            return new ClashPublishStartOutcome
            {
                Accepted = payload != null && !string.IsNullOrWhiteSpace(payload.ClashSetId),
                Recovered = recovered,
                RequestKey = requestKey,
                ClashSetId = payload?.ClashSetId,
                JobId = payload?.JobId ?? payload?.Id,
                StatusQueryGetUri = payload?.StatusQueryGetUri
            };
        }

        /// <summary>
        /// Sends one publish request under a deadline linked to the caller's token, so either the
        /// caller or the timeout can cancel it. On 401 it asks for a refresh of the exact token
        /// that failed. If the refresh reports false, the 401 response is returned as is; otherwise
        /// the request is sent once more. The returned response is owned by the caller, which wraps
        /// it in using.
        /// </summary>
        private async Task<HttpResponseMessage> SendPublishOperationAsync(
            HttpMethod method,
            string endpoint,
            Func<HttpContent> contentFactory,
            Action<HttpRequestMessage> configure,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            // The linked source is disposed when this method returns, after the response has been
            // obtained.
            using (var operationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The deadline starts before token validation, so time spent waiting for a token
                // counts against the same timeout.
                operationCts.CancelAfter(timeout);

                // EnsureValidTokenAsync takes no token, so it is wrapped to make the wait honour
                // the operation deadline.
                await AwaitPublishTaskAsync(EnsureValidTokenAsync(), operationCts.Token).ConfigureAwait(false);
                // The token in use is captured before sending, so RefreshTokenAsync is told which
                // token was rejected.
                var attemptedAccessToken = _accessToken;
                var response = await SendCoreAsync().ConfigureAwait(false);
                if (response.StatusCode != HttpStatusCode.Unauthorized)
                    return response;

                // Preserve the ordinary API client's stale-token behavior. Cancellation remains
                // idempotency-safe, while a genuine expiry can still be repaired once.
                if (!await AwaitPublishTaskAsync(RefreshTokenAsync(attemptedAccessToken), operationCts.Token).ConfigureAwait(false))
                    return response;

                // The first 401 response is disposed before it is replaced by the retry's
                // response.
                response.Dispose();
                return await SendCoreAsync().ConfigureAwait(false);

                // Builds a new HttpRequestMessage on each call, because a request message cannot
                // be sent twice. It invokes the content factory again and reapplies configure, for
                // example the Idempotency-Key header. A null factory gives a request with no
                // content, as the GET routes need.
                Task<HttpResponseMessage> SendCoreAsync()
                {
                    return SendRequestAsync(
                        () =>
                        {
                            // The relative endpoint is resolved against the client's BaseAddress.
                            var requestUri = new Uri(_httpClient.BaseAddress, endpoint);
                            var request = new HttpRequestMessage(method, requestUri)
                            {
                                Content = contentFactory?.Invoke()
                            };
                            configure?.Invoke(request);
                            return request;
                        },
                        operationCts.Token);
                }
            }
        }

        /// <summary>
        /// Races the task against a delay that completes only when the token is cancelled. If
        /// cancellation wins, OperationCanceledException is thrown, but the underlying task is not
        /// stopped and keeps running.
        /// </summary>
        private static async Task AwaitPublishTaskAsync(Task task, CancellationToken cancellationToken)
        {
            var cancellation = Task.Delay(Timeout.Infinite, cancellationToken);
            if (await Task.WhenAny(task, cancellation).ConfigureAwait(false) != task)
                throw new OperationCanceledException(cancellationToken);
            // The task has already completed here; awaiting it rethrows any exception it ended
            // with.
            await task.ConfigureAwait(false);
        }

        /// <summary>
        /// Generic form of the wait above; it returns the task's result once the task finishes
        /// first.
        /// </summary>
        private static async Task<T> AwaitPublishTaskAsync<T>(Task<T> task, CancellationToken cancellationToken)
        {
            var cancellation = Task.Delay(Timeout.Infinite, cancellationToken);
            if (await Task.WhenAny(task, cancellation).ConfigureAwait(false) != task)
                throw new OperationCanceledException(cancellationToken);
            return await task.ConfigureAwait(false);
        }



        /// <summary>
        /// Returns the project list, or an empty list on any failure, so it never returns null. The
        /// whole lookup is bounded by ProjectsLookupTimeout.
        /// </summary>
        public async Task<System.Collections.Generic.List<IxlaZo.Shared.Models.ProjectSummaryDto>> GetProjectsAsync()
        {
            // The timeout token is passed only to GetAsync; reading the body is not bound by it.
            using (var cts = new CancellationTokenSource(ProjectsLookupTimeout))
            {
                try
                {
                    var response = await GetAsync($"projects", cts.Token);
                    if (!response.IsSuccessStatusCode)
                    {
                        Logger.Warn("GetProjectsAsync got HTTP {StatusCode}", response.StatusCode);
                        return new System.Collections.Generic.List<IxlaZo.Shared.Models.ProjectSummaryDto>();
                    }

                    var content = await SafeReadResponseContentAsync(response, "project list");
                    if (string.IsNullOrWhiteSpace(content))
                        return new System.Collections.Generic.List<IxlaZo.Shared.Models.ProjectSummaryDto>();

                    // A body of "null" deserializes to null, and the ?? turns that into an empty
                    // list.
                    return JsonConvert.DeserializeObject<System.Collections.Generic.List<IxlaZo.Shared.Models.ProjectSummaryDto>>(content)
                        ?? new System.Collections.Generic.List<IxlaZo.Shared.Models.ProjectSummaryDto>();
                }
                catch (OperationCanceledException)
                {
                    // No caller token exists here, so the only source of cancellation is the
                    // timeout above.
                    Logger.Warn("Projects lookup timed out after {Timeout}s — defaulting to private", ProjectsLookupTimeout.TotalSeconds);
                    return new System.Collections.Generic.List<IxlaZo.Shared.Models.ProjectSummaryDto>();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error fetching projects");
                    return new System.Collections.Generic.List<IxlaZo.Shared.Models.ProjectSummaryDto>();
                }
            }
        }

        /// <summary>
        /// Outcome of <see cref="CreateProjectAsync"/>.
        /// </summary>
        public class ProjectCreateOutcome
        {
            /// <summary>
            /// Null when creation failed; Error then holds the reason.
            /// </summary>
            public IxlaZo.Shared.Models.ProjectDetailDto Project { get; set; }

            /// <summary>Human-readable reason when Project is null.</summary>
            public string Error { get; set; }

            /// <summary>
            /// Requires both a project and an empty Error, so a null project with no error still
            /// counts as failure.
            /// </summary>
            public bool Success => Project != null && string.IsNullOrEmpty(Error);
        }

        /// <summary>
        /// Posts the name and description and wraps the result in an outcome object instead of
        /// throwing.
        /// </summary>
        public async Task<ProjectCreateOutcome> CreateProjectAsync(string name, string description = null)
        {
            try
            {
                var payload = new IxlaZo.Shared.Models.CreateProjectRequest { Name = name, Description = description };
                var json = JsonConvert.SerializeObject(payload);
                // A ready HttpContent is passed here rather than a factory, unlike the clash-set
                // routes.
                var body = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await PostAsync("projects", body);
                // The body is read before the status check so that both the error branch and the
                // success branch can use it.
                var content = await SafeReadResponseContentAsync(response, "project create");

                if (!response.IsSuccessStatusCode)
                {
                    Logger.Warn("CreateProjectAsync got HTTP {StatusCode}: {Body}", response.StatusCode, content);

                    // An empty body gives, for example, "The cloud rejected the project (409)."
                    // Otherwise the body is trimmed of whitespace and then of surrounding quotes,
                    // so "\"Name taken\"" becomes Name taken.
                    var why = string.IsNullOrWhiteSpace(content)
                        ? string.Format("The cloud rejected the project ({0}).", (int)response.StatusCode)
                        : content.Trim().Trim('"');
                    return new ProjectCreateOutcome { Error = why };
                }

                if (string.IsNullOrWhiteSpace(content))
                    return new ProjectCreateOutcome { Error = "Empty response from the cloud." };

                // A body of "null" deserializes to a null Project with no Error, which Success
                // reports as false.
                return new ProjectCreateOutcome
                {
                    Project = JsonConvert.DeserializeObject<IxlaZo.Shared.Models.ProjectDetailDto>(content)
                };
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error creating project {Name}", name);
                // Every exception, including a JSON error while deserializing, is reported to the
                // user with this same message.
                return new ProjectCreateOutcome { Error = "Network error. Please try again." };
            }
        }

        /// <summary>
        /// Posts one batch of element properties for a clash set and returns whether the server
        /// reports zero failures, with upserted and failed counts. A blank id, a null batch or an
        /// empty batch returns (false, 0, 0) without sending a request.
        /// </summary>
        public async Task<(bool Success, int Upserted, int Failed)> UploadClashElementPropertiesAsync(string clashSetId, System.Collections.Generic.List<LorleVan.Shared.Models.ClashElementPropertiesUpload> batch)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(clashSetId) || batch == null || batch.Count == 0)
                    return (false, 0, 0);

                var endpoint = $"clash-sets/{clashSetId}/element-properties";
                var json = JsonConvert.SerializeObject(batch);

                var response = await PostAsync(endpoint, () => BuildJsonContent(json));

                if (!response.IsSuccessStatusCode)
                {
                    var err = await SafeReadResponseContentAsync(response, "element-properties upload");
                    Logger.Warn("Element-properties upload failed for clash set {ClashSetId}. Status: {StatusCode}, Error: {Error}",
                        clashSetId, response.StatusCode, err);
                    return (false, 0, 0);
                }

                // If the body is missing or unparseable, the method assumes the whole batch was
                // upserted with no failures.
                int upserted = batch.Count;
                int failed = 0;
                try
                {
                    var content = await SafeReadResponseContentAsync(response, "element-properties upload result");
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        var parsed = JsonConvert.DeserializeObject<ElementPropertiesUploadResult>(content);
                        if (parsed != null)
                        {
                            // Counts reported by the server replace those defaults.
                            upserted = parsed.Upserted;
                            failed = parsed.Failed;
                            if (failed > 0)
                            {
                                Logger.Warn("Element-properties upload partially failed for clash set {ClashSetId}: {Upserted} upserted, {Failed} failed. Sample: {Sample}",
                                    clashSetId, upserted, failed, parsed.ErrorSample);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A parse error keeps the defaults, so the call still reports success.
                    Logger.Warn("Could not parse element-properties upload response: {Error}", ex.Message);
                }

                // For example, a batch of 50 answered with Upserted 48 and Failed 2 returns
                // (false, 48, 2).
                return (failed == 0, upserted, failed);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error uploading element properties for clash set {ClashSetId}", clashSetId);
                return (false, 0, 0);
            }
        }

        /// <summary>
        /// Overload that uses CancellationToken.None, so no caller cancellation applies.
        /// </summary>
        public Task<(OrchestrationStatus Status, bool Success)> GetClashSetCreationStatusAsync(string statusQueryGetUri)
        {
            return GetClashSetCreationStatusAsync(statusQueryGetUri, CancellationToken.None);
        }

        /// <summary>
        /// Looks up the persisted pipeline checkpoint status of a clash set by its id.
        /// Returns <c>(null, false)</c> when no status is available.
        /// </summary>
        public Task<(OrchestrationStatus Status, bool Success)> GetClashSetCreationStatusByIdAsync(string clashSetId)
        {
            return GetClashSetCreationStatusByIdAsync(clashSetId, CancellationToken.None);
        }

        /// <summary>
        /// Each failure returns (null, false): a blank id, a non-success status, an empty body, a
        /// "null" body, cancellation or any exception.
        /// </summary>
        public async Task<(OrchestrationStatus Status, bool Success)> GetClashSetCreationStatusByIdAsync(string clashSetId, CancellationToken cancellationToken)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(clashSetId))
                {
                    Logger.Warn("Invalid ClashSet ID provided for checkpoint status lookup");
                    return (null, false);
                }

                // The id is escaped so that characters such as '/' or spaces stay inside a single
                // path segment.
                var response = await SendRequestAsync(() => new HttpRequestMessage(HttpMethod.Get, $"clash-sets/{Uri.EscapeDataString(clashSetId)}/checkpoint-status"), cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    Logger.Warn("Failed to get clash set creation status by ClashSet ID {ClashSetId}. Status code: {StatusCode}",
                        clashSetId, response.StatusCode);
                    return (null, false);
                }

                var content = await response.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(content))
                {
                    Logger.Warn("Checkpoint status endpoint returned an empty body for ClashSet {ClashSetId}", clashSetId);
                    return (null, false);
                }

                // A body of "null" yields a null status, which is treated as unparseable.
                var status = JsonConvert.DeserializeObject<OrchestrationStatus>(content);
                if (status == null)
                {
                    Logger.Warn("Checkpoint status endpoint for ClashSet {ClashSetId} returned a body that could not be parsed", clashSetId);
                    return (null, false);
                }

                return (status, true);
            }
            catch (OperationCanceledException)
            {
                // This catch covers both cancellation by the caller and timeouts raised while
                // sending.
                Logger.Warn("Timed out fetching checkpoint status for ClashSet {ClashSetId}", clashSetId);
                return (null, false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error getting clash set creation status by ClashSet ID {ClashSetId}", clashSetId);
                return (null, false);
            }
        }





        /// <summary>
        /// The id must parse as a Guid, otherwise no request is sent. Non-success statuses are
        /// turned into user-facing messages, and exceptions are turned into a message that includes
        /// the exception text.
        /// </summary>
        public async Task<(bool Success, string Message)> DeleteClashSetAsync(string clashSetId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(clashSetId) || !Guid.TryParse(clashSetId, out _))
                {
                    Logger.Warn("Invalid ClashSet ID format provided: {ClashSetId}", clashSetId);
                    return (false, "Invalid ClashSet ID format.");
                }

                var endpoint = $"clash-sets/{clashSetId}";

                var response = await ExecuteWithTokenRefreshAsync(async () =>
                {
                    var uriBuilder = new UriBuilder(new Uri(_httpClient.BaseAddress, endpoint));
                    // The dictionary stays empty, so Query becomes "" and the request targets the
                    // plain endpoint.
                    var queryParameters = new Dictionary<string, string>();

                    uriBuilder.Query = string.Join("&", queryParameters.Select(kvp => $"{kvp.Key}={kvp.Value}"));
                    var requestUri = uriBuilder.ToString();
                    // The request is created inside the delegate, so each invocation of the
                    // delegate builds a new message.
                    var request = new HttpRequestMessage(HttpMethod.Delete, requestUri);

                    return await _httpClient.SendAsync(request);
                });

                if (response.IsSuccessStatusCode)
                {
                    Logger.Info("Successfully deleted ClashSet ID: {ClashSetId}", clashSetId);
                    return (true, "Clash Set deleted successfully.");
                }
                else
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var errorMessage = GetErrorMessageFromStatusCode(response.StatusCode, responseContent);
                    Logger.Warn("Failed to delete ClashSet {ClashSetId}. Status code: {StatusCode}, Error: {Error}",
                        clashSetId, response.StatusCode, errorMessage);
                    return (false, errorMessage);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error deleting ClashSet {ClashSetId}", clashSetId);
                return (false, "An error occurred while deleting the Clash Set: " + ex.Message);
            }
        }

        /// <summary>
        /// Codes 400, 401, 403, 404 and 500 get fixed messages. Any other code returns the body,
        /// or, when the body is empty, the enum name twice; for example, 409 becomes "HTTP
        /// Conflict: Conflict".
        /// </summary>
        private string GetErrorMessageFromStatusCode(System.Net.HttpStatusCode statusCode, string errorContent)
        {
            switch (statusCode)
            {
                case System.Net.HttpStatusCode.BadRequest:
                    return "Invalid Clash Set ID format.";
                case System.Net.HttpStatusCode.Unauthorized:
                    return "Missing or invalid authorization token.";
                case System.Net.HttpStatusCode.Forbidden:
                    return "You are not authorized to delete this Clash Set.";
                case System.Net.HttpStatusCode.NotFound:
                    return "The specified Clash Set was not found.";
                case System.Net.HttpStatusCode.InternalServerError:
                    return "An error occurred while processing the request.";
                default:
                    return string.IsNullOrEmpty(errorContent) ? $"HTTP {statusCode}: {statusCode}" : errorContent;
            }
        }

        /// <summary>
        /// Returns the clash sets ordered by LastUpdated, newest first. A body of "null" gives
        /// (null, true), while any failure gives (null, false).
        /// </summary>
        public async Task<(List<ClashSetSummaryDto> ClashSetSummaries, bool Success)> GetAllClashSetsAsync()
        {
            try
            {
                var endpoint = $"clash-sets";

                var response = await ExecuteWithTokenRefreshAsync(async () =>
                {
                    var uriBuilder = new UriBuilder(new Uri(_httpClient.BaseAddress, endpoint));
                    var queryParameters = new Dictionary<string, string>();

                    uriBuilder.Query = string.Join("&", queryParameters.Select(kvp => $"{kvp.Key}={kvp.Value}"));
                    var requestUri = uriBuilder.ToString();

                    return await _httpClient.GetAsync(requestUri);
                });

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var clashSets = JsonConvert.DeserializeObject<List<ClashSetSummaryDto>>(responseContent);
                    
                    Logger.Info("Successfully retrieved {Count} clash sets", clashSets?.Count ?? 0);
                    // OrderByDescending is a stable sort, so clash sets with equal LastUpdated
                    // values keep the order the server sent.
                    return (clashSets?.OrderByDescending(c => c.LastUpdated).ToList(), true);
                }
                else
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    // The mapped message is used only for the log; callers receive just (null,
                    // false).
                    var errorMessage = GetErrorMessageForGetAllClashSets(response.StatusCode, responseContent);
                    Logger.Warn("Failed to get clash sets. Status code: {StatusCode}, Error: {Error}",
                        response.StatusCode, errorMessage);
                    return (null, false);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error getting all clash sets");
                return (null, false);
            }
        }

        /// <summary>
        /// Only 401 and 500 get fixed texts. Other codes fall back to the body, or to the enum name
        /// twice when the body is empty.
        /// </summary>
        private string GetErrorMessageForGetAllClashSets(System.Net.HttpStatusCode statusCode, string errorContent)
        {
            switch (statusCode)
            {
                case System.Net.HttpStatusCode.Unauthorized:
                    return "Missing or invalid authorization token.";
                case System.Net.HttpStatusCode.InternalServerError:
                    return "An error occurred while processing the request.";
                default:
                    return string.IsNullOrEmpty(errorContent) ? $"HTTP {statusCode}: {statusCode}" : errorContent;
            }
        }

        /// <summary>
        /// Same flow as GetAllClashSetsAsync, but against the completed-analysis route.
        /// </summary>
        public async Task<(List<ClashSetSummaryDto> ClashSetSummaries, bool Success)> GetCompletedAnalysisClashSetsAsync()
        {
            try
            {
                var endpoint = $"clash-sets/completed-analysis";

                var response = await ExecuteWithTokenRefreshAsync(async () =>
                {
                    var uriBuilder = new UriBuilder(new Uri(_httpClient.BaseAddress, endpoint));
                    var queryParameters = new Dictionary<string, string>();

                    uriBuilder.Query = string.Join("&", queryParameters.Select(kvp => $"{kvp.Key}={kvp.Value}"));
                    var requestUri = uriBuilder.ToString();

                    return await _httpClient.GetAsync(requestUri);
                });

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var clashSets = JsonConvert.DeserializeObject<List<ClashSetSummaryDto>>(responseContent);
                    
                    Logger.Info("Successfully retrieved {Count} clash sets with completed analysis", clashSets?.Count ?? 0);
                    // Sorted newest first by LastUpdated; a "null" body again gives (null, true).
                    return (clashSets?.OrderByDescending(c => c.LastUpdated).ToList(), true);
                }
                else
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    // As with the full list, the mapped message is only logged.
                    var errorMessage = GetErrorMessageForGetCompletedAnalysisClashSets(response.StatusCode, responseContent);
                    Logger.Warn("Failed to get clash sets with completed analysis. Status code: {StatusCode}, Error: {Error}",
                        response.StatusCode, errorMessage);
                    return (null, false);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error getting clash sets with completed analysis");
                return (null, false);
            }
        }
    }
}
