using System.Collections.Generic;
using Newtonsoft.Json;

namespace LorleVan.Shared.ContextLibrary
{
    /// <summary>What publishing does with one reviewed source: add a new library model, keep the
    /// published one as it is, or publish a new version over a model that clash sets already use.</summary>
    public enum ContextLibraryAction { Create, Reuse, Replace }

    /// <summary>A native source model of the federation as discovery saw it.</summary>
    public sealed class NativeContextSource
    {
        public string SourceKey { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string FederationKey { get; set; }
        public string Fingerprint { get; set; }
    }

    /// <summary>The federation a native upload was placed in.</summary>
    public sealed class NativeContextFrame
    {
        [JsonProperty("federationId")] public string FederationId { get; set; }
    }

    /// <summary>A clash set that uses a library model.</summary>
    public sealed class ContextLibraryUsageSet
    {
        [JsonProperty("clashSetId")] public string ClashSetId { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
    }

    /// <summary>One reviewed source of a plan and what publishing will do with it.</summary>
    public sealed class ContextLibraryPlanEntry
    {
        public string RequestId { get; set; }
        public ContextLibraryAction Action { get; set; }
        public string Name { get; set; }
        public NativeContextSource Source { get; set; }
        public string AssetId { get; set; }
        /// <summary>Revisions seen at review; the server refuses the upload when the asset or its usage moved since.</summary>
        public long? ReviewedAssetRevision { get; set; }
        public long? ReviewedUsageRevision { get; set; }
        public List<ContextLibraryUsageSet> UsedBy { get; set; } = new List<ContextLibraryUsageSet>();
    }

    /// <summary>The reviewed publication of native sources for one document, account and ownership.</summary>
    public sealed class ContextLibraryPlan
    {
        public string ScopeKey { get; set; }
        public string ProjectId { get; set; }
        public string OwnerScope { get; set; }
        public string FederationKey { get; set; }
        public List<ContextLibraryPlanEntry> Entries { get; set; } = new List<ContextLibraryPlanEntry>();
        public bool ReplacementAcknowledged { get; set; }
    }

    public sealed class ContextLibraryPublishResult
    {
        public string LocationStatus { get; set; }
        public List<string> AssetIds { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
