/*
 * Partial ApiClient members that call the backend over HTTP to list AI conversations, load clash
 * data for the local user, update one clash and replace a clash set's grid. Each returns a success
 * flag alongside its result. GetConversationsAsync, UpdateNavClashAsync and UploadGridAsync turn
 * exceptions into a false result, but UploadClashesAsync has no catch, so errors from sending
 * reach its caller. The write calls hand a request-building lambda to ExecuteWithTokenRefreshAsync
 * and rely on the class's shared client, Logger and LocalUserEmail.
 */
using LorleVan.Shared.Localization;
using LorleVan.Shared.Models;
using LorleVan.Shared.Services;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxlaZo.Shared
{
    public partial class ApiClient : IModelSourceMappingsApi, IPreparedMatrixClient
    {
        /// <summary>
        /// List conversation summaries for the current user.
        /// </summary>
        /// <param name="sessionId">Optional session ID.</param>
        public async Task<(System.Collections.Generic.List<IxlaZo.Shared.Models.AIConversationSummary> Conversations, bool Success)> GetConversationsAsync(string sessionId = null)
        {
            try
            {
                var uriBuilder = new UriBuilder(new Uri(new Uri(ApiEndpoints.BaseUrl), "ai/conversations"));
                if (!string.IsNullOrEmpty(sessionId))
                {
                    // The id is percent-escaped, so "a b&c" becomes sessionId=a%20b%26c; with no
                    // id the URL carries no query at all.
                    uriBuilder.Query = "sessionId=" + Uri.EscapeDataString(sessionId);
                }
                var response = await GetAsync(uriBuilder.ToString()).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // A body of JSON null gives a null list that is still reported as success,
                    // while malformed JSON throws and lands in the catch.
                    var list = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<IxlaZo.Shared.Models.AIConversationSummary>>(json);
                    return (list, true);
                }
            }
            catch (Exception)
            {
                // Ignore and report failure
            }
            // Reached for any non-success status and after any exception, so callers cannot tell
            // the two apart.
            return (null, false);
        }

        /// <summary>
        /// Posts clash data and naming options as JSON to the local user's load endpoint and
        /// returns the raw response body on success.
        /// </summary>
        public async Task<(string ResponseJson, bool IsSuccessful)> UploadClashesAsync(
            LorleVan.Shared.Models.ClashSetModel clashset,
            IxlaZo.Shared.Models.ShouldCancel shouldCancel,
            CancellationToken cancellationToken,
            bool newClashOnly,
            bool isClashStatusNew,
            string targetLanguage = null,
            string sourceLanguage = null,
            IxlaZo.Shared.Models.ClashModel clashdata = null,
            bool isGroup = true,
            string namingStandard = null,
            string namingStructure = null,
            Guid guid = default,
            IxlaZo.Shared.Models.UpdatePreviouslyByOption updatePreviouslyByOption = IxlaZo.Shared.Models.UpdatePreviouslyByOption.GUID,
            string originalClashTitle = null,
            string clashTestName = null,
            bool includeOriginalClashTitle = false,
            bool includeClashTestName = false,
            string navisworksFileName = null)
        {
            // When only new clashes are wanted and this one is not new, it returns (null, false)
            // without a request, so false here is a skip rather than a server error.
            if (newClashOnly && !isClashStatusNew)
            {
                return (null, false);
            }

            // Null or empty languages are filled from LocalizationHelper before serialising: the
            // target from the current culture code, the source from the second lookup.
            if (string.IsNullOrEmpty(targetLanguage))
            {
                targetLanguage = LocalizationHelper.GetCurrentCultureCode();
            }

            if (string.IsNullOrEmpty(sourceLanguage))
            {
                sourceLanguage = LocalizationHelper.GetNavisworksLanguage();
            }

            // An anonymous object serialises with its property names exactly as written, so these
            // camelCase names are the JSON keys; null strings go out as JSON null and guid is
            // written even when not supplied.
            var clashSetDto = new
            {
                clashdata = clashdata,
                isGroup = isGroup,
                namingStandard = namingStandard,
                namingStructure = namingStructure,
                guid = guid,
                updatePreviouslyByOption = updatePreviouslyByOption,
                originalClashTitle = originalClashTitle,
                clashTestName = clashTestName,
                includeOriginalClashTitle = includeOriginalClashTitle,
                includeClashTestName = includeClashTestName,
                targetLanguage = targetLanguage,
                sourceLanguage = sourceLanguage,
                navisworksFileName = navisworksFileName
            };

            // Convert the DTO to JSON
            string requestJson = JsonConvert.SerializeObject(clashSetDto);
            // The lambda builds a new HttpRequestMessage and StringContent each time it runs,
            // since HttpClient refuses to send the same message twice.
            var response = await ExecuteWithTokenRefreshAsync(() =>
            {
                var request = new HttpRequestMessage(HttpMethod.Post, $"clashsets/users/{LocalUserEmail}/load");
                request.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");
                // Only this send observes cancellationToken; the token-refresh wrapper and the
                // body read are not given it.
                return client.SendAsync(request, cancellationToken);
            }).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return (responseJson, true);
            }
            else
            {
                // The error body and status are dropped, so a failed load yields only (null,
                // false).
                return (null, false);
            }
        }

        /// <summary>
        /// Update a specific clash in a ClashSet
        /// </summary>
        public async Task<(NavClash UpdatedClash, bool IsSuccessful)> UpdateNavClashAsync(
            string clashSetId,
            string clashId,
            UpdateNavClashDto updateDto)
        {
            try
            {
                // Validate parameters
                if (string.IsNullOrWhiteSpace(clashSetId) || !Guid.TryParse(clashSetId, out _))
                {
                    Logger.Warn("Invalid ClashSet ID format provided: {ClashSetId}", clashSetId);
                    return (null, false);
                }

                if (string.IsNullOrWhiteSpace(clashId) || !Guid.TryParse(clashId, out _))
                {
                    Logger.Warn("Invalid Clash ID format provided: {ClashId}", clashId);
                    return (null, false);
                }

                if (updateDto == null)
                {
                    Logger.Warn("Update DTO cannot be null");
                    return (null, false);
                }

                var endpoint = $"clash-sets/{clashSetId}/clashes/{clashId}";
                var json = JsonConvert.SerializeObject(updateDto);
                var response = await ExecuteWithTokenRefreshAsync(() =>
                {
                    // With CancellationToken.None this PUT cannot be cancelled by the caller.
                    return PutAsync(endpoint, json, CancellationToken.None);
                }).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // A JSON null body yields a null clash that is still reported as success.
                    var updatedClash = JsonConvert.DeserializeObject<NavClash>(responseJson);
                    Logger.Info("Successfully updated clash {ClashId} in clash set {ClashSetId}", clashId, clashSetId);
                    return (updatedClash, true);
                }
                else
                {
                    // The error body only feeds the logged message; callers still receive just
                    // (null, false).
                    var errorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var errorMessage = GetErrorMessageForUpdateNavClash(response.StatusCode, errorContent);
                    Logger.Warn("Failed to update clash {ClashId} in clash set {ClashSetId}. Status code: {StatusCode}, Error: {Error}", 
                        clashId, clashSetId, response.StatusCode, errorMessage);
                    return (null, false);
                }
            }
            catch (Exception ex)
            {
                // Covers network errors and malformed response JSON alike.
                Logger.Error(ex, "Error updating clash {ClashId} in clash set {ClashSetId}", clashId, clashSetId);
                return (null, false);
            }
        }

        /// <summary>Replace the stored grid for a clash set (PUT clash-sets/{id}/grid). Best-effort: the caller should not fail the analysis on a grid-upload error.</summary>
        public async Task<bool> UploadGridAsync(string clashSetId, LorleVan.Shared.Models.GridUpload grid, CancellationToken ct = default)
        {
            // Checked before the try, so bad input returns false with no request and no log entry.
            if (string.IsNullOrWhiteSpace(clashSetId) || grid == null) return false;
            var endpoint = $"clash-sets/{clashSetId}/grid";
            try
            {
                var json = JsonConvert.SerializeObject(grid);
                var response = await ExecuteWithTokenRefreshAsync(() => PutAsync(endpoint, json, ct)).ConfigureAwait(false);
                // Any 2xx status, including 204 No Content, counts as uploaded.
                if (response.StatusCode == System.Net.HttpStatusCode.NoContent || response.IsSuccessStatusCode)
                {
                    // Null Levels or Lines are logged as counts of 0.
                    Logger?.Info("Grid uploaded for set {ClashSetId}: {Levels} level(s), {Lines} line segment(s)", clashSetId, grid.Levels?.Count ?? 0, grid.Lines?.Count ?? 0);
                    return true;
                }
                Logger?.Warn("Grid upload failed for set {ClashSetId}: {Status}", clashSetId, response.StatusCode);
                return false;
            }
            catch (Exception ex)
            {
                // Any exception, even one raised by cancellation, is logged as a warning and
                // returned as false rather than rethrown.
                Logger?.Warn(ex, "Grid upload threw for set {ClashSetId}", clashSetId);
                return false;
            }
        }
    }
}
