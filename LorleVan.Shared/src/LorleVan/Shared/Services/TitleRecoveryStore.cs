using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using NLog;

namespace LorleVan.Shared.Services
{
    /// <summary>
    /// Keeps the recovery payload of title runs on disk, one file per scope key (document, and the
    /// batch when there is one), so staged and applied titles survive a crash or restart.
    /// </summary>
    public static class TitleRecoveryStore
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>Folder of the recovery files; per user under the local application data folder.</summary>
        public static string Root { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxlaZo", "TitleRecovery");

        /// <summary>One batch document: the session payload and the settings it was made with.</summary>
        public sealed class BatchDocument
        {
            [JsonProperty("documentPathKey")] public string DocumentPathKey { get; set; }
            [JsonProperty("batchId")] public string BatchId { get; set; }
            [JsonProperty("settingsFingerprint")] public string SettingsFingerprint { get; set; }
            [JsonProperty("savedUtc")] public DateTime SavedUtc { get; set; }
            [JsonProperty("sessionJson")] public string SessionJson { get; set; }
        }

        public static string ScopeKey(string documentKey, string batchId) =>
            string.IsNullOrEmpty(batchId) ? documentKey ?? string.Empty : (documentKey ?? string.Empty) + "|" + batchId;

        public static void Save(string key, string json) => Write(PathFor(key, ".json"), json);

        public static string TryLoad(string key)
        {
            try { var path = PathFor(key, ".json"); return File.Exists(path) ? File.ReadAllText(path) : null; }
            catch (Exception ex) { Logger.Warn(ex, "Title recovery could not be read"); return null; }
        }

        public static void Delete(string key)
        {
            try { File.Delete(PathFor(key, ".json")); }
            catch (Exception ex) { Logger.Warn(ex, "Title recovery could not be deleted"); }
        }

        public static void SaveBatch(string documentPathKey, string batchId, string settingsFingerprint, string sessionJson) =>
            Write(PathFor(ScopeKey(documentPathKey, batchId), ".batch.json"), JsonConvert.SerializeObject(new BatchDocument
            {
                DocumentPathKey = documentPathKey, BatchId = batchId, SettingsFingerprint = settingsFingerprint,
                SavedUtc = DateTime.UtcNow, SessionJson = sessionJson
            }));

        /// <summary>
        /// The newest batch saved for the document with the same settings fingerprint. The batch id
        /// is not part of the match: a resumed run gets a new id and takes over the staged work.
        /// </summary>
        public static BatchDocument TryLoadBatch(string documentPathKey, string batchId, string settingsFingerprint)
        {
            if (!Directory.Exists(Root)) return null;
            return Directory.GetFiles(Root, "*.batch.json").Select(file =>
            {
                try { return JsonConvert.DeserializeObject<BatchDocument>(File.ReadAllText(file)); }
                catch (Exception ex) { Logger.Warn(ex, "Skipping unreadable title batch recovery {File}", file); return null; }
            }).Where(d => d != null && !string.IsNullOrEmpty(d.SessionJson)
                && string.Equals(d.DocumentPathKey, documentPathKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(d.SettingsFingerprint, settingsFingerprint, StringComparison.Ordinal))
              .OrderByDescending(d => string.Equals(d.BatchId, batchId, StringComparison.Ordinal)).ThenByDescending(d => d.SavedUtc)
              .FirstOrDefault();
        }

        private static string PathFor(string key, string extension)
        {
            using (var sha = SHA256.Create())
                return Path.Combine(Root, BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? string.Empty))).Replace("-", "") + extension);
        }

        private static void Write(string path, string content)
        {
            // Written beside the target first, so an interrupted write keeps the previous payload.
            Directory.CreateDirectory(Root);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, content);
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        }
    }
}
