/*
 * Keeps the process-wide state that links the active Navisworks federation to one project's source
 * and discipline mappings, and resolves model items against that state. A scope of organization,
 * project and federation identity is installed by RefreshAsync for server projects, by
 * InitializeLocal for the local-only project, or by RestoreCachedScope from a per-federation
 * preference file. ApplyResult then derives the confirmed set and an editable draft from the cache
 * entry. Public reads first try to restore a cached scope and return nothing unless IsCurrent
 * still holds. Drafts are staged to the cache and saved locally or through the mapping service.
 */
using Autodesk.Navisworks.Api;
using LorleVan.Shared.Models;
using LorleVan.Shared.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LorleVan.Shared.Helpers
{
    /// <summary>
    /// All members are static, so one mapping context exists per app domain and every caller shares
    /// it. A newer request replaces the scope that older in-flight requests were working against.
    /// </summary>
    public static class NavisworksAssignmentContext
    {
        /// <summary>
        /// The organization, project and federation identity that the mapping state belongs to.
        /// RefreshAsync and SaveAsync compare it by reference after awaiting, to detect that
        /// another call installed a different scope meanwhile.
        /// </summary>
        private static ModelSourceMappingScope? scope;
        private static ModelSourceMappingCache? cache;
        /// <summary>
        /// Record which document and account the scope was installed for; IsCurrent compares them
        /// with the active document and the current account.
        /// </summary>
        private static Document? document;
        private static string? account;
        /// <summary>
        /// draft is the editable set handed out as clones. confirmed is set only by ApplyResult,
        /// and only when the cache entry's capability is acknowledged.
        /// </summary>
        private static ModelSourceMappingSet? draft, confirmed;
        /// <summary>
        /// Bumped by each remote refresh, local initialization and remote save. CheckRequest
        /// compares the captured value with it, so an older async call that finishes late throws
        /// instead of installing stale results.
        /// </summary>
        private static int requestVersion;
        /// <summary>
        /// True while a remote refresh is in flight. It forces IsCurrent to false, so the public
        /// getters return null and RestoreCachedScope does nothing until the refresh ends.
        /// </summary>
        private static bool refreshing;
        /// <summary>
        /// The most recently requested project. Once set, IsCurrent rejects a scope for any other
        /// project, and RestoreCachedScope passes it on as the requested project.
        /// </summary>
        private static string? desiredProject;
        public static string State { get; private set; } = "Mappings are stored locally for this federation.";
        /// <summary>
        /// Sentinel project id that selects the local-only path, which skips the server, the login
        /// checks and the organization checks.
        /// </summary>
        public const string LocalProjectId = "__local_federation__";
        private const string LocalOrganizationId = "local";

        /// <summary>
        /// Source ids whose physical rebinding the user accepted. ApplyResult replaces the set from
        /// the cached draft, and StageDraft writes it back with each draft.
        /// </summary>
        private static HashSet<string> confirmedRebindings = new HashSet<string>(StringComparer.Ordinal);
        public static bool HasConflict { get; private set; }
        public static string? CurrentProjectId
        {
            get
            {
                RestoreCachedScope();
                // IsCurrent proves scope is non-null, which makes the null-forgiving access safe
                // here.
                return IsCurrent ? scope!.ProjectId : null;
            }
        }
        public static ModelSourceMappingSet? CurrentDraft
        {
            get
            {
                RestoreCachedScope();
                // Returns a JSON clone, so edits by the caller leave the stored draft unchanged;
                // changes take effect only when passed back through StageDraft.
                return IsCurrent ? Clone(draft) : null;
            }
        }
        public static ModelSourceMappingSet? CurrentConfirmed
        {
            get
            {
                RestoreCachedScope();
                return IsCurrent ? Clone(confirmed) : null;
            }
        }
        /// <summary>
        /// Serializes a fresh clone of the confirmed set, so it is null whenever the context is not
        /// current.
        /// </summary>
        public static string? Snapshot => CurrentConfirmed is { } s ? JsonConvert.SerializeObject(s) : null;

        /// <summary>
        /// Confirmed mappings for the current App Domain. NWF publication captures an immutable copy.
        /// </summary>
        public static ModelSourceMappingSet? ConfirmedMapping => CurrentConfirmed;

        /// <summary>
        /// The account key joins the environment tag and the user id with "|". It is also
        /// fingerprinted into CacheRoot, so each account and environment gets its own cache folder.
        /// </summary>
        private static string Account => IxlaZo.Shared.ApiEndpoints.EnvironmentTag + "|" + IxlaZo.Shared.Global.UserId;
        private static string? ObservedOrganization => IxlaZo.Shared.Global.ApiClient?.CurrentMappingOrganizationIdentity;

        private static bool IsLocalScope => scope?.ProjectId == LocalProjectId;
        /// <summary>
        /// All of these must hold: no refresh is running, the recorded document is the active one,
        /// the account is unchanged, any requested project equals the scope's project, and the
        /// federation identity still matches. A non-local scope also needs a user id, a logged-in
        /// or offline session, and an organization match according to AssignmentRuntimePolicy.
        /// </summary>
        private static bool IsCurrent => !refreshing && ReferenceEquals(document, Application.ActiveDocument) && account == Account
            && scope != null && (desiredProject == null || desiredProject == scope.ProjectId)
            && scope.FederationIdentity == FederationIdentity(document)
            && (IsLocalScope || (!string.IsNullOrWhiteSpace(IxlaZo.Shared.Global.UserId)
                && (IxlaZo.Shared.Global.IsLoggedIn || IxlaZo.Shared.Global.IsOfflineSession)
                && AssignmentRuntimePolicy.OrganizationMatches(
                    scope.OrganizationId, ObservedOrganization, IxlaZo.Shared.Global.IsOfflineSession)));
        /// <summary>
        /// Computes the identity from the document alone, with an empty list of extra scan sources.
        /// </summary>
        public static string FederationIdentity(Document doc) => CoordinationModelScanner.FederationIdentity(doc, Enumerable.Empty<CoordinationScanSource>());
        public static ModelItem? SourceRoot(ModelItem item) => SourceRoot(item, NativeSources());

        private static List<ContextModelPublishService.ContextSourceModel> NativeSources() =>
            ContextModelPublishService.EnumerateSourceModels(Application.ActiveDocument);

        /// <summary>
        /// Returns the nearest ancestor-or-self that is the root of an enumerated source model. If
        /// none matches, it falls back to the last entry of AncestorsAndSelf, so a non-null item
        /// always gets some root.
        /// </summary>
        private static ModelItem? SourceRoot(ModelItem item, List<ContextModelPublishService.ContextSourceModel> sources)
        {
            if (item == null) return null;
            return item.AncestorsAndSelf.FirstOrDefault(a => sources.Any(s => s.Root != null && s.Root.Equals(a))) ?? item.AncestorsAndSelf.LastOrDefault();
        }
        public static string? GetSourceIdentity(ModelItem item) => GetSourceIdentity(item, NativeSources());
        /// <summary>
        /// The identity must stay stable across sessions, because saved assignments are looked up
        /// by it in Resolve, ApplyResult and the rebinding checks.
        /// </summary>
        private static string? GetSourceIdentity(ModelItem item, List<ContextModelPublishService.ContextSourceModel> sources)
        {
            var root = SourceRoot(item, sources); if (root == null) return null;
            var source = sources.FirstOrDefault(x => x.Root != null && x.Root.Equals(root));
            var name = source?.Name ?? root.DisplayName;
            // A name shared by exactly one source, compared case-insensitively, gives a name-based
            // fingerprint. For example, two sources both named "A.nwc" have a count of 2, and a
            // root that matches no source name has a count of 0; both cases fall through to the
            // fallback below.
            if (sources.Count(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)) == 1)
                return (ContextPublishPlanner.Fingerprint("coordination-source|" + name.ToLowerInvariant(), 0, 0));

            var instance = root.InstanceGuid; // {00000000-...} for non-instance items
            // The fallback prefers the root's instance GUID. Otherwise it uses the model file name
            // plus the position of the root in the source list; that position is -1 when the root
            // is not an enumerated source.
            var fallback = instance != System.Guid.Empty
                ? instance.ToString()
                : (source?.Model?.FileName ?? string.Empty) + "|" + sources.FindIndex(x => x.Root != null && x.Root.Equals(root));
            return ContextPublishPlanner.Fingerprint("assignment-source|" + fallback, 0, 0);
        }
        public static string? GetLevelIdentity(ModelItem item) => GetLevelIdentity(item, SourceRoot(item));
        /// <summary>
        /// Returns null for the source root itself or when no root is found, so root-level items
        /// carry no level.
        /// </summary>
        private static string? GetLevelIdentity(ModelItem item, ModelItem? root)
        {
            if (root == null || root.Equals(item)) return null;
            // The level is the ancestor-or-self whose parent is the source root, meaning the first
            // tier below the root.
            var level = item.AncestorsAndSelf.FirstOrDefault(x => x.Parent != null && x.Parent.Equals(root));
            // A childless item sitting directly under the root is treated as an element, not a
            // level, and gets null.
            if (level == null || (level.Equals(item) && !level.Children.Any())) return null;
            if (level.InstanceGuid != System.Guid.Empty) return level.InstanceGuid.ToString();
            // Without a GUID, the level is keyed by its position under the root and its name. For
            // example, the third child named "L2" gives "level:2:L2", so reordering the root's
            // children changes the key.
            var index = root.Children.ToList().FindIndex(x => x.Equals(level));
            return "level:" + index + ":" + level.DisplayName;
        }

        public static IReadOnlyCollection<ModelPropertyValue> ReadProperties(ModelItem item) => ReadProperties(item, SourceRoot(item));
        /// <summary>
        /// Collects properties from the item upward to the source root, inclusive, or to the top of
        /// the tree when root is null. Because the seen set keeps the first occurrence, a property
        /// on the item shadows the same internal category and name on an ancestor.
        /// </summary>
        private static IReadOnlyCollection<ModelPropertyValue> ReadProperties(ModelItem item, ModelItem? root)
        {
            var result = new List<ModelPropertyValue>(); if (item == null) return result;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var current = item;
            while (current != null)
            {
                try
                {
                    foreach (var category in current.PropertyCategories)
                    {
                        foreach (var p in category.Properties)
                        {
                            // Internal names are unique within their category; the leading
                            // length makes the combined key collision-free without guessing
                            // a delimiter that may be absent from a valid property name.
                            var handle = category.Name.Length + ":" + category.Name + p.Name.Length + ":" + p.Name;
                            if (!seen.Add(handle)) continue;
                            result.Add(new ModelPropertyValue
                            {
                                Property = new PropertyKey
                                {
                                    Category = category.DisplayName, Name = p.DisplayName,
                                    InternalCategory = category.Name, InternalName = p.Name
                                },
                                Value = ClashConversionHelper.FormatPropertyValue(p.Value)
                            });
                        }
                    }
                }
                catch { }
                if (root != null && current.Equals(root)) break;
                // If the parent cannot be read, the walk stops and returns whatever has been
                // collected so far.
                try { current = current.Parent; } catch { break; }
            }
            return result;
        }
        /// <summary>
        /// A preview set lets callers resolve against an unsaved draft, but only while the context
        /// is current. Any mapping whose identity differs from the scope is dropped, so resolution
        /// falls back to the unassigned path.
        /// </summary>
        public static ResolvedModelSourceAssignment Resolve(ModelItem item, ModelSourceMappingSet? preview = null)
        {
            RestoreCachedScope();
            var mapping = IsCurrent ? (preview ?? confirmed) : null;
            if (mapping != null && !scope!.Matches(mapping)) mapping = null;
            return Resolve(item, mapping, NativeSources());
        }
        /// <summary>
        /// Shared by the public Resolve and by ValidateItems, which passes one source list for many
        /// items so the native sources are not enumerated again for each item.
        /// </summary>
        private static ResolvedModelSourceAssignment Resolve(
            ModelItem item, ModelSourceMappingSet? mapping, List<ContextModelPublishService.ContextSourceModel> sources)
        {
            var root = SourceRoot(item, sources);
            var sourceId = GetSourceIdentity(item, sources);
            var selections = mapping?.Sources?.Where(x => x != null && x.SourceId == sourceId).ToList();
            // An assignment is used only when exactly one entry has this source id; two duplicates
            // count the same as none and lead to the "source_assignment_required" diagnostic
            // below.
            var selection = selections?.Count == 1 ? selections[0] : null;
            var sourceMatch = sources.FirstOrDefault(x => x.Root != null && x.Root.Equals(root));
            // The physical check runs only when there is both a saved assignment and a live source
            // model to compare it with.
            var rebindDiagnostic = selection != null && sourceMatch != null
                ? AssignmentRuntimePolicy.CheckPhysicalSource(selection, sourceMatch.Name, sourceMatch.Model?.FileName)
                : null;
            // When the source has moved, is unassigned, or is not a live source, resolution uses
            // an empty assignment that carries only the source id, so no saved bindings are
            // applied to the wrong file.
            var applicable = rebindDiagnostic != null || selection == null || sourceMatch == null
                ? new ModelSourceAssignment { SourceId = sourceId ?? "" }
                : selection;
            var resolved = ModelSourceAssignmentResolver.Resolve(
                applicable, GetLevelIdentity(item, root), ReadProperties(item, root),
                mapping?.Id, mapping?.Revision ?? 0);
            if (rebindDiagnostic != null) resolved.Diagnostics.Add(rebindDiagnostic);
            if (selection == null || sourceMatch == null)
                resolved.Diagnostics.Add(new ModelSourceMappingDiagnostic
                {
                    SourceId = sourceId, Code = "source_assignment_required",
                    Message = "Review and save this source in Property Mapping.", AffectedCount = 1
                });
            return resolved;
        }

        /// <summary>
        /// The local sentinel short-circuits before the saved-file and project checks, so it works
        /// for an unsaved federation.
        /// </summary>
        public static async Task<ModelSourceMappingOperationResult> RefreshAsync(string projectId, CancellationToken ct = default)
        {
            if (projectId == LocalProjectId) return InitializeLocal();

            var doc = Application.ActiveDocument;
            if (doc == null || string.IsNullOrWhiteSpace(doc.FileName))
                throw new InvalidOperationException("Save the federation before assigning project mappings.");
            if (string.IsNullOrWhiteSpace(projectId)) throw new InvalidOperationException("Choose the project for these mappings.");
            RestoreCachedScope();
            // The previous scope is captured only while it is still current; it supplies the
            // organization for the offline fallback below.
            var previousScope = IsCurrent ? scope : null;
            var originalAccount = Account; var originalOrganization = ObservedOrganization;
            var federation = FederationIdentity(doc);
            // Bumping the version and setting refreshing makes every earlier request and every
            // reader see the context as not current. Clearing confirmed means a failed refresh
            // leaves no stale confirmation behind.
            var version = ++requestVersion; desiredProject = projectId.Trim(); refreshing = true; confirmed = null;
            try
            {
                var org = ObservedOrganization;
                if (string.IsNullOrWhiteSpace(org) && !IxlaZo.Shared.Global.IsOfflineSession)
                    org = await RunPublish.RunPublishAccountContext.OrganizationAsync(IxlaZo.Shared.Global.ApiClient);
                // A cached saved scope already shows previous server-backed state. Offline startup may
                // restore that offline shadow cache, but this recovery path never fabricates a scope,
                // discipline or confirmation.
                if (org == null && IxlaZo.Shared.Global.IsOfflineSession &&
                    previousScope?.ProjectId == desiredProject)
                    org = previousScope.OrganizationId;
                if (string.IsNullOrWhiteSpace(org)) throw new InvalidOperationException("Connect once to load confirmed mappings for this project before working offline.");
                // The document, account and federation are checked again after the organization
                // lookup, before the new scope is installed.
                CheckRequest(version, doc, originalAccount, federation, originalOrganization);
                document = doc; account = originalAccount; scope = new ModelSourceMappingScope(org, desiredProject, federation);
                // The cache is rebuilt from CacheRoot, which is derived from the current account.
                cache = new ModelSourceMappingCache(CacheRoot);
                var requestedScope = scope;
                var result = await new ModelSourceMappingService(IxlaZo.Shared.Global.ApiClient, cache)
                    .RefreshAsync(requestedScope, ct);
                // After the service call, the resolved organization is also required to still
                // match the observed one.
                CheckRequest(version, doc, originalAccount, federation, org);
                if (!ReferenceEquals(scope, requestedScope)) throw new InvalidOperationException("The active mapping scope changed.");
                ApplyResult(result); PersistScope(); return result;
            }
            finally { if (version == requestVersion) refreshing = false; }
        }

        /// <summary>
        /// Unlike RefreshAsync, this needs only an open document, not a saved file, and it never
        /// contacts the server.
        /// </summary>
        private static ModelSourceMappingOperationResult InitializeLocal()
        {
            var doc = Application.ActiveDocument;
            if (doc == null) throw new InvalidOperationException("Open a federation before configuring mappings.");
            var federation = FederationIdentity(doc);
            document = doc;
            account = Account;
            desiredProject = LocalProjectId;
            // Bumping the version makes any remote refresh or save still in flight fail its
            // CheckRequest when it completes.
            ++requestVersion;
            refreshing = false;
            // The fixed "local" organization always matches, because IsCurrent skips organization
            // checks for the local project.
            scope = new ModelSourceMappingScope(LocalOrganizationId, LocalProjectId, federation);
            cache = new ModelSourceMappingCache(CacheRoot);
            var entry = cache.Read(scope);
            var result = new ModelSourceMappingOperationResult
            {
                Entry = entry,
                State = ModelSourceMappingOperationState.Ready,
                Message = entry.Confirmed == null
                    ? "Configure and save mappings locally for this federation."
                    : "Using mappings saved locally for this federation."
            };
            ApplyResult(result);
            // Overrides the state text set by ApplyResult; PersistScope may then append a
            // save-failure notice, which is why the returned result reads State back.
            State = result.Message;
            PersistScope();
            return new ModelSourceMappingOperationResult { Entry = entry, State = ModelSourceMappingOperationState.Ready, Message = State };
        }

        /// <summary>
        /// Throws when this request has been superseded, the active document, account or federation
        /// changed, or a non-blank expected organization no longer matches the observed one.
        /// </summary>
        private static void CheckRequest(int version, Document doc, string expectedAccount, string federation, string? expectedOrganization)
        {
            if (version != requestVersion || !ReferenceEquals(doc, Application.ActiveDocument) || Account != expectedAccount
                || FederationIdentity(doc) != federation
                || (!string.IsNullOrWhiteSpace(expectedOrganization) && !AssignmentRuntimePolicy.OrganizationMatches(expectedOrganization, ObservedOrganization, IxlaZo.Shared.Global.IsOfflineSession)))
                throw new InvalidOperationException("The active document, account, organization or mapping scope changed.");
        }
        private static void ApplyResult(ModelSourceMappingOperationResult result)
        {
            // Confirmed mappings are adopted only when the entry's capability is acknowledged and
            // the state is Ready, Offline or Conflict. Any other state, such as Failed, leaves
            // confirmed null.
            confirmed = result.Entry?.CapabilityAcknowledged == true &&
                (result.State == ModelSourceMappingOperationState.Ready ||
                 result.State == ModelSourceMappingOperationState.Offline ||
                 result.State == ModelSourceMappingOperationState.Conflict)
                ? Clone(result.Entry!.Confirmed!)
                : null;
            HasConflict = result.Entry?.HasConflict == true;
            State = result.Message;
            var savedConfirmed = result.Entry?.Confirmed;
            confirmedRebindings = new HashSet<string>(result.Entry?.Draft?.ConfirmedRebindings ?? new List<string>(), StringComparer.Ordinal);
            // The draft starts as a copy of the confirmed set, or as an empty revision-0 set
            // carrying the scope's identity, so RequireScope accepts it later.
            draft = savedConfirmed != null ? Clone(savedConfirmed) : new ModelSourceMappingSet
            {
                OrganizationId = scope!.OrganizationId, ProjectId = scope.ProjectId,
                FederationIdentity = scope.FederationIdentity, Revision = 0
            };
            // A cached draft replaces only the source list; the identity and revision still come
            // from the confirmed set.
            if (result.Entry?.Draft != null) draft.Sources = Clone(result.Entry.Draft.Sources);
            draft.Sources ??= new List<ModelSourceAssignment>();
            var sources = NativeSources();
            // Every live source without an assignment gets a new one, so a federation with new
            // models always offers an entry for each.
            foreach (var source in sources)
            {
                var id = GetSourceIdentity(source.Root, sources);
                if (draft.Sources.Any(s => s != null && s.SourceId == id)) continue;
                // The discipline binding is seeded from the legacy property configuration stored
                // for that source name, when that configuration holds a valid identifier;
                // otherwise the binding is left at its default.
                var disciplineIdentifier = PropertyMappingManager.LoadConfig(source.Name)?.GetDisciplineIdentifier();
                draft.Sources.Add(new ModelSourceAssignment
                {
                    SourceId = id, SourceFileName = source.Name, RelativePath = source.Model?.FileName,
                    DisciplineBinding = disciplineIdentifier?.IsValid() == true
                        ? new ModelLabelBinding { Mode = ModelLabelBindingMode.ModelProperty, Property = LegacyModelSourceAssignmentAdapter.ToPropertyKey(disciplineIdentifier) }
                        : new ModelLabelBinding()
                });
            }
        }

        /// <summary>
        /// Requires value to match the current scope, then stores a clone. This means the caller
        /// may keep editing its own object without changing what was staged.
        /// </summary>
        public static void StageDraft(ModelSourceMappingSet value)
        {
            RequireScope(value);
            draft = Clone(value);
            var disk = cache!.Read(scope!);
            cache.SaveDraft(scope!, new SaveModelSourceMappingsRequest
                { ExpectedRevision = disk.Confirmed?.Revision ?? 0,
                  Sources = Clone(value.Sources),
                  ConfirmedRebindings = confirmedRebindings.ToList() });
            // Conflict status is read back from the cache after writing, instead of being computed
            // here.
            HasConflict = cache.Read(scope!).HasConflict;
            State = IsLocalScope
                ? "Unsaved local draft. Save mappings to use these values in naming and extraction."
                : "Unsaved draft. Save mappings to use these values in naming and publishing.";
        }
        public static void DiscardDraft()
        {
            // Does nothing when the context is not current. Otherwise it drops the cached draft
            // and rebuilds draft and confirmed from what is left in the cache entry.
            if (!IsCurrent) return; cache!.DiscardDraft(scope!);
            ApplyResult(new ModelSourceMappingOperationResult { Entry = cache.Read(scope!), State = ModelSourceMappingOperationState.Ready, Message = "Saved mappings reloaded." });
        }
        /// <summary>
        /// Compares each live source with its assignment in value and returns one diagnostic for
        /// each source whose name or path no longer matches. SingleOrDefault throws if value holds
        /// duplicate assignments for one source.
        /// </summary>
        public static List<ModelSourceMappingDiagnostic> ReviewPhysicalRebindings(ModelSourceMappingSet value)
        {
            RequireScope(value);
            var sources = NativeSources();
            var diagnostics = new List<ModelSourceMappingDiagnostic>();
            foreach (var source in sources)
            {
                var id = GetSourceIdentity(source.Root, sources);
                var assignment = value.Sources?.SingleOrDefault(x => x != null && x.SourceId == id);
                var diagnostic = assignment == null ? null : AssignmentRuntimePolicy.CheckPhysicalSource(
                    assignment, source.Name, source.Model?.FileName);
                if (diagnostic != null) diagnostics.Add(diagnostic);
            }
            return diagnostics;
        }
        /// <summary>
        /// Updates the caller's own assignment objects in place with the current source name and
        /// path, records each accepted id, and stages the result as a draft.
        /// </summary>
        public static void ConfirmPhysicalRebindings(ModelSourceMappingSet value, IEnumerable<string> sourceIds)
        {
            RequireScope(value);
            var confirmedIds = new HashSet<string>(sourceIds ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            var sources = NativeSources();
            foreach (var source in sources)
            {
                var id = GetSourceIdentity(source.Root, sources);
                if (!confirmedIds.Contains(id)) continue;
                var assignment = value.Sources?.SingleOrDefault(x => x != null && x.SourceId == id);
                if (assignment == null) continue;
                assignment.SourceFileName = source.Name; assignment.RelativePath = source.Model?.FileName;
                confirmedRebindings.Add(id);
            }
            StageDraft(value);
        }

        public static async Task<ModelSourceMappingOperationResult> SaveAsync(ModelSourceMappingSet value, CancellationToken ct = default)
        {
            // This check also calls RequireScope, so both save paths reject a stale or mismatched
            // value before doing anything else.
            if (ReviewPhysicalRebindings(value).Count > 0)
                throw new InvalidOperationException("Review the physical source changes before saving mappings.");
            if (IsLocalScope)
            {
                RequireScope(value);
                // If validation fails, a Failed result is returned and the draft, the confirmed
                // set and State are left unchanged.
                var diagnostics = ModelSourceMappingSemantics.ValidateDefinition(value.SchemaVersion, value.Sources);
                if (diagnostics.Count > 0)
                    return new ModelSourceMappingOperationResult
                    {
                        State = ModelSourceMappingOperationState.Failed,
                        Entry = cache!.Read(scope!),
                        Message = diagnostics[0].Message
                    };
                var localMapping = Clone(value);
                // The id stays stable across local saves. The revision increases by one, for
                // example from 3 to 4, or to 1 on the first save.
                localMapping.Id = string.IsNullOrWhiteSpace(confirmed?.Id)
                    ? "local-" + scope!.FederationIdentity
                    : confirmed!.Id;
                localMapping.PartitionKey = LocalOrganizationId;
                localMapping.Revision = (confirmed?.Revision ?? 0) + 1;
                localMapping.UpdatedAt = DateTimeOffset.UtcNow;
                // CreatedAt is set only when it is still at its default, so it keeps the time of
                // the first save.
                if (localMapping.CreatedAt == default) localMapping.CreatedAt = localMapping.UpdatedAt;
                cache!.Confirm(scope!, localMapping);
                var result = new ModelSourceMappingOperationResult
                {
                    State = ModelSourceMappingOperationState.Ready,
                    Entry = cache.Read(scope!),
                    Message = "Mappings saved locally for this federation."
                };
                ApplyResult(result); State = result.Message; PersistScope();
                return new ModelSourceMappingOperationResult { State = ModelSourceMappingOperationState.Ready, Entry = cache.Read(scope!), Message = State };
            }

            // Stages first, so the cache holds this draft and its expected revision before the
            // service is called.
            StageDraft(value);
            var requestedScope = scope;
            // The document, account, federation and organization are captured before awaiting, so
            // CheckRequest can reject the result if any of them changed during the save.
            int version = ++requestVersion; var doc = document; var expectedAccount = account; var federation = scope!.FederationIdentity; var org = scope.OrganizationId;
            var saved = await new ModelSourceMappingService(IxlaZo.Shared.Global.ApiClient, cache!).SaveAsync(requestedScope!, ct);
            CheckRequest(version, doc!, expectedAccount!, federation, org);
            if (!ReferenceEquals(scope, requestedScope)) throw new InvalidOperationException("The active mapping scope changed.");
            ApplyResult(saved); PersistScope(); return saved;
        }
        /// <summary>
        /// Throws unless the context is current and value carries exactly the scope's project,
        /// organization and federation identity.
        /// </summary>
        private static void RequireScope(ModelSourceMappingSet value)
        {
            if (!IsCurrent || value == null || value.ProjectId != scope!.ProjectId || value.OrganizationId != scope.OrganizationId || value.FederationIdentity != scope.FederationIdentity)
                throw new InvalidOperationException("Reload mappings for the active project and federation.");
        }

        /// <summary>
        /// Each account's mappings and scope preferences live in their own folder under local
        /// application data, named by a fingerprint of the account key.
        /// </summary>
        private static string CacheRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxlaZo", "ModelAssignments", ContextPublishPlanner.Fingerprint(Account, 0, 0));
        /// <summary>
        /// There is one preference file per federation identity, so different federations remember
        /// their scopes separately.
        /// </summary>
        private static string PreferencePath(Document doc) => Path.Combine(CacheRoot, "scope-" + FederationIdentity(doc) + ".json");
        private static void RestoreCachedScope()
        {
            // Skipped while a refresh runs or while the context is already current. Otherwise it
            // reloads the last saved scope for the active, saved document.
            if (refreshing || IsCurrent) return;
            var doc = Application.ActiveDocument; if (doc == null || string.IsNullOrWhiteSpace(doc.FileName)) return;
            var path = PreferencePath(doc); if (!File.Exists(path)) return;
            try
            {
                var saved = JsonConvert.DeserializeObject<ModelSourceMappingScope>(File.ReadAllText(path));
                // A requested project counts only when the same document and account are still
                // recorded. After an account switch, the old request does not constrain the
                // restore.
                var requested = ReferenceEquals(document, doc) && account == Account ? desiredProject : null;
                // Server scopes must pass the runtime policy check against the federation, the
                // requested project and the organization. A local scope only needs a matching
                // federation identity.
                if (saved?.ProjectId != LocalProjectId && !AssignmentRuntimePolicy.CanRestore(saved, FederationIdentity(doc), requested, ObservedOrganization, IxlaZo.Shared.Global.IsOfflineSession)) return;
                if (saved?.ProjectId == LocalProjectId && saved.FederationIdentity != FederationIdentity(doc)) return;
                var newCache = new ModelSourceMappingCache(CacheRoot);
                var entry = newCache.Read(saved!);
                document = doc; account = Account; scope = saved; cache = newCache; desiredProject = saved!.ProjectId;
                // A scope preference proves only local discovery. It never carries discipline or
                // synchronization capability across account/org/project/federation identity boundaries.
                ApplyResult(new ModelSourceMappingOperationResult { Entry = entry, State = ModelSourceMappingOperationState.Offline, Message = "Using confirmed cached mappings. Connect to check for shared changes." });
            }
            catch (IOException) { } catch (JsonException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { }
        }
        private static void PersistScope()
        {
            var finalPath = PreferencePath(document!);
            // Writes to a uniquely named temporary file and then replaces or moves it into place,
            // so a reader never sees a half-written preference file.
            var path = finalPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(CacheRoot);
                File.WriteAllText(path, JsonConvert.SerializeObject(scope));
                if (File.Exists(finalPath)) File.Replace(path, finalPath, null);
                else File.Move(path, finalPath);
            }
            catch (IOException) { State += " Offline scope preference could not be saved."; }
            catch (UnauthorizedAccessException) { State += " Offline scope preference could not be saved."; }
            finally { try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }

        /// <summary>
        /// Maps the publish project to its mapping project through the policy, then requires a
        /// Ready refresh with confirmed mappings. Offline and Conflict states therefore block
        /// publishing.
        /// </summary>
        public static async Task EnsurePublicationAsync(string projectId, CancellationToken ct)
        {
            var mappingProject = AssignmentRuntimePolicy.PublicationMappingProject(projectId);
            var refreshed = await RefreshAsync(mappingProject, ct);
            if (refreshed.State != ModelSourceMappingOperationState.Ready || CurrentConfirmed == null)
                throw new InvalidOperationException(mappingProject == LocalProjectId
                    ? "Review and save mappings locally for this federation before publishing. " + refreshed.Message
                    : "Publishing requires current server-confirmed mappings. " + refreshed.Message);
        }
        /// <summary>
        /// Every element, including null elements and elements without provenance, must carry the
        /// id and revision of the current confirmed mappings. This way, a save made after clashes
        /// were captured forces a new capture.
        /// </summary>
        public static void ValidatePublishedRevision(IEnumerable<ElementProperty> elements)
        {
            var mapping = CurrentConfirmed ?? throw new InvalidOperationException("Confirmed mappings are required before publishing.");
            foreach (var element in elements)
            {
                // No-op extraction still yields an element property object. Null is the explicit
                // unmapped case, but it must carry the same identity as non-null assignment output.
                if (element?.AssignmentProvenance == null || element.AssignmentProvenance.MappingId != mapping.Id
                    || element.AssignmentProvenance.MappingRevision != mapping.Revision)
                    throw new InvalidOperationException("Source mappings changed since capture. Capture the clashes again before publishing.");
            }
        }
        /// <summary>
        /// Deep copy through a JSON round trip, so the copy shares no references with the original.
        /// Null stays null.
        /// </summary>
        private static T? Clone<T>(T? value) => value == null ? default : JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));

        /// <summary>
        /// Collects both items of each clash result, whether the result sits directly under a test
        /// or inside a result group. Other child types are ignored.
        /// </summary>
        public static void ValidateTests(IEnumerable<Autodesk.Navisworks.Api.Clash.ClashTest> tests)
        {
            var items = new List<ModelItem>();
            foreach (var test in tests)
            foreach (var child in test.Children)
            {
                var results = child is Autodesk.Navisworks.Api.Clash.ClashResultGroup g ? g.Children.OfType<Autodesk.Navisworks.Api.Clash.ClashResult>() : child is Autodesk.Navisworks.Api.Clash.ClashResult r ? new[] { r } : Enumerable.Empty<Autodesk.Navisworks.Api.Clash.ClashResult>();
                foreach (var c in results)
                {
                    if (c.CompositeItem1 == null || c.CompositeItem2 == null)
                        throw new InvalidOperationException("Clash '" + c.DisplayName + "' has a missing source element. Refresh the model and clash results before continuing.");
                    items.Add(c.CompositeItem1); items.Add(c.CompositeItem2);
                }
            }
            ValidateItems(items);
        }
        public static void ValidateItems(IEnumerable<ModelItem> items)
        {
            // Validates against the confirmed set only, never against a draft preview.
            var mapping = CurrentConfirmed ?? throw new InvalidOperationException("Review and save source and discipline mappings in Property Mapping before continuing.");
            var failures = new List<ModelSourceMappingDiagnostic>(); var sources = NativeSources();
            // Each distinct item is resolved once. Any diagnostic, whether it is a rebinding, a
            // missing assignment or a resolver finding, counts as a failure.
            foreach (var item in items.Where(x => x != null).Distinct())
            {
                foreach (var diagnostic in Resolve(item, mapping, sources).Diagnostics)
                {
                    // Replaces any examples from the resolver with this item's display name, so
                    // grouped messages can list affected items.
                    diagnostic.Examples = new List<string> { item.DisplayName };
                    failures.Add(diagnostic);
                }
            }
            // Failures are grouped by source, field and code. Each group reads as source name,
            // field, element count, up to three example names, and then the first message. For
            // example, five failures on one field of one source produce a single part that lists
            // three names.
            if (failures.Count > 0)
                throw new InvalidOperationException("Mappings are incomplete. " + string.Join("; ",
                    failures.GroupBy(x => new { x.SourceId, x.Field, x.Code }).Select(g =>
                    {
                        // Falls back to the raw source id when no confirmed assignment exists for
                        // that source.
                        var source = mapping.Sources.FirstOrDefault(s => s.SourceId == g.Key.SourceId);
                        return (source?.SourceFileName ?? g.Key.SourceId) + ": " + g.Key.Field + " (" + g.Count()
                            + " elements; " + string.Join(", ", g.SelectMany(x => x.Examples).Take(3)) + "). " + g.First().Message;
                    })));
        }
    }
}
