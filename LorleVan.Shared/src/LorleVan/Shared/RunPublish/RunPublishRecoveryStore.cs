using System;
using System.IO;
using LorleVan.Shared.ContextLibrary;
using Newtonsoft.Json;

namespace LorleVan.Shared.RunPublish
{
    /// <summary>What an interrupted publication needs to resume: the request, the captured payload and the submission.</summary>
    public sealed class RunPublishRecovery
    {
        public string ScopeKey { get; set; }
        public string DestinationId { get; set; }
        public PreparedPublicationRequest Request { get; set; }
        public PreparedPublicationPayload Payload { get; set; }
        public string BatchId { get; set; }
        /// <summary>The batch configuration at capture (see <see cref="RunPublishRecoveryStore.Configuration"/>).</summary>
        public string ConfigurationJson { get; set; }
        public PreparedPublicationSubmission Submission { get; set; }
    }

    /// <summary>One recovery file per account scope and destination, under the user's local app data.</summary>
    public sealed class RunPublishRecoveryStore
    {
        private readonly string root;
        private readonly object sync = new object();

        public RunPublishRecoveryStore(string directory)
        {
            root = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorleVan", "RunPublish");
        }

        /// <summary>The settings a resumed publication must still match: the plan and the destination's choices, not its submission state.</summary>
        public static string Configuration(RunPublishPlan plan, RunPublishDestination destination) => JsonConvert.SerializeObject(new
        {
            plan.DocumentIdentity, plan.GroupingPresetJson, plan.PropertyMappingSnapshot, plan.Titles,
            destination.Id, destination.ExistingSetId, destination.Name, destination.ProjectId, destination.RequestKey,
            destination.OverwriteWebGroups, destination.MatrixChoiceMode, destination.SelectedMatrixId, destination.ContextMode,
            destination.ContextModels, TestIds = destination.EffectiveTestIds
        });

        // Hashed names keep account ids and destination ids out of the path.
        private string PathFor(string scope, string destinationId) =>
            Path.Combine(root, NativeContextIdentity.Hash(scope), NativeContextIdentity.Hash(destinationId) + ".json");

        public void Save(string scope, string destinationId, RunPublishRecovery recovery)
        {
            recovery.ScopeKey = scope; recovery.DestinationId = destinationId;
            var file = PathFor(scope, destinationId);
            lock (sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Written beside and swapped in, so a crash leaves the old record or the new one, never half of one.
                var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try { File.WriteAllText(temp, JsonConvert.SerializeObject(recovery)); if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file); }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }

        /// <summary>The unresolved record of this destination, or null when there is none.</summary>
        public RunPublishRecovery Load(string scope, string destinationId)
        {
            var file = PathFor(scope, destinationId);
            lock (sync)
            {
                if (!File.Exists(file)) return null;
                var r = JsonConvert.DeserializeObject<RunPublishRecovery>(File.ReadAllText(file));
                if (r?.ScopeKey != scope || r.DestinationId != destinationId)
                    throw new InvalidOperationException("Publication recovery belongs to another account or destination.");
                return r;
            }
        }

        /// <summary>Removes the record once its submission is settled; a record of another request key is kept.</summary>
        public void MarkResolved(string scope, string destinationId, Guid requestKey)
        {
            lock (sync)
            {
                var r = Load(scope, destinationId);
                if (r != null && (r.Request == null || r.Request.RequestKey == requestKey)) File.Delete(PathFor(scope, destinationId));
            }
        }
    }
}
