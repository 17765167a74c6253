/*
 * Wraps several backend HTTP calls: detecting element sources for a clash set, enhancing a title
 * through the AI endpoint, polling clash set creation status, and reading AI conversations for a
 * session. Five of the six methods return a result paired with a success flag, turning non-success
 * status codes and caught exceptions into a null or empty result with false. The two status
 * methods let the caller's own cancellation propagate and treat any other cancellation as a
 * timeout. EnhanceTitleExAsync instead hands the raw response back, so its caller owns disposing
 * it.
 */
using IxlaZo.Shared.Models;
using LorleVan.Shared.Dtos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using LorleVan.Shared.Services;

namespace IxlaZo.Shared
{
    public partial class ApiClient : LorleVan.Shared.Services.IModelSourceMappingsApi, LorleVan.Shared.Services.IPreparedMatrixClient
    {
        private sealed partial class GzipJsonContent : HttpContent
        {
            /// <summary>
            /// Returning true with the compressed byte count lets the HTTP stack know the body size
            /// up front instead of discovering it from the stream.
            /// </summary>
            protected override bool TryComputeLength(out long length) { length = _compressed.Length; return true; }
        }

        public async Task<(ElementSourcesResponse Response, bool Success)> DetectElementSourcesAsync(string clashSetId, DetectElementSourcesRequest request)
        {
            try
            {
                var endpoint = string.Format("clash-sets/{0}/element-sources", clashSetId);
                var json = JsonConvert.SerializeObject(request);
                // The send is passed as a delegate so ExecuteWithTokenRefreshAsync decides when to
                // run it; each run reuses the same serialized json string, and
                // CancellationToken.None means nothing can cancel it from outside.
                using (var response = await ExecuteWithTokenRefreshAsync(() =>
                        HttpRequestReplay.SendJsonAsync(_httpClient, HttpMethod.Post, endpoint, json, CancellationToken.None)))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        var raw = await response.Content.ReadAsStringAsync();
                        // A body of JSON null deserializes to a null Response while Success is
                        // still true.
                        var parsed = JsonConvert.DeserializeObject<ElementSourcesResponse>(raw);
                        return (parsed, true);
                    }

                    Logger.Warn($"DetectElementSourcesAsync failed: {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception in DetectElementSourcesAsync");
            }

            // Reached both after a logged non-success status and after a caught exception.
            return (null, false);
        }

        // -------- AI Enhance Title (with cancellation signaling) --------
        // Calls POST ai/enhancetitle. A validation error (HTTP 400) flags the
        // cancellation and hands the response body on as its reason.
        public async Task<HttpResponseMessage> EnhanceTitleExAsync(
            string requestJson,
            CancellationToken cancellationToken,
            IxlaZo.Shared.Models.ShouldCancel shouldCancel)
        {
            // The content is supplied as a factory rather than an instance, so the helper builds
            // it when it sends; the ten-minute timeout applies on top of the caller's token.
            var response = await PostAsyncWithTimeoutAndCancellation(
                "ai/enhancetitle",
                () => new StringContent(requestJson, System.Text.Encoding.UTF8, "application/json"),
                TimeSpan.FromMinutes(10),
                cancellationToken);

            // 400 is the validation-error status code. Pull the body out and
            // flip the shouldCancel flag with it as the reason.
            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                var body = await response.Content.ReadAsStringAsync();
                shouldCancel.Value = true;
                shouldCancel.Reason = body;
            }

            // Every status, including 400 after flagging, is returned unchanged, and the caller
            // must dispose the response.
            return response;
        }

        public async Task<(OrchestrationStatus Status, bool Success)> GetClashSetCreationStatusAsync(
            string statusQueryGetUri,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // The status URI is used exactly as given, with no body or content type, and is
                // bounded by ClashPublishStatusTimeout.
                using (var response = await SendPublishOperationAsync(HttpMethod.Get, statusQueryGetUri, null, null, ClashPublishStatusTimeout, cancellationToken).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        var status = JsonConvert.DeserializeObject<OrchestrationStatus>(content);
                        return (status, true);
                    }

                    Logger.Warn("Failed to get clash set creation status. Status code: {StatusCode}", response.StatusCode);
                    return (null, false);
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Cancellation while the caller's token is not signaled is read as
                // ClashPublishStatusTimeout elapsing, so it returns a failure instead of throwing.
                Logger.Warn("Clash set creation status request timed out");
                return (null, false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation the caller asked for is rethrown rather than being folded into the
                // general handler below.
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error getting clash set creation status");
                return (null, false);
            }
        }

        /// <summary>
        /// Gets the creation status of a published clash set by its id.
        /// </summary>
        public async Task<(OrchestrationStatus Status, bool Success)> GetClashSetCreationStatusByClashSetIdAsync(
            string clashSetId,
            CancellationToken cancellationToken = default)
        {
            // A null, empty or whitespace id fails at once without sending any request.
            if (string.IsNullOrWhiteSpace(clashSetId))
                return (null, false);

            try
            {
                // The id is inserted into the path as given.
                var endpoint = $"clash-sets/{clashSetId}/creation-status";
                using (var response = await SendPublishOperationAsync(HttpMethod.Get, endpoint, null, null, ClashPublishStatusTimeout, cancellationToken).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        var status = JsonConvert.DeserializeObject<OrchestrationStatus>(content);
                        return (status, true);
                    }

                    Logger.Warn("Failed to get clash set creation status by id {ClashSetId}. Status code: {StatusCode}", clashSetId, response.StatusCode);
                    return (null, false);
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                Logger.Warn("Clash set creation status request timed out for {ClashSetId}", clashSetId);
                return (null, false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error getting clash set creation status by id {ClashSetId}", clashSetId);
                return (null, false);
            }
        }

        public async Task<(AIConversation Conversation, bool Success)> GetConversationBySessionAsync(string sessionId)
        {
            try
            {
                // The relative path is resolved against BaseUrl by standard Uri rules, so a base
                // whose path ends in a segment without a trailing slash has that segment replaced
                // rather than extended.
                var uri = new UriBuilder(new Uri(new Uri(ApiEndpoints.BaseUrl), "ai/conversations"));
                // With no sessionId the request carries no query string.
                if (!string.IsNullOrEmpty(sessionId))
                    uri.Query = $"sessionId={sessionId}";

                using (var response = await GetAsync(uri.ToString()))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        var conversations = JsonConvert.DeserializeObject<List<AIConversation>>(content);
                        // Picks the conversation with the most messages, counting null Messages as
                        // zero; the sort is stable, so with counts 2, 5, 5 the first of the two 5s
                        // wins.
                        var conversation = conversations?.OrderByDescending(c => c.Messages?.Count ?? 0).FirstOrDefault();
                        // An empty or null list yields a null conversation and therefore false.
                        return (conversation, conversation != null);
                    }
                    return (null, false);
                }
            }
            catch (Exception)
            {
                // Exceptions here are swallowed without logging.
                return (null, false);
            }
        }

        public async Task<(List<AIConversationSummary> Conversations, bool Success)> GetConversationSummariesAsync(string sessionId)
        {
            try
            {
                // Calls the same endpoint as GetConversationBySessionAsync but reads each item as
                // a summary.
                var uri = new UriBuilder(new Uri(new Uri(ApiEndpoints.BaseUrl), "ai/conversations"));
                if (!string.IsNullOrEmpty(sessionId))
                    uri.Query = $"sessionId={sessionId}";

                using (var response = await GetAsync(uri.ToString()))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        var summaries = JsonConvert.DeserializeObject<List<AIConversationSummary>>(content);
                        // The list is never null: a JSON null body becomes an empty list with
                        // success true.
                        return (summaries ?? new List<AIConversationSummary>(), true);
                    }
                    // An empty list also comes back on failure, so callers can tell it apart from
                    // an empty success only by the flag.
                    return (new List<AIConversationSummary>(), false);
                }
            }
            catch (Exception)
            {
                return (new List<AIConversationSummary>(), false);
            }
        }
    }
}
