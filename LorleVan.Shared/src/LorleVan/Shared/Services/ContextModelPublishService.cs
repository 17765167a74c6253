/*
 * Publishes context geometry for a clash set from a Navisworks document. It first finds the source
 * models, lets a picker dialog or a prepared wizard choice select them, and fingerprints each
 * selection so the planner can decide what to export, keep or delete. Selected models' fragments
 * are extracted on the calling thread while the UI keeps being pumped. They are then split into
 * level bands and XY cells, built into GLB tiles with at most four builds running at once, and
 * written either to the API or to an export sink. After that a schema-version-2 manifest replaces
 * the previous one and stale tiles are deleted. Entry paths are PickAsync then RunAsync,
 * GetChoicesAsync then PrepareAsync then RunPreparedAsync, or ExportLibraryAsync for one named
 * model, and all of them run PublishAsync; the exportProgress callback is the only mutable
 * instance state they share.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Models;
using LorleVan.Shared.Windows;
using IxlaZo.Shared;
using Newtonsoft.Json;
using NLog;

namespace LorleVan.Shared.Services
{
    /// <summary>
    /// In-band context tile publishing. Exports .glb tiles per source model and level band,
    /// then replaces the clash set's context manifest.
    /// Failure-isolated: errors are logged and surfaced but never propagate into clash publishing.
    /// </summary>
    public class ContextModelPublishService
    {
        /// <summary>Outcome of context-model selection, surfaced in the publish result log.</summary>
        public enum PickOutcome
        {
            /// <summary>User selected ≥1 model and clicked Publish.</summary>
            Selected,
            /// <summary>User explicitly chose Publish without context models.</summary>
            UserSkipped,
            /// <summary>Document has no discoverable model root (nothing to offer).</summary>
            NoModels,
            /// <summary>Picker failed (exception), isolated from clash publish.</summary>
            Error,
        }

        /// <summary>
        /// Collects readable warnings and the final lifecycle state. When a caller passes one into
        /// PublishAsync, the run counts as explicit, and a failed tile then stops the manifest from
        /// being replaced.
        /// </summary>
        public sealed class PublishResult
        {
            /// <summary>
            /// Warnings build up over the whole run: capped extraction, failed or over-budget
            /// tiles, and an unsaved manifest. Any entry makes the final state Warning instead of
            /// Completed.
            /// </summary>
            public List<string> Warnings { get; } = new List<string>();
            /// <summary>Lifecycle state used by the UI; Warnings carries the reason.</summary>
            public PreparedPublicationStepState State { get; set; }
        }

        /// <summary>Result of the context-model picker dialog.</summary>
        public class Selection
        {
            /// <summary>Full choice list (existing + new models); null when skipped.</summary>
            public List<ContextModelChoice> Models { get; set; }
            /// <summary>Previously-published manifest, for live context entries (null when absent).</summary>
            public ContextManifest OldManifest { get; set; }
            /// <summary>
            /// Selected is set only when the dialog returned true, when a prepared choice was not
            /// Unchanged, or when ExportLibraryAsync built the selection itself.
            /// </summary>
            public PickOutcome Outcome { get; set; }
            /// <summary>
            /// Counts entries whose IsSelected is true. It is zero when Models is null, which is
            /// the case for every skipped, NoModels and Error selection built here.
            /// </summary>
            public int SelectedCount => Models == null ? 0 : Models.Count(m => m.IsSelected);
        }

        /// <summary>Safety guard: cap triangles exported per model (web-size tiles).</summary>
        private const long MaxExtractTrianglesPerModel = 12000000L;

        /// <summary>
        /// Used to read manifests, upload tiles and manifests, and delete stale tiles whenever no
        /// export sink is supplied.
        /// </summary>
        private readonly ApiClient _apiClient;
        private readonly Logger _logger;

        /// <summary>
        /// Every logger call is null-conditional, so a null logger only turns logging off. The API
        /// client is called directly wherever it is used.
        /// </summary>
        public ContextModelPublishService(ApiClient apiClient, Logger logger)
        {
            _apiClient = apiClient;
            _logger = logger;
        }

        // Drives the MCP export pipeline's extract status (optional, best-effort).
        private Action<string, double?> exportProgress;

        /// <summary>
        /// MCP-driven context export: publish ONE named source model's context tiles without the
        /// Windows picker/progress window. The export sink receives the tiles and the final manifest.
        /// </summary>
        internal async Task<PublishResult> ExportLibraryAsync(
            global::Autodesk.Navisworks.Api.Document document,
            string sourceKey,
            ContextSourceModel source,
            string fingerprint,
            IContextExportSink sink,
            CancellationToken ct,
            Action validateDocument,
            Action<string, double?> progress = null)
        {
            // Stored in the field so that SetStatusAsync and SetPhaseAsync forward every status
            // line and percentage to it. It stays assigned until the next ExportLibraryAsync call
            // replaces it.
            exportProgress = progress;
            var result = new PublishResult();
            // A one-model selection keyed by sourceKey with no old manifest. Diff therefore gets
            // no previous data and no schema migration runs.
            var sel = new Selection { Outcome = PickOutcome.Selected, Models = new List<ContextModelChoice> { new ContextModelChoice { Name = sourceKey, DisplayName = source.Name, IsSelected = true } } };
            // Passes its own source list and fingerprint, so PublishAsync neither enumerates the
            // document nor reads model files. No progress window is passed, so only the callback
            // reports progress. The fixed set id is what log messages and any API calls receive.
            // Unlike RunPreparedAsync, this method does not catch exceptions from the publish.
            await PublishAsync(
                document, "library-export", sel, null,
                ct, result,
                validateDocument,
                new Dictionary<string, List<ContextSourceModel>>(StringComparer.OrdinalIgnoreCase) { [sourceKey] = new List<ContextSourceModel> { source } },
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [sourceKey] = fingerprint },
                sink);
            return result;
        }

        /// <summary>
        /// UI-free companion of <see cref="PickAsync"/> for the export wizard. It does not construct or
        /// show a window; the caller presents these choices and then calls <see cref="PrepareAsync"/>.
        /// </summary>
        public async Task<IReadOnlyList<PreparedContextModelChoice>> GetChoicesAsync(
            Document doc,
            string existingSetId,
            CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // A blank set id means there is no previous manifest to read, so no choice starts
            // checked. Unlike PickAsync, a failed read is not caught here and reaches the caller.
            ContextManifest old = string.IsNullOrWhiteSpace(existingSetId)
                ? null : await _apiClient.ReadContextManifestPreparedAsync(existingSetId, ct);
            ct.ThrowIfCancellationRequested();
            // The internal choices are copied field by field into PreparedContextModelChoice,
            // carrying over the name, the display name and the pre-checked flag.
            return BuildChoices(doc, old)
                .Select(x => new PreparedContextModelChoice { Name = x.Name, DisplayName = x.DisplayName, IsSelected = x.IsSelected })
                .ToList()
                .AsReadOnly();
        }

        public async Task<Selection> PrepareAsync(
            Document doc,
            string existingSetId,
            PreparedContextSelection choice,
            CancellationToken ct)
        {
            // A null choice is replaced with a new default instance before validation, so a
            // missing wizard answer still goes through the same checks.
            choice = choice ?? new PreparedContextSelection();
            choice.Validate(EnumerateSourceModels(doc).Select(x => x.Name));
            // Unchanged returns null Models. RunPreparedAsync reports that as Skipped and leaves
            // the existing manifest untouched.
            if (choice.Mode == PreparedContextMode.Unchanged) return new Selection { Outcome = PickOutcome.UserSkipped };
            ContextManifest old = string.IsNullOrWhiteSpace(existingSetId)
                ? null : await _apiClient.ReadContextManifestPreparedAsync(existingSetId, ct);
            ct.ThrowIfCancellationRequested();
            // Validated a second time after the await because the document can change while the
            // manifest is being read.
            choice.Validate(EnumerateSourceModels(doc).Select(x => x.Name));
            // RemoveAll gives an empty list, not null. PublishAsync then runs with zero selected
            // models and, if the old manifest listed source models, publishes an empty manifest.
            // Duplicate names are merged case-insensitively, so "Arch.nwc" and "ARCH.NWC" become a
            // single choice.
            return new Selection
            {
                OldManifest = old,
                Outcome = PickOutcome.Selected,
                Models = (choice.Mode == PreparedContextMode.RemoveAll ? Enumerable.Empty<string>() : choice.SelectedNames)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(name => new ContextModelChoice { Name = name, DisplayName = name, IsSelected = true })
                    .ToList()
            };
        }

        /// <summary>
        /// Every outcome is reported through State instead of an exception: null Models gives
        /// Skipped, cancellation gives Cancelled, and any other exception gives Warning with its
        /// message added. Because the result is passed in, a failed tile inside PublishAsync keeps
        /// the previous manifest live instead of replacing it.
        /// </summary>
        public async Task<PublishResult> RunPreparedAsync(
            Document doc,
            string clashSetId,
            Selection selection,
            CancellationToken ct,
            Action validateDocument = null)
        {
            var result = new PublishResult();
            if (selection?.Models == null) { result.State = PreparedPublicationStepState.Skipped; return result; }
            try
            {
                validateDocument?.Invoke();
                ct.ThrowIfCancellationRequested();
                await PublishAsync(doc, clashSetId, selection, null, ct, result, validateDocument);
            }
            catch (OperationCanceledException) { result.State = PreparedPublicationStepState.Cancelled; }
            catch (Exception ex)
            {
                _logger?.Warn(ex, "Prepared context publish failed for {ClashSetId}", clashSetId);
                result.State = PreparedPublicationStepState.Warning;
                result.Warnings.Add("Context publish did not complete: " + ex.Message);
            }
            return result;
        }


        /// <summary>
        /// Shows the model picker on the Navisworks UI thread. Exceptions are caught and surfaced:
        /// a picker/window failure never propagates. Loads the previous manifest first so the picker
        /// can show existing context as checked.
        /// </summary>
        public async Task<Selection> PickAsync(Document doc, string existingSetId, CancellationToken ct)
        {
            // Read the previous manifest directly; a failed read only means nothing is pre-checked.
            ContextManifest old = null;
            // A null or empty id skips the prefetch, so every choice starts unchecked.
            if (!string.IsNullOrEmpty(existingSetId))
            {
                try { old = await _apiClient.GetContextManifestAsync(existingSetId, ct); }
                catch (Exception ex) { _logger?.Debug(ex, "Context manifest prefetch failed (continuing without)"); }
            }

            var choices = BuildChoices(doc, old);
            // NoModels is returned before any window is built, with the old manifest still
            // attached.
            if (choices.Count == 0)
            {
                _logger?.Warn("Context picker not shown: no source models could be enumerated from the document");
                return new Selection { Models = null, OldManifest = old, Outcome = PickOutcome.NoModels };
            }

            try
            {
                var window = new ContextModelPickerWindow(choices);
                // ShowDialog returns a nullable bool. Only true counts as Selected. False or null
                // gives UserSkipped with null Models, which RunAsync treats as nothing to do.
                var dialogResult = window.ShowDialog();
                return new Selection
                {
                    Models = dialogResult == true ? window.Result : null,
                    OldManifest = old,
                    Outcome = dialogResult == true ? PickOutcome.Selected : PickOutcome.UserSkipped
                };
            }
            catch (Exception ex)
            {
                // Any failure building or showing the window becomes an Error selection with null
                // Models, so clash publishing carries on.
                _logger?.Warn(ex, "Context model picker failed — skipping context publish");
                return new Selection { Models = null, OldManifest = old, Outcome = PickOutcome.Error };
            }
        }

        /// <summary>
        /// One selectable subtree. Several instances can share a Name, for example two top-level
        /// children that live in the same model file. PublishAsync groups those so they are
        /// fingerprinted and exported together as one model.
        /// </summary>
        internal sealed class ContextSourceModel
        {
            public string Name;                 // publish name (discipline/display name)
            public ModelItem Root;              // PropertyCategories root discovery walks
            public global::Autodesk.Navisworks.Api.Model Model; // for the fingerprint (SourceFileName) and GridLocationResolver
        }


        /// <summary>
        /// Enumerates publishable source models in hierarchy order. Prefers each document model's root
        /// child subtrees (e.g. "Root" → discipline job trees) for discipline-level targeting.
        /// </summary>
        internal static List<ContextSourceModel> EnumerateSourceModels(Document doc)
        {
            var candidates = new List<ContextSourceModel>();
            try
            {
                foreach (global::Autodesk.Navisworks.Api.Model model in doc.Models)
                {
                    // Models without a root item are skipped.
                    ModelItem modelRoot = model?.RootItem;
                    if (modelRoot == null) continue;

                    // Use top-level document children as the user-selectable models. This keeps
                    // discipline/job-tree roots but does not enumerate every PC-* category subtree.
                    List<ModelItem> topChildren = null;
                    try
                    {
                        // Each child's HasModel read is guarded on its own, so one failing child
                        // is dropped rather than the whole list. A failure while enumerating
                        // Children leaves topChildren null, and the model itself is offered
                        // instead.
                        topChildren = modelRoot.Children?
                            .Where(c => { try { return c != null && c.HasModel; } catch { return false; } })
                            .ToList();
                    }
                    catch { }

                    if (topChildren != null && topChildren.Count > 0)
                    {
                        foreach (var sub in topChildren)
                        {
                            // Resolve the model that actually contains this subtree (multi-model doc).
                            global::Autodesk.Navisworks.Api.Model subModel = null;
                            try { subModel = sub.Model; } catch { }
                            // A child is named by the file name of the model that contains it,
                            // falling back to its own display name. Children with neither are
                            // skipped. Because file names can repeat, two children of "Arch.nwc"
                            // both become "Arch.nwc".
                            string displayName = ModelDisplayName(subModel) ?? SafeDisplayName(sub);
                            if (!string.IsNullOrEmpty(displayName))
                                candidates.Add(new ContextSourceModel { Name = displayName, Root = sub, Model = subModel });
                        }
                        // Once the children have been offered, the model root itself is not added,
                        // so a model never appears both as itself and as its children.
                        continue;
                    }

                    string name = ModelDisplayName(model);
                    if (!string.IsNullOrEmpty(name))
                        candidates.Add(new ContextSourceModel { Name = name, Root = modelRoot, Model = model });
                }
            }
            catch (Exception)
            {
                // Best-effort: an empty list means no context models are offered.
            }

            // An exception partway through still returns the candidates found before it, so the
            // list can be partial as well as empty.
            return candidates;
        }

        private static List<ContextModelChoice> BuildChoices(Document doc, ContextManifest old)
        {
            // The set is built from the old manifest's names and compared case-insensitively. A
            // null manifest, null SourceModels or empty names all give an empty set, so nothing is
            // pre-checked.
            HashSet<string> previouslyPublished = new HashSet<string>(
                old?.SourceModels?.Select(m => m.Name).Where(n => !string.IsNullOrEmpty(n)) ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);

            // Grouping merges same-named subtrees into one choice. LINQ GroupBy keeps the order in
            // which each name first appears during enumeration.
            return EnumerateSourceModels(doc)
                .GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => new ContextModelChoice
                {
                    Name = g.Key,
                    DisplayName = g.Key,
                    IsSelected = previouslyPublished.Contains(g.Key)
                })
                .ToList();
        }

        private static string SafeDisplayName(ModelItem item)
        {
            // An exception while reading DisplayName is treated like an empty name and gives null.
            try { return string.IsNullOrEmpty(item?.DisplayName) ? null : item.DisplayName; }
            catch { return null; }
        }

        internal static string ModelDisplayName(global::Autodesk.Navisworks.Api.Model model)
        {
            try
            {
                // FileName wins over SourceFileName, and only the last path segment is returned: a
                // FileName ending in "\Site\Arch.nwc" gives "Arch.nwc". Any exception gives null.
                string path = model?.FileName;
                if (string.IsNullOrEmpty(path)) path = model?.SourceFileName;
                return string.IsNullOrEmpty(path) ? null : System.IO.Path.GetFileName(path);
            }
            catch { return null; }
        }

        // Per-model cache-busting fingerprint: bound to the model the source comes from
        // (model.FileName = its .nwd/.nwc), falling back to the active document file.
        private static (string Name, string Fingerprint) FingerprintFor(ContextSourceModel source, Document doc)
        {
            string name = source.Name;
            try
            {
                // First tier: the source model's own file, fingerprinted from its path, length and
                // UTC last-write ticks, so saving a changed file gives a new fingerprint.
                string path = source.Model?.FileName;
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    var info = new FileInfo(path);
                    return (name, ContextPublishPlanner.Fingerprint(path, info.Length, File.GetLastWriteTimeUtc(path).Ticks));
                }

                // Saved path unreadable (e.g. cloud-hosted document): fall back to the active
                // document file.
                string docPath = doc?.CurrentFileName;
                // Second tier: the active document file. The source name is appended to the path
                // after a "|", so models sharing that file, and therefore its size and timestamp,
                // still get different fingerprints.
                if (!string.IsNullOrEmpty(docPath) && File.Exists(docPath))
                {
                    var info = new FileInfo(docPath);
                    return (name, ContextPublishPlanner.Fingerprint(
                        docPath + "|" + name, info.Length, File.GetLastWriteTimeUtc(docPath).Ticks));
                }
            }
            catch { }
            // Last tier, reached when neither file exists or any step throws. The length is 0 and
            // the ticks slot holds the hash of the document path, so the result depends only on
            // the source name and that path.
            int documentPathHash = (doc?.CurrentFileName ?? "").GetHashCode();
            return (name, ContextPublishPlanner.Fingerprint(name ?? "model", 0, documentPathHash));
        }

        internal static (string Name, string Fingerprint) FingerprintForGroup(List<ContextSourceModel> group, Document doc)
        {
            // A null or empty group gives (null, null). PublishAsync drops that because the name
            // is empty.
            if (group == null || group.Count == 0) return (null, null);
            if (group.Count == 1) return FingerprintFor(group[0], doc);
            // The members' fingerprints are sorted ordinally, so the order in which subtrees were
            // enumerated does not matter. The member count goes into the length slot, so adding or
            // removing a same-named subtree also changes the result. For example, members with
            // fingerprints "b1" and "a9" combine as name|a9|b1 with length 2.
            var fingerprints = group.Select(s => FingerprintFor(s, doc).Fingerprint).OrderBy(f => f, StringComparer.Ordinal);
            string name = group[0].Name;
            return (name, ContextPublishPlanner.Fingerprint(name + "|" + string.Join("|", fingerprints), group.Count, 0));
        }

        /// <summary>
        /// Context tile publish for an already-made selection. Errors are logged and shown in the
        /// progress window, never propagated.
        /// </summary>
        public async Task RunAsync(Document doc, string clashSetId, Selection selection, TaskProgressWindow progressWindow, CancellationToken ct)
        {
            // Returns quietly on a null document, a blank set id or null Models, so skipped,
            // NoModels and Error selections do nothing at all.
            if (doc == null || string.IsNullOrWhiteSpace(clashSetId) || selection?.Models == null) return;

            try
            {
                // No result is passed, so this run is not explicit. Failed tiles become warnings
                // only, and the manifest is still replaced without them.
                await PublishAsync(doc, clashSetId, selection, progressWindow, ct);
            }
            catch (OperationCanceledException)
            {
                _logger?.Info("Context publish cancelled for set {ClashSetId}", clashSetId);
            }
            catch (Exception ex)
            {
                // Failure isolation: never propagate into the already-completed clash publish.
                _logger?.Warn(ex, "Context publish failed for set {ClashSetId} (clashes unaffected)", clashSetId);
                await SetStatusAsync(progressWindow, "Context publish failed (clashes unaffected)");
            }
        }

        private async Task PublishAsync(
            Document doc,
            string clashSetId,
            Selection selection,
            TaskProgressWindow progressWindow,
            CancellationToken ct,
            PublishResult result = null,
            Action validateDocument = null,
            Dictionary<string, List<ContextSourceModel>> librarySources = null,
            Dictionary<string, string> libraryFingerprints = null,
            IContextExportSink exportSink = null)
        {
            // Records whether the caller supplied the result. Only in that case do tile failures
            // stop the new manifest from being published.
            bool explicitResult = result != null;
            bool contextWarningOnly = false;
            result = result ?? new PublishResult();
            validateDocument?.Invoke();
            ThrowIfCancelled(progressWindow, ct);

            await SetPhaseAsync(progressWindow, "Context: preparing models…", null);
            // Library exports bring their own sources. Otherwise the document's subtrees are
            // grouped into one list per case-insensitive name.
            var sourcesByName = librarySources ?? new Dictionary<string, List<ContextSourceModel>>(StringComparer.OrdinalIgnoreCase);
            if (librarySources == null)
                foreach (var s in EnumerateSourceModels(doc))
                {
                    if (!sourcesByName.TryGetValue(s.Name, out var g)) sourcesByName[s.Name] = g = new List<ContextSourceModel>();
                    g.Add(s);
                }
            // A selected name is kept only if a source with that name exists, and duplicates are
            // removed ignoring case.
            var selectedModels = selection.Models.Where(c => c.IsSelected && !string.IsNullOrEmpty(c.Name)).Select(c => c.Name)
                .Where(sourcesByName.ContainsKey).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Any selected name without a source aborts the whole publish before anything is
            // exported, for example a model removed from the document after the wizard validated
            // it.
            var missing = selection.Models.Where(x => x.IsSelected && !sourcesByName.ContainsKey(x.Name)).Select(x => x.Name).ToList();
            if (missing.Count > 0) throw new InvalidOperationException("Selected context models are missing: " + string.Join(", ", missing));

            var fingerprints = new List<(string Name, string Fingerprint)>();
            for (int i = 0; i < selectedModels.Count; i++)
            {
                ThrowIfCancelled(progressWindow, ct);
                string modelName = selectedModels[i];
                // Each model gets a status line such as "checking Arch.nwc (2/3)", a UI yield and
                // a document check before its fingerprint is computed.
                await SetPhaseAsync(progressWindow, $"Context: checking {modelName} ({i + 1}/{selectedModels.Count})…", null);
                await YieldToUiAsync(progressWindow);
                validateDocument?.Invoke();
                // In library mode the fingerprint supplied by the caller is used as it is.
                // Otherwise the whole same-named group is fingerprinted together.
                var fingerprint = libraryFingerprints == null ? FingerprintForGroup(sourcesByName[modelName], doc) : (Name: modelName, Fingerprint: libraryFingerprints[modelName]);
                if (!string.IsNullOrEmpty(fingerprint.Name)) fingerprints.Add(fingerprint);
            }

            // An old manifest below schema version 2 is not passed to Diff. Instead, each of its
            // non-blank tile keys is added to the delete list, so the old layout is replaced
            // completely once the new manifest is saved.
            bool migration = selection.OldManifest != null && selection.OldManifest.SchemaVersion < 2;
            var oldSelectable = migration ? null : selection.OldManifest;
            ContextDiffPlan plan = ContextPublishPlanner.Diff(oldSelectable, fingerprints);
            if (migration) foreach (var key in selection.OldManifest.Tiles.Select(t => t.Key).Where(k => !string.IsNullOrWhiteSpace(k))) if (!plan.TileKeysToDelete.Contains(key)) plan.TileKeysToDelete.Add(key);
            // Maps each exported model to its fingerprint. Phase 2 uses it for tile keys and
            // manifest entries.
            var fingerprintByName = fingerprints.ToDictionary(f => f.Name, f => f.Fingerprint, StringComparer.OrdinalIgnoreCase);

            // Nothing to export or delete: done, unless every model was deselected and old context
            // must be removed by publishing an empty manifest.
            if (plan.ModelsToExport.Count == 0 && plan.TileKeysToDelete.Count == 0
                && !(selectedModels.Count == 0 && selection.OldManifest?.SourceModels?.Count > 0))
            {
                _logger?.Info("Context publish: no changes for set {ClashSetId} ({Unchanged} unchanged models)",
                    clashSetId, plan.UnchangedModels.Count);
                result.State = PreparedPublicationStepState.Completed;
                return;
            }

            UnitConverter unitConverter;
            // Units are required because every tolerance, size and bound below converts through
            // this converter. A failure here aborts before any extraction.
            try { unitConverter = new UnitConverter(doc.Units); }
            catch { unitConverter = null; }
            if (unitConverter == null) throw new InvalidOperationException("Unable to read document units for context export.");

            // Client-measured band Z ranges from the document's grid levels.
            var gridLevels = new List<ContextLevel>();
            try
            {
                // Grid levels are read best-effort. A failure in the resolver leaves the list
                // empty, and a single level whose name or elevation throws is skipped on its own.
                var grids = GridLocationResolver.ResolveSystem(doc);
                if (grids != null)
                    foreach (var gl in grids.Levels)
                    {
                        if (gl == null) continue;
                        try { gridLevels.Add(new ContextLevel { Name = gl.DisplayName, ElevationDocUnits = gl.Elevation }); }
                        catch { }
                    }
            }
            catch (Exception ex) { _logger?.Debug(ex, "Context publish: level read failed — Z-slice bands will be synthesized"); }

            var finalTiles = new List<ContextManifestTile>();
            var finalSources = new List<ContextManifestSourceModel>();
            long originalTriangles = 0, publishedTriangles = 0;

            // Phase 1 (UI thread): extract fragments per model — no GPU/IO here.
            // Items are collected first and extracted one by one so long models keep
            // pumping the UI; a watcher cancels extraction when the progress window is cancelled.
            var preparedExtracts = new List<(string, List<NavisworksMeshExtractor.FragmentMesh>)>();
            // The item-collection tolerance is a fixed 0.05 m converted into document units.
            double tolerance = unitConverter.FromMeters(0.05);
            var extractStopwatch = Stopwatch.StartNew();
            // Starting at −1000 makes the first item pass the 250 ms check at once (0 − (−1000) ≥
            // 250), so the first extraction status appears immediately. After that, status updates
            // come at most every 250 ms.
            long lastProgressTick = -1000;
            // The linked source cancels when ct does, or when the watcher sees the window
            // cancelled. Extraction calls receive only extractCt.
            using (var extractCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                CancellationToken extractCt = extractCts.Token;
                // Runs on the thread pool and polls the window every 150 ms. A read error counts
                // as not cancelled. The watcher ends as soon as extractCt is cancelled, including
                // by the cancel issued after the extraction loop.
                Task cancelWatcher = Task.Run(async () =>
                {
                    try
                    {
                        while (!extractCt.IsCancellationRequested)
                        {
                            bool cancelled = false;
                            try { cancelled = progressWindow != null && progressWindow.IsCancelled; }
                            catch { }
                            if (cancelled)
                            {
                                extractCts.Cancel();
                                return;
                            }
                            await Task.Delay(150, extractCt).ConfigureAwait(false);
                        }
                    }
                    catch (OperationCanceledException) { }
                });
                // Exceptions are captured rather than thrown so that the watcher can be stopped
                // and awaited first. Throw then rethrows with the captured stack trace.
                ExceptionDispatchInfo extractFailure = null;
                try
                {
                    for (int m = 0; m < plan.ModelsToExport.Count; m++)
                    {
                        string modelName = plan.ModelsToExport[m];
                        ThrowIfCancelled(progressWindow, extractCt);
                        await SetPhaseAsync(progressWindow, $"Context: scanning {modelName}…", null);
                        await YieldToUiAsync(progressWindow);
                        validateDocument?.Invoke();

                        var items = new List<ModelItem>();
                        // All same-named subtrees add their items to one list, so they are
                        // extracted as a single model.
                        foreach (var source in sourcesByName[modelName])
                            items.AddRange(NavisworksMeshExtractor.CollectGeometryItems(
                                source.Root, tolerance, extractCt));

                        // The 4096 limit only presizes the list; more fragments can still be
                        // added.
                        var extracted = new List<NavisworksMeshExtractor.FragmentMesh>(Math.Min(items.Count, 4096));
                        long totalTriangles = 0;
                        bool capped = false;
                        for (int i = 0; i < items.Count; i++)
                        {
                            if (extractStopwatch.ElapsedMilliseconds - lastProgressTick >= 250)
                            {
                                lastProgressTick = extractStopwatch.ElapsedMilliseconds;
                                ThrowIfCancelled(progressWindow, extractCt);
                                // Overall percentage across models. For the second of four models
                                // (m = 1) at item 50 of 200, the result is (1 + 0.25) / 4 × 100 =
                                // 31.25.
                                double pct = ((m + (double)i / Math.Max(items.Count, 1))
                                    / Math.Max(plan.ModelsToExport.Count, 1)) * 100.0;
                                await SetPhaseAsync(progressWindow,
                                    $"Context: extracting {modelName} — {i + 1:N0}/{items.Count:N0} parts · {totalTriangles:N0} triangles",
                                    pct);
                                await YieldToUiAsync(progressWindow);
                                validateDocument?.Invoke();
                            }

                            int before = extracted.Count;
                            // Fragments are appended to the shared list, and only the ones this
                            // item added are summed into totalTriangles.
                            NavisworksMeshExtractor.ExtractFragmentsForItem(items[i], extracted, extractCt);
                            extractCt.ThrowIfCancellationRequested();
                            for (int j = before; j < extracted.Count; j++) totalTriangles += extracted[j].TriangleCount;
                            // The cap is checked after each item. The item that crosses the limit
                            // keeps its fragments, and all later items are dropped. A capped model
                            // is still published, with a warning.
                            if (totalTriangles > MaxExtractTrianglesPerModel) { capped = true; break; }
                        }

                        if (capped)
                        {
                            result.Warnings.Add($"Context extraction was capped for {modelName}.");
                            _logger?.Warn("Context extraction capped at {Cap:N0} triangles for {Model} — model is denser than the web budget can keep",
                                MaxExtractTrianglesPerModel, modelName);
                            await SetStatusAsync(progressWindow, $"Context: {modelName} capped at {MaxExtractTrianglesPerModel:N0} triangles");
                        }

                        preparedExtracts.Add((modelName, extracted));
                    }
                }
                catch (Exception ex)
                {
                    extractFailure = ExceptionDispatchInfo.Capture(ex);
                }
                // The watcher is stopped whether extraction succeeded or failed, and any error it
                // raises is swallowed.
                extractCts.Cancel();
                try { await cancelWatcher; }
                catch { }
                extractFailure?.Throw();
            }

            // Previous manifest entries are indexed by name; the first entry wins when names
            // repeat ignoring case.
            var oldByName = (selection.OldManifest?.SourceModels ?? new List<ContextManifestSourceModel>())
                .Where(m => !string.IsNullOrEmpty(m.Name))
                .GroupBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Reserve the bytes of retained models before dividing the remaining manifest space.
            long retainedReserve = plan.UnchangedModels.Where(oldByName.ContainsKey)
                .Sum(n => Math.Max(0L, oldByName[n].TotalBytes));
            // The bytes already used by unchanged models' old tiles are reserved first, and the
            // result is clamped at 0. For example, 536870912 minus a 100000000-byte reserve leaves
            // 436870912 for new exports, which AllocateBudget splits by triangle count.
            long newModelBudget = Math.Max(0, 536870912L - retainedReserve);
            var budget = ContextPublishPlanner.AllocateBudget(
                preparedExtracts.Select(e => (e.Item1, e.Item2.Sum(f => f.TriangleCount))).ToList(),
                newModelBudget);
            // Counts down as tiles are accepted. Any tile larger than what remains is left out of
            // the manifest.
            long remainingExport = newModelBudget;

            // Phase 2 per model: cluster into bands → spatial cells → build + upload tiles.
            foreach (var prepared in preparedExtracts)
            {
                var (modelName, frags) = prepared;
                ThrowIfCancelled(progressWindow, ct);
                long modelTriangles = frags.Sum(f => f.TriangleCount);
                originalTriangles += modelTriangles;
                long publishedForModel = 0;
                var publishedKeys = new List<string>();
                string fingerprint = fingerprintByName[modelName];
                // A model missing from the allocation gets a budget of 0.
                long modelBudget = budget.TryGetValue(modelName, out long allocated) ? allocated : 0L;
                // The divisor is at least 1, so a model with no triangles causes no division by
                // zero.
                long triangleDivisor = Math.Max(modelTriangles, 1L);

                double zMinDocUnits = 0, zMaxDocUnits = 0;
                // The Z range in document units stays 0..0 when the model produced no fragments.
                if (frags.Count > 0)
                {
                    zMinDocUnits = frags.Min(f => f.MinZ);
                    zMaxDocUnits = frags.Max(f => f.MaxZ);
                }
                var bands = ContextPublishPlanner.ChooseBands(gridLevels, zMinDocUnits, zMaxDocUnits,
                    modelTriangles, modelBudget);
                // Each fragment goes to a band chosen by its centre Z. The group key supplies the
                // band's Name and Slug.
                var groupedBands = frags.GroupBy(f => ContextPublishPlanner.BandFor(bands, f.CenterZ)).ToList();
                var buildPlans = new List<(string LevelBand, string BandSlug, string SpatialKey, List<NavisworksMeshExtractor.FragmentMesh> Source, long BuilderBudget)>();
                int plannedSlots = 0;
                int bandsRemaining = groupedBands.Count;
                foreach (var pendingBand in groupedBands)
                {
                    ThrowIfCancelled(progressWindow, ct);
                    bandsRemaining--;
                    var sourceBand = pendingBand.ToList();
                    long bandTriangles = sourceBand.Sum(f => f.TriangleCount);
                    long bandBudget = ContextPublishPlanner.PerBandBudget(modelBudget, bandTriangles, triangleDivisor);
                    if (bandBudget <= 0) continue;
                    // Allows at most 256 cells for this model and at most 1024 tiles in total,
                    // counting tiles accepted for earlier models. For example, with 1000 earlier
                    // tiles and 10 cells already planned here, the limit is min(246, 14) = 14.
                    int maxCells = Math.Min(256 - plannedSlots, 1024 - finalTiles.Count - plannedSlots);
                    // bandsRemaining has already been decremented, so it counts only the bands
                    // after this one, which the partitioner can leave cells for.
                    int availableCells = ContextSpatialPartitioner.CellsAvailableToCurrentBand(maxCells, bandsRemaining);
                    if (availableCells <= 0) continue;
                    foreach (var cell in SplitSpatialCells(sourceBand, unitConverter.MetersPerUnit, availableCells))
                    {
                        long cellTriangles = cell.Frags.Sum(f => f.TriangleCount);
                        // A cell gets the band's budget in proportion to its triangles, and at
                        // least 1. A band budget of 1000 with a cell holding 300 of 1200 triangles
                        // gives 250.
                        long cellBudget = Math.Max(1, bandBudget * cellTriangles / Math.Max(1L, bandTriangles));
                        buildPlans.Add((pendingBand.Key.Name, pendingBand.Key.Slug, cell.Key, cell.Frags, cellBudget));
                        plannedSlots++;
                    }
                }

                if (buildPlans.Count > 0)
                {
                    await SetPhaseAsync(progressWindow, exportSink == null
                        ? $"Context: packaging + uploading {modelName} ({buildPlans.Count} bands)…"
                        : $"Preparing upload: packaging {modelName} ({buildPlans.Count} tiles)…", null);
                    // Limits builds and uploads to four at a time.
                    using (var bandGate = new SemaphoreSlim(4, 4))
                    {
                        // Each task returns (plan index, tile or null, published triangles, tile
                        // key or null, success). The index lets the results be put back in plan
                        // order.
                        var results = await Task.WhenAll(buildPlans.Select((work, idx) =>
                            Task.Run<(int, ContextManifestTile, long, string, bool)>(async () =>
                            {
                                await bandGate.WaitAsync(ct).ConfigureAwait(false);
                                try
                                {
                                    ContextGlbBuildResult built = BuildBandWithinCeiling(work.Source, work.BuilderBudget,
                                        unitConverter.MetersPerUnit, ct);
                                    // A band that yields no buildable tile is reported as a
                                    // failure, so in an explicit run it also stops the manifest
                                    // from being replaced.
                                    if (built == null)
                                    {
                                        _logger?.Info("Context band {Band} of {Model} produced no uploadable tile — band skipped",
                                            work.BandSlug, modelName);
                                        return (idx, null as ContextManifestTile, 0L, null as string, false);
                                    }
                                    // The SHA-256 of the bytes is part of the tile key, so the key
                                    // changes whenever the tile's bytes change.
                                    string contentHash = HashBytes(built.Bytes);
                                    string key = ContextPublishPlanner.TileKey(modelName, work.BandSlug, work.SpatialKey,
                                        fingerprint, contentHash);
                                    bool ok;
                                    try
                                    {
                                        // Goes to the sink when one is given, otherwise to the
                                        // API. A false return or any non-cancellation exception
                                        // marks the tile as failed, while cancellation propagates.
                                        ok = exportSink == null
                                            ? await _apiClient.UploadContextTileAsync(clashSetId, key, built.Bytes, ct).ConfigureAwait(false)
                                            : await exportSink.WriteTileAsync(key, built.Bytes, ct).ConfigureAwait(false);
                                    }
                                    catch (OperationCanceledException) { throw; }
                                    catch (Exception ex)
                                    {
                                        _logger?.Warn(ex, "Context tile upload threw ({TileKey})", key);
                                        ok = false;
                                    }
                                    if (!ok) return (idx, null as ContextManifestTile, 0L, key, false);
                                    // The GPU estimate is the larger of bytes × 4 and triangles ×
                                    // 96. A 1000-byte tile with 50 triangles gives max(4000, 4800)
                                    // = 4800.
                                    return (idx, new ContextManifestTile
                                    {
                                        Key = key,
                                        SourceModel = modelName,
                                        LevelBand = work.LevelBand,
                                        SpatialKey = work.SpatialKey,
                                        Anchor = built.AnchorWorldMeters,
                                        BoundsMin = built.BoundsMinWorldMeters,
                                        BoundsMax = built.BoundsMaxWorldMeters,
                                        Bytes = built.Bytes.Length,
                                        TriangleCount = built.TriangleCount,
                                        EstimatedGpuBytes = Math.Max(built.Bytes.Length * 4L, built.TriangleCount * 96L),
                                        ContentHash = contentHash
                                    }, built.TriangleCount, key, true);
                                }
                                catch (OperationCanceledException) { throw; }
                                catch (Exception ex)
                                {
                                    // Any other exception becomes a failed slot. The finally block
                                    // releases the gate so the other builds keep running.
                                    _logger?.Warn(ex, "Context band build threw for {Model}", modelName);
                                    return (idx, null as ContextManifestTile, 0L, null as string, false);
                                }
                                finally { bandGate.Release(); }
                            }, ct)));

                        // Sorting by plan index makes manifest order and the budget checks follow
                        // the plan, not the order in which tasks finished.
                        foreach (var r in results.OrderBy(x => x.Item1))
                        {
                            if (!r.Item5 || r.Item2 == null)
                            {
                                // Records that a tile was lost; in an explicit run this later
                                // stops the manifest from being replaced.
                                contextWarningOnly = true;
                                result.Warnings.Add($"A context tile could not be published for {modelName}.");
                                if (r.Item4 != null && !r.Item5) _logger?.Warn("Context tile upload failed ({TileKey}) — band dropped from manifest", r.Item4);
                            }
                            else if (r.Item2.Bytes > remainingExport)
                            {
                                result.Warnings.Add($"A context tile exceeded the total budget for {modelName}.");
                                // The over-budget tile has already been uploaded, so its key joins
                                // the delete list and is removed after the manifest saves.
                                plan.TileKeysToDelete.Add(r.Item4);
                                _logger?.Warn("Context tile {TileKey} exceeds the remaining manifest budget and was omitted", r.Item4);
                            }
                            else
                            {
                                publishedForModel += r.Item3;
                                publishedKeys.Add(r.Item4);
                                finalTiles.Add(r.Item2);
                                remainingExport -= r.Item2.Bytes;
                            }
                        }
                    }
                }

                // TotalBytes sums only this model's accepted tiles; tiles carried forward are
                // added after this loop.
                publishedTriangles += publishedForModel;
                finalSources.Add(new ContextManifestSourceModel
                {
                    Name = modelName,
                    Fingerprint = fingerprint,
                    TriangleCountOriginal = modelTriangles,
                    TriangleCountPublished = publishedForModel,
                    TileKeys = publishedKeys,
                    TotalBytes = finalTiles.Where(t => string.Equals(t.SourceModel, modelName, StringComparison.OrdinalIgnoreCase)).Sum(t => t.Bytes)
                });
            }

            // Carry forward unchanged models' tiles (no re-export, no re-upload).
            var oldTilesByKey = (selection.OldManifest?.Tiles ?? new List<ContextManifestTile>())
                .Where(t => !string.IsNullOrEmpty(t.Key))
                .GroupBy(t => t.Key, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            // Carries forward each unchanged model that has an old entry, together with its
            // triangle counts. Tile keys that are not found among the old tiles are skipped.
            foreach (var name in plan.UnchangedModels)
            {
                if (!oldByName.TryGetValue(name, out var src)) continue;
                finalSources.Add(src);
                originalTriangles += src.TriangleCountOriginal;
                publishedTriangles += src.TriangleCountPublished;
                foreach (var k in src.TileKeys ?? new List<string>())
                    if (oldTilesByKey.TryGetValue(k, out var t)) finalTiles.Add(t);
            }

            validateDocument?.Invoke();
            ThrowIfCancelled(progressWindow, ct);

            // The run returns before any manifest write or delete, so the backend keeps serving
            // the previous manifest.
            if (explicitResult && contextWarningOnly)
            {
                result.State = PreparedPublicationStepState.Warning;
                result.Warnings.Add("The context manifest was not replaced because tile publishing failed; previous context remains live.");
                return;
            }

            // Always written as schema 2, with new tiles followed by carried-forward ones.
            var manifest = new ContextManifest
            {
                SchemaVersion = 2,
                PublishedAt = DateTimeOffset.UtcNow,
                SourceModels = finalSources,
                Tiles = finalTiles
            };
            bool manifestSaved = exportSink == null
                ? await _apiClient.UploadContextManifestAsync(clashSetId, manifest, ct)
                : await exportSink.CompleteAsync(manifest, ct);
            // When the save fails, the stale-tile deletes are skipped, so tiles the previous
            // manifest points to remain available.
            if (!manifestSaved)
            {
                result.State = PreparedPublicationStepState.Warning;
                result.Warnings.Add("Context manifest was not saved; previous context remains live.");
                _logger?.Warn("Context manifest upload failed for set {ClashSetId} — previous manifest remains live", clashSetId);
                await SetStatusAsync(progressWindow, "Context publish incomplete (previous context kept)");
                return;
            }

            // Clear stale tiles from the backend once the new manifest is live.
            var staleKeys = plan.TileKeysToDelete.Distinct(StringComparer.Ordinal).ToList();
            // Deletes happen only on the API path; with a sink nothing is deleted. Keys are
            // de-duplicated ordinally first.
            if (exportSink == null && staleKeys.Count > 0)
            {
                using (var deleteGate = new SemaphoreSlim(4, 4))
                {
                    await Task.WhenAll(staleKeys.Select(async key =>
                    {
                        // Release is called only after WaitAsync has succeeded, because a
                        // cancelled wait never took a slot. Every failure, cancellation included,
                        // is only logged at Debug, so deletes never change the result state.
                        bool entered = false;
                        try
                        {
                            await deleteGate.WaitAsync(ct).ConfigureAwait(false);
                            entered = true;
                            await _apiClient.DeleteContextTileAsync(clashSetId, key, ct).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            _logger?.Debug(ex, "Stale context tile delete failed for {TileKey}", key);
                        }
                        finally
                        {
                            if (entered) deleteGate.Release();
                        }
                    }));
                }
            }

            await SetStatusAsync(progressWindow,
                $"Context: {finalTiles.Count} tile{(finalTiles.Count == 1 ? "" : "s")}, " +
                $"{publishedTriangles:N0}/{originalTriangles:N0} triangles published");
            _logger?.Info("Context publish complete for set {ClashSetId}: {Tiles} tiles, {Published}/{Original} triangles",
                clashSetId, finalTiles.Count, publishedTriangles, originalTriangles);
            // Any warning from this run, including a capped extraction, gives Warning even though
            // the manifest was saved.
            result.State = result.Warnings.Count == 0 ? PreparedPublicationStepState.Completed : PreparedPublicationStepState.Warning;
        }

        /// <summary>
        /// WriteTileAsync returns whether the tile was stored; false drops that tile. CompleteAsync
        /// receives the finished manifest; false leaves the result as Warning.
        /// </summary>
        internal interface IContextExportSink
        {
            Task<bool> WriteTileAsync(string key, byte[] bytes, CancellationToken ct);
            Task<bool> CompleteAsync(ContextManifest manifest, CancellationToken ct);
        }

        /// <summary>
        /// Frags always holds exactly one merged fragment, built for the cell.
        /// </summary>
        private sealed class SpatialCell
        {
            public string Key;
            public List<NavisworksMeshExtractor.FragmentMesh> Frags;
        }

        /// <summary>Subdivides a band's triangles into deterministic XY spatial cells.</summary>
        private static List<SpatialCell> SplitSpatialCells(
            List<NavisworksMeshExtractor.FragmentMesh> fragments, double metersPerUnit, int maxCells)
        {
            // refs maps a triangle number to its fragment and the offset of its first index.
            // centroids carry that same number together with the XY centroid in metres.
            var refs = new List<Tuple<NavisworksMeshExtractor.FragmentMesh, int>>();
            var centroids = new List<SpatialTriangle>();
            foreach (var frag in fragments)
            {
                var mesh = frag.Mesh;
                // Steps three indices at a time; trailing indices that do not make a full triangle
                // are ignored.
                for (int tri = 0; tri + 2 < mesh.Indices.Length; tri += 3)
                {
                    // The checked multiply throws OverflowException instead of wrapping for very
                    // large vertex indices.
                    int a = checked((int)mesh.Indices[tri] * 3);
                    int b = checked((int)mesh.Indices[tri + 1] * 3);
                    int c = checked((int)mesh.Indices[tri + 2] * 3);
                    // A triangle is skipped when its third vertex's Z would fall past the position
                    // array.
                    if (c + 2 >= mesh.Positions.Length) continue;
                    int index = refs.Count;
                    refs.Add(Tuple.Create(frag, tri));
                    centroids.Add(new SpatialTriangle
                    {
                        Index = index,
                        CentroidXMetres = (mesh.Positions[a] + mesh.Positions[b] + mesh.Positions[c]) / 3.0 * metersPerUnit,
                        CentroidYMetres = (mesh.Positions[a + 1] + mesh.Positions[b + 1] + mesh.Positions[c + 1]) / 3.0 * metersPerUnit
                    });
                }
            }
            // Each cell the partitioner returns has its triangle numbers turned into one new
            // merged fragment.
            return ContextSpatialPartitioner.Partition(centroids, 8388608L,
                100, maxCells)
                .Select(cell => new SpatialCell { Key = cell.SpatialKey, Frags = new List<NavisworksMeshExtractor.FragmentMesh> { BuildSpatialFragment(cell.TriangleIndices, refs) } })
                .ToList();
        }

        private static NavisworksMeshExtractor.FragmentMesh BuildSpatialFragment(
            List<int> indices, List<Tuple<NavisworksMeshExtractor.FragmentMesh, int>> refs)
        {
            // Nine floats per triangle, because every vertex is copied instead of shared.
            var positions = new List<float>(indices.Count * 9);
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach (int index in indices)
            {
                var source = refs[index].Item1;
                int tri = refs[index].Item2;
                for (int i = 0; i < 3; i++)
                {
                    int p = checked((int)source.Mesh.Indices[tri + i] * 3);
                    float x = source.Mesh.Positions[p], y = source.Mesh.Positions[p + 1], z = source.Mesh.Positions[p + 2];
                    positions.Add(x); positions.Add(y); positions.Add(z);
                    minX = Math.Min(minX, x); minY = Math.Min(minY, y); minZ = Math.Min(minZ, z);
                    maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y); maxZ = Math.Max(maxZ, z);
                }
            }
            // The result is non-indexed: each triangle has its own three vertices and the indices
            // run 0..n−1, so two triangles give 18 floats and indices 0..5. The bounds stay in
            // document units, and an empty index list would leave them at double.MaxValue and
            // double.MinValue.
            return new NavisworksMeshExtractor.FragmentMesh
            {
                Mesh = new MeshData { Positions = positions.ToArray(), Indices = Enumerable.Range(0, positions.Count / 3).Select(i => (uint)i).ToArray() },
                MinX = minX, MinY = minY, MinZ = minZ, MaxX = maxX, MaxY = maxY, MaxZ = maxZ
            };
        }

        /// <summary>Lowercase hex SHA-256 of the tile bytes, for content-addressed blob names.</summary>
        private static string HashBytes(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(bytes);
                var sb = new StringBuilder(hash.Length * 2);
                // Each of the 32 hash bytes becomes two lowercase hex digits, 64 characters in
                // all.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Builds a band's tile within the budget. When the encoded tile exceeds the 50 MiB ceiling,
        /// the budget is halved and the tile rebuilt; null when it still cannot fit.
        /// </summary>
        private static ContextGlbBuildResult BuildBandWithinCeiling(
            List<NavisworksMeshExtractor.FragmentMesh> bandFrags, long budget,
            double metersPerUnit, CancellationToken ct)
        {
            // Tries at most four builds, halving the budget after each oversized one: 800000, then
            // 400000, 200000 and 100000. If the fourth is still too large, the method returns
            // null.
            for (int attempt = 0; attempt <= 3; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                // FitToBudget returns indexes into bandFrags for the fragments to keep, based on
                // each fragment's triangle count and bounding-box volume.
                var keep = ContextPublishPlanner.FitToBudget(
                    bandFrags.Select((f, i) => new ContextFragmentInfo
                    {
                        Index = i, TriangleCount = f.TriangleCount, BboxVolume = f.BboxVolume
                    }).ToList(), budget);

                if (keep.Count == 0) return null;

                var meshes = keep.Select(i => bandFrags[i].Mesh)
                    .Where(m => m != null && !m.IsEmpty)
                    .Select(m => new ContextMesh { Positions = m.Positions, Indices = m.Indices })
                    .ToList();
                // Returns null when every kept fragment has a null or empty mesh.
                if (meshes.Count == 0) return null;

                var built = ContextGlbBuilder.Build(meshes, metersPerUnit);
                if (built == null) return null;
                if (built.Bytes.Length <= 52428800L) return built;

                // Overshoot: halve the budget and rebuild so the retained geometry fits the ceiling.
                if (keep.Count == 1) return null;                // one fragment still too big → drop
                budget /= 2;
                if (budget <= 0) return null;
            }
            return null;
        }

        private static void ThrowIfCancelled(TaskProgressWindow progressWindow, CancellationToken ct)
        {
            // The token is checked first, then the window. An exception while reading the window
            // counts as not cancelled, but the cancellation thrown here still propagates.
            ct.ThrowIfCancellationRequested();
            try
            {
                if (progressWindow != null && progressWindow.IsCancelled)
                    throw new OperationCanceledException();
            }
            catch (OperationCanceledException) { throw; }
            catch { /* window torn down mid-read — treat as not cancelled */ }
        }

        private static async Task YieldToUiAsync(TaskProgressWindow progressWindow)
        {
            // Without a window, the method yields to the current thread's dispatcher at Background
            // priority.
            if (progressWindow == null)
            {
                await Dispatcher.Yield(DispatcherPriority.Background);
                return;
            }
            try
            {
                // An empty invoke at Background priority completes only after higher-priority
                // dispatcher work such as input and rendering, so the window can repaint and react
                // to Cancel. If the invoke fails, a plain Task.Yield is used instead.
                await progressWindow.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
            }
            catch
            {
                await Task.Yield();
            }
        }

        private async Task SetStatusAsync(TaskProgressWindow progressWindow, string status)
        {
            // The callback is told before the window check, so library exports without a window
            // still see every status. Only the text is set, and the bar mode is left as it was.
            exportProgress?.Invoke(status, null);
            if (progressWindow == null) return;
            try
            {
                await progressWindow.Dispatcher.InvokeAsync(() => progressWindow.SetStatus(status));
            }
            catch { /* window may be torn down */ }
        }

        /// <summary>
        /// Drives the progress window's status line and, when <paramref name="percent"/> is set,
        /// flips it to a determinate bar so long exports show real movement instead of the
        /// indeterminate stripe.
        /// </summary>
        private async Task SetPhaseAsync(TaskProgressWindow progressWindow, string status, double? percent)
        {
            // A null percent switches the bar to indeterminate. Otherwise the value is clamped, so
            // 104.2 shows as 100, and a null status leaves the current text in place.
            exportProgress?.Invoke(status, percent);
            if (progressWindow == null) return;
            try
            {
                await progressWindow.Dispatcher.InvokeAsync(() =>
                {
                    if (percent.HasValue)
                    {
                        progressWindow.SetIndeterminate(false);
                        progressWindow.SetProgress(Math.Max(0, Math.Min(100, percent.Value)));
                    }
                    else
                    {
                        progressWindow.SetIndeterminate(true);
                    }
                    if (status != null)
                        progressWindow.SetStatus(status);
                });
            }
            catch { /* window may be torn down */ }
        }
    }
}
