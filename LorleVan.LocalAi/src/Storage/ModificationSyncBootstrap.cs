using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IxlaZo.Shared;
using LorleVan.Shared.Models;
using LorleVan.Shared.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace LorleVan.LocalAi.Storage
{
    /// <summary>
    /// The host's entry points to the local title history: records each applied title, answers
    /// "what was this clash called first", and uploads the records the server has not seen yet.
    /// </summary>
    public static class ModificationSyncBootstrap
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private const string UploadEndpoint = "clash-title-modifications";
        private const int BatchSize = 100;

        private static readonly Lazy<ModificationRepository> Repository = new Lazy<ModificationRepository>(() => new ModificationRepository());
        // The timer and every title apply both ask for a sync; one at a time is enough.
        private static readonly SemaphoreSlim SyncGate = new SemaphoreSlim(1, 1);

        public static Task AppendAuditAsync(TitleAuditEntry entry)
        {
            return Repository.Value.AppendAsync(new ModificationRecord
            {
                OriginalGuid = entry.OriginalGuid,
                UserId = Global.UserId,
                Title = entry.Title,
                OriginalClashTitle = entry.OriginalClashTitle,
                NamingStandard = entry.NamingStandard,
                NamingStructure = entry.NamingStructure,
                TargetLanguage = entry.TargetLanguage,
                IncludeOriginalClashTitle = entry.IncludeOriginalClashTitle,
                IncludeClashTestName = entry.IncludeClashTestName,
                NavisworksFileName = entry.NavisworksFileName,
                SourceFiles = entry.SourceFiles,
                WasEdited = entry.WasEdited,
                ClashTestName = entry.ClashTestName,
                AppliedUtc = DateTime.UtcNow,
                Mode = entry.Mode,
                UpdateOption = entry.UpdateOption
            });
        }

        /// <summary>The title the clash had before its first recorded rename; null when never renamed here.</summary>
        public static async Task<string> LookupOriginalTitleAsync(string originalGuid)
        {
            var history = await Repository.Value.GetForGuidAsync(originalGuid).ConfigureAwait(false);
            return history.FirstOrDefault(r => !string.IsNullOrEmpty(r.OriginalClashTitle))?.OriginalClashTitle;
        }

        /// <summary>
        /// Uploads pending records in batches, oldest first, and marks each batch the server
        /// accepted. Signed out, offline or refused: the records stay pending for the next run.
        /// </summary>
        public static async Task SyncPendingAsync()
        {
            var api = Global.ApiClient;
            if (api == null || !Global.IsLoggedIn || Global.IsOfflineSession || !await SyncGate.WaitAsync(0).ConfigureAwait(false))
                return;
            try
            {
                while (true)
                {
                    var batch = await Repository.Value.GetPendingUploadAsync(BatchSize).ConfigureAwait(false);
                    if (batch.Count == 0)
                        break;
                    var body = JsonConvert.SerializeObject(batch.Select(r => { var o = JObject.FromObject(r); o["Id"] = r.Id.ToString(); return o; }));
                    using (var response = await api.PostAsync(UploadEndpoint, new StringContent(body, Encoding.UTF8, "application/json")).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            Logger.Warn("Title history upload refused: HTTP {Status}", (int)response.StatusCode);
                            return;
                        }
                    }
                    await Repository.Value.MarkUploadedAsync(batch.Select(r => r.Id)).ConfigureAwait(false);
                    if (batch.Count < BatchSize)
                        break;
                }
                LocalAiSettings.LastModificationSyncUtc = DateTime.UtcNow;
            }
            finally
            {
                SyncGate.Release();
            }
        }
    }
}
