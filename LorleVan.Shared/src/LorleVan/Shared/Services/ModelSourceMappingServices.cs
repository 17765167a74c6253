/*
 * Keeps a local JSON copy of model-source mappings for each organization, project and federation,
 * and drives refresh and save against a remote API. A scope object hashes its three identifiers
 * into the cache file name. The cache holds the last confirmed server mapping, an unsaved draft, a
 * conflict flag and a capability flag, and rewrites the file through read, edit and write under a
 * process-wide lock. The service runs one refresh or save at a time and checks server capabilities
 * before contacting the mapping endpoint. It reports network failures as Offline and maps HTTP
 * status codes to Conflict, Unsupported or Failed. A draft's ExpectedRevision is compared with the
 * confirmed revision to detect conflicts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Models;
using Newtonsoft.Json;

namespace LorleVan.Shared.Services
{
    public sealed class ModelSourceMappingScope
    {
        /// <summary>
        /// Newtonsoft rebuilds a stored scope through this constructor, so a cached scope is
        /// trimmed and checked again on every read.
        /// </summary>
        [JsonConstructor]
        public ModelSourceMappingScope(string organizationId, string projectId, string federationIdentity)
        {
            OrganizationId = Required(organizationId, "organizationId");
            ProjectId = Required(projectId, "projectId");
            FederationIdentity = Required(federationIdentity, "federationIdentity");
        }

        public string OrganizationId { get; private set; }
        public string ProjectId { get; private set; }
        public string FederationIdentity { get; private set; }
        /// <summary>
        /// Returns the trimmed value. Null, empty or whitespace input throws ArgumentException
        /// naming the parameter.
        /// </summary>
        private static string Required(string value, string name) =>
            string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("A confirmed organization, project and federation scope is required.", name) : value.Trim();
        /// <summary>
        /// The scope's own values were trimmed at construction, but the mapping's values are
        /// trimmed only here. The comparison is ordinal, so values that differ only in case do not
        /// match.
        /// </summary>
        public bool Matches(ModelSourceMappingSet mapping) => mapping != null && Same(OrganizationId, mapping.OrganizationId) && Same(ProjectId, mapping.ProjectId) && Same(FederationIdentity, mapping.FederationIdentity);
        internal string CacheKey()
        {
            // Length prefixes keep different triples apart. For example, ("ab","c",…) gives
            // "2:ab1:c…" while ("a","bc",…) gives "1:a2:bc…".
            var unambiguous = OrganizationId.Length + ":" + OrganizationId + ProjectId.Length + ":" + ProjectId + FederationIdentity.Length + ":" + FederationIdentity;
            // The SHA-256 digest becomes 64 lowercase hex characters, so the file name holds only
            // hex digits whatever characters the scope contains.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(unambiguous))).Replace("-", "").ToLowerInvariant();
        }
        private static bool Same(string left, string right) => string.Equals(left, right?.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Holds the content of one cache file: the last confirmed server mapping, the local draft,
    /// whether the draft's base revision disagrees with the server, and whether the server was last
    /// seen to support explicit assignments.
    /// </summary>
    public sealed class ModelSourceMappingCacheEntry
    {
        public ModelSourceMappingScope Scope { get; set; }
        public ModelSourceMappingSet Confirmed { get; set; }
        public SaveModelSourceMappingsRequest Draft { get; set; }
        public bool HasConflict { get; set; }
        public bool CapabilityAcknowledged { get; set; }
    }

    /// <summary>File cache isolated by scope.</summary>
    public sealed class ModelSourceMappingCache
    {
        /// <summary>
        /// Gate is static, so every cache instance in the process shares one lock, even instances
        /// with different roots. Monitor locks are re-entrant, which lets Update call Read while it
        /// holds Gate.
        /// </summary>
        private static readonly object Gate = new object();
        private readonly string _root;

        public ModelSourceMappingCache(string rootDirectory = null)
        {
            _root = rootDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxlaZo", "ModelSourceMappings");
        }

        /// <summary>
        /// Returns a fresh entry holding only the scope when no file exists yet. Throws
        /// InvalidDataException if the stored scope hashes differently or if the confirmed mapping
        /// belongs to another scope.
        /// </summary>
        public ModelSourceMappingCacheEntry Read(ModelSourceMappingScope scope)
        {
            if (scope == null) throw new ArgumentNullException(nameof(scope));
            lock (Gate)
            {
                string path = PathFor(scope);
                if (!File.Exists(path)) return new ModelSourceMappingCacheEntry { Scope = scope };
                var entry = JsonConvert.DeserializeObject<ModelSourceMappingCacheEntry>(File.ReadAllText(path));
                if (entry?.Scope == null || entry.Scope.CacheKey() != scope.CacheKey() || (entry.Confirmed != null && !scope.Matches(entry.Confirmed)))
                    throw new InvalidDataException("The mapping cache does not match the requested project/federation.");
                return entry;
            }
        }

        /// <summary>
        /// Stores a copy of the draft. If a draft is already cached, its ExpectedRevision is kept,
        /// so later edits do not move the base forward. Example: the stored draft expects 3 and the
        /// new draft says 5, so 3 is kept. The conflict flag only accumulates here; it is cleared
        /// by Confirm, DiscardDraft, RebaseDraft or ObserveRemote.
        /// </summary>
        public void SaveDraft(ModelSourceMappingScope scope, SaveModelSourceMappingsRequest draft)
        {
            if (draft == null) throw new ArgumentNullException(nameof(draft));
            Update(scope, entry =>
            {
                var previousRevision = entry.Draft?.ExpectedRevision;
                var updated = Clone(draft);
                if (previousRevision.HasValue) updated.ExpectedRevision = previousRevision.Value;
                entry.Draft = updated;
                // When nothing is confirmed, the base is 0. Example: no earlier draft, the new
                // draft expects 2 and the confirmed revision is 3, so HasConflict becomes true.
                entry.HasConflict = entry.HasConflict || updated.ExpectedRevision != (entry.Confirmed?.Revision ?? 0);
            });
        }

        public void Confirm(ModelSourceMappingScope scope, ModelSourceMappingSet mapping)
        {
            ValidateScope(scope, mapping);
            // A confirmed save replaces the draft entirely and clears the conflict.
            Update(scope, entry => { entry.Confirmed = Clone(mapping); entry.Draft = null; entry.HasConflict = false; entry.CapabilityAcknowledged = true; });
        }

        /// <summary>
        /// A null mapping means the server has none. It is accepted without validation and clears
        /// Confirmed. HasConflict is recomputed from scratch: a draft expecting 4 against remote
        /// revision 5 is a conflict, and with no remote mapping the base compared is 0.
        /// </summary>
        public void ObserveRemote(ModelSourceMappingScope scope, ModelSourceMappingSet mapping)
        {
            if (mapping != null) ValidateScope(scope, mapping);
            Update(scope, entry =>
            {
                entry.Confirmed = Clone(mapping);
                entry.CapabilityAcknowledged = true;
                entry.HasConflict = entry.Draft != null && entry.Draft.ExpectedRevision != (mapping?.Revision ?? 0);
            });
        }

        /// <summary>
        /// Only the capability flag changes. The draft and the confirmed mapping are kept.
        /// </summary>
        public void InvalidateCapability(ModelSourceMappingScope scope) => Update(scope, entry => entry.CapabilityAcknowledged = false);
        public void MarkConflict(ModelSourceMappingScope scope) => Update(scope, entry => entry.HasConflict = true);
        public void DiscardDraft(ModelSourceMappingScope scope) => Update(scope, entry => { entry.Draft = null; entry.HasConflict = false; });
        /// <summary>
        /// Adopts the current confirmed revision, or 0 if there is none, as the draft's base. Does
        /// nothing without a draft.
        /// </summary>
        public void RebaseDraft(ModelSourceMappingScope scope) => Update(scope, entry => { if (entry.Draft == null) return; entry.Draft.ExpectedRevision = entry.Confirmed?.Revision ?? 0; entry.HasConflict = false; });
        /// <summary>
        /// Deep-copies the value by a JSON round trip, so callers and cached entries share no
        /// objects. Only members that Newtonsoft serializes survive the copy.
        /// </summary>
        public static T Clone<T>(T value) => value == null ? default(T) : JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        /// <summary>
        /// Rejects a mapping from another scope, a schema version other than 1, a revision below 1,
        /// or a blank id.
        /// </summary>
        private static void ValidateScope(ModelSourceMappingScope scope, ModelSourceMappingSet mapping)
        {
            if (!scope.Matches(mapping)) throw new InvalidOperationException("The server mapping belongs to a different organization, project or federation.");
            if (mapping.SchemaVersion != 1 || mapping.Revision < 1 || string.IsNullOrWhiteSpace(mapping.Id)) throw new InvalidOperationException("The server mapping schema or revision is unsupported.");
        }
        private string PathFor(ModelSourceMappingScope scope) => Path.Combine(_root, scope.CacheKey() + ".json");
        /// <summary>
        /// Reads the current entry, which throws on a mismatched file before any edit is made,
        /// applies the edit, and writes the result under Gate. Writing to a uniquely named temp
        /// file first means the cache file is swapped in whole. The finally block removes the temp
        /// file if the swap did not happen.
        /// </summary>
        private void Update(ModelSourceMappingScope scope, Action<ModelSourceMappingCacheEntry> edit)
        {
            lock (Gate)
            {
                var entry = Read(scope); edit(entry); Directory.CreateDirectory(_root);
                var path = PathFor(scope); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(temp, JsonConvert.SerializeObject(entry, Newtonsoft.Json.Formatting.Indented));
                    // File.Replace needs an existing destination, so the first write uses Move
                    // instead.
                    if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }
    }

    public sealed class ModelSourceMappingCapabilities
    {
        [JsonProperty("explicitAssignments")] public bool ExplicitAssignments { get; set; }
        [JsonProperty("requiresETag")] public bool RequiresETag { get; set; }
        [JsonProperty("schemaVersion")] public int SchemaVersion { get; set; }
        /// <summary>
        /// All three conditions must hold. For example, explicit assignments with schema version 2
        /// are not usable.
        /// </summary>
        [JsonIgnore] public bool CanUseExplicitAssignments => ExplicitAssignments && RequiresETag && SchemaVersion == 1;
    }

    public sealed class ModelSourceMappingOperationResult
    {
        public ModelSourceMappingOperationState State { get; set; }
        public ModelSourceMappingCacheEntry Entry { get; set; }
        public string Message { get; set; }
    }

    public sealed class ModelSourceMappingApiException : Exception
    {
        public ModelSourceMappingApiException(int statusCode, string message) : base(message) { StatusCode = statusCode; }
        public int StatusCode { get; }
    }

    /// <summary>Transport and offline policy only.</summary>
    public sealed class ModelSourceMappingService
    {
        private readonly IModelSourceMappingsApi _api;
        private readonly ModelSourceMappingCache _cache;
        /// <summary>
        /// Allows one refresh or save at a time per service. The cache lock guards only single file
        /// updates, not whole operations.
        /// </summary>
        private readonly SemaphoreSlim _operations = new SemaphoreSlim(1, 1);

        public ModelSourceMappingService(IModelSourceMappingsApi api, ModelSourceMappingCache cache)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        }

        /// <summary>
        /// Checks capabilities, reads the remote mapping and records it with ObserveRemote, then
        /// reports Conflict or Ready from the recomputed flag. If the caller cancels while waiting
        /// for the semaphore, the exception leaves before the try block, so nothing is released.
        /// </summary>
        public async Task<ModelSourceMappingOperationResult> RefreshAsync(ModelSourceMappingScope scope, CancellationToken ct)
        {
            await _operations.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var capabilities = await _api.GetCapabilitiesAsync(ct).ConfigureAwait(false);
                // A null capabilities response counts as unsupported.
                if (capabilities?.CanUseExplicitAssignments != true)
                {
                    _cache.InvalidateCapability(scope);
                    return Result(scope, ModelSourceMappingOperationState.Unsupported, "This server does not support explicit source assignments. Your draft is retained.");
                }
                _cache.ObserveRemote(scope, await _api.ReadAsync(scope, ct).ConfigureAwait(false));
                var entry = _cache.Read(scope);
                return Result(scope, entry.HasConflict ? ModelSourceMappingOperationState.Conflict : ModelSourceMappingOperationState.Ready, entry.HasConflict ? "Shared mappings changed. Review the confirmed mapping before keeping or discarding your draft." : "Shared mappings are current.");
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return Offline(scope); }
            catch (HttpRequestException) { return Offline(scope); }
            catch (ModelSourceMappingApiException ex) { return Failure(scope, ex); }
            finally { _operations.Release(); }
        }

        /// <summary>
        /// Checks run in this order: no draft gives Ready, a known conflict gives Conflict without
        /// any network call, then the capability check, then local validation, then the save with
        /// the confirmed ETag.
        /// </summary>
        public async Task<ModelSourceMappingOperationResult> SaveAsync(ModelSourceMappingScope scope, CancellationToken ct)
        {
            await _operations.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var entry = _cache.Read(scope);
                if (entry.Draft == null) return Result(scope, ModelSourceMappingOperationState.Ready, "There is no unsaved draft.");
                if (entry.HasConflict) return Result(scope, ModelSourceMappingOperationState.Conflict, "Review the conflicting shared revision before saving.");
                var capabilities = await _api.GetCapabilitiesAsync(ct).ConfigureAwait(false);
                if (capabilities?.CanUseExplicitAssignments != true)
                {
                    _cache.InvalidateCapability(scope);
                    return Result(scope, ModelSourceMappingOperationState.Unsupported, "This server does not support explicit source assignments. Your draft is retained.");
                }
                var definitionErrors = ModelSourceMappingSemantics.ValidateDefinition(entry.Draft.SchemaVersion, entry.Draft.Sources);
                definitionErrors.AddRange(ModelSourceMappingSemantics.FindUnconfirmedRebindings(entry.Confirmed?.Sources, entry.Draft.Sources, entry.Draft.ConfirmedRebindings));
                // Only the first validation error's message is reported.
                if (definitionErrors.Count > 0) return Result(scope, ModelSourceMappingOperationState.Failed, definitionErrors[0].Message);
                // The ETag comes from the confirmed mapping and is null when nothing has been
                // confirmed yet.
                var saved = await _api.SaveAsync(scope, entry.Draft, entry.Confirmed?.ETag, ct).ConfigureAwait(false);
                // The semaphore does not block SaveDraft, so edits made during the await can
                // change the cached draft. Comparing JSON text of the current and sent drafts
                // detects this.
                var latest = _cache.Read(scope).Draft;
                var changedWhileSaving = JsonConvert.SerializeObject(latest) != JsonConvert.SerializeObject(entry.Draft);
                // Confirm drops the cached draft, so newer edits are stored again below with the
                // saved revision as their base. Because no draft exists after Confirm, that base
                // is used and no conflict is flagged.
                _cache.Confirm(scope, saved);
                // A null latest draft means it was discarded during the save, so nothing is
                // restored.
                if (changedWhileSaving && latest != null)
                {
                    latest.ExpectedRevision = saved.Revision;
                    _cache.SaveDraft(scope, latest);
                }
                return Result(scope, ModelSourceMappingOperationState.Ready, changedWhileSaving ? "Mappings saved. Newer local edits remain a draft." : "Mappings saved.");
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return Offline(scope); }
            catch (HttpRequestException) { return Offline(scope); }
            catch (ModelSourceMappingApiException ex)
            {
                // 409 and 412 mean the server moved past the sent ETag. The latest remote mapping
                // is fetched for review, and network or API failures of that fetch are ignored.
                // ObserveRemote recomputes HasConflict and may clear it, so the conflict is marked
                // again afterwards.
                if (ex.StatusCode == 409 || ex.StatusCode == 412)
                {
                    _cache.MarkConflict(scope);
                    try { _cache.ObserveRemote(scope, await _api.ReadAsync(scope, ct).ConfigureAwait(false)); }
                    catch (HttpRequestException) { }
                    catch (ModelSourceMappingApiException) { }
                    _cache.MarkConflict(scope);
                }
                return Failure(scope, ex);
            }
            finally { _operations.Release(); }
        }

        /// <summary>
        /// Statuses 401, 403, 404, 405, 426 and 503 clear the capability flag. 409 and 412 map to
        /// Conflict; 404, 405, 426 and 503 map to Unsupported; every other status maps to Failed.
        /// For example, 403 clears the capability flag but is reported as Failed.
        /// </summary>
        private ModelSourceMappingOperationResult Failure(ModelSourceMappingScope scope, ModelSourceMappingApiException ex)
        {
            if (ex.StatusCode == 401 || ex.StatusCode == 403 || ex.StatusCode == 404 || ex.StatusCode == 405 || ex.StatusCode == 426 || ex.StatusCode == 503) _cache.InvalidateCapability(scope);
            return Result(scope, ex.StatusCode == 409 || ex.StatusCode == 412 ? ModelSourceMappingOperationState.Conflict : ex.StatusCode == 404 || ex.StatusCode == 405 || ex.StatusCode == 426 || ex.StatusCode == 503 ? ModelSourceMappingOperationState.Unsupported : ModelSourceMappingOperationState.Failed, ex.Message);
        }
        private ModelSourceMappingOperationResult Offline(ModelSourceMappingScope scope) => Result(scope, ModelSourceMappingOperationState.Offline, "Offline. Confirmed cached mappings remain available; your draft has not been saved to the server.");
        /// <summary>
        /// Rereads the cache so the result shows the file as left by the operation. The read throws
        /// if the file does not match the scope.
        /// </summary>
        private ModelSourceMappingOperationResult Result(ModelSourceMappingScope scope, ModelSourceMappingOperationState state, string message) => new ModelSourceMappingOperationResult { State = state, Entry = _cache.Read(scope), Message = message };
    }

    public static class ModelSourceBindingCopier
    {
        /// <summary>
        /// Returns how many target sources received a copy. A null mapping, blank sourceId, null
        /// target list or unknown source returns 0. Ids match ignoring case and duplicate targets
        /// collapse. Example: source "a" with targets ["B","b","A",""] leaves {B}, so the result is
        /// 1 if B exists. A null binding is copied as null, which clears the target's binding.
        /// </summary>
        public static int Copy(ModelSourceMappingSet mapping, string sourceId, IEnumerable<string> targetSourceIds, ModelAssignmentField field)
        {
            if (mapping == null || string.IsNullOrWhiteSpace(sourceId) || targetSourceIds == null) return 0;
            if (field != ModelAssignmentField.SourceLabel && field != ModelAssignmentField.Discipline)
                throw new ArgumentOutOfRangeException(nameof(field), field, "Only source label and discipline bindings can be copied.");
            var source = mapping.Sources.FirstOrDefault(item => string.Equals(item.SourceId, sourceId, StringComparison.OrdinalIgnoreCase));
            if (source == null) return 0;
            var targetIds = new HashSet<string>(targetSourceIds.Where(id => !string.IsNullOrWhiteSpace(id)), StringComparer.OrdinalIgnoreCase);
            // Removes the source itself so it is not copied onto itself.
            targetIds.Remove(source.SourceId);
            var binding = field == ModelAssignmentField.SourceLabel ? source.SourceLabelBinding : source.DisciplineBinding;
            int changed = 0;
            foreach (var target in mapping.Sources.Where(item => targetIds.Contains(item.SourceId)))
            {
                // Each target gets its own copy, so later edits to one binding do not affect the
                // others.
                var copy = Clone(binding);
                if (field == ModelAssignmentField.SourceLabel) target.SourceLabelBinding = copy;
                else target.DisciplineBinding = copy;
                changed++;
            }
            return changed;
        }
        /// <summary>
        /// Copies field by field, including new Property and Segment objects, so no nested object
        /// is shared with the source binding.
        /// </summary>
        private static ModelLabelBinding Clone(ModelLabelBinding binding) => binding == null ? null : new ModelLabelBinding
        {
            Mode = binding.Mode,
            Value = binding.Value,
            Property = binding.Property == null ? null : new PropertyKey { Category = binding.Property.Category, Name = binding.Property.Name, InternalCategory = binding.Property.InternalCategory, InternalName = binding.Property.InternalName },
            Segment = binding.Segment == null ? null : new SegmentRule { Delimiter = binding.Segment.Delimiter, PartIndex = binding.Segment.PartIndex, FromEnd = binding.Segment.FromEnd }
        };
    }
}
