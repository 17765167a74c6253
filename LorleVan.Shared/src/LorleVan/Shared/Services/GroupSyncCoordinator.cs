/*
 * Fetches the pending group sync items for a clash set from the web API and optionally narrows
 * them to chosen web group ids. It applies them to every clash test in the document, then posts
 * any per-group reports back. The file also declares the JSON DTOs for the pending items and the
 * report, plus the result type of the grouping step. Cancellation propagates to the caller. Any
 * other exception inside the sync is logged as a warning and swallowed, so the task completes
 * normally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using LorleVan.Shared.Helpers;
using static IxlaZo.Shared.Global;
using NLog;
using Newtonsoft.Json;

namespace LorleVan.Shared.Services
{
    /// <summary>
    /// JsonProperty pins the wire names, so renaming C# members does not change the JSON. The list
    /// properties start empty, so a payload that omits the arrays leaves them empty rather than
    /// null.
    /// </summary>
    public sealed class PendingGroupSyncDto
    {
        [JsonProperty("webGroupId")]
        public string WebGroupId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("desiredOp")]
        public string DesiredOp { get; set; }

        [JsonProperty("navGroupGuid")]
        public string NavGroupGuid { get; set; }

        [JsonProperty("navGroupGuids")]
        public List<string> NavGroupGuids { get; set; } = new List<string>();

        [JsonProperty("memberClashGuids")]
        public List<string> MemberClashGuids { get; set; } = new List<string>();
    }

    /// <summary>
    /// One per-group outcome posted back inside GroupSyncReportRequestDto.Results.
    /// </summary>
    public sealed class GroupSyncReportItemDto
    {
        [JsonProperty("webGroupId")]
        public string WebGroupId { get; set; }

        [JsonProperty("navGroupGuid")]
        public string NavGroupGuid { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("skippedCount")]
        public int SkippedCount { get; set; }
    }

    public sealed class GroupSyncReportRequestDto
    {
        [JsonProperty("results")]
        public List<GroupSyncReportItemDto> Results { get; set; } = new List<GroupSyncReportItemDto>();
    }

    public sealed class GroupApplyExplicitResult
    {
        public bool Cancelled { get; set; }
        /// <summary>
        /// Get-only and preinitialized, so producers add items to it rather than replacing it.
        /// </summary>
        public List<GroupSyncReportItemDto> Reports { get; } = new List<GroupSyncReportItemDto>();
    }

    /// <summary>
    /// Applies pending web groups to the tests of a clash set and reports the outcome back to the web.
    /// </summary>
    public static class GroupSyncCoordinator
    {
        static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Apply pending web groups to the live model without coordination selection scope.
        /// </summary>
        public static Task SyncGroupsToModelAsync(
            Document doc,
            string clashSetId,
            CancellationToken ct)
        {
            // A null selection applies every pending group, and false keeps test names out of
            // group names.
            return SyncGroupsToModelAsync(doc, clashSetId, null, false, ct);
        }

        /// <summary>
        /// Apply pending web groups to the live model.
        /// </summary>
        public static async Task SyncGroupsToModelAsync(
            Document doc,
            string clashSetId,
            IReadOnlyCollection<string> selectedWebGroupIds,
            bool includeTestNameInGroupName,
            CancellationToken ct)
        {
            // Without a document or set id the call returns before contacting the API.
            if (doc == null || string.IsNullOrEmpty(clashSetId))
            {
                return;
            }

            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the model work below
                // runs back on the caller's context.
                var pending = await ApiClient.GetPendingGroupSyncAsync(clashSetId, ct).ConfigureAwait(true);
                if (pending == null || pending.Count == 0)
                {
                    return;
                }

                // A null selection means no filtering. An empty selection matches nothing and
                // returns early. Ids compare ordinally, and null pending items are dropped here.
                if (selectedWebGroupIds != null)
                {
                    var selected = new HashSet<string>(selectedWebGroupIds, StringComparer.Ordinal);
                    pending = pending.Where(p => p != null && selected.Contains(p.WebGroupId)).ToList();
                    if (pending.Count == 0) return;
                }

                // Tests are collected into a list first. With no clash data or no tests nothing is
                // applied and nothing is reported.
                var tests = new List<ClashTest>();
                var clash = doc.GetClash();
                if (clash?.TestsData != null)
                {
                    foreach (ClashTest t in NavCompat.GetTests(clash.TestsData))
                    {
                        tests.Add(t);
                    }
                }

                if (tests.Count == 0)
                {
                    return;
                }

                // Phase 1: the grouping mutation runs synchronously on the caller's
                // thread; no transaction is opened here.
                var result = new ClashGroupingService().ApplyExplicit(
                    doc,
                    tests,
                    pending,
                    null,
                    () => ct.IsCancellationRequested,
                    includeTestNameInGroupName);

                // Phase 2: report the outcome to the web.
                if (result?.Reports != null && result.Reports.Count > 0)
                {
                    // Posting happens only when grouping produced at least one report. A null
                    // result or an empty list skips the call.
                    var report = new GroupSyncReportRequestDto { Results = result.Reports };
                    await ApiClient
                        .ReportGroupSyncAsync(clashSetId, report, ct)
                        .ConfigureAwait(true);
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so callers observe cancellation, including a TaskCanceledException from
                // the API calls, rather than having it logged as a fault.
                throw;
            }
            catch (Exception ex)
            {
                // Every other failure ends here, so the caller cannot tell a faulted sync from one
                // with nothing to do.
                Logger.Warn(ex, "Group sync to model faulted for set {ClashSetId}", clashSetId);
            }
        }
    }
}
