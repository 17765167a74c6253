using System;
using System.Collections.Generic;

namespace LorleVan.Shared.ContextLibrary
{
    public static class ContextLibraryPlanner
    {
        /// <summary>
        /// Decides what publishing does with one source. With no library model it is added; a model
        /// with an active version of the same geometry, bound to the same source, is reused; any other
        /// bound model gets a new version, which changes every clash set listed in its usage.
        /// </summary>
        public static ContextLibraryPlanEntry Review(NativeContextSource source, ContextLibraryAsset asset, ContextLibraryUsage usage, string projectId)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            // A model of another project must never be replaced from this one.
            if (asset != null && (asset.ProjectId ?? "") != (projectId ?? ""))
                throw new InvalidOperationException("The library model of " + source.Name + " belongs to another project.");
            var action = asset == null ? ContextLibraryAction.Create
                : asset.ActiveVersion != null && asset.Fingerprint == source.Fingerprint && asset.SourceBinding == source.SourceKey
                    ? ContextLibraryAction.Reuse : ContextLibraryAction.Replace;
            return new ContextLibraryPlanEntry
            {
                RequestId = Guid.NewGuid().ToString(), Action = action, Name = source.Name, Source = source, AssetId = asset?.Id,
                ReviewedAssetRevision = usage?.AssetRevision, ReviewedUsageRevision = usage?.UsageRevision,
                UsedBy = usage?.ClashSets ?? new List<ContextLibraryUsageSet>()
            };
        }
    }
}
