/*
 * Keeps the links between federations and coordination profiles in one JSON file, and checks a
 * saved link against the current publish sources. A binding records the profile revision,
 * definition hash, source descriptors and installed artifacts under an organization and a
 * federation identity. The store loads bindings, looks them up and inserts or replaces them by
 * those two values. The validator compares a binding's sources with a current summary.
 */
using LorleVan.Shared.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LorleVan.Shared.Services
{
    /// <summary>
    /// Serialized with Newtonsoft.Json under the given camel-case names; ProfileName and Naming are
    /// left out of the file when null.
    /// </summary>
    public sealed class CoordinationProfileBinding
    {
        [JsonProperty("organizationId")] public string OrganizationId { get; set; }
        [JsonProperty("federationIdentity")] public string FederationIdentity { get; set; }
        [JsonProperty("profileId")] public string ProfileId { get; set; }
        [JsonProperty("profileName", NullValueHandling = NullValueHandling.Ignore)] public string ProfileName { get; set; }
        [JsonProperty("profileRevision")] public long ProfileRevision { get; set; }
        [JsonProperty("definitionHash")] public string DefinitionHash { get; set; }
        [JsonProperty("naming", NullValueHandling = NullValueHandling.Ignore)] public CoordinationArtifactNamingPreferences Naming { get; set; }
        [JsonProperty("sources")] public List<CoordinationModelSourceDescriptor> Sources { get; set; } = new List<CoordinationModelSourceDescriptor>();
        [JsonProperty("artifacts")] public List<CoordinationInstalledArtifact> Artifacts { get; set; } = new List<CoordinationInstalledArtifact>();
    }

    public static class CoordinationBindingValidator
    {
        /// <summary>
        /// Checks run from coarse to fine, and the first failure wins: a different federation
        /// identity, then a different set of source ids, then any shared source whose fingerprint
        /// changed. For example, the same federation and ids {A, B} with a changed fingerprint on B
        /// gives FingerprintDrift. All comparisons are ordinal and case-sensitive, and a null
        /// source list counts as empty.
        /// </summary>
        public static CoordinationBindingMatch Validate(CoordinationProfileBinding binding, PublishSourceSummary current)
        {
            if (!string.Equals(binding.FederationIdentity, current.FederationIdentity, StringComparison.Ordinal))
                return CoordinationBindingMatch.FederationMismatch;
            var oldIds = new HashSet<string>((binding.Sources ?? new List<CoordinationModelSourceDescriptor>()).Select(x => x.SourceId), StringComparer.Ordinal);
            var newIds = new HashSet<string>((current.Sources ?? new List<CoordinationModelSourceDescriptor>()).Select(x => x.SourceId), StringComparer.Ordinal);
            if (!oldIds.SetEquals(newIds)) return CoordinationBindingMatch.SourceMismatch;
            var oldById = (binding.Sources ?? new List<CoordinationModelSourceDescriptor>()).ToDictionary(x => x.SourceId, StringComparer.Ordinal);
            return (current.Sources ?? new List<CoordinationModelSourceDescriptor>()).Any(source => oldById.TryGetValue(source.SourceId, out var old) && !string.Equals(old.Fingerprint, source.Fingerprint, StringComparison.Ordinal))
                ? CoordinationBindingMatch.FingerprintDrift : CoordinationBindingMatch.Match;
        }
    }

    public sealed class CoordinationProfileBindingStore
    {
        readonly string _path;
        /// <summary>
        /// Without a path, the file lives in an "IxlaZo" subfolder of the user's application data
        /// folder.
        /// </summary>
        public CoordinationProfileBindingStore(string path = null) => _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxlaZo", "coordination-profile-bindings.json");
        public List<CoordinationProfileBinding> Load()
        {
            // A missing file, an unreadable file or JSON that fails to parse all come back as an
            // empty list rather than an error.
            if (!File.Exists(_path)) return new List<CoordinationProfileBinding>();
            try { return JsonConvert.DeserializeObject<List<CoordinationProfileBinding>>(File.ReadAllText(_path)) ?? new List<CoordinationProfileBinding>(); }
            catch { return new List<CoordinationProfileBinding>(); }
        }
        /// <summary>
        /// Organization ids match case-insensitively, but federation identities must match exactly;
        /// each call rereads the file.
        /// </summary>
        public CoordinationProfileBinding Find(string organizationId, string federationIdentity)
            => Load().FirstOrDefault(x => string.Equals(x.OrganizationId, organizationId, StringComparison.OrdinalIgnoreCase) && string.Equals(x.FederationIdentity, federationIdentity, StringComparison.Ordinal));
        /// <summary>
        /// Ignores the organization, so when several organizations have bindings for one
        /// federation, the first in file order is returned.
        /// </summary>
        public CoordinationProfileBinding FindByFederation(string federationIdentity)
            => Load().FirstOrDefault(x => string.Equals(x.FederationIdentity, federationIdentity, StringComparison.Ordinal));
        public void Save(CoordinationProfileBinding binding)
        {
            // Unlike Load, this read catches no errors, so an unparseable file makes Save throw
            // instead of overwriting it.
            var all = File.Exists(_path) ? JsonConvert.DeserializeObject<List<CoordinationProfileBinding>>(File.ReadAllText(_path)) ?? new List<CoordinationProfileBinding>() : new List<CoordinationProfileBinding>();
            // An existing binding with the same organization and federation is removed, and the
            // new one is appended at the end.
            all.RemoveAll(x => string.Equals(x.OrganizationId, binding.OrganizationId, StringComparison.OrdinalIgnoreCase) && string.Equals(x.FederationIdentity, binding.FederationIdentity, StringComparison.Ordinal));
            all.Add(binding);
            var dir = Path.GetDirectoryName(_path);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // The full JSON is written to a side file first. It is then swapped in for the main
            // file, or moved into place when no main file exists yet, so the main file is replaced
            // only after all the text is written.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(all, Formatting.Indented));
            if (File.Exists(_path)) File.Replace(tmp, _path, null); else File.Move(tmp, _path);
        }
    }
}
