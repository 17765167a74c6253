/*
 * Calls the clash-set service over HTTP for clash sets. It reads analyzed clashes, tag libraries,
 * matrix priority and status options, a stored context manifest and coordination sessions; it also
 * posts clash updates and reassigns an AI conversation session to a clash set. Most public methods
 * validate ids first, send through ExecuteWithTokenRefreshAsync or shared send helpers on
 * _httpClient, and deserialize JSON with Newtonsoft. They turn failures and caught exceptions into
 * a null result, a false flag or an error string instead of throwing. Private per-endpoint methods
 * map HTTP status codes to fixed messages and otherwise fall back to the response body.
 * ReadContextManifestPreparedAsync throws on failure, and StartUpdateClashSetPreparedAsync hands
 * the status code and any 202 job identifiers to PreparedUpdateResponsePolicy for classification.
 */
using Autodesk.Navisworks.Api.Clash;
using IxlaZo.Shared.Models;
using LorleVan.Shared.Models;
using LorleVan.Shared.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace IxlaZo.Shared
{
    public partial class ApiClient : LorleVan.Shared.Services.IModelSourceMappingsApi, LorleVan.Shared.Services.IPreparedMatrixClient
    {
        /// <summary>
        /// Maps a failed completed-analysis clash set request to a message: 401 and 500 get fixed
        /// text, and any other code returns the server body. When the body is null or empty it
        /// returns the status name twice, so a bare 404 gives "HTTP NotFound: NotFound".
        /// </summary>
        private string? GetErrorMessageForGetCompletedAnalysisClashSets(System.Net.HttpStatusCode statusCode, string? errorContent)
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
        /// Gets analyzed clashes for a specific ClashSet
        /// </summary>
        /// <param name="clashSetId">The ID of the ClashSet</param>
        /// <param name="includeUnanalyzed">If true, includes clashes that were not included in the last analysis run (default: false)</param>
        public async Task<(AnalyzedClashesResponse? Response, bool Success)> GetAnalyzedClashesForClashSetAsync(string clashSetId, bool includeUnanalyzed = false)
        {
            try
            {
                // The GUID parse result is discarded; it only gates the call. An id that fails
                // here returns (null, false) without contacting the server, so callers see the
                // same result as for a server failure.
                if (string.IsNullOrWhiteSpace(clashSetId) || !Guid.TryParse(clashSetId, out _))
                {
                    Logger.Error("Invalid ClashSetId format: {ClashSetId}", clashSetId);
                    return (null, false);
                }

                var endpoint = $"clash-sets/{clashSetId}/analyzed-clashes";
                // The URL and request are built inside the delegate, so each invocation by
                // ExecuteWithTokenRefreshAsync produces a fresh GET rather than reusing a sent
                // request.
                var response = await ExecuteWithTokenRefreshAsync(async () =>
                {
                    // The endpoint is relative and is resolved against BaseAddress with standard
                    // Uri rules, so the base path's trailing slash decides whether its last
                    // segment is kept.
                    var uriBuilder = new UriBuilder(new Uri(_httpClient.BaseAddress, endpoint));
                    var query = new Dictionary<string, string>();
                    if (includeUnanalyzed) query["includeUnanalyzed"] = "true";
                    // With includeUnanalyzed false the dictionary is empty and the query becomes
                    // an empty string; with true the query is exactly "includeUnanalyzed=true".
                    // Keys and values are joined without URL encoding.
                    uriBuilder.Query = string.Join("&", query.Select(kvp => $"{kvp.Key}={kvp.Value}"));
                    var fullUrl = uriBuilder.ToString();
                    return await _httpClient.GetAsync(fullUrl);
                });

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    // A JSON body of null deserializes to null; the log then reports 0 and the
                    // null response is still returned with Success true.
                    var analyzedClashesResponse = JsonConvert.DeserializeObject<AnalyzedClashesResponse>(json);
                    Logger.Info("Successfully retrieved {Count} analyzed clashes for ClashSet {ClashSetId}", 
                        analyzedClashesResponse?.TotalAnalyzedClashes ?? 0, clashSetId);
                    return (analyzedClashesResponse, true);
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    // The mapped message is only logged; the caller receives just (null, false)
                    // and cannot see the status code.
                    var errorMessage = GetErrorMessageForGetAnalyzedClashes(response.StatusCode, errorContent);
                    Logger.Warn("Failed to get analyzed clashes for ClashSet {ClashSetId}. Status code: {StatusCode}, Error: {Error}", 
                        clashSetId, response.StatusCode, errorMessage);
                    return (null, false);
                }
            }
            catch (Exception ex)
            {
                // Any exception, whether from transport, token handling or JSON parsing, is logged
                // and reported as (null, false).
                Logger.Error(ex, "Error getting analyzed clashes for ClashSet {ClashSetId}", clashSetId);
                return (null, false);
            }
        }

        /// <summary>
        /// Gets tag library for a specific ClashSet
        /// </summary>
        public async Task<(TagLibraryResponse? Response, bool Success)> GetClashSetTagsAsync(string clashSetId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(clashSetId) || !Guid.TryParse(clashSetId, out _))
                {
                    Logger.Error("Invalid ClashSetId format: {ClashSetId}", clashSetId);
                    return (null, false);
                }

                // Same request shape as the analyzed-clashes call, but with no optional
                // parameters, so the query dictionary below stays empty and no query string is
                // added.
                var endpoint = $"clash-sets/{clashSetId}/tags";
                var response = await ExecuteWithTokenRefreshAsync(async () =>
                {
                    var uriBuilder = new UriBuilder(new Uri(_httpClient.BaseAddress, endpoint));
                    var query = new Dictionary<string, string>();
                    uriBuilder.Query = string.Join("&", query.Select(kvp => $"{kvp.Key}={kvp.Value}"));
                    var fullUrl = uriBuilder.ToString();
                    return await _httpClient.GetAsync(fullUrl);
                });

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var tagLibraryResponse = JsonConvert.DeserializeObject<TagLibraryResponse>(json);
                    Logger.Info("Retrieved {Count} tags for ClashSet {ClashSetId}", 
                        tagLibraryResponse?.Tags?.Count ?? 0, clashSetId);
                    return (tagLibraryResponse, true);
                }
                else
                {
                    // Unlike the analyzed-clashes path, the raw error body is logged without
                    // passing through a status-code mapper.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    Logger.Warn("Failed to get tag library for ClashSet {ClashSetId}. Status code: {StatusCode}, Error: {Error}", 
                        clashSetId, response.StatusCode, errorContent);
                    return (null, false);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error getting tag library for ClashSet {ClashSetId}", clashSetId);
                return (null, false);
            }
        }

        /// <summary>
        /// Status-code mapper used by GetAnalyzedClashesForClashSetAsync; it covers 400, 401, 403,
        /// 404 and 500 with fixed text. It otherwise returns the body, or "HTTP X: X" with the
        /// status name when the body is empty.
        /// </summary>
        private string? GetErrorMessageForGetAnalyzedClashes(System.Net.HttpStatusCode statusCode, string? errorContent)
        {
            switch (statusCode)
            {
                case System.Net.HttpStatusCode.BadRequest:
                    return "Invalid ClashSetId format.";
                case System.Net.HttpStatusCode.Unauthorized:
                    return "Missing or invalid authorization token.";
                case System.Net.HttpStatusCode.Forbidden:
                    return "You are not authorized to view this ClashSet.";
                case System.Net.HttpStatusCode.NotFound:
                    return "ClashSet not found.";
                case System.Net.HttpStatusCode.InternalServerError:
                    return "An error occurred while processing the request.";
                default:
                    return string.IsNullOrEmpty(errorContent) ? $"HTTP {statusCode}: {statusCode}" : errorContent;
            }
        }

        /// <summary>
        /// Fetches all available priority options for a specific matrix.
        /// </summary>
        /// <param name="matrixId">The matrix ID</param>
        /// <returns>Successfully retrieved priority options</returns>
        /// <param name="activeOnly">When true, return only active priority options (default false)</param>
        public async Task<(PriorityOptionsResponse? priorityOptionsResponse, bool success)> GetMatrixPriorityOptionsAsync(string matrixId, bool activeOnly = false)
        {
            try
            {
                // The token is checked once up front here, instead of wrapping the request in
                // ExecuteWithTokenRefreshAsync as the clash-set reads do.
                await EnsureValidTokenAsync();
                // The doubled braces make the interpolated string contain a literal "{matrixId}",
                // which Replace then substitutes, so "abc" gives
                // "clash-matrices/abc/priority-options". The id is inserted unescaped, and a null
                // id removes the placeholder entirely, leaving an empty path segment.
                var endpoint = $"clash-matrices/{{matrixId}}/priority-options"
                    .Replace("{matrixId}", matrixId);
                // A bool formats as "True" or "False", so the query reads "?activeOnly=False" by
                // default.
                var url = endpoint + $"?activeOnly={activeOnly}";
                
                Logger?.Info($"Fetching priority options for matrix: {matrixId}, activeOnly: {activeOnly}");
                
                // The relative URL goes through the class's GetAsync helper rather than
                // _httpClient directly.
                var response = await GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var priorityOptionsResponse = JsonConvert.DeserializeObject<PriorityOptionsResponse>(json);
                    Logger?.Info($"Successfully retrieved {priorityOptionsResponse.PriorityOptions?.Count ?? 0} priority options for matrix {matrixId}");
                    return (priorityOptionsResponse, true);
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    // The mapped message is only logged; the caller gets (null, false).
                    var errorMessage = GetErrorMessageForGetPriorityOptions(response.StatusCode, errorContent);
                    Logger?.Error($"Failed to get priority options for matrix {matrixId}: {errorMessage}");
                    return (null, false);
                }
            }
            catch (Exception ex)
            {
                // Logger is null-checked with ?. throughout these two matrix methods, so a missing
                // logger does not turn a failure into a NullReferenceException from logging.
                Logger?.Error(ex, $"Exception getting priority options for matrix {matrixId}");
                return (null, false);
            }
        }

        /// <summary>
        /// Fetches all available status options for a specific matrix.
        /// </summary>
        /// <param name="matrixId">The matrix ID</param>
        /// <returns>Successfully retrieved status options</returns>
        public async Task<(StatusOptionsResponse? statusOptionsResponse, bool success)> GetMatrixStatusOptionsAsync(string matrixId, bool activeOnly = false)
        {
            try
            {
                // Same flow as GetMatrixPriorityOptionsAsync, but against the status-options route
                // and StatusOptionsResponse.
                await EnsureValidTokenAsync();
                var endpoint = $"clash-matrices/{{matrixId}}/status-options"
                    .Replace("{matrixId}", matrixId);
                // activeOnly is sent on every call, with "False" as the default, so the server
                // always receives the parameter explicitly.
                var url = endpoint + $"?activeOnly={activeOnly}";

                Logger?.Info($"Fetching status options for matrix: {matrixId}, activeOnly: {activeOnly}");
                
                var response = await GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var statusOptionsResponse = JsonConvert.DeserializeObject<StatusOptionsResponse>(json);
                    Logger?.Info($"Successfully retrieved {statusOptionsResponse.StatusOptions?.Count ?? 0} status options for matrix {matrixId}");
                    return (statusOptionsResponse, true);
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    // The message comes from the status-options mapper and is only logged.
                    var errorMessage = GetErrorMessageForGetStatusOptions(response.StatusCode, errorContent);
                    Logger?.Error($"Failed to get status options for matrix {matrixId}: {errorMessage}");
                    return (null, false);
                }
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, $"Exception getting status options for matrix {matrixId}");
                return (null, false);
            }
        }

        /// <summary>
        /// Maps priority-option failures; 401 is worded as an access problem for this matrix. The
        /// default case always prefixes "Unexpected error: ", so an empty body yields just that
        /// prefix, with no status-name fallback.
        /// </summary>
        private string GetErrorMessageForGetPriorityOptions(HttpStatusCode statusCode, string? errorContent)
        {
            switch (statusCode)
            {
                case HttpStatusCode.BadRequest:
                    return "Invalid matrix ID format.";
                case HttpStatusCode.Unauthorized:
                    return "You are not authorized to access this matrix.";
                case HttpStatusCode.NotFound:
                    return "Matrix not found.";
                case HttpStatusCode.InternalServerError:
                    return "Server error occurred while fetching priority options.";
                default:
                    return $"Unexpected error: {errorContent}";
            }
        }

        /// <summary>
        /// Same mapping as the priority-options mapper, differing only in the 500 wording.
        /// </summary>
        private string GetErrorMessageForGetStatusOptions(HttpStatusCode statusCode, string? errorContent)
        {
            switch (statusCode)
            {
                case HttpStatusCode.BadRequest:
                    return "Invalid matrix ID format.";
                case HttpStatusCode.Unauthorized:
                    return "You are not authorized to access this matrix.";
                case HttpStatusCode.NotFound:
                    return "Matrix not found.";
                case HttpStatusCode.InternalServerError:
                    return "Server error occurred while fetching status options.";
                default:
                    return $"Unexpected error: {errorContent}";
            }
        }

        /// <summary>
        /// Status-code mapper for NavClash updates; it is the only mapper here with a case for 409
        /// Conflict, which it words as a concurrent modification worth retrying.
        /// </summary>
        private string GetErrorMessageForUpdateNavClash(HttpStatusCode statusCode, string? errorContent)
        {
            switch (statusCode)
            {
                case HttpStatusCode.BadRequest:
                    return "Invalid input data or ID format.";
                case HttpStatusCode.Unauthorized:
                    return "Missing or invalid authorization token.";
                case HttpStatusCode.Forbidden:
                    return "User is not authorized to modify this ClashSet.";
                case HttpStatusCode.NotFound:
                    return "The specified ClashSet or NavClash was not found.";
                case HttpStatusCode.Conflict:
                    return "The ClashSet was modified by another process. Please retry.";
                case HttpStatusCode.InternalServerError:
                    return "An error occurred while processing the request.";
                default:
                    return string.IsNullOrEmpty(errorContent) ? $"HTTP {statusCode}: {statusCode}" : errorContent;
            }
        }

        /// <summary>
        /// Updates an existing ClashSet on the server with completed clashes
        /// </summary>
        /// <param name="clashSetId">The ID of the ClashSet to update</param>
        /// <param name="clashes">Collection of completed NavClash objects</param>
        /// <param name="sourceUnits">Source units of the clashes</param>
        /// <returns>Success flag and the server response or error message</returns>
        public async Task<(bool success, string? content)> UpdateClashSetClashesAsync(
            string clashSetId,
            List<NavClash> clashes,
            string? sourceUnits = null)
        {
            try
            {
                // Validation failures return a readable message in the content slot instead of
                // throwing, matching the error-string contract of the catch block.
                if (string.IsNullOrWhiteSpace(clashSetId) || !Guid.TryParse(clashSetId, out _))
                {
                    Logger.Warn("Invalid ClashSet ID format provided: {ClashSetId}", clashSetId);
                    return (false, "Invalid ClashSet ID format.");
                }

                // A null or empty list is rejected before serialization, so the server never
                // receives an update with no clashes from this overload.
                if (clashes == null || !clashes.Any())
                {
                    Logger.Warn("Clashes list cannot be null or empty");
                    return (false, "At least one clash must be provided.");
                }

                var dto = new UpdateClashSetClashesDto
                {
                    ClashSetId = clashSetId,
                    Clashes = clashes,
                    SourceUnits = sourceUnits
                };

                // JSON is serialized once; the factory below wraps the same string in new content
                // on each call, so every send attempt gets its own HttpContent.
                var json = JsonConvert.SerializeObject(dto);

                // This overload passes CancellationToken.None, so callers cannot cancel it and
                // only LongOperationTimeout bounds the wait.
                var response = await PostAsyncWithTimeoutAndCancellation(
                    "clash-sets/update-clashes",
                    () => BuildJsonContent(json),
                    LongOperationTimeout,
                    CancellationToken.None);

                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    Logger.Info("Successfully updated clash set {ClashSetId} with {ClashCount} clashes",
                        clashSetId, clashes.Count);
                    // Any success code, including 202, is treated alike here and returns the raw
                    // response body.
                    return (true, content);
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    // Failures return the mapped message as content, giving callers a readable
                    // reason alongside the false flag.
                    var errorMessage = GetErrorMessageForUpdateClashSetClashes(response.StatusCode, errorContent);
                    Logger.Warn("Failed to update clash set {ClashSetId}. Status code: {StatusCode}, Error: {Error}",
                        clashSetId, response.StatusCode, errorMessage);
                    return (false, errorMessage);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error updating clash set {ClashSetId}", clashSetId);
                // The exception message is folded into the returned string so callers can show it
                // without access to the log.
                return (false, $"An error occurred while updating the Clash Set: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the persisted prepared context manifest for an existing ClashSet
        /// under the bounded publish-status policy.
        /// </summary>
        public async Task<ContextManifest> ReadContextManifestPreparedAsync(
            string clashSetId, CancellationToken ct)
        {
            // clashSetId is neither validated nor escaped here; it is placed into the path as
            // given.
            var endpoint = $"clash-sets/{clashSetId}/context-manifest";
            // The using declaration disposes the response when the method returns, after the body
            // has been read. GET sends no body, so contentFactory is null, and the status-poll
            // timeout applies instead of LongOperationTimeout.
            using var response = await SendPublishOperationAsync(
                HttpMethod.Get,
                endpoint,
                contentFactory: null,
                configure: null,
                ClashPublishStatusTimeout,
                ct).ConfigureAwait(false);
            // A non-success status throws HttpRequestException to the caller, unlike the
            // tuple-returning methods above.
            response.EnsureSuccessStatusCode();

            var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var manifest = JsonConvert.DeserializeObject<ContextManifest>(raw);
            // A body that deserializes to null is turned into an InvalidOperationException, so a
            // returned manifest is never null.
            return manifest
                   ?? throw new InvalidOperationException(
                       "The existing context manifest could not be read.");
        }

        /// <summary>
        /// Starts a prepared clash set update and classifies the submission
        /// outcome.  The submission is never resent here.
        /// </summary>
        public async Task<PreparedUpdateStartOutcome> StartUpdateClashSetPreparedAsync(
            UpdateClashSetClashesDto dto,
            Guid requestKey,
            CancellationToken ct)
        {
            // Argument checks throw before any serialization or network call; an empty request key
            // is rejected because it cannot identify the submission.
            if (dto is null) throw new ArgumentNullException(nameof(dto));
            if (requestKey == Guid.Empty)
                throw new ArgumentException(
                    "A stable request key is required.", nameof(requestKey));
            // Cancellation is checked before the try block, so a token already cancelled on entry
            // throws to the caller instead of being classified as an unconfirmed outcome.
            ct.ThrowIfCancellationRequested();
            var json = JsonConvert.SerializeObject(dto);
            try
            {
                // The request body is built from the pre-serialized JSON through a factory, and
                // the call is bounded by LongOperationTimeout plus the caller's token.
                using var response = await SendPublishOperationAsync(
                    HttpMethod.Post,
                    "clash-sets/update-clashes",
                    () => BuildJsonContent(json),
                    null,
                    LongOperationTimeout,
                    ct).ConfigureAwait(false);

                // A complete failure response means the server rejected the submission.
                if (!response.IsSuccessStatusCode)
                {
                    // Failed responses are classified with only the status code, request key and
                    // clash set id, because a failure carries no job identifiers.
                    var failed = PreparedUpdateResponsePolicy.Classify(
                        (int)response.StatusCode,
                        requestKey,
                        dto.ClashSetId,
                        null,
                        null);
                    // SafeReadResponseContentAsync turns read errors into an empty string, so
                    // parsing the failure body cannot throw here.
                    string failedBody = await SafeReadResponseContentAsync(
                        response, "prepared clash set update error")
                        .ConfigureAwait(false);
                    // The parsed failure detail replaces whatever Error the classification set,
                    // keyed to the same request key.
                    failed.Error = ClashPublishFailureParser.Parse(
                        (int)response.StatusCode,
                        failedBody,
                        requestKey).FailureDetail;
                    return failed;
                }

                // Job identifiers are looked for only on 202; other success codes reach Classify
                // with null ids.
                HttpManagementPayload? payload = null;
                string content = null;
                if (response.StatusCode == HttpStatusCode.Accepted)
                {
                    try
                    {
                        content = await response.Content.ReadAsStringAsync()
                            .ConfigureAwait(false);
                        payload = JsonConvert.DeserializeObject<HttpManagementPayload>(content);
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        Logger.Warn(ex, "Prepared update accepted response could not be read");
                    }
                }

                // JobId is preferred and Id is the fallback, so either field in the accepted
                // payload can identify the background job.
                var outcome = PreparedUpdateResponsePolicy.Classify(
                    (int)response.StatusCode,
                    requestKey,
                    dto.ClashSetId,
                    payload?.JobId ?? payload?.Id,
                    payload?.StatusQueryGetUri);
                // When the policy marks the submission ambiguous, an explanatory error is attached
                // while the outcome is still returned normally.
                if (outcome.Submission.Ambiguous)
                    outcome.Error = "The cloud accepted the update but did not return usable job identifiers.";
                return outcome;
            }
            catch (Exception ex)
            {
                // Cancellation or transport failure can occur after the cloud
                // committed.  Never resend here.
                Logger.Warn(ex,
                    "Prepared update submission outcome is unconfirmed for {ClashSetId}",
                    dto.ClashSetId);
                // Status 0 stands for no response received; it is classified with no ids, and the
                // exception message is recorded as the error.
                var outcome = PreparedUpdateResponsePolicy.Classify(
                    0, requestKey, dto.ClashSetId, null, null);
                outcome.Error = "The cloud did not confirm the update outcome: " + ex.Message;
                return outcome;
            }
        }

        /// <summary>
        /// Extended overload of the same POST that adds caller cancellation and publish metadata on
        /// the DTO, and also returns the background-job payload from a 202.
        /// </summary>
        public async Task<(bool success, string? content, HttpManagementPayload? payload)> UpdateClashSetClashesAsync(
            string clashSetId,
            List<NavClash> clashes,
            CancellationToken cancellationToken,
            string? sourceUnits = null,
            string? groupUpdateMode = null,
            string? coordinationModelProfileId = null,
            long? coordinationModelProfileRevision = null,
            PublishSourceSummary publishSourceSummary = null,
            string publishOperationId = null,
            bool publishUnbound = false,
            ProjectlessModelSourceMappingSnapshot projectlessModelSourceMapping = null)
        {
            try
            {
                // Same id and clash-list validation as the shorter overload, with a null payload
                // in the third slot.
                if (string.IsNullOrWhiteSpace(clashSetId) || !Guid.TryParse(clashSetId, out _))
                {
                    Logger.Warn("Invalid ClashSet ID format provided: {ClashSetId}", clashSetId);
                    return (false, "Invalid ClashSet ID format.", null);
                }

                if (clashes == null || !clashes.Any())
                {
                    Logger.Warn("Clashes list cannot be null or empty");
                    return (false, "At least one clash must be provided.", null);
                }

                // Every optional argument is copied onto the DTO, including nulls and the false
                // default for publishUnbound, so the DTO mirrors this call exactly.
                var dto = new UpdateClashSetClashesDto
                {
                    ClashSetId = clashSetId,
                    Clashes = clashes,
                    SourceUnits = sourceUnits,
                    GroupUpdateMode = groupUpdateMode,
                    CoordinationModelProfileId = coordinationModelProfileId,
                    CoordinationModelProfileRevision = coordinationModelProfileRevision,
                    PublishSourceSummary = publishSourceSummary,
                    PublishOperationId = publishOperationId,
                    PublishUnbound = publishUnbound,
                    ProjectlessModelSourceMapping = projectlessModelSourceMapping
                };

                var json = JsonConvert.SerializeObject(dto);

                // Unlike the shorter overload, the caller's token reaches the POST, so
                // cancellation ends up in the OperationCanceledException catch below.
                var response = await PostAsyncWithTimeoutAndCancellation(
                    "clash-sets/update-clashes",
                    () => BuildJsonContent(json),
                    LongOperationTimeout,
                    cancellationToken);

                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    // A 202 means the server queued the update as background work, and the body is
                    // expected to describe that job.
                    var isBackground = response.StatusCode == System.Net.HttpStatusCode.Accepted;
                    HttpManagementPayload? payload = null;
                    if (isBackground)
                    {
                        try
                        {
                            var parsed = JsonConvert.DeserializeObject<HttpManagementPayload>(content);
                            // The payload is kept only when it has a StatusQueryGetUri; a 202
                            // without one yields a null payload, and the log then reports
                            // background=false.
                            if (parsed != null
                                && !string.IsNullOrEmpty(parsed.StatusQueryGetUri))
                                payload = parsed;
                        }
                        catch (Newtonsoft.Json.JsonException ex)
                        {
                            Logger.Warn("Failed to parse update-clashes 202 payload: {Error}. Response: {Response}", ex.Message, content);
                        }
                    }

                    Logger.Info("Successfully updated clash set {ClashSetId} with {ClashCount} clashes (background={IsBackground})",
                        clashSetId, clashes.Count, payload != null);

                    return (true, content, payload);
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    // The parse result is not checked; the failure parser receives whatever value
                    // TryParse leaves in parsedOperationId.
                    System.Guid.TryParse(publishOperationId, out var parsedOperationId);
                    // Failure text comes from ClashPublishFailureParser, not from the local
                    // status-code mapper used by the shorter overload.
                    var errorMessage = ClashPublishFailureParser
                        .Parse((int)response.StatusCode, errorContent, parsedOperationId)
                        .FailureDetail;
                    Logger.Warn("Failed to update clash set {ClashSetId}. Status code: {StatusCode}, Error: {Error}",
                        clashSetId, response.StatusCode, errorMessage);
                    return (false, errorMessage, null);
                }
            }
            catch (OperationCanceledException)
            {
                Logger.Info("Update clash set operation was cancelled for {ClashSetId}", clashSetId);
                return (false, "Operation was cancelled.", null);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error updating clash set {ClashSetId}", clashSetId);
                // Other exceptions are logged as errors, and their message is returned with a null
                // payload.
                return (false, $"An error occurred while updating the Clash Set: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Safely reads response content, handling cases where the connection is closed early.
        /// For background operations (202 Accepted), the server may close the connection
        /// before the client finishes reading. This is expected behavior.
        /// </summary>
        private async Task<string> SafeReadResponseContentAsync(HttpResponseMessage response, string operationName)
        {
            // Callers always get a string: null content, a mid-read socket close and any other
            // read error all return an empty string.
            try
            {
                if (response.Content == null)
                {
                    return string.Empty;
                }

                return await response.Content.ReadAsStringAsync();
            }
            catch (HttpRequestException httpEx) when (httpEx.InnerException is IOException)
            {
                // The socket closure while draining the body is not treated as an error.
                Logger.Info("Connection closed early while reading response content for {Operation}. " +
                    "This is normal for HTTP 202 responses.", operationName);
                return string.Empty;
            }
            catch (Exception ex)
            {
                Logger.Warn("Error reading response content for {Operation}: {Error}", operationName, ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Status-code mapper for the shorter UpdateClashSetClashesAsync overload, with fixed text
        /// for 400, 401, 403, 404 and 500. It otherwise returns the body, or "HTTP X: X" with the
        /// status name when the body is empty.
        /// </summary>
        private string GetErrorMessageForUpdateClashSetClashes(HttpStatusCode statusCode, string? errorContent)
        {
            switch (statusCode)
            {
                case System.Net.HttpStatusCode.BadRequest:
                    return "Invalid input data or ID format.";
                case System.Net.HttpStatusCode.Unauthorized:
                    return "Missing or invalid authorization token.";
                case System.Net.HttpStatusCode.Forbidden:
                    return "You are not authorized to update this ClashSet.";
                case System.Net.HttpStatusCode.NotFound:
                    return "The specified ClashSet was not found.";
                case System.Net.HttpStatusCode.InternalServerError:
                    return "An error occurred while processing the request.";
                default:
                    return string.IsNullOrEmpty(errorContent) ? $"HTTP {statusCode}: {statusCode}" : errorContent;
            }
        }

        /// <summary>
        /// Updates an existing AI Conversation Session's ClashSetId by Session ID.
        /// This allows associating an existing AI conversation session with a ClashSet.
        /// </summary>
        /// <param name="sessionId">The ID of the AIConversationSession (the SessionId field)</param>
        /// <param name="clashSetId">The ClashSetId to assign to the session (can be null to clear)</param>
        /// <returns>Updated AIConversation response</returns>
        public async Task<(AIConversation? AIConversation, bool Success, string? Error)> UpdateAIConversationClashSetIdAsync(
            string sessionId,
            string? clashSetId)
        {
            // Validation happens outside the try block and returns an error tuple, so no request
            // is made for a non-GUID session id.
            if (string.IsNullOrWhiteSpace(sessionId) || !Guid.TryParse(sessionId, out _))
            {
                Logger.Warn("Invalid Session ID format provided: {SessionId}", sessionId);
                return (null, false, "Invalid Session ID format.");
            }

            var dto = new UpdateAIConversationClashSetIdDto
            {
                ClashSetId = clashSetId
            };

            // Serialized once, before the send, so the same JSON string is handed to the request
            // helper on every invocation of the delegate.
            var json = JsonConvert.SerializeObject(dto);
            var endpoint = $"ai/conversations/session/{sessionId}/clashset-assignment";

            try
            {
                // PATCH is built from its method name and sent through
                // HttpRequestReplay.SendJsonAsync inside the token-refresh wrapper, with no
                // cancellation.
                var response = await ExecuteWithTokenRefreshAsync(() =>
                    HttpRequestReplay.SendJsonAsync(
                        _httpClient,
                        new HttpMethod("PATCH"),
                        endpoint,
                        json,
                        CancellationToken.None));

                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var aiConversation = JsonConvert.DeserializeObject<AIConversation>(content);
                    Logger.Info("Successfully updated ClashSetId for AI Conversation Session ID: {SessionId}", sessionId);
                    return (aiConversation, true, null);
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    Logger.Warn("Failed to update ClashSetId for AI Conversation Session ID: {SessionId}. Status code: {StatusCode}, Error: {Error}",
                        sessionId, response.StatusCode, errorContent);
                    // The error slot carries the server body, or "HTTP X: X" with the status name
                    // when the body is empty.
                    return (null, false, string.IsNullOrEmpty(errorContent) ? $"HTTP {response.StatusCode}: {response.StatusCode}" : errorContent);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error updating ClashSetId for AI Conversation Session ID: {SessionId}", sessionId);
                // Exceptions return only their message as the error, with a null conversation.
                return (null, false, ex.Message);
            }
        }

        /// <summary>Gets the active coordination session of a ClashSet, or null.</summary>
        public async Task<CoordinationSessionDto?> GetActiveCoordinationSessionAsync(string clashSetId)
        {
            // Only blank ids are rejected here, with no GUID check; they return null without a
            // request.
            if (string.IsNullOrWhiteSpace(clashSetId))
                return null;

            try
            {
                var endpoint = $"clash-sets/{clashSetId}/coordination-sessions/active";
                // The relative endpoint is resolved by _httpClient against its BaseAddress.
                var response = await ExecuteWithTokenRefreshAsync(() =>
                    _httpClient.GetAsync(endpoint));
                // 204 counts as success, so this check must precede the failure branch; it returns
                // null quietly for "no active session", while real failures log a warning.
                if (response.StatusCode == HttpStatusCode.NoContent)
                    return null;
                if (!response.IsSuccessStatusCode)
                {
                    Logger.Warn(
                        "Get active coordination session failed for set {ClashSetId}. Status code: {StatusCode}",
                        clashSetId,
                        response.StatusCode);
                    return null;
                }

                var json = await response.Content.ReadAsStringAsync();
                // Deserialization of an empty or null body also yields null, which matches the
                // no-session result.
                return JsonConvert.DeserializeObject<CoordinationSessionDto>(json);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Get active coordination session threw for set {ClashSetId}", clashSetId);
                return null;
            }
        }

        /// <summary>Gets a coordination session of a ClashSet by its ID, or null.</summary>
        public async Task<CoordinationSessionDto?> GetCoordinationSessionAsync(
            string clashSetId, string sessionId)
        {
            // Both ids must be non-blank; otherwise null is returned without a request.
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(sessionId))
                return null;

            try
            {
                var endpoint = $"clash-sets/{clashSetId}/coordination-sessions/{sessionId}";
                var response = await ExecuteWithTokenRefreshAsync(() =>
                    _httpClient.GetAsync(endpoint));
                // Every non-success code, 404 included, returns null with a warning, so callers
                // cannot tell "not found" from a server error.
                if (!response.IsSuccessStatusCode)
                {
                    Logger.Warn(
                        "Get coordination session {SessionId} failed for set {ClashSetId}. Status code: {StatusCode}",
                        sessionId,
                        clashSetId,
                        response.StatusCode);
                    return null;
                }

                var json = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<CoordinationSessionDto>(json);
            }
            catch (Exception ex)
            {
                // Exceptions are logged at warning level and mapped to the same null result as a
                // failed status.
                Logger.Warn(ex, "Get coordination session {SessionId} threw for set {ClashSetId}",
                    sessionId, clashSetId);
                return null;
            }
        }
    }
}
