/*
 * Sends this client's clash-set requests over the shared HttpClient: content-extension manifests
 * and tiles, group sync, group viewpoint uploads, per-clash workflow edits and one bulk edit. It
 * also handles sign-out, token refresh and expired sessions. Most requests are built inside a
 * delegate passed to ExecuteWithTokenRefreshAsync. Failures are logged and returned as false,
 * null, an empty list or a blank result instead of being thrown, although four group methods
 * rethrow cancellation. Auth state lives in the token fields, the persisted refresh-token store
 * and Global's user fields, and ClearSessionState wipes all of it for both logout and a rejected
 * refresh.
 */
using LorleVan.Shared.Services;
using IxlaZo.Shared;
using IxlaZo.Shared.Models;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace IxlaZo.Shared
{
    public partial class ApiClient : LorleVan.Shared.Services.IModelSourceMappingsApi, LorleVan.Shared.Services.IPreparedMatrixClient
    {
        // Content extension manifest upload. Best-effort: a failed upload reports false.
        public async System.Threading.Tasks.Task<bool> UploadContextManifestAsync(
            string clashSetId,
            LorleVan.Shared.Models.ContextManifest manifest,
            System.Threading.CancellationToken ct)
        {
            // A blank set id or a null manifest returns false before any request is made, and
            // nothing is logged.
            if (string.IsNullOrWhiteSpace(clashSetId) || manifest == null)
                return false;

            var endpoint = $"clash-sets/{clashSetId}/context-manifest";

            try
            {
                // The manifest is serialized once, outside the delegate; only the StringContent is
                // rebuilt each time the delegate runs.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(manifest);
                var response = await ExecuteWithTokenRefreshAsync(async () =>
                {
                    // Each invocation of the delegate builds its own StringContent instead of
                    // reusing one instance across sends.
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    return await _httpClient.PostAsync(endpoint, content, ct);
                });
                // 204 already falls inside IsSuccessStatusCode, so any 2xx counts as uploaded;
                // 3xx, 4xx and 5xx are logged with their status and give false.
                if (response.StatusCode == System.Net.HttpStatusCode.NoContent || response.IsSuccessStatusCode)
                    return true;
                Logger?.Warn("Context manifest upload failed for set {ClashSetId}: {Status}",
                    clashSetId, response.StatusCode);
                return false;
            }
            catch (Exception ex)
            {
                // This catch also takes OperationCanceledException, so cancelling ct yields false
                // here rather than an exception, unlike the group methods further down.
                Logger?.Warn(ex, "Context manifest upload threw for set {ClashSetId}", clashSetId);
                return false;
            }
        }

        // Removes one content-extension tile (clash-sets/{clashSetId}/context/{tileKey}).
        public async System.Threading.Tasks.Task<bool> DeleteContextTileAsync(
            string clashSetId,
            string tileKey,
            System.Threading.CancellationToken ct)
        {
            // Both ids must be non-blank; otherwise false comes back without a request.
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(tileKey))
                return false;

            var endpoint = $"clash-sets/{clashSetId}/context/{tileKey}";

            try
            {
                // Only the status matters; the DELETE response body is never read.
                var response = await ExecuteWithTokenRefreshAsync(async () =>
                    await _httpClient.DeleteAsync(endpoint, ct));
                // As with the manifest upload, any 2xx including 204 counts as deleted; other
                // statuses are logged and give false.
                if (response.StatusCode == System.Net.HttpStatusCode.NoContent || response.IsSuccessStatusCode)
                    return true;
                Logger?.Warn("Context tile delete failed for {TileKey} in set {ClashSetId}: {Status}",
                    tileKey, clashSetId, response.StatusCode);
                return false;
            }
            catch (Exception ex)
            {
                // Cancellation is swallowed here too: it is logged as a warning and reported as
                // false.
                Logger?.Warn(ex, "Context tile delete threw for {TileKey} in set {ClashSetId}", tileKey, clashSetId);
                return false;
            }
        }


        // Group status sync: fetches the groups still waiting to be synced. Any failure
        // yields an empty list; cancellation is rethrown.
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<LorleVan.Shared.Services.PendingGroupSyncDto>>
            GetPendingGroupSyncAsync(string clashSetId, System.Threading.CancellationToken ct)
        {
            // A new list is created on every call, so the empty list returned on failure is never
            // shared between callers.
            var empty = new System.Collections.Generic.List<LorleVan.Shared.Services.PendingGroupSyncDto>();
            if (string.IsNullOrWhiteSpace(clashSetId))
                return empty;

            var endpoint = $"clash-sets/{clashSetId}/groups/pending-sync";

            try
            {
                var response = await ExecuteWithTokenRefreshAsync(async () =>
                {
                    // new Uri(BaseAddress, endpoint) follows standard relative-URI resolution: if
                    // the base ends in a slash the endpoint goes under it, otherwise the base's
                    // last segment is replaced. A null BaseAddress throws here and ends in the
                    // general catch with an empty list.
                    return await _httpClient.GetAsync(new UriBuilder(new Uri(_httpClient.BaseAddress, endpoint)).ToString(), ct);
                });
                if (!response.IsSuccessStatusCode)
                {
                    // On a non-2xx the body is read through a helper only for the log line, and
                    // then the empty list is returned.
                    var body = await SafeReadResponseContentAsync(response, "pending group sync");
                    Logger?.Warn("Pending group sync fetch failed for set {ClashSetId}: {Status} {Body}",
                        clashSetId, response.StatusCode, body);
                    return empty;
                }

                var json = await response.Content.ReadAsStringAsync();
                // A body of JSON null deserializes to null, which the ?? turns into the empty
                // list; malformed JSON throws and ends in the general catch.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<LorleVan.Shared.Services.PendingGroupSyncDto>>(json)
                       ?? empty;
            }
            catch (OperationCanceledException)
            {
                // Cancelling ct propagates to the caller instead of becoming an empty list. So
                // does an HttpClient timeout, because its TaskCanceledException derives from
                // OperationCanceledException.
                throw;
            }
            catch (Exception ex)
            {
                Logger?.Warn(ex, "Pending group sync fetch threw for set {ClashSetId}", clashSetId);
                return empty;
            }
        }

        // Group status sync: posts a sync report for the clash set. Returns whether the
        // server accepted it; cancellation is rethrown.
        public async System.Threading.Tasks.Task<bool> ReportGroupSyncAsync(
            string clashSetId,
            LorleVan.Shared.Services.GroupSyncReportRequestDto report,
            System.Threading.CancellationToken ct)
        {
            // A null report or a blank set id returns false without logging.
            if (string.IsNullOrWhiteSpace(clashSetId) || report == null)
                return false;

            var endpoint = $"clash-sets/{clashSetId}/groups/sync-report";

            try
            {
                // The report is serialized once; only the send runs again if the delegate is
                // invoked again.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(report);
                var response = await ExecuteWithTokenRefreshAsync(() =>
                {
                    // This delegate isn't async; it hands back the Task from SendJsonAsync
                    // directly.
                    return LorleVan.Shared.Services.HttpRequestReplay.SendJsonAsync(_httpClient, System.Net.Http.HttpMethod.Post, endpoint, json, ct);
                });

                // A non-2xx returns false with no log entry, unlike the pending fetch above, which
                // logs the status and body.
                return response.IsSuccessStatusCode;
            }
            catch (OperationCanceledException)
            {
                // As in the fetch, cancellation escapes to the caller, while every other exception
                // becomes false.
                throw;
            }
            catch (Exception ex)
            {
                Logger?.Warn(ex, "Report group sync threw for set {ClashSetId}", clashSetId);
                return false;
            }
        }

        // Group viewpoint image: uploads a group's viewpoint PNG. Only a 204 response
        // counts as success.
        public async Task<bool> UploadGroupViewpointAsync(string clashSetId, string groupId, byte[] pngBytes, CancellationToken ct)
        {
            // Both ids and a non-empty byte array are required; an empty PNG returns false without
            // a request.
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(groupId)) return false;
            if (pngBytes == null || pngBytes.Length == 0) return false;

            var endpoint = $"clash-sets/{clashSetId}/groups/{groupId}/viewpoint-group";

            try
            {
                var response = await ExecuteWithTokenRefreshAsync(async () =>
                {
                    // The using disposes the multipart body, and the file part added to it, once
                    // the awaited post completes. Each invocation of the delegate therefore builds
                    // and disposes its own body.
                    using (var content = new MultipartFormDataContent())
                    {
                        var fileContent = new ByteArrayContent(pngBytes);
                        // The content type is set explicitly because ByteArrayContent carries no
                        // Content-Type header by default.
                        fileContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                        // The part goes under the form field file, with a fixed filename that is
                        // the same for every group.
                        content.Add(fileContent, "file", "group-viewpoint.png");
                        return await _httpClient.PostAsync(endpoint, content, ct);
                    }
                });

                // Only 204 counts as success: a 200 or 201 is reported as false, and no status is
                // logged on that path.
                return response.StatusCode == HttpStatusCode.NoContent;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Logger?.Warn(ex, "Group viewpoint upload threw for group {GroupId} in set {ClashSetId}", groupId, clashSetId);
                return false;
            }
        }

        // Group viewpoint model: uploads a group's viewpoint as a binary glTF (.glb).
        // Only a 204 response counts as success; a failed upload reports false.
        public async System.Threading.Tasks.Task<bool> UploadGroupViewpointModelAsync(string clashSetId, string groupId, byte[] glbBytes, System.Threading.CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(groupId)) return false;
            // A null or empty model is rejected before any request is made.
            if (glbBytes == null || glbBytes.Length == 0) return false;

            var endpoint = $"clash-sets/{clashSetId}/groups/{groupId}/viewpoint-group-model";

            try
            {
                var response = await ExecuteWithTokenRefreshAsync(async () =>
                {
                    using (var content = new MultipartFormDataContent())
                    {
                        var fileContent = new ByteArrayContent(glbBytes);
                        // model/gltf-binary is the registered media type for .glb content.
                        fileContent.Headers.ContentType = new MediaTypeHeaderValue("model/gltf-binary");
                        content.Add(fileContent, "file", "group-viewpoint.glb");
                        return await _httpClient.PostAsync(endpoint, content, ct);
                    }
                });

                // The same 204-only rule as the PNG upload applies; any other status, including
                // other 2xx codes, returns false without a log entry.
                return response.StatusCode == HttpStatusCode.NoContent;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Logger?.Warn(ex, "Group viewpoint model upload threw for group {GroupId} in set {ClashSetId}", groupId, clashSetId);
                return false;
            }
        }

        /// <summary>
        /// Logs the user out: POSTs the refresh token to /users/logout, then clears
        /// all auth state. Clearing in a finally block means a network failure cannot
        /// leave the user signed in.
        /// </summary>
        public async Task LogoutAsync()
        {
            Logger.Info("Attempting to logout user");

            HttpResponseMessage httpResponse = null;
            try
            {
                // The body is built from _refreshToken before the finally block wipes it; a null
                // token is still posted, serialized as JSON null.
                var body = new StringContent(
                    JsonConvert.SerializeObject(new RefreshTokenDto { RefreshToken = _refreshToken }),
                    Encoding.UTF8,
                    "application/json");
                // This post goes straight to _httpClient, not through
                // ExecuteWithTokenRefreshAsync, and it takes no cancellation token.
                httpResponse = await _httpClient.PostAsync("users/logout", body);
            }
            catch (Exception ex)
            {
                // Network/transport failure: the local state is still cleared below.
                Logger.Error(ex, "Error during logout");
            }
            finally
            {
                // This runs whether the post succeeded, returned an error status or threw, so
                // local sign-out never waits on the server's answer.
                ClearSessionState();
                Logger.Info("User session cleared");
            }

            // A non-success status is neither logged nor surfaced; the method returns normally
            // with the session already cleared.
            if (httpResponse != null && httpResponse.IsSuccessStatusCode)
            {
                // The body is read and discarded; only the success log line depends on it.
                await httpResponse.Content.ReadAsStringAsync();

                Logger.Info("Logout successful");
            }
        }

        /// <summary>
        /// Raised when the server has invalidated the whole session
        /// (refresh token rejected). Subscribers route the user back to login.
        /// </summary>
        public event Action SessionExpired;

        /// <summary>
        /// Start-of-session silent revival attempt: loads the persisted refresh token
        /// and refreshes once. Returns true if a new access token was issued.
        /// </summary>
        public async Task<bool> TryRefreshSessionAsync()
        {
            var storedRefresh = LorleVan.Shared.Security.RefreshTokenStore.Load();
            // If nothing is persisted, _refreshToken is left untouched and no request is made.
            if (string.IsNullOrWhiteSpace(storedRefresh))
                return false;
            // The stored token must replace the in-memory one first, because RefreshTokenAsync
            // takes its snapshot from _refreshToken.
            _refreshToken = storedRefresh;
            return await RefreshTokenAsync();
        }

        // rejectedAccessToken: a refresh triggered by an Unauthorized response passes
        // that response's bearer to the coordinator.
        private async Task<bool> RefreshTokenAsync(string rejectedAccessToken = null)
        {
            // Both tokens are captured before the coordinator runs. The getters give the
            // coordinator the live fields at any later moment, while the core delegate always
            // refreshes with this captured refresh token.
            var observedRefreshToken = _refreshToken;
            // A caller reacting to an Unauthorized response passes the bearer that was rejected;
            // without one, the current _accessToken stands in.
            var observedAccessToken = rejectedAccessToken ?? _accessToken;
            return await _refreshTokenCoordinator
                .RunAsync(observedRefreshToken, observedAccessToken,
                    () => _refreshToken, () => _accessToken,
                    () => RefreshTokenCoreAsync(observedRefreshToken))
                .ConfigureAwait(false);
        }

        private async Task<bool> RefreshTokenCoreAsync(string refreshToken)
        {
            Logger.Debug("Attempting to refresh token");

            try
            {
                var dto = new RefreshTokenDto { RefreshToken = refreshToken };
                var json = JsonConvert.SerializeObject(dto);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                // The request goes directly through _httpClient rather than through
                // ExecuteWithTokenRefreshAsync, and it has no cancellation token.
                var response = await _httpClient.PostAsync("auth/refresh", content);

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var loginResponse = JsonConvert.DeserializeObject<LoginResponseDto>(responseContent);

                    // Whatever the body deserialized to is passed on; the success log and true
                    // follow only if ApplyLoginResponse returns without throwing.
                    ApplyLoginResponse(loginResponse);

                    Logger.Debug("Token refreshed successfully");
                    return true;
                }

                // Only 401 and 403 end the session. Any other non-2xx, such as 429 or 500, leaves
                // the tokens in place and returns false.
                if (response.StatusCode == HttpStatusCode.Unauthorized
                    || response.StatusCode == HttpStatusCode.Forbidden)
                {
                    // The session has ended server-side. Clear local auth state so
                    // every caller stops re-sending a dead token, then tell the host
                    // app to send the user back to login.
                    Logger.Warn($"Refresh rejected ({(int)response.StatusCode}) — the session has ended");
                    // This clears state and raises SessionExpired synchronously inside this try.
                    // An exception from a subscriber lands in the catch below and is logged as a
                    // transient failure, with the state already cleared.
                    HandleSessionExpired();
                    return false;
                }

                // Transient failure: keep local auth state intact and report failure.
                Logger.Warn($"Refresh failed transiently ({(int)response.StatusCode}) — keeping the session");
                return false;
            }
            catch (Exception ex)
            {
                // Network drop is as transient as a 5xx – keep the user signed in.
                Logger.Error(ex, "Token refresh failed transiently; keeping the recoverable session");
                // Any exception, including one from deserializing the body or from
                // ApplyLoginResponse, returns false without clearing local state.
                return false;
            }
        }

        /// <summary>
        /// Drops the dead session and notifies the host app.
        /// </summary>
        private void HandleSessionExpired()
        {
            // State is cleared before subscribers run, so a handler that reads Global.IsLoggedIn
            // or the tokens sees the signed-out values.
            ClearSessionState();

            Logger.Info("Session ended server-side; signed out. The user must sign in again.");

            // Copying the delegate to a local before the null check stops a concurrent unsubscribe
            // from nulling it between the test and the call.
            var handler = SessionExpired;
            if (handler != null)
                handler();
        }

        /// <summary>
        /// Wipes all authentication and cached-session state. Shared by the explicit
        /// logout path and the expired-session path.
        /// </summary>
        private void ClearSessionState()
        {
            _accessToken = null;
            _refreshToken = null;
            // The expiry is set to the current moment instead of keeping the old token's value, so
            // the stored expiry is already in the past.
            _tokenExpirationTime = DateTime.UtcNow;
            SetAuthorizationHeader(null);

            // Remove the persisted refresh token too, or the next start-of-session
            // silent revival would resurrect a logged-out session.
            try { LorleVan.Shared.Security.RefreshTokenStore.Clear(); }
            catch (Exception ex) { Logger.Warn(ex, "Could not remove the persisted refresh token while clearing the session"); }

            // Global's user fields go back to empty strings and zero counts, and both session
            // flags go to false, whichever path cleared the session.
            Global.UserId = string.Empty;
            Global.UserFullName = string.Empty;
            Global.UserClashDataLimit = 0.00;
            Global.UserClashDataCount = 0.00;
            Global.IsOfflineSession = false;
            Global.IsLoggedIn = false;
        }

        /// <summary>
        /// Ensures the token is valid, then returns the current access token
        /// (null when no valid token could be obtained).
        /// </summary>
        public async Task<string> GetValidAccessTokenAsync()
        {
            // The field is read after EnsureValidTokenAsync finishes, whatever it achieved; after
            // a rejected refresh it has been cleared to null.
            await EnsureValidTokenAsync();
            return _accessToken;
        }

        /// <summary>
        /// Downloads the cloud-stored viewpoint PNG image for a clash. Returns null
        /// on a non-success response or any failure.
        /// </summary>
        public async Task<byte[]> DownloadClashViewpointPngAsync(string clashSetId, string clashGuid)
        {
            try
            {
                // Unlike the other methods here, the ids aren't checked locally and the call
                // accepts no cancellation token.
                var endpoint = $"clash-sets/{clashSetId}/clashes/{clashGuid}/viewpoint";
                var response = await ExecuteWithTokenRefreshAsync(() => _httpClient.GetAsync(endpoint));
                // Any non-2xx, including 404, gives null without a log entry; only exceptions are
                // logged.
                if (!response.IsSuccessStatusCode) return null;
                return await response.Content.ReadAsByteArrayAsync();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Viewpoint download failed for {clashGuid}", clashGuid);
                return null;
            }
        }

        // Recommended status for one clash.
        public async System.Threading.Tasks.Task<MatchedRuleResult> SetRecommendedStatusAsync(string clashSetId, string clashId, string statusId)
        {
            // The guard returns the same blank MatchedRuleResult as the catch, so callers can't
            // tell a rejected argument from a thrown failure.
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(clashId))
                return new MatchedRuleResult();

            var endpoint = $"clash-sets/{clashSetId}/clashes/{clashId}/recommended-status";
            // The body has a single property, recommendedStatus; a null statusId is sent as JSON
            // null.
            string json = JsonConvert.SerializeObject(new { recommendedStatus = statusId });
            try
            {
                // CancellationToken.None means the caller can't cancel these per-clash workflow
                // edits.
                var response = await ExecuteWithTokenRefreshAsync(() =>
                    LorleVan.Shared.Services.HttpRequestReplay.SendJsonAsync(_httpClient, new HttpMethod("PATCH"), endpoint, json, CancellationToken.None));
                // A 2xx whose body fails to deserialize throws out of ParseWorkflowMutationAsync
                // into the catch below. The caller then gets a blank result even though the server
                // reported success.
                return await ParseWorkflowMutationAsync(response);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Set recommended status threw for clash {ClashId} in set {ClashSetId}", clashId, clashSetId);
                return new MatchedRuleResult();
            }
        }

        // Records a clash's closed / open state. Returns true on any 2xx; false on a
        // network error or non-2xx.
        public async System.Threading.Tasks.Task<bool> SetClashClosedAsync(
            string clashSetId,
            string clashId,
            bool isClosed)
        {
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(clashId)) return false;

            var endpoint = $"clash-sets/{clashSetId}/clashes/{clashId}/closed";
            // The anonymous member name produces the JSON property isClosed with a boolean value.
            string json = JsonConvert.SerializeObject(new { isClosed });
            try
            {
                var response = await ExecuteWithTokenRefreshAsync(() =>
                    LorleVan.Shared.Services.HttpRequestReplay.SendJsonAsync(_httpClient, new HttpMethod("PATCH"), endpoint, json, CancellationToken.None));
                // Only the status is used; the response body is never read.
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Set clash closed threw for clash {ClashId} in set {ClashSetId}", clashId, clashSetId);
                return false;
            }
        }

        // Reads a workflow PATCH response into a MatchedRuleResult: due date,
        // recommendations (retired statuses skipped) and matched-rule markers.
        private static async System.Threading.Tasks.Task<MatchedRuleResult> ParseWorkflowMutationAsync(HttpResponseMessage response)
        {
            // A non-2xx returns here with only Success set to false; the due date and
            // recommendations stay unset.
            var result = new MatchedRuleResult { Success = response.IsSuccessStatusCode };
            if (!result.Success) return result;

            var body = await response.Content.ReadAsStringAsync();

            DateTimeOffset? due;
            // The parser reads the due date from the raw body, not from the deserialized object,
            // so DueDateKnown and DueDate are filled even when the body deserializes to null.
            result.DueDateKnown = IxlaZo.Shared.Assistant.MatchedRuleResponseParser
                .TryParseDueDate(body, out due);
            result.DueDate = due;

            // Malformed JSON throws here and propagates to the calling method's catch.
            var hydrated = JsonConvert.DeserializeObject<HydratedNavClash>(body);
            if (hydrated == null) return result;

            // A recommended status is copied only when IsRetired returns false for its id and
            // name. A retired one leaves RecommendedStatus unset, while priority and contact below
            // have no such filter.
            if (hydrated.RecommendedStatus != null &&
                !IxlaZo.Shared.Assistant.WorkflowStatusPolicy.IsRetired(hydrated.RecommendedStatus.Id, hydrated.RecommendedStatus.Name))
            {
                result.RecommendedStatus = new IxlaZo.Shared.Assistant.WorkflowOptionDto
                {
                    Id = hydrated.RecommendedStatus.Id,
                    Name = hydrated.RecommendedStatus.Name,
                    Color = hydrated.RecommendedStatus.Color
                };
            }
            if (hydrated.RecommendedPriority != null)
            {
                result.RecommendedPriority = new IxlaZo.Shared.Assistant.WorkflowOptionDto
                {
                    Id = hydrated.RecommendedPriority.Id,
                    Name = hydrated.RecommendedPriority.Name,
                    Color = hydrated.RecommendedPriority.Color
                };
            }
            if (hydrated.RecommendedContact != null)
            {
                result.RecommendedContact = new IxlaZo.Shared.Assistant.ContactOptionDto
                {
                    Id = hydrated.RecommendedContact.Id,
                    Name = hydrated.RecommendedContact.Name,
                    Email = hydrated.RecommendedContact.Email
                };
            }

            result.MatchedRuleAssignmentSource = hydrated.MatchedRuleAssignmentSource;
            result.MatchedRuleOverrideEvidence = hydrated.MatchedRuleOverrideEvidence;
            // A missing override list becomes an empty list, so callers can enumerate it without a
            // null check.
            result.MatchedRuleOverrideFields = hydrated.MatchedRuleOverrideFields ?? new System.Collections.Generic.List<string>();
            result.MatchedRuleIsStale = hydrated.MatchedRuleIsStale;
            result.MatchedRuleIsMissing = hydrated.MatchedRuleIsMissing;
            return result;
        }

        // Pin a clash to a named workflow rule or clear the pin. restoreRuleValues
        // is passed through to the server.
        public async System.Threading.Tasks.Task<MatchedRuleResult> SetMatchedRuleAsync(string clashSetId, string clashId, string ruleId, bool restoreRuleValues = false)
        {
            // The same blank instance serves both the guard and the catch.
            var result = new MatchedRuleResult();
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(clashId)) return result;

            var endpoint = $"clash-sets/{clashSetId}/clashes/{clashId}/matched-rule";
            // A null ruleId is sent as JSON null, and restoreRuleValues defaults to false but is
            // always included in the body.
            string json = JsonConvert.SerializeObject(new { ruleId, restoreRuleValues });
            try
            {
                var response = await ExecuteWithTokenRefreshAsync(() =>
                    LorleVan.Shared.Services.HttpRequestReplay.SendJsonAsync(_httpClient, new HttpMethod("PATCH"), endpoint, json, CancellationToken.None));
                return await ParseWorkflowMutationAsync(response);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Set matched rule threw for clash {ClashId} in set {ClashSetId}", clashId, clashSetId);
                return result;
            }
        }

        // Commit a clash's due date.
        public async System.Threading.Tasks.Task<MatchedRuleResult> SetDueDateAsync(string clashSetId, string clashId, System.DateTimeOffset dueDate)
        {
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(clashId))
                return new MatchedRuleResult();

            var endpoint = $"clash-sets/{clashSetId}/clashes/{clashId}/due-date";
            // Json.NET writes the DateTimeOffset in ISO 8601 form, offset included, under the
            // property dueDate.
            string json = JsonConvert.SerializeObject(new { dueDate });
            try
            {
                var response = await ExecuteWithTokenRefreshAsync(() =>
                    LorleVan.Shared.Services.HttpRequestReplay.SendJsonAsync(_httpClient, new HttpMethod("PATCH"), endpoint, json, CancellationToken.None));
                return await ParseWorkflowMutationAsync(response);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Set due date threw for clash {ClashId} in set {ClashSetId}", clashId, clashSetId);
                return new MatchedRuleResult();
            }
        }

        // Recommended priority for one clash.
        public async System.Threading.Tasks.Task<MatchedRuleResult> SetRecommendedPriorityAsync(string clashSetId, string clashId, string priorityId)
        {
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(clashId))
                return new MatchedRuleResult();

            var endpoint = $"clash-sets/{clashSetId}/clashes/{clashId}/recommended-priority";
            // The value goes under recommendedPriority; priorityId isn't checked, so a null goes
            // out as JSON null.
            string json = JsonConvert.SerializeObject(new { recommendedPriority = priorityId });
            try
            {
                var response = await ExecuteWithTokenRefreshAsync(() =>
                    LorleVan.Shared.Services.HttpRequestReplay.SendJsonAsync(_httpClient, new HttpMethod("PATCH"), endpoint, json, CancellationToken.None));
                return await ParseWorkflowMutationAsync(response);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Set recommended priority threw for clash {ClashId} in set {ClashSetId}", clashId, clashSetId);
                return new MatchedRuleResult();
            }
        }

        // Recommended contact for one clash.
        public async System.Threading.Tasks.Task<MatchedRuleResult> SetClashContactAsync(string clashSetId, string clashId, string id, string name, string email)
        {
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(clashId))
                return new MatchedRuleResult();

            var endpoint = $"clash-sets/{clashSetId}/clashes/{clashId}/contact";
            // phone is always sent as null; the cast is needed because an anonymous type member
            // can't be initialized with an untyped null.
            string json = JsonConvert.SerializeObject(new { id, name, email, phone = (string)null });
            try
            {
                var response = await ExecuteWithTokenRefreshAsync(() =>
                    LorleVan.Shared.Services.HttpRequestReplay.SendJsonAsync(_httpClient, new HttpMethod("PATCH"), endpoint, json, CancellationToken.None));
                return await ParseWorkflowMutationAsync(response);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Set clash contact threw for clash {ClashId} in set {ClashSetId}", clashId, clashSetId);
                return new MatchedRuleResult();
            }
        }

        // Append a comment to a clash.
        public async System.Threading.Tasks.Task<bool> AddClashCommentAsync(string clashSetId, string clashId, string text)
        {
            // Blank text is rejected locally, together with blank ids, before any request.
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(clashId) || string.IsNullOrWhiteSpace(text))
                return false;

            var endpoint = $"clash-sets/{clashSetId}/clashes/{clashId}/comments";
            string json = JsonConvert.SerializeObject(new { text });
            try
            {
                var response = await ExecuteWithTokenRefreshAsync(() =>
                    LorleVan.Shared.Services.HttpRequestReplay.SendJsonAsync(_httpClient, HttpMethod.Post, endpoint, json, CancellationToken.None));
                // Any 2xx counts as added; the created comment isn't read back.
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Add clash comment threw for clash {ClashId} in set {ClashSetId}", clashId, clashSetId);
                return false;
            }
        }

        // Bulk-apply write. One request; partial success is normal: `updated` lists the
        // applied clashes, `failed` the rejected ones.
        public async System.Threading.Tasks.Task<BulkResult> BulkSetRecommendedAsync(string clashSetId, string[] clashIds, string field, string optionId, IxlaZo.Shared.Assistant.ContactOptionDto contact)
        {
            // The check is IsNullOrEmpty, not IsNullOrWhiteSpace, so a whitespace-only set id is
            // sent on. A missing set id marks every given id failed, and if clashIds is also null
            // the failed list is empty.
            if (string.IsNullOrEmpty(clashSetId)) return new BulkResult { FailedIds = new System.Collections.Generic.List<string>(clashIds ?? new string[0]) };
            // With no ids there is nothing to do: an empty result comes back and no request is
            // made.
            if (clashIds == null || clashIds.Length == 0) return new BulkResult();
            // A contact edit without a contact fails every id locally, since the body below
            // dereferences contact.
            if (field == "contact" && contact == null) return new BulkResult { FailedIds = new System.Collections.Generic.List<string>(clashIds ?? new string[0]) };

            var endpoint = "clash-sets/" + clashSetId + "/clashes/bulk-recommended";

            // contact needs id, name and email – an object where the other fields
            // take a single string id.
            object body = field == "contact"
                ? (object)new { clashIds, field, contact = new { id = contact.Id, name = contact.Name, email = contact.Email } }
                : new { clashIds, field, value = optionId };
            // Example: ids a and b with field f and optionId p serialize to
            // {"clashIds":["a","b"],"field":"f","value":"p"}.
            string requestJson = JsonConvert.SerializeObject(body);

            try
            {
                var response = await ExecuteWithTokenRefreshAsync(() =>
                    LorleVan.Shared.Services.HttpRequestReplay.SendJsonAsync(_httpClient, new HttpMethod("PATCH"), endpoint, requestJson, CancellationToken.None));

                // A null response or any non-2xx marks every requested id as failed.
                if (response == null || !response.IsSuccessStatusCode)
                    return new BulkResult { FailedIds = new System.Collections.Generic.List<string>(clashIds ?? new string[0]) };

                // Example: ids a, b and c with Updated [a] and Failed [{ClashId b}] give Updated a
                // and FailedIds b. c appears in neither list, because only the server's two lists
                // are copied.
                var dto = JsonConvert.DeserializeObject<BulkResultDto>(await response.Content.ReadAsStringAsync());
                var result = new BulkResult();
                if (dto != null && dto.Updated != null) result.Updated.AddRange(dto.Updated);
                if (dto != null && dto.Failed != null)
                    foreach (var fail in dto.Failed) result.FailedIds.Add(fail.ClashId);
                return result;
            }
            catch (Exception ex)
            {
                // Any exception, including a body that won't deserialize after a 2xx, marks every
                // requested id as failed.
                Logger.Warn(ex, "Bulk set recommended {Field} threw for set {ClashSetId}", field, clashSetId);
                return new BulkResult { FailedIds = new System.Collections.Generic.List<string>(clashIds ?? new string[0]) };
            }
        }

        // Flip a clash between automatic and user-modified assignment.
        public async System.Threading.Tasks.Task<bool> ToggleClashUserModifiedAsync(string clashSetId, string clashId)
        {
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(clashId)) return false;

            // The PATCH has no body or parameters; the path alone names the clash.
            var endpoint = $"clash-sets/{clashSetId}/clashes/{clashId}/user-modified";
            try
            {
                // The HttpRequestMessage is created inside the delegate because HttpClient refuses
                // to send the same message instance twice.
                var response = await ExecuteWithTokenRefreshAsync(() =>
                    _httpClient.SendAsync(new HttpRequestMessage(new HttpMethod("PATCH"), endpoint)));
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Toggle user-modified threw for clash {ClashId} in set {ClashSetId}", clashId, clashSetId);
                return false;
            }
        }

        // Rename a clash directly; only the title field is sent.
        public async System.Threading.Tasks.Task<bool> UpdateClashTitleAsync(string clashSetId, string clashId, string title)
        {
            // A blank title is rejected locally, together with blank ids.
            if (string.IsNullOrWhiteSpace(clashSetId) || string.IsNullOrWhiteSpace(clashId) || string.IsNullOrWhiteSpace(title)) return false;

            var endpoint = $"clash-sets/{clashSetId}/clashes/{clashId}/title";
            string json = JsonConvert.SerializeObject(new { title });
            try
            {
                var response = await ExecuteWithTokenRefreshAsync(() =>
                {
                    // The request is built inside the delegate for the same reason as in the
                    // toggle: a request message can be sent only once.
                    var request = new HttpRequestMessage(new HttpMethod("PATCH"), endpoint)
                    {
                        Content = BuildJsonContent(json)
                    };
                    return _httpClient.SendAsync(request);
                });
                // Only the status is used; the renamed clash isn't read back.
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Rename threw for clash {ClashId} in set {ClashSetId}", clashId, clashSetId);
                return false;
            }
        }

    }
}
