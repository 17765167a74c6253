/*
 * Wraps the server's REST endpoints for clash matrices, their rules, coordination model profiles,
 * matrix generation, materialization downloads, installation and publish reports, and a few chat
 * and count lookups. Request objects are serialized to JSON and sent through the shared GetAsync,
 * PostAsync and PostAsyncWithTimeoutAndCancellation helpers or through
 * ExecuteWithTokenRefreshAsync; response bodies are then deserialized. Most simple calls turn a
 * failure into false, null, an empty list or zero. The coordination setup calls instead pass
 * responses to ReadCoordinationResponseAsync, which throws InvalidOperationException with a
 * described message. Matrix generation is started by GenerateCoordinationProfileMatrixAsync and
 * then followed by ObserveCoordinationProfileMatrixAsync, which polls until the operation leaves
 * Pending or Running. The token wrapper reads _accessToken and _tokenExpirationTime and may
 * replace the shared _httpClient.
 */
using LorleVan.Shared.Models;
using LorleVan.Shared.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace IxlaZo.Shared

{
    public partial class ApiClient : IModelSourceMappingsApi, IPreparedMatrixClient
    {
        /// <summary>
        /// Returns a success flag and a user-facing message rather than throwing, so the caller
        /// gets a tuple for every outcome, including exceptions.
        /// </summary>
        public async Task<(bool success, string message)> DeleteUserSessionAsync(string sessionId)
        {
            try
            {
                // Construct the URL with the sessionId as a query parameter
                var baseUrl = ApiEndpoints.BaseUrl;
                // Relative Uri resolution keeps the base's last path segment only when the base
                // ends with a slash; without one, that segment is replaced by "ai/conversations".
                var url = new Uri(new Uri(baseUrl), "ai/conversations");
                var uriBuilder = new UriBuilder(url);
                // Assigning Query replaces any query string already on the URL, leaving sessionId
                // as the only parameter.
                uriBuilder.Query = "sessionId=" + sessionId;

                // The lambda builds the request from the same absolute URL string each time, so a
                // retry after a 401 sends an identical DELETE.
                var response = await ExecuteWithTokenRefreshAsync(async () =>
                {
                    return await _httpClient.DeleteAsync(uriBuilder.ToString());
                });

                if (response.IsSuccessStatusCode)
                {
                    return (true, "Session deleted successfully");
                }
                else
                {
                    return (false, "Failed to delete session");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the token refresh, becomes a false result
                // whose message carries the exception text.
                return (false, $"Error deleting session: {ex.Message}");
            }
        }

        //New methods for matrix designer
        public async Task<bool> AddRuleToMatrixAsync(string matrixId, ClashRuleCreateDto rule)
        {
            // Posts the serialized rule to the matrix's rules collection and reports only whether
            // the status was a success; the response body is not read and exceptions reach the
            // caller.
            var endpoint = $"clash-matrices/{matrixId}/rules";
            var content = new StringContent(JsonConvert.SerializeObject(rule), Encoding.UTF8, "application/json");


            var response = await this.PostAsync(endpoint, content);
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Sends the DELETE through the token wrapper, so an expired token is refreshed first and a
        /// 401 gets one retry.
        /// </summary>
        public async Task<bool> DeleteRuleFromMatrixAsync(string matrixId, string ruleId)
        {
            var endpoint = $"clash-matrices/{matrixId}/rules/{ruleId}";


            var response = await ExecuteWithTokenRefreshAsync(() => _httpClient.DeleteAsync(endpoint));
            return response.IsSuccessStatusCode;
        }
        /// <summary>
        /// Replaces an existing rule with a PUT; the result is only the success flag.
        /// </summary>
        public async Task<bool> UpdateRuleInMatrixAsync(string matrixId, string ruleId, ClashRuleCreateDto updatedRule)
        {
            var endpoint = $"clash-matrices/{matrixId}/rules/{ruleId}";


            // The body is built inside the lambda, so a retry after a 401 sends a new content
            // object instead of reusing the first one.
            var response = await ExecuteWithTokenRefreshAsync(() =>
                _httpClient.PutAsync(endpoint, BuildJsonContent(JsonConvert.SerializeObject(updatedRule))));
            return response.IsSuccessStatusCode;
        }
        /// <summary>
        /// Posts the whole matrix object to the collection endpoint; the created matrix is not read
        /// back, so the caller learns only success or failure.
        /// </summary>
        public async Task<bool> CreateMatrixAsync(ClashPriorityAssignmentMatrix matrix)
        {
            var endpoint = "clash-matrices";
            var content = new StringContent(JsonConvert.SerializeObject(matrix), Encoding.UTF8, "application/json");

            var response = await this.PostAsync(endpoint, content);
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Deletes a matrix through the token wrapper and reports only the success flag.
        /// </summary>
        public async Task<bool> DeleteMatrixAsync(string matrixId)
        {
            var endpoint = $"clash-matrices/{matrixId}";


            var response = await ExecuteWithTokenRefreshAsync(() => _httpClient.DeleteAsync(endpoint));
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Returns the deserialized matrix on success; a not-found response and any other failure
        /// status both come back as null, so callers cannot tell them apart.
        /// </summary>
        public async Task<ClashPriorityAssignmentMatrix> GetMatrixByIdAsync(string matrixId)
        {
            var endpoint = $"clash-matrices/{matrixId}";

            var response = await this.GetAsync(endpoint);
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<ClashPriorityAssignmentMatrix>(json);
            }
            return null;
        }

        /// <summary>
        /// Lists the matrices visible to the current user via the collection endpoint without a
        /// filter.
        /// </summary>
        public async Task<List<ClashPriorityAssignmentMatrix>> GetMatricesByUserAsync()
        {
            var endpoint = "clash-matrices";

            var response = await this.GetAsync(endpoint);
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<List<ClashPriorityAssignmentMatrix>>(json);
            }
            // Returns null on a failure status, unlike GetCoordinationModelProfilesAsync, which
            // returns an empty list.
            return null;
        }

        /// <summary>
        /// Yields an empty list both when the request fails and when the body deserializes to null,
        /// so callers never receive null.
        /// </summary>
        public async Task<List<CoordinationModelProfile>> GetCoordinationModelProfilesAsync()
        {
            var response = await GetAsync("coordination-model-profiles");
            if (!response.IsSuccessStatusCode) return new List<CoordinationModelProfile>();
            var json = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<List<CoordinationModelProfile>>(json) ?? new List<CoordinationModelProfile>();
        }

        /// <summary>
        /// The profile id is escaped as a path segment; a failure status gives null.
        /// </summary>
        public async Task<CoordinationModelProfile> GetCoordinationModelProfileAsync(string profileId)
        {
            var response = await GetAsync($"coordination-model-profiles/{Uri.EscapeDataString(profileId)}");
            return response.IsSuccessStatusCode
                ? JsonConvert.DeserializeObject<CoordinationModelProfile>(await response.Content.ReadAsStringAsync())
                : null;
        }

        /// <summary>
        /// Takes ownership of the response and disposes it before returning, so callers must read
        /// nothing from the response afterwards. On success it returns the raw body; otherwise it
        /// logs and throws with text built from the status code and body.
        /// </summary>
        private async Task<string> ReadCoordinationResponseAsync(HttpResponseMessage response)
        {
            using (response)
            {
                var body = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode) return body;
                // The body is read before the status check so the error description can include
                // the server's explanation.
                var message = CoordinationSetupFailure.Describe((int)response.StatusCode, body);
                Logger.Warn("Coordination setup request rejected: {Message}", message);
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// Creates a profile under the long-operation timeout and the caller's cancellation token,
        /// and turns a rejected request into InvalidOperationException.
        /// </summary>
        public async Task<CoordinationModelProfile> CreateCoordinationModelProfileAsync(
            CreateCoordinationModelProfileRequest request, CancellationToken cancellationToken)
        {
            var json = JsonConvert.SerializeObject(request);
            // The request is serialized once, and the factory wraps that same JSON string in a new
            // content object each time it is invoked.
            var response = await PostAsyncWithTimeoutAndCancellation(
                "coordination-model-profiles",
                () => BuildJsonContent(json),
                LongOperationTimeout,
                cancellationToken);
            var body = await ReadCoordinationResponseAsync(response);
            // A successful response whose body deserializes to null, such as the literal null, is
            // treated as a failure so callers always get a profile or an exception.
            return JsonConvert.DeserializeObject<CoordinationModelProfile>(body)
                   ?? throw new InvalidOperationException("The server returned no setup confirmation. Refresh before trying again.");
        }

        /// <summary>
        /// Asks the server to rescan an existing profile; the flow matches
        /// CreateCoordinationModelProfileAsync except that the request is serialized inside the
        /// content factory on every invocation.
        /// </summary>
        public async Task<CoordinationModelProfile> RescanCoordinationModelProfileAsync(
            string profileId, RescanCoordinationModelProfileRequest request, CancellationToken cancellationToken)
        {
            var endpoint = $"coordination-model-profiles/{Uri.EscapeDataString(profileId)}/rescan";
            var response = await PostAsyncWithTimeoutAndCancellation(
                endpoint,
                () => BuildJsonContent(JsonConvert.SerializeObject(request)),
                LongOperationTimeout,
                cancellationToken);
            var body = await ReadCoordinationResponseAsync(response);
            return JsonConvert.DeserializeObject<CoordinationModelProfile>(body)
                   ?? throw new InvalidOperationException("The server returned no setup confirmation. Refresh before trying again.");
        }

        /// <summary>
        /// Assigns a matrix to a profile with a PUT through the token wrapper, which has no timeout
        /// or cancellation, and applies the same throw-on-rejection and throw-on-null rules as the
        /// other setup calls.
        /// </summary>
        public async Task<CoordinationModelProfile> SetCoordinationProfileMatrixAsync(
            string profileId, SetCoordinationProfileMatrixRequest request)
        {
            var endpoint = $"coordination-model-profiles/{Uri.EscapeDataString(profileId)}/matrix";
            var response = await ExecuteWithTokenRefreshAsync(() =>
                _httpClient.PutAsync(endpoint, BuildJsonContent(JsonConvert.SerializeObject(request))));
            var body = await ReadCoordinationResponseAsync(response);
            return JsonConvert.DeserializeObject<CoordinationModelProfile>(body)
                   ?? throw new InvalidOperationException("The server returned no setup confirmation. Refresh before trying again.");
        }

        /// <summary>
        /// Starts matrix generation as a server-side operation and, unless the response carries no
        /// operation, waits for it through ObserveCoordinationProfileMatrixAsync. The returned
        /// profile has a default matrix, or an exception is thrown.
        /// </summary>
        public async Task<CoordinationModelProfile> GenerateCoordinationProfileMatrixAsync(
            string profileId,
            GenerateCoordinationProfileMatrixRequest request,
            CancellationToken cancellationToken,
            IProgress<MatrixGenerationOperation> progress = null)
        {
            // These assignments change the caller's request object, so sending the same object
            // again reuses the RequestId generated here.
            request.RunAsOperation = true;
            if (string.IsNullOrWhiteSpace(request.RequestId)) request.RequestId = Guid.NewGuid().ToString();

            var endpoint = $"coordination-model-profiles/{Uri.EscapeDataString(profileId)}/generate-matrix";
            var response = await PostAsyncWithTimeoutAndCancellation(
                endpoint, () => BuildJsonContent(JsonConvert.SerializeObject(request)), LongOperationTimeout, cancellationToken);
            int statusCode;
            string body;
            // The status and body are copied out and the response is disposed before parsing, so
            // the later branches work only from these two values.
            using (response)
            {
                statusCode = (int)response.StatusCode;
                body = await response.Content.ReadAsStringAsync();
            }

            JObject envelope = null;
            // A body that is empty or not a JSON object leaves envelope null instead of throwing
            // here; each branch below decides what a missing envelope means.
            try { envelope = JObject.Parse(body); } catch (JsonException) { }
            // Error statuses: a 409 whose envelope describes an operation that is still Pending or
            // Running is joined rather than treated as a failure. For example, 409 with a Running
            // operation is observed, while 409 with a Completed operation, or any 500, throws.
            if (statusCode >= 400)
            {
                var rejectedOperation = envelope?["operation"]?.ToObject<MatrixGenerationOperation>();
                if (statusCode != 409 || rejectedOperation == null
                    || (rejectedOperation.Status != MatrixGenerationOperationStatus.Pending
                        && rejectedOperation.Status != MatrixGenerationOperationStatus.Running))
                {
                    throw new InvalidOperationException(CoordinationSetupFailure.Describe(statusCode, body));
                }
                // No profile is passed in, so the result depends entirely on what polling fetches.
                return await ObserveCoordinationProfileMatrixAsync(
                    profileId, rejectedOperation, cancellationToken, progress, null);
            }

            // A success status needs a parseable envelope; with none, neither a profile nor an
            // operation can be read.
            if (envelope == null)
                throw new InvalidOperationException("The server returned an invalid matrix generation response.");

            var profile = envelope["profile"]?.ToObject<CoordinationModelProfile>();
            var operation = envelope["operation"]?.ToObject<MatrixGenerationOperation>();
            // Without an operation the response is taken as final and the profile is returned as
            // sent, which may be null if the envelope had no profile.
            if (operation == null) return profile;
            return await ObserveCoordinationProfileMatrixAsync(profileId, operation, cancellationToken, progress, profile);
        }

        /// <summary>
        /// Polls the profile every 1.5 seconds while the operation is Pending or Running, reporting
        /// each state to progress. It succeeds only when the final operation is Completed and the
        /// latest profile has a non-blank DefaultMatrixId; any other end state throws.
        /// </summary>
        public async Task<CoordinationModelProfile> ObserveCoordinationProfileMatrixAsync(
            string profileId,
            MatrixGenerationOperation operation,
            CancellationToken cancellationToken,
            IProgress<MatrixGenerationOperation> progress = null,
            CoordinationModelProfile profile = null)
        {
            // The starting state is reported before any delay, so progress observers see the
            // operation even when it is already finished.
            progress?.Report(operation);
            while (operation.Status == MatrixGenerationOperationStatus.Pending
                || operation.Status == MatrixGenerationOperationStatus.Running)
            {
                // Cancelling the token interrupts this delay with a cancellation exception, so
                // waiting stops within one poll interval.
                await Task.Delay(TimeSpan.FromSeconds(1.5), cancellationToken);
                var response = await GetAsync($"coordination-model-profiles/{Uri.EscapeDataString(profileId)}", cancellationToken);
                var body = await ReadCoordinationResponseAsync(response);
                // Each poll replaces both profile and operation, so the values passed in matter
                // only when the loop never runs.
                profile = JsonConvert.DeserializeObject<CoordinationModelProfile>(body);
                operation = profile?.MatrixGeneration;
                // A profile that no longer carries a generation record cannot show completion, so
                // polling stops with an error instead of looping forever.
                if (operation == null)
                    throw new InvalidOperationException("The server stopped reporting matrix generation progress. Refresh the setup before retrying.");
                progress?.Report(operation);
            }

            if (operation.Status == MatrixGenerationOperationStatus.Completed
                && profile != null && !string.IsNullOrWhiteSpace(profile.DefaultMatrixId))
                return profile;
            // The server's own message is preferred; otherwise ReviewRequired gets its own text
            // and every other outcome, including Completed without a default matrix, gets the
            // generic failure text.
            throw new InvalidOperationException(
                operation.Message
                ?? (operation.Status == MatrixGenerationOperationStatus.ReviewRequired
                    ? "The setup changed while the matrix was generated. Review it and try again."
                    : "Matrix generation failed. Review the setup and try again."));
        }

        /// <summary>
        /// Asks the server to cancel a specific generation operation by id; unlike the other setup
        /// calls, a null body is returned as null rather than thrown.
        /// </summary>
        public async Task<CoordinationModelProfile> CancelCoordinationProfileMatrixAsync(
            string profileId, string operationId, CancellationToken cancellationToken)
        {
            var endpoint = $"coordination-model-profiles/{Uri.EscapeDataString(profileId)}/matrix-generation/cancel";
            var response = await PostAsyncWithTimeoutAndCancellation(
                endpoint,
                () => BuildJsonContent(JsonConvert.SerializeObject(new CancelMatrixGenerationRequest { OperationId = operationId })),
                LongOperationTimeout, cancellationToken);
            var body = await ReadCoordinationResponseAsync(response);
            return JsonConvert.DeserializeObject<CoordinationModelProfile>(body);
        }

        /// <summary>
        /// Downloads the complete clash-test plan for a profile, page by page when the manifest
        /// endpoint exists, checking every page against the manifest before assembling the package.
        /// </summary>
        public async Task<CoordinationMaterializationPackage> GetCoordinationMaterializationAsync(
            string profileId,
            CancellationToken cancellationToken,
            IProgress<CoordinationMaterializationDownloadProgress> progress = null)
        {
            // Prefer the paged contract: never buffer the whole package
            // as one response. Servers without materialization support
            // (404/405) keep using the single-response endpoint.
            var manifestEndpoint = $"coordination-model-profiles/{Uri.EscapeDataString(profileId)}/materialization/manifest";
            // The using disposes the manifest response on every path, including the return and the
            // fall-through to the single-response endpoint.
            using (var manifestResponse = await GetAsync(manifestEndpoint, cancellationToken))
            {
                if (manifestResponse.IsSuccessStatusCode)
                {
                    var manifestJson = await manifestResponse.Content.ReadAsStringAsync();
                    var manifest = JsonConvert.DeserializeObject<CoordinationMaterializationManifest>(manifestJson);
                    // Structural checks: PageCount may be zero but not negative, PageSize must be
                    // positive, and there must be one hash per page; for example, PageCount 3
                    // needs exactly 3 entries in PageHashes.
                    if (manifest == null || manifest.PageCount < 0 || manifest.PageSize <= 0
                        || manifest.PageHashes == null || manifest.PageHashes.Count != manifest.PageCount)
                        throw new InvalidOperationException("The server returned an invalid materialization manifest.");
                    // A positive rules revision means the matrix has been generated at least once,
                    // so a missing generation id is taken to mean generation is still running.
                    if (manifest.MatrixRulesRevision > 0 && string.IsNullOrWhiteSpace(manifest.MatrixRuleGenerationId))
                        throw new InvalidOperationException("The matrix rule generation is not active yet. Wait for generation to finish, then refresh.");

                    // ClashTestCount is only a capacity hint here; a negative value makes the List
                    // constructor throw ArgumentOutOfRangeException.
                    var tests = new List<CoordinationClashTestDefinition>(manifest.ClashTestCount);
                    // The first report carries totals with zero received, so a progress bar can
                    // show its size before any page arrives.
                    progress?.Report(new CoordinationMaterializationDownloadProgress
                    {
                        PageCount = manifest.PageCount,
                        TestCount = manifest.ClashTestCount
                    });
                    // Pages are fetched strictly in order, one at a time, so the tests keep the
                    // server's order and only one page body is held at a time.
                    for (var pageIndex = 0; pageIndex < manifest.PageCount; pageIndex++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // The revision and definition hash from the manifest are sent with every
                        // page request and checked again in each page, so all pages must belong to
                        // the plan the manifest described.
                        var pageEndpoint = $"coordination-model-profiles/{Uri.EscapeDataString(profileId)}/materialization/pages/{pageIndex}" +
                                           $"?profileRevision={manifest.ProfileRevision}&definitionHash={Uri.EscapeDataString(manifest.DefinitionHash)}";
                        using (var pageResponse = await GetAsync(pageEndpoint, cancellationToken))
                        {
                            var pageBody = await ReadCoordinationResponseAsync(pageResponse);
                            var page = JsonConvert.DeserializeObject<CoordinationMaterializationPage>(pageBody);
                            // A page is rejected if its index, page count, revision or definition
                            // hash differ from the manifest, if its hash is not the one listed for
                            // that index, or if rehashing its tests locally gives a different
                            // value.
                            if (page == null || page.PageIndex != pageIndex || page.PageCount != manifest.PageCount
                                || page.ProfileRevision != manifest.ProfileRevision
                                || !string.Equals(page.DefinitionHash, manifest.DefinitionHash, StringComparison.Ordinal)
                                || !string.Equals(page.PageHash, manifest.PageHashes[pageIndex], StringComparison.Ordinal)
                                || !string.Equals(page.PageHash, MaterializationPageHash(page.ClashTests), StringComparison.Ordinal))
                            {
                                throw new InvalidOperationException("The coordination plan changed or a materialization page failed validation. Refresh before installing.");
                            }
                            // A page with a null test list contributes nothing; the final count
                            // check below still catches any shortfall.
                            tests.AddRange(page.ClashTests ?? new List<CoordinationClashTestDefinition>());
                            // PagesReceived is one-based: after pageIndex 1 of 3 it reports 2 of
                            // 3.
                            progress?.Report(new CoordinationMaterializationDownloadProgress
                            {
                                PagesReceived = pageIndex + 1,
                                PageCount = manifest.PageCount,
                                TestsReceived = tests.Count,
                                TestCount = manifest.ClashTestCount
                            });
                        }
                    }
                    // Per-page validation cannot show that the pages together hold every test, so
                    // the total is compared with the manifest count.
                    if (tests.Count != manifest.ClashTestCount)
                        throw new InvalidOperationException("The server returned an incomplete coordination plan. Refresh before installing.");
                    return new CoordinationMaterializationPackage
                    {
                        ProfileId = manifest.ProfileId,
                        ProfileRevision = manifest.ProfileRevision,
                        MatrixId = manifest.MatrixId,
                        MatrixUpdatedAt = manifest.MatrixUpdatedAt,
                        DefinitionHash = manifest.DefinitionHash,
                        SearchSets = manifest.SearchSets,
                        ClashTests = tests,
                        Warnings = manifest.Warnings,
                        SkippedRules = manifest.SkippedRules,
                        MatrixEndpointsAbsentFromModel = manifest.MatrixEndpointsAbsentFromModel,
                        ModelEndpointsAbsentFromMatrix = manifest.ModelEndpointsAbsentFromMatrix
                    };
                }
                // Only 404 and 405 fall back to the single-response endpoint; any other failure is
                // passed to ReadCoordinationResponseAsync, which throws with its description.
                if (manifestResponse.StatusCode != HttpStatusCode.NotFound
                    && manifestResponse.StatusCode != HttpStatusCode.MethodNotAllowed)
                {
                    await ReadCoordinationResponseAsync(manifestResponse);
                }
            }

            // Fallback path: the whole package arrives in one response with no page or hash
            // checks, and a body of null deserializes to a null result.
            var endpoint = $"coordination-model-profiles/{Uri.EscapeDataString(profileId)}/materialization";
            var response = await GetAsync(endpoint, cancellationToken);
            var body = await ReadCoordinationResponseAsync(response);
            return JsonConvert.DeserializeObject<CoordinationMaterializationPackage>(body);
        }

        /// <summary>
        /// Queries the server's rule-limit check with a fixed body naming two classes and returns
        /// null on any failure status.
        /// </summary>
        public async Task<ClashRulesLimitCheckResult> GetCoordinationMatrixCapacityAsync(CancellationToken cancellationToken)
        {
            var response = await PostAsyncWithTimeoutAndCancellation(
                "clash-matrices/check-limit",
                () => BuildJsonContent("{\"classCount\":2}"),
                LongOperationTimeout,
                cancellationToken);
            // No exception is thrown for a rejected check; callers must handle a null result.
            if (!response.IsSuccessStatusCode) return null;
            var json = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<ClashRulesLimitCheckResult>(json);
        }

        /// <summary>
        /// Serializes the tests to compact JSON, hashes the UTF-8 bytes with SHA-256 and renders
        /// the digest as 64 lowercase hex characters. A null list is hashed as an empty JSON array,
        /// so a page without tests compares against the hash of the text "[]".
        /// </summary>
        private static string MaterializationPageHash(IEnumerable<CoordinationClashTestDefinition> tests)
        {
            var json = JsonConvert.SerializeObject(tests ?? Enumerable.Empty<CoordinationClashTestDefinition>(), Formatting.None);
            // The comparison with the server's hash is ordinal, so casing and the exact serialized
            // form must both match.
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(json)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Reports the installation outcome for a profile and returns only whether the server
        /// accepted it.
        /// </summary>
        public async Task<bool> ReportCoordinationInstallationAsync(
            string profileId, CoordinationInstallationReportRequest request)
        {
            var endpoint = $"coordination-model-profiles/{Uri.EscapeDataString(profileId)}/installation";
            var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
            var response = await PostAsync(endpoint, content);
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Finalizes a publish operation for a clash set; a failure status gives null instead of an
        /// exception.
        /// </summary>
        public async Task<PublishFinalizeResponse> FinalizeCoordinationPublishAsync(
            string clashSetId, string publishOperationId)
        {
            var endpoint = $"clash-sets/{Uri.EscapeDataString(clashSetId)}/publish-finalize";
            var request = new PublishFinalizeRequest { PublishOperationId = publishOperationId };
            var response = await this.PostAsync(
                endpoint,
                new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"));
            return response.IsSuccessStatusCode
                ? JsonConvert.DeserializeObject<PublishFinalizeResponse>(await response.Content.ReadAsStringAsync())
                : null;
        }

        //Dependent matrices for a clash set
        public async Task<DependentMatricesResponse> GetDependentMatricesAsync(string clashSetId)
        {
            // A blank clash set id returns null without any request.
            if (string.IsNullOrWhiteSpace(clashSetId))
                return null;

            try
            {
                // Every failure, a bad status or an exception, is reduced to null, and only
                // exceptions are logged.
                var endpoint = $"clash-sets/{clashSetId}/dependent-matrices";
                var response = await GetAsync(endpoint);
                if (!response.IsSuccessStatusCode)
                    return null;

                var json = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<DependentMatricesResponse>(json);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "GetDependentMatricesAsync failed for {ClashSetId}", clashSetId);
                return null;
            }
        }

        /// <summary>
        /// Sends a PATCH through HttpRequestReplay inside the token wrapper; the JSON is serialized
        /// once, so a retry after a 401 reuses the same string, and no cancellation is possible.
        /// </summary>
        public async Task<bool> UpdateConversationMatrixAssignmentAsync(string sessionId, MatrixAssignmentUpdateDto updateDto)
        {
            var endpoint = $"ai/conversations/session/{sessionId}/matrix-assignment";
            var json = JsonConvert.SerializeObject(updateDto);

            var response = await ExecuteWithTokenRefreshAsync(() =>
                HttpRequestReplay.SendJsonAsync(_httpClient, new HttpMethod("PATCH"), endpoint, json, CancellationToken.None));
            return response.IsSuccessStatusCode;
        }

        /// <summary>
        /// Same pattern as the conversation update, but with PUT against the matrix metadata
        /// endpoint.
        /// </summary>
        public async Task<bool> UpdateMatrixMetadataAsync(string matrixId, ClashMatrixMetadataUpdateDto metadata)
        {
            var endpoint = $"clash-matrices/{matrixId}/metadata";
            var json = JsonConvert.SerializeObject(metadata);

            var response = await ExecuteWithTokenRefreshAsync(() =>
                HttpRequestReplay.SendJsonAsync(_httpClient, HttpMethod.Put, endpoint, json, CancellationToken.None));
            return response.IsSuccessStatusCode;
        }
        /// <summary>
        /// Accepts several response shapes and returns null on a failure status, on an unrecognized
        /// shape, or on any error while reading the fallback shapes.
        /// </summary>
        public async Task<List<ClashRule>> GetRulesForMatrixAsync(string matrixId)
        {
            var endpoint = $"clash-matrices/{matrixId}/rules/all";
            var response = await GetAsync(endpoint);

            if (!response.IsSuccessStatusCode)
                return null;

            var json = await response.Content.ReadAsStringAsync();

            // The first attempt expects a bare array; an object body raises
            // JsonSerializationException and moves to the fallback. Malformed JSON raises a reader
            // exception that this catch does not cover, so it reaches the caller.
            try
            {
                // Try multiple possible response formats

                // Format 1: Direct array of rules
                return JsonConvert.DeserializeObject<List<ClashRule>>(json);
            }
            catch (JsonSerializationException)
            {
                // The shapes are tried in order: rules, matrix.rules, then data.rules. For
                // example, {"data":{"rules":[...]}} matches only the third check.
                try
                {
                    // Format 2: Object with rules property
                    var token = JToken.Parse(json);

                    if (token.Type == JTokenType.Object)
                    {
                        var obj = (JObject)token;

                        // Check for rules property
                        if (obj["rules"] is JArray rulesArray)
                        {
                            return rulesArray.ToObject<List<ClashRule>>();
                        }

                        // Check for matrix.rules property
                        if (obj["matrix"]?["rules"] is JArray matrixRulesArray)
                        {
                            return matrixRulesArray.ToObject<List<ClashRule>>();
                        }

                        // Check for data.rules property
                        if (obj["data"]?["rules"] is JArray dataRulesArray)
                        {
                            return dataRulesArray.ToObject<List<ClashRule>>();
                        }
                    }

                    // An object with none of these properties, or a body that is not an object,
                    // yields null.
                    return null;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Logs a warning on a failure status and an error on an exception, and returns null in
        /// both cases.
        /// </summary>
        public async Task<MatrixUniqueClassesResponse> GetMatrixUniqueClassesAsync(string matrixId)
        {
            try
            {
                var endpoint = $"clash-matrices/{matrixId}/unique-classes";
                var response = await GetAsync(endpoint);

                if (!response.IsSuccessStatusCode)
                {
                    Logger.Warn("Failed to get unique classes for matrix {MatrixId}. Status code: {StatusCode}", matrixId, response.StatusCode);
                    return null;
                }

                var json = await response.Content.ReadAsStringAsync();

                return JsonConvert.DeserializeObject<MatrixUniqueClassesResponse>(json);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error getting unique classes for matrix {MatrixId}", matrixId);
                return null;
            }
        }
        /// <summary>
        /// Returns the server's suggestion list, or null on failure; a body of null also gives
        /// null.
        /// </summary>
        public async Task<List<string>> GetChatPromptSuggestionsAsync()
        {
            try
            {
                var response = await GetAsync("ai/chat-prompt-suggestions");

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<List<string>>(json);
                }
                else
                {
                    Logger.Warn("Failed to get chat prompt suggestions. Status code: {StatusCode}", response.StatusCode);
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error getting chat prompt suggestions");
                return null;
            }
        }

        // Check if token is expired or about to expire (within 5 minutes)
        private bool IsTokenExpired()
        {
            // Having no token at all counts as expired, so the first call triggers a refresh.
            if (string.IsNullOrEmpty(_accessToken))
                return true;

            // Add 5 minute buffer to refresh before expiry
            return DateTime.UtcNow.AddMinutes(5) >= _tokenExpirationTime;
        }

        // Enhanced method to ensure token is valid before API calls
        private async Task EnsureValidTokenAsync()
        {
            // Uses the parameterless refresh only when the five-minute window has been reached;
            // for example, with expiry at 12:00 UTC, a call at 11:56 refreshes, because 11:56 plus
            // 5 minutes is 12:01.
            if (IsTokenExpired())
            {
                await RefreshTokenAsync();
            }
        }

        // Checks token expiry proactively before each API call
        private async Task<HttpResponseMessage> ExecuteWithTokenRefreshAsync(Func<Task<HttpResponseMessage>> apiCall)
        {
            // At most two attempts are made on the normal path: one before and one after a 401. If
            // the refresh reports false, the original 401 response is returned to the caller
            // undisposed.
            try
            {
                // Check token expiry before making the call
                await EnsureValidTokenAsync();

                // Capture which token the request is about to use, so a refresh
                // that still lands between the call and the 401 below can be
                // recognised as the other request having beaten us to it.
                var attemptedAccessToken = _accessToken;
                // Callers pass a lambda rather than a response, so the same request can be rebuilt
                // and sent again after a refresh.
                var response = await apiCall();

                // Fallback: Still handle 401 in case token expired during the call
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Passing the token that was actually sent lets the refresh tell whether
                    // another request has already renewed it.
                    if (await RefreshTokenAsync(attemptedAccessToken))
                    {
                        // Retry the original API call with the new token
                        response.Dispose();
                        // The retried response is returned as-is, even when it is another 401.
                        response = await apiCall();
                    }
                }

                // Non-401 failures are returned to the caller, which decides how to report them.
                return response;
            }
            catch (ObjectDisposedException ex)
            {
                Logger.Error(ex, "HttpClient was disposed during API call");
                // This rebuilds the ordinary (non-publishing) client, puts back the current bearer
                // token, then makes one more attempt. A second ObjectDisposedException propagates.
                _httpClient = CreateHttpClient(publishing: false);
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                await EnsureValidTokenAsync();
                // This attempt does not go through the 401 handling above, so an unauthorized
                // response here is returned unchanged.
                return await apiCall();
            }
        }

        /// <summary>
        /// Returns zero both for a real count of zero and for any failure, so callers cannot tell
        /// them apart.
        /// </summary>
        public async Task<int> GetClashDataCountAsync(string creatorUserId)
        {
            try
            {
                var endpoint = $"clashdata/count/{creatorUserId}";
                var response = await GetAsync(endpoint);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var result = JsonConvert.DeserializeObject<ClashDataCountResponse>(json);
                    // A body that deserializes to null makes this access throw, and the catch
                    // below turns that into zero.
                    return result.Count;
                }
                else
                {
                    Logger.Warn("Failed to get clash data count. Status code: {StatusCode}", response.StatusCode);
                    // Failure statuses are only logged; zero is returned so counting never throws.
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error getting clash data count");
                return 0;
            }
        }
    }
}
