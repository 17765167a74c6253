/*
 * Defines the data shapes used to reconcile managed search sets and clash tests.
 * CoordinationInstalledArtifact is a JSON-mapped record of what was installed, including the
 * definition hash and JSON it was installed with. CoordinationObservedArtifact describes what is
 * currently seen, with the tests and search sets that reference it. A CoordinationReconcilePlan
 * holds one CoordinationReconcileItem per artifact, and each item carries its chosen action and a
 * reason.
 */
using LorleVan.Shared.SearchSets;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorleVan.Shared.Services
{
    /// <summary>
    /// Stored as JSON under the explicit property names, so renaming a C# property does not change
    /// the keys. Changing a name string would stop earlier saved data from mapping onto that
    /// property.
    /// </summary>
    public sealed class CoordinationInstalledArtifact
    {
        [JsonProperty("key")] public string Key { get; set; }
        [JsonProperty("kind")] public CoordinationManagedArtifactKind Kind { get; set; }
        [JsonProperty("nativeId")] public string NativeId { get; set; }
        [JsonProperty("installedDefinitionHash")] public string InstalledDefinitionHash { get; set; }
        [JsonProperty("installedDefinitionJson")] public string InstalledDefinitionJson { get; set; }
    }

    /// <summary>
    /// Has no JSON attributes, so it serializes under its C# property names. Both reference lists
    /// start empty rather than null.
    /// </summary>
    public sealed class CoordinationObservedArtifact
    {
        public string Key { get; set; }
        public CoordinationManagedArtifactKind Kind { get; set; }
        public string NativeId { get; set; }
        public string DefinitionHash { get; set; }
        public bool HasSavedSetDependencies { get; set; }
        public List<string> ReferencedByTestIds { get; set; } = new List<string>();
        public List<string> ReferencedBySearchSetIds { get; set; } = new List<string>();
    }

    public sealed class CoordinationReconcileItem
    {
        public string Key { get; set; }
        public string DisplayName { get; set; }
        public CoordinationManagedArtifactKind Kind { get; set; }
        public CoordinationReconcileAction Action { get; set; }
        public string NativeId { get; set; }
        public string DesiredDefinitionHash { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// Any kind other than SearchSet is labelled "Clash test".
        /// </summary>
        public string ArtifactLabel => Kind == CoordinationManagedArtifactKind.SearchSet ? "Search set" : "Clash test";
        public string ActionLabel => Action.ToString();
    }

    public sealed class CoordinationReconcilePlan
    {
        public List<CoordinationReconcileItem> Items { get; set; } = new List<CoordinationReconcileItem>();
        /// <summary>
        /// Scans Items on each call and returns 0 when no item has the given action.
        /// </summary>
        public int Count(CoordinationReconcileAction action) => Items.Count(x => x.Action == action);
    }

}
