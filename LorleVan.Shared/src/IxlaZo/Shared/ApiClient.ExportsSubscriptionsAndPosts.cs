/*
 * Wraps the HTTP calls for clash exports, session reports, AI clash titles, entitlement checks,
 * conversation edits and general POST/GET helpers. Most public methods build a relative endpoint,
 * send it through ExecuteWithTokenRefreshAsync on the shared _httpClient, and turn failures into
 * null, false or an Error string instead of throwing. Exports and reports follow the same flow. A
 * start call returns either the finished file inline or a queued job; the caller then polls the
 * job's status and downloads the finished bytes, taking the filename from Content-Disposition.
 * Long POSTs use the separate _operationHttpClient with a per-call timeout and one resend after a
 * token refresh, so request bodies are first turned into content factories that can be rebuilt.
 */
using LorleVan.Shared.Entitlement;
using LorleVan.Shared.Services;
using IxlaZo.Shared.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxlaZo.Shared
{
    public partial class ApiClient : IModelSourceMappingsApi, IPreparedMatrixClient
    {
        /// <summary>
        /// Asks the server for a one-sentence AI title for a single clash.
        /// Returns null when no title came back or when the call fails.
        /// </summary>
        public async Task<string> AiRenameClashAsync(string clashSetId, string clashId)
        {
            // Blank ids return null before any request is made, so callers get the same answer for
            // bad input as for a failed call.
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(clashId))
                return null;

            var endpoint = $"clash-sets/{clashSetId}/clashes/{clashId}/ai-title";
            try
            {
                // The body is an empty JSON object ("{}"), so the server has no input beyond the
                // ids in the path. BuildJsonContent may gzip it, depending on
                // RequestCompressionEnabled.
                var response = await ExecuteWithTokenRefreshAsync(() => _httpClient.PostAsync(endpoint, BuildJsonContent("{}")));
                if (!response.IsSuccessStatusCode)
                {
                    Logger.Warn("AI rename failed for clash {ClashId} in set {ClashSetId}: {StatusCode}", clashId, clashSetId, response.StatusCode);
                    return null;
                }

                var content = await response.Content.ReadAsStringAsync();
                // JObject.Parse throws on a body that is not a JSON object. The catch below turns
                // that into null.
                var json = JObject.Parse(content);
                // A missing "title" key casts to null. A whitespace-only title is also mapped to
                // null, so callers only ever see a usable title or null.
                var title = (string)json["title"];
                return string.IsNullOrWhiteSpace(title) ? null : title;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "AI rename threw for clash {ClashId} in set {ClashSetId}", clashId, clashSetId);
                return null;
            }
        }

        /// <summary>
        /// Runs the clash export synchronously and returns the finished file.
        /// A 413 answer sets <see cref="ClashExportDownloadResult.TooLarge"/> so the
        /// caller can fall back to the background job (Start/Poll/DownloadExportJobAsync).
        /// The request body is the same <see cref="ClashExportRequestDto"/> the job path uses.
        /// </summary>
        public async Task<ClashExportDownloadResult> ExportClashesAsync(string clashSetId, ClashExportRequestDto exportRequest)
        {
            // The result object is always returned, never null. Callers tell the outcome apart by
            // checking TooLarge first, then Error, then Bytes.
            var result = new ClashExportDownloadResult();
            if (string.IsNullOrWhiteSpace(clashSetId) || exportRequest == null)
            {
                result.Error = "No clash set id for the export.";
                return result;
            }

            var endpoint = $"clash-sets/{clashSetId}/export";
            try
            {
                var response = await ExecuteWithTokenRefreshAsync(() =>
                {
                    // Content and message are built inside the lambda, so each invocation gets a
                    // new HttpRequestMessage. A message that has already been sent cannot be sent
                    // again.
                    var requestContent = new StringContent(JsonConvert.SerializeObject(exportRequest), Encoding.UTF8, "application/json");
                    var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
                    {
                        Content = requestContent
                    };
                    return _httpClient.SendAsync(request);
                });

                // The 413 branch comes before the generic failure check, so an oversized export is
                // reported as TooLarge rather than as a plain error.
                if (response.StatusCode == HttpStatusCode.RequestEntityTooLarge)
                {
                    result.TooLarge = true;
                    try
                    {
                        var tooLarge = JsonConvert.DeserializeObject<ClashExportSyncTooLargeResponseDto>(
                            await response.Content.ReadAsStringAsync());
                        // If the 413 body holds no message, Error stays null while TooLarge is
                        // still true. A 413 with an unreadable body ends the same way, because the
                        // parse failure is only logged.
                        result.Error = tooLarge?.Message;
                    }
                    catch (Exception parseEx)
                    {
                        Logger.Debug(parseEx, "413 body parse failed for set {ClashSetId}", clashSetId);
                    }
                    return result;
                }

                if (!response.IsSuccessStatusCode)
                {
                    // For other non-success codes, Error comes from the body's "error" key or from
                    // the generic status text. For example, a 500 with no such key gives "The
                    // export failed (500).".
                    result.Error = await ReadExportErrorAsync(response);
                    return result;
                }

                result.Bytes = await response.Content.ReadAsByteArrayAsync();
                result.FileName = ExtractContentDispositionFileName(response);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Sync export threw for set {ClashSetId}", clashSetId);
                // Transport failures and anything thrown while reading the body land here. Error
                // carries the exception message, and TooLarge stays false.
                result.Error = "The export request failed: " + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Queues a background clash export. Returns the queued job status,
        /// or <c>null</c> when the API rejects the request or cannot be reached.
        /// </summary>
        public async Task<ClashExportJobResponseDto> StartExportJobAsync(string clashSetId, ClashExportRequestDto exportRequest)
        {
            if (string.IsNullOrWhiteSpace(clashSetId) || exportRequest == null)
                return null;

            // Same request body as the synchronous export, posted to the async route. The reply is
            // the queued job description, not the file.
            var endpoint = $"clash-sets/{clashSetId}/export/async";
            try
            {
                var response = await ExecuteWithTokenRefreshAsync(() =>
                {
                    var requestContent = new StringContent(JsonConvert.SerializeObject(exportRequest), Encoding.UTF8, "application/json");
                    var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
                    {
                        Content = requestContent
                    };
                    return _httpClient.SendAsync(request);
                });

                if (!response.IsSuccessStatusCode)
                {
                    Logger.Warn("Async export start failed with {Status} for set {ClashSetId}", (int)response.StatusCode, clashSetId);
                    return null;
                }

                var content = await response.Content.ReadAsStringAsync();
                // The deserialized DTO is returned without checking its fields. A success body of
                // literal null would give a null job, which looks the same as a failed start.
                return JsonConvert.DeserializeObject<ClashExportJobResponseDto>(content);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Async export start threw for set {ClashSetId}", clashSetId);
                return null;
            }
        }

        /// <summary>Current status of a queued export job; <c>null</c> when the poll cannot be completed.</summary>
        public async Task<ClashExportJobResponseDto> GetExportJobStatusAsync(string clashSetId, string jobId)
        {
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(jobId))
                return null;

            var endpoint = $"clash-sets/{clashSetId}/export/{jobId}/status";
            try
            {
                var response = await ExecuteWithTokenRefreshAsync(() => _httpClient.GetAsync(endpoint));
                // Any non-success status returns null with no log entry, so a caller polling in a
                // loop cannot tell a 404 from a 500.
                if (!response.IsSuccessStatusCode)
                    return null;

                var content = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<ClashExportJobResponseDto>(content);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Export job status poll threw for job {JobId}", jobId);
                return null;
            }
        }

        /// <summary>Downloads the finished export and its server-supplied filename.</summary>
        public async Task<ClashExportDownloadResult> DownloadExportJobAsync(string clashSetId, string jobId)
        {
            var result = new ClashExportDownloadResult();
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(jobId))
            {
                result.Error = "No export job to download.";
                return result;
            }

            // The download uses the same clash set and job id as the status poll. Status and
            // download are separate GETs with no shared state in this class.
            var endpoint = $"clash-sets/{clashSetId}/export/{jobId}/download";
            try
            {
                var response = await ExecuteWithTokenRefreshAsync(() => _httpClient.GetAsync(endpoint));
                if (!response.IsSuccessStatusCode)
                {
                    result.Error = await ReadExportErrorAsync(response);
                    return result;
                }

                result.Bytes = await response.Content.ReadAsByteArrayAsync();
                // The filename may be null when the response carries no Content-Disposition
                // header. Bytes are still set in that case.
                result.FileName = ExtractContentDispositionFileName(response);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Export job download threw for job {JobId}", jobId);
                result.Error = "The export download failed: " + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Starts the coordination-session closing report for one session: <c>GET .../coordination-sessions/{sessionId}/report</c>.
        /// A JSON body is the queued background job (pair with
        /// <see cref="GetReportJobStatusAsync"/> and <see cref="DownloadReportJobAsync"/>) and any other
        /// body is the finished file returned inline; the shape is detected from the response's
        /// content type. Session-not-found and any failure come back as <see cref="SessionReportStartResult.Error"/>.
        /// </summary>
        public async Task<SessionReportStartResult> StartSessionReportAsync(string clashSetId, string sessionId, bool includeClashDetail)
        {
            var result = new SessionReportStartResult();
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(sessionId))
            {
                result.Error = "No session to report on.";
                return result;
            }

            // Detail is the default. Only when includeClashDetail is false is "?detail=false"
            // appended, so a true value sends no query string at all.
            var endpoint = $"clash-sets/{clashSetId}/coordination-sessions/{sessionId}/report" + (includeClashDetail ? string.Empty : "?detail=false");
            try
            {
                var response = await ExecuteWithTokenRefreshAsync(() => _httpClient.GetAsync(endpoint));

                if (!response.IsSuccessStatusCode)
                {
                    // A 404 gets a fixed session-not-found message instead of the body text. All
                    // other failures go through ReadExportErrorAsync.
                    result.Error = response.StatusCode == HttpStatusCode.NotFound
                        ? "The coordination session was not found in this clash set."
                        : await ReadExportErrorAsync(response);
                    return result;
                }

                // Content-Type decides the shape.
                var mediaType = response.Content?.Headers?.ContentType?.MediaType ?? string.Empty;
                // The check is a case-insensitive substring match, so "application/json" and
                // "application/problem+json" both count as a job reply. A missing Content-Type
                // becomes an empty string and is treated as an inline file.
                if (mediaType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var body = await response.Content.ReadAsStringAsync();
                    result.Job = JsonConvert.DeserializeObject<ClashExportJobResponseDto>(body);
                    // A JSON reply without a JobId still returns with Job set, but Error is filled
                    // in. Callers should check Error before polling.
                    if (result.Job == null || string.IsNullOrEmpty(result.Job.JobId))
                        result.Error = "The report job could not be started.";
                    return result;
                }

                // Reached for any non-JSON success body. Job stays null, and Bytes holds the
                // finished report.
                result.Bytes = await response.Content.ReadAsByteArrayAsync();
                result.FileName = ExtractContentDispositionFileName(response);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Session report request threw for session {SessionId}", sessionId);
                result.Error = "The report request failed: " + ex.Message;
                return result;
            }
        }

        /// <summary>Current status of a queued report job; <c>null</c> when the poll cannot be completed.</summary>
        public async Task<ClashExportJobResponseDto> GetReportJobStatusAsync(string clashSetId, string jobId)
        {
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(jobId))
                return null;

            // Report jobs are polled on a "report" route, separate from the "export" route used by
            // GetExportJobStatusAsync, even though both return the same DTO type.
            var endpoint = $"clash-sets/{clashSetId}/report/{jobId}/status";
            try
            {
                var response = await ExecuteWithTokenRefreshAsync(() => _httpClient.GetAsync(endpoint));
                if (!response.IsSuccessStatusCode)
                    return null;

                var content = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<ClashExportJobResponseDto>(content);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Report job status poll threw for job {JobId}", jobId);
                return null;
            }
        }

        /// <summary>Downloads the finished report and its server-supplied filename.</summary>
        public async Task<ClashExportDownloadResult> DownloadReportJobAsync(string clashSetId, string jobId)
        {
            var result = new ClashExportDownloadResult();
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(jobId))
            {
                result.Error = "No report job to download.";
                return result;
            }

            // Mirrors DownloadExportJobAsync, differing only in the route and the messages.
            var endpoint = $"clash-sets/{clashSetId}/report/{jobId}/download";
            try
            {
                var response = await ExecuteWithTokenRefreshAsync(() => _httpClient.GetAsync(endpoint));
                if (!response.IsSuccessStatusCode)
                {
                    result.Error = await ReadExportErrorAsync(response);
                    return result;
                }

                result.Bytes = await response.Content.ReadAsByteArrayAsync();
                result.FileName = ExtractContentDispositionFileName(response);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Report job download threw for job {JobId}", jobId);
                result.Error = "The report download failed: " + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Shared by the export, export-download, report-start and report-download paths, so every
        /// one of them reports failures with the "The export failed (code)." wording.
        /// </summary>
        private static async Task<string> ReadExportErrorAsync(HttpResponseMessage response)
        {
            // The API returns a JSON body with an "error" key on failure; fall
            // back to the raw status line if it isn't there.
            try
            {
                // Reads the body of the failed response. JObject.Parse throws on HTML or plain
                // text, and the empty catch then leads to the status-code message.
                var body = await response.Content.ReadAsStringAsync();
                var json = JObject.Parse(body);
                var message = (string)json["error"];
                if (!string.IsNullOrWhiteSpace(message)) return message;
            }
            catch (Exception) { /* fall through to the generic message */ }
            // The status is cast to int so the message shows the numeric code, for example 502
            // instead of BadGateway.
            return "The export failed (" + ((int)response.StatusCode) + ").";
        }

        private static string ExtractContentDispositionFileName(HttpResponseMessage response)
        {
            try
            {
                var disposition = response.Content?.Headers?.ContentDisposition;
                // The filename* form (FileNameStar) is preferred over the plain filename when both
                // are present.
                var name = disposition != null ? (disposition.FileNameStar ?? disposition.FileName) : null;
                // The plain filename parameter can keep its surrounding quotes, so they are
                // trimmed here. A blank name becomes null.
                return string.IsNullOrWhiteSpace(name) ? null : name.Trim('"');
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Unlike the resilient variant, this method has no timeout and no catch. Transport
        /// exceptions reach the caller, and only a non-success status is turned into a "no
        /// subscription" answer.
        /// </summary>
        public async Task<CheckSubscriptionResponse> CheckFeatureSubscription(FeatureName feature)
        {
            var request = new CheckSubscriptionRequest { FeatureName = feature };
            var json = JsonConvert.SerializeObject(request);
            // The serialized JSON string is captured, so each invocation of the lambda sends the
            // same body without serializing it again.
            var response = await ExecuteWithTokenRefreshAsync(() =>
                HttpRequestReplay.SendJsonAsync(_httpClient, HttpMethod.Post, "subscription/check", json, CancellationToken.None));

            if (response.IsSuccessStatusCode)
            {
                var responseContent = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<CheckSubscriptionResponse>(responseContent);
            }

            return new CheckSubscriptionResponse
            {
                HasValidSubscription = false,
                Message = "Failed to check subscription"
            };
        }

        /// <summary>
        /// Entitlement check with a hard time budget and classification that
        /// separates a deliberate server answer from a network failure, so the
        /// caller can fall back to the offline cache when the server is unreachable.
        /// </summary>
        public async Task<OnlineCheckResult> CheckFeatureSubscriptionResilient(FeatureName feature)
        {
            CheckSubscriptionRequest request;
            string json;
            try
            {
                request = new CheckSubscriptionRequest { FeatureName = feature };
                json = JsonConvert.SerializeObject(request);
                // The task is started but not awaited directly. CancellationToken.None means it is
                // never cancelled, even when the timeout wins.
                var checkTask = ExecuteWithTokenRefreshAsync(() =>
                    HttpRequestReplay.SendJsonAsync(_httpClient, HttpMethod.Post, "subscription/check", json, CancellationToken.None));

                // The call races a delay of EntitlementProbeTimeout. Whichever task finishes first
                // decides between using the answer and reporting Unreachable.
                var winner = await Task.WhenAny(checkTask, Task.Delay(EntitlementProbeTimeout));
                if (!ReferenceEquals(winner, checkTask))
                {
                    // A slow server is classified as Unreachable, the same as a network failure,
                    // so the caller's offline fallback applies.
                    Logger.Warn("Subscription check exceeded {Seconds}s; offline fallback will apply", EntitlementProbeTimeout.TotalSeconds);
                    // Observe the abandoned task so a late failure doesn't become unobserved.
                    checkTask.ContinueWith(t => { var _ = t.Exception; },
                        TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
                    // The abandoned request keeps running in the background. Any response it
                    // produces later is ignored.
                    return new OnlineCheckResult { Outcome = EntitlementOutcome.Unreachable };
                }

                // Awaiting the already-completed task gets its result, or rethrows its exception
                // into the filtered catch below.
                var response = await checkTask;
                var status = (int)response.StatusCode;
                var body = await response.Content.ReadAsStringAsync();
                // The status code and raw body are handed to OnlineCheckClassifier, which decides
                // the outcome. This method only adds the timeout and the exception mapping.
                var result = OnlineCheckClassifier.Classify(status, body);

                // Log any non-confirmed answer with a short preview of the body.
                if (result.Outcome != EntitlementOutcome.Confirmed)
                {
                    // Only the first 120 characters are logged. A 500-character body logs 120
                    // characters, and a 50-character body logs in full.
                    var preview = body == null ? "" : body.Substring(0, Math.Min(body.Length, 120));
                    Logger.Warn("Subscription check classified {Outcome} (HTTP {Status}): {Preview}", result.Outcome, status, preview);
                }

                return result;
            }
            catch (Exception ex) when (ex is HttpRequestException
                                       || ex is TaskCanceledException
                                       || ex is WebException
                                       || ex is System.Net.Sockets.SocketException)
            {
                Logger.Warn(ex, "Subscription check unreachable; offline fallback will apply");
                return new OnlineCheckResult { Outcome = EntitlementOutcome.Unreachable };
            }
        }

        private static HttpContent BuildJsonContent(string json)
        {
            // RequestCompressionEnabled decides the wire format. When it is off, the JSON is sent
            // as plain UTF-8 text; otherwise it is wrapped in GzipJsonContent.
            if (!RequestCompressionEnabled) return new StringContent(json, Encoding.UTF8, "application/json");
            return new GzipJsonContent(json);
        }

        public async Task<HttpResponseMessage> PostAsyncWithTimeout(string endpoint, HttpContent content, TimeSpan timeout)
        {
            try
            {
                // The token is checked before the body is buffered, so a failed token check throws
                // before the content is read.
                await EnsureValidTokenAsync();
                // The content is buffered into a factory so PostWithOperationTimeoutAsync can
                // build a fresh copy for its single resend after a 401.
                var contentFactory = await HttpRequestReplay.CreateBufferedContentFactoryAsync(content).ConfigureAwait(false);
                return await PostWithOperationTimeoutAsync(endpoint, contentFactory, timeout, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown, so callers still receive it.
                Logger.Error(ex, "Error in PostAsyncWithTimeout for endpoint {Endpoint}", endpoint);
                throw;
            }
        }
        
        public async Task<HttpResponseMessage> PostAsyncWithTimeoutAndCancellation(string endpoint, HttpContent content, TimeSpan timeout, CancellationToken cancellationToken)
        {
            try
            {
                // Same sequence as PostAsyncWithTimeout, with the caller's cancellation token
                // passed through.
                await EnsureValidTokenAsync();
                var contentFactory = await HttpRequestReplay.CreateBufferedContentFactoryAsync(content).ConfigureAwait(false);
                return await PostWithOperationTimeoutAsync(endpoint, contentFactory, timeout, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // OperationCanceledException, including its TaskCanceledException subtype, is
                // logged at Info instead of Error, so cancellations do not show up as failures.
                Logger.Info("Request was cancelled for endpoint {Endpoint}", endpoint);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error in PostAsyncWithTimeoutAndCancellation for endpoint {Endpoint}", endpoint);
                throw;
            }
        }

        /// <summary>
        /// This overload takes a ready-made content factory, so the body is not buffered again.
        /// </summary>
        private async Task<HttpResponseMessage> PostAsyncWithTimeoutAndCancellation(string endpoint, Func<HttpContent> contentFactory, TimeSpan timeout, CancellationToken cancellationToken)
        {
            await EnsureValidTokenAsync().ConfigureAwait(false);
            return await PostWithOperationTimeoutAsync(endpoint, contentFactory, timeout, cancellationToken).ConfigureAwait(false);
        }

        private async Task<HttpResponseMessage> PostWithOperationTimeoutAsync(string endpoint, Func<HttpContent> contentFactory, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Uses _operationHttpClient, not _httpClient. Both clients receive the same bearer
            // header from SetAuthorizationHeader.
            var baseUri = _operationHttpClient.BaseAddress;
            var endpointUri = new Uri(baseUri, endpoint);
            var endpointUrl = new UriBuilder(endpointUri).ToString();

            // The token is captured before sending, so RefreshTokenAsync receives the token this
            // attempt actually used.
            var attemptedAccessToken = _accessToken;
            var content = contentFactory();
            HttpResponseMessage response;
            try
            {
                response = await HttpClientTimeout.PostAsync(_operationHttpClient, endpointUrl, content, timeout, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Each content instance is disposed right after its send. A retry therefore needs
                // contentFactory to build a new one.
                content?.Dispose();
            }

            // Only a 401 leads to a retry. Any other status, success or not, is returned to the
            // caller as it is.
            if (response.StatusCode != HttpStatusCode.Unauthorized)
                return response;

            // If the refresh reports failure, the original 401 response is returned undisposed,
            // and the caller owns it.
            if (!await RefreshTokenAsync(attemptedAccessToken).ConfigureAwait(false))
                return response;

            // The failed response is disposed before the resend, because only the second response
            // is returned.
            response.Dispose();

            content = contentFactory();
            try
            {
                // At most one resend happens. A second 401 is returned without another refresh
                // attempt.
                return await HttpClientTimeout.PostAsync(_operationHttpClient, endpointUrl, content, timeout, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                content?.Dispose();
            }
        }
        private void SetAuthorizationHeader(string accessToken)
        {
            // A null or empty token clears the Authorization header instead of sending "Bearer "
            // with no value.
            var authHeader = string.IsNullOrEmpty(accessToken) 
                ? null 
                : new AuthenticationHeaderValue("Bearer", accessToken);
            _httpClient.DefaultRequestHeaders.Authorization = authHeader;
            // Both clients are updated together, so ordinary calls and long-running operation
            // calls always carry the same token.
            _operationHttpClient.DefaultRequestHeaders.Authorization = authHeader;
        }

        public async Task<HttpResponseMessage> PostAsync(string endpoint, HttpContent content)
        {
            // Buffering the body lets the private overload rebuild the content for both the
            // connection retry and any token-refresh replay.
            var contentFactory = await HttpRequestReplay.CreateBufferedContentFactoryAsync(content);
            return await PostAsync(endpoint, contentFactory);
        }

        private async Task<HttpResponseMessage> PostAsync(string endpoint, Func<HttpContent> contentFactory)
        {
            var uriBuilder = new UriBuilder(new Uri(_httpClient.BaseAddress, endpoint));
            // Any query string in the endpoint is dropped. For example, "jobs/run?x=1" is posted
            // to ".../jobs/run".
            uriBuilder.Query = string.Empty;
            var url = uriBuilder.ToString();

            return await ExecuteWithTokenRefreshAsync(async () =>
            {
                var ioeCaught = false;
                try
                {
                    // The first attempt. A HttpRequestException whose inner exception is an
                    // IOException, such as a connection closed mid-send, is caught for one retry;
                    // other exceptions propagate.
                    return await HttpRequestReplay.SendAsync(
                        _httpClient, HttpMethod.Post, url, contentFactory, CancellationToken.None);
                }
                catch (HttpRequestException httpEx) when (httpEx.InnerException is System.IO.IOException)
                {
                    ioeCaught = true;
                }

                if (ioeCaught)
                {
                    Logger.Warn("Connection closed during POST to {Endpoint}, attempting retry", endpoint);
                    try
                    {
                        // The single retry builds the body again from the same factory. A failure
                        // here is logged at Error and rethrown.
                        return await HttpRequestReplay.SendAsync(
                            _httpClient, HttpMethod.Post, url, contentFactory, CancellationToken.None);
                    }
                    catch (Exception retryEx)
                    {
                        Logger.Error(retryEx, "Retry failed for POST to {Endpoint}", endpoint);
                        throw;
                    }
                }

                // Reached only if the first attempt neither returned, threw, nor set ioeCaught.
                throw new InvalidOperationException("Unreachable");
            });
        }

        public async Task<HttpResponseMessage> PostJobCompleteEmailNotificationAsync(SendCompletedNotification sendCompletedNotification)
        {
            // Serialized once, outside the lambda, so any replay sends the same JSON body.
            var json = JsonConvert.SerializeObject(sendCompletedNotification);
            return await ExecuteWithTokenRefreshAsync(() =>
                HttpRequestReplay.SendJsonAsync(_httpClient, HttpMethod.Post, "sendtaskcompletedemail", json, CancellationToken.None));
        }

        private async Task<T> PostLoginAsync<T>(string endpoint, object content)
        {
            var json = JsonConvert.SerializeObject(content);
            // Sent directly on _httpClient without ExecuteWithTokenRefreshAsync.
            // EnsureSuccessStatusCode makes any non-success status throw HttpRequestException.
            var response = await _httpClient.PostAsync(endpoint, new StringContent(json, Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
            
            var responseContent = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(responseContent);
        }
        private async Task<T> PostAsync<T>(string endpoint, object content)
        {
            var baseUri = _httpClient.BaseAddress;
            var endpointUri = new Uri(baseUri, endpoint);
            var uriBuilder = new UriBuilder(endpointUri);
            var query = new Dictionary<string, string>();
            // The query is built from an empty dictionary, so the URL is sent with an empty query
            // string.
            uriBuilder.Query = string.Join("&", query.Select(kvp => $"{kvp.Key}={kvp.Value}"));
            var endpointUrl = uriBuilder.ToString();

            var json = JsonConvert.SerializeObject(content);
            // This call also bypasses the token-refresh wrapper. A 401 falls into the failure
            // branch below instead of being retried.
            var response = await _httpClient.PostAsync(endpointUrl, new StringContent(json, Encoding.UTF8, "application/json"));

            var contentString = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<T>(contentString);
            }
            else
            {
                // On failure, callers asking for a string get an empty string instead of null. Any
                // other T gets default, which is null for reference types and zero for numeric
                // ones.
                if (typeof(T) == typeof(string))
                    return (T)(object)string.Empty;

                return default(T);
            }
        }


        public async Task<HttpResponseMessage> GetAsync(string endpoint, CancellationToken cancellationToken = default)
        {
            // The cancellation token reaches HttpClient.GetAsync, so cancelling it stops the
            // request inside the refresh wrapper too.
            return await ExecuteWithTokenRefreshAsync(() => _httpClient.GetAsync(endpoint, cancellationToken));
        }

        public async Task<bool> SetConversationPinnedAsync(string sessionId, bool pinned)
        {
            // A blank session id returns false without calling the API.
            if (string.IsNullOrWhiteSpace(sessionId)) return false;
            var endpoint = $"ai/conversations/session/{sessionId}/pin";
            // The body is a small JSON object such as {"pinned":true}. It is serialized before the
            // try, so the same string is used if the send is replayed.
            var json = JsonConvert.SerializeObject(new { pinned = pinned });
            try
            {
                // PATCH is built with new HttpMethod("PATCH"), because HttpMethod has no built-in
                // PATCH property on every target framework.
                var response = await ExecuteWithTokenRefreshAsync(() => HttpRequestReplay.SendJsonAsync(_httpClient, new HttpMethod("PATCH"), endpoint, json, CancellationToken.None));
                // Any non-success status reports false. Callers cannot tell an unknown session
                // from a server error.
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Set conversation pin failed for session {SessionId}", sessionId);
                return false;
            }
        }

        public async Task<bool> RenameConversationAsync(string sessionId, string title)
        {
            // Both a blank session id and a blank title return false without a request, so a
            // conversation cannot be given an empty title.
            if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(title)) return false;
            var endpoint = $"ai/conversations/session/{sessionId}/title";
            var json = JsonConvert.SerializeObject(new { title = title });
            try
            {
                // Same PATCH pattern as SetConversationPinnedAsync, sent to the title route with a
                // body such as {"title":"Level 2 ducts"}.
                var response = await ExecuteWithTokenRefreshAsync(() => HttpRequestReplay.SendJsonAsync(_httpClient, new HttpMethod("PATCH"), endpoint, json, CancellationToken.None));
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Rename conversation threw for session {SessionId}", sessionId);
                // Exceptions are logged at Warn and reported as false, the same result as a
                // rejected request.
                return false;
            }
        }
    }
}
