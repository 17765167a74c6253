/*
 * Runs after a clash set is created. It counts the clashes in the selected clash tests and
 * snapshots each clash's GUID, items and centre. It then walks those clashes one by one on the
 * calling thread, capturing a PNG viewpoint and, when asked, extracting meshes for both clash
 * items. Each upload is queued as a thread-pool task behind one shared semaphore, so later
 * captures overlap earlier uploads. Interlocked counters written by those tasks fill the Result
 * once every task is awaited. The isolation setting, materials, hidden flags, viewpoint and Clash
 * Detective panes are changed for the run and then reset or restored in one finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Plugins;
using IxlaZo.Shared;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Localization;
using LorleVan.Shared.Models;
using LorleVan.Shared.Navisworks;
using LorleVan.Shared.Windows;
using NLog;
using global::Helpers;

namespace LorleVan.Shared.Services
{
    /// <summary>
    /// Post-clash-set-creation step that captures a Navisworks viewpoint PNG
    /// and (optionally) a 3D mesh GLB per clash and uploads each to the
    /// LorleVan backend.
    ///
    /// PNG and GLB uploads share a small bounded concurrency gate (4 in-flight).
    /// Mesh extraction itself runs sequentially on the calling thread; only the
    /// GLB assembly and the uploads run on the thread pool.
    /// Both halves of a clash are extracted around the same clash centre.
    /// </summary>
    public class ClashViewpointPublishService
    {
        /// <summary>
        /// Used as both the initial and maximum count of the upload semaphore: with 4 slots, a
        /// fifth queued task waits in WaitAsync until one of the first four releases.
        /// </summary>
        private const int MaxParallelUploads = 4;

        private readonly ApiClient _apiClient;
        /// <summary>
        /// Every use goes through a null-conditional call, so a null logger only silences logging
        /// and never throws.
        /// </summary>
        private readonly Logger _logger;

        public ClashViewpointPublishService(ApiClient apiClient, Logger logger)
        {
            _apiClient = apiClient;
            _logger = logger;
        }

        /// <summary>
        /// Returns a zeroed, non-cancelled Result when the document, clash set id or GUID list is
        /// missing, or when the clash tests cannot be read. When the selected tests hold no
        /// clashes, only Total is set, to 0. An exception from validateDocument propagates out of
        /// this method; inside the loop it is raised within the try, so the finally cleanup still
        /// runs.
        /// </summary>
        public async Task<Result> RunAsync(
            Document doc,
            string clashSetId,
            IEnumerable<string> selectedClashTestGuids,
            TaskProgressWindow progressWindow,
            CancellationToken ct,
            bool captureModels = false,
            Action validateDocument = null)
        {
            validateDocument?.Invoke();
            // Cancellation before any work throws; cancellation seen later only stops the loop and
            // is reported through Result.Cancelled.
            ct.ThrowIfCancellationRequested();
            var result = new Result();
            if (doc == null || string.IsNullOrWhiteSpace(clashSetId) || selectedClashTestGuids == null)
                return result;

            // Matching is ordinal against ClashTest.Guid.ToString(), so caller GUIDs must use the
            // same lower-case hyphenated form; braced or upper-case strings would not match, and
            // duplicates collapse.
            var selected = new HashSet<string>(selectedClashTestGuids);

            DocumentClashTests tests;
            try
            {
                tests = doc.GetClash().TestsData;
            }
            catch (Exception ex)
            {
                _logger?.Warn(ex, "Viewpoint capture skipped: unable to read clash tests");
                return result;
            }

            // This first pass only sizes the work for the progress bar and Result.Total: it counts
            // results under a test plus the children of one level of groups. Group children are
            // counted whatever their type, while the later pass keeps only readable ClashResult
            // items, so processed can end below this total.
            int totalClashes = 0;
            foreach (ClashTest t in NavCompat.GetTests(tests))
            {
                if (!selected.Contains(t.Guid.ToString())) continue;
                foreach (SavedItem child in t.Children)
                {
                    if (child is ClashResultGroup) totalClashes += ((ClashResultGroup)child).Children.Count;
                    else if (child is ClashResult) totalClashes++;
                }
            }

            result.Total = totalClashes;
            if (totalClashes == 0) return result;

            // Save the current viewpoint before mutating isolation / highlight state
            // so it can be restored at the end of the run.
            Viewpoint savedViewpoint = null;
            // A copy is taken because capture changes the live current viewpoint; if copying fails
            // the snapshot stays null and the restore step is skipped.
            try { savedViewpoint = doc.CurrentViewpoint?.Value?.CreateCopy(); }
            catch { }

            // Drop any lingering selection.
            try { doc.CurrentSelection.Clear(); } catch { }

            // Hide the Clash Detective during capture; restored on exit so the
            // post-run state matches what was open before.
            var hiddenPanes = HideClashDetectivePanes();

            // Switches the bar to a determinate 0 % with normal colour before the per-clash loop
            // starts ticking it.
            await UpdateUiAsync(progressWindow, () =>
            {
                progressWindow.SetStatus(LocalizationHelper.GetString("Progress_PublishingAdditionalData"));
                progressWindow.SetIndeterminate(false);
                progressWindow.SetProgress(0);
                progressWindow.SetProgressBarErrorColor(false);
            });

            // Concurrency gate caps in-flight PNG + GLB uploads at 4.
            var uploadGate = new SemaphoreSlim(MaxParallelUploads, MaxParallelUploads);
            // Collects every PNG and GLB upload task queued by ProcessOne; the drain loop measures
            // progress as completed entries over this list's length.
            var uploadTasks = new List<Task>();

            // processed and modelTotal change only on this method's own flow, while the success
            // and failure counters are also incremented from upload tasks through the callbacks
            // below.
            int processed = 0;
            int successCount = 0;
            int failureCount = 0;
            int modelSuccessCount = 0;
            int modelFailureCount = 0;
            int modelTotal = 0;

            // Becomes true once cancellation is seen from the token or the progress window, and
            // never goes back to false.
            bool cancelled = false;

            // Resolve the unit converter once for the whole capture.
            UnitConverter unitConverter = null;
            if (captureModels)
            {
                try
                {
                    // One converter serves every clash, both for the mesh radius and inside each
                    // GLB build task, so it is shared across threads. If it cannot be built,
                    // captureModels is turned off for the whole run and ModelTotal stays 0.
                    unitConverter = new UnitConverter(doc.Units);
                }
                catch (Exception ex)
                {
                    _logger?.Warn(ex, "Could not build UnitConverter; 3D models will be skipped for this publish");
                    captureModels = false;
                }
            }

            // Upload completions bump the tallies atomically from worker threads.
            Action<bool> onPngSettled = (ok) =>
            {
                if (ok) System.Threading.Interlocked.Increment(ref successCount);
                else System.Threading.Interlocked.Increment(ref failureCount);
            };
            Action<bool> onModelSettled = (ok) =>
            {
                if (ok) System.Threading.Interlocked.Increment(ref modelSuccessCount);
                else System.Threading.Interlocked.Increment(ref modelFailureCount);
            };

            {
                // Pre-collect each clash's GUID, items and centre in one pass.
                var perClash = new List<(string ClashGuid, ModelItem ItemA, ModelItem ItemB, Point3D Center)>(totalClashes);
                // The whole collection sits in one try, so an exception during enumeration stops
                // collecting; clashes gathered up to that point are still captured.
                try
                {
                    foreach (ClashTest test in NavCompat.GetTests(tests))
                    {
                        if (!selected.Contains(test.Guid.ToString())) continue;
                        foreach (SavedItem child in test.Children)
                        {
                            var resultGroup = child as ClashResultGroup;
                            if (resultGroup != null)
                            {
                                // Only one level of grouping is walked, and non-ClashResult
                                // children of a group are skipped.
                                foreach (SavedItem grandchild in resultGroup.Children)
                                {
                                    var clashResult = grandchild as ClashResult;
                                    if (clashResult == null) continue;
                                    string clashGuid;
                                    // A result whose Guid cannot be read is dropped entirely,
                                    // since the GUID keys item re-resolution, the native view
                                    // capture and both uploads.
                                    try { clashGuid = clashResult.Guid.ToString(); }
                                    catch { continue; }
                                    Point3D center = null;
                                    // An unreadable centre stays null and is handed on unchanged
                                    // to the mesh extractor.
                                    try { center = clashResult.Center; } catch { }
                                    // Item1 and Item2 are kept only as fallbacks; ProcessOne
                                    // prefers the items it re-resolves by GUID.
                                    perClash.Add((clashGuid, clashResult.Item1, clashResult.Item2, center));
                                }
                            }
                            else if (child is ClashResult clashResult)
                            {
                                string clashGuid;
                                try { clashGuid = clashResult.Guid.ToString(); }
                                catch { continue; }
                                Point3D center = null;
                                try { center = clashResult.Center; } catch { }
                                perClash.Add((clashGuid, clashResult.Item1, clashResult.Item2, center));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger?.Warn(ex, "Failed to pre-collect clash items for capture");
                }

                // Hide other items during isolation for the capture, then build the clash lookup cache.
                bool savedHideOther = NavMethods.GetIsolationHideOther();
                NavMethods.SetIsolationHideOther(true);
                // Built after collection and cleared in finally, so its lifetime brackets every
                // ProcessOne call and its GUID lookups.
                NavMethods.BuildClashLookupCache();
                try
                {
                    ImageHelper.ResetCaptureDiagnostics(6);

                    foreach (var (clashGuid, item1, item2, clashCenter) in perClash)
                    {
                        // Checked before each clash so a cancel stops new captures; tasks already
                        // queued are still awaited in the drain below.
                        if (ct.IsCancellationRequested || cancelled) { cancelled = true; break; }
                        validateDocument?.Invoke();

                        // ProcessOne returns true when the 3D model upload got scheduled.
                        if (ProcessOne(clashGuid, item1, item2, clashCenter, clashSetId,
                            uploadGate, uploadTasks,
                            onPngSettled: onPngSettled, onModelSettled: onModelSettled,
                            captureModels: captureModels, unitConverter: unitConverter, ct: ct))
                        {
                            // modelTotal counts scheduled GLB tasks, not successful ones; the
                            // model callbacks later split the outcomes into success and failure.
                            modelTotal++;
                        }

                        // One progress tick per clash.
                        processed++;
                        // Example: with 200 clashes, the 50th tick shows 25 %, and UpdateProgress
                        // caps the final tick at 99 %.
                        await UpdateProgress(progressWindow, processed, totalClashes);

                        // The progress window's cancel flag is read after each tick, so a cancel
                        // clicked during one clash takes effect before the next capture.
                        cancelled = cancelled || ct.IsCancellationRequested || (progressWindow?.IsCancelled ?? false);
                    }

                    // Drain the pending uploads, refreshing the bar until all have settled.
                    int totalUploads = uploadTasks.Count;
                    var pendingTask = Task.WhenAll(uploadTasks);
                    while (true)
                    {
                        // Faulted and cancelled tasks count as completed here as well.
                        int done = uploadTasks.Count(t => t.IsCompleted);
                        await UpdateUiAsync(progressWindow, () =>
                        {
                            progressWindow.SetIndeterminate(false);
                            // Example: 6 of 8 tasks done gives 75 %; with no uploads queued the
                            // bar jumps straight to 99 %.
                            progressWindow.SetProgress(totalUploads > 0 ? Math.Min(99, done * 100.0 / totalUploads) : 99);
                            progressWindow.SetStatus(LocalizationHelper.GetString("Progress_PublishingAdditionalData"));
                        });
                        if (pendingTask.IsCompleted) break;
                        // Wakes when all uploads finish or after 250 ms, whichever comes first, to
                        // refresh the count.
                        await Task.WhenAny(pendingTask, Task.Delay(250));
                    }
                    // WhenAll rethrows a faulted or cancelled task's exception, so the await is
                    // wrapped; outcomes are tallied by the callbacks, not by this await.
                    try { await pendingTask; } catch { }

                    await UpdateUiAsync(progressWindow, () =>
                    {
                        progressWindow.SetStatus(LocalizationHelper.GetString("Progress_FinalizingClashSet"));
                        progressWindow.SetIndeterminate(true);
                    });
                }
                finally
                {
                    // Each cleanup step runs in its own try/catch so a single failure
                    // doesn't leave the others undone.
                    try { NavMethods.ClearClashLookupCache(); } catch { }
                    try { NavMethods.SetIsolationHideOther(savedHideOther); } catch { }
                    try { NavMethods.EndClashNativeHighlight(); } catch { }
                    // These resets act on the whole model, so colour and visibility overrides that
                    // existed before the run are cleared too, not only those set during capture.
                    try { doc.Models.ResetAllPermanentMaterials(); } catch { }
                    try { doc.Models.ResetAllTemporaryMaterials(); } catch { }
                    try { doc.Models.ResetAllHidden(); } catch { }

                    // Restore the user's pre-run viewpoint.
                    if (savedViewpoint != null)
                    {
                        // Applies the saved copy back onto the live current viewpoint; a failure
                        // leaves the last capture's view in place.
                        try { doc.CurrentViewpoint.CopyFrom(savedViewpoint); }
                        catch { }
                    }

                    // Restore the Clash Detective pane we hid at the start so the user's
                    // post-run UI matches what they had open before.
                    RestoreClashDetectivePanes(hiddenPanes);
                }

                // Read only after the upload tasks were awaited, so every settle callback that
                // fired is already counted.
                result.Success = successCount;
                result.Failure = failureCount;
                result.Cancelled = cancelled;
                result.ModelSuccess = modelSuccessCount;
                result.ModelFailure = modelFailureCount;
                result.ModelTotal = modelTotal;

                // Example: 10 clashes with 8 ok and 2 failed gives "Uploaded 8 of 10 viewpoints (2
                // failed)"; the 3D suffix is added only when not cancelled and at least one GLB
                // was scheduled.
                var finalStatus = cancelled
                    ? $"Viewpoint capture cancelled — uploaded {successCount} of {totalClashes}"
                    : (failureCount == 0
                        ? $"Uploaded {successCount} of {totalClashes} viewpoints"
                        : $"Uploaded {successCount} of {totalClashes} viewpoints ({failureCount} failed)");
                if (!cancelled && modelTotal > 0)
                {
                    finalStatus += $" — {modelSuccessCount} with 3D";
                    if (modelFailureCount > 0) finalStatus += $" ({modelFailureCount} 3D failed)";
                }

                await UpdateUiAsync(progressWindow, () =>
                {
                    progressWindow.SetStatus(finalStatus);
                    progressWindow.SetIndeterminate(true);
                });

                _logger?.Info(
                    "Viewpoint upload complete for clash set {ClashSetId}: png {PngSuccess}/{Total} (failed={PngFailure}); models {ModelSuccess}/{ModelTotal} (failed={ModelFailure}); cancelled={Cancelled}",
                    clashSetId, successCount, totalClashes, failureCount,
                    modelSuccessCount, modelTotal, modelFailureCount, cancelled);
            }

            return result;
        }

        /// <summary>
        /// Per-clash capture: captures and schedules the upload of the viewpoint PNG.
        /// When <paramref name="captureModels"/> is true, also extracts both meshes and
        /// schedules a parallel upload of the GLB. Returns true when a model upload
        /// was scheduled.
        /// </summary>
        private bool ProcessOne(
            string clashGuid,
            ModelItem item1,
            ModelItem item2,
            Point3D clashCenter,
            string clashSetId,
            SemaphoreSlim uploadGate,
            List<Task> uploadTasks,
            Action<bool> onPngSettled,
            Action<bool> onModelSettled,
            bool captureModels,
            UnitConverter unitConverter,
            CancellationToken ct)
        {
            // An empty GUID counts straight away as a PNG failure and skips capture and meshes.
            if (string.IsNullOrEmpty(clashGuid))
            {
                onPngSettled(false);
                return false;
            }

            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            // Re-resolve items by GUID; fall back to the pre-collected references.
            var pair = NavMethods.GetClashItemsByGuid(clashGuid);
            // Each side is replaced only when its lookup is non-null, so one item can come from
            // the lookup and the other from the pre-collected reference.
            if (pair.Item1 != null) item1 = pair.Item1;
            if (pair.Item2 != null) item2 = pair.Item2;

            byte[] pngBytes = null;
            NavCamera camera = null;
            try
            {
                // Native-view capture is tried first; because both captures share one try, an
                // exception here skips the fallback instead of trying it.
                pngBytes = ImageHelper.CaptureClashViewpointViaNativeView(doc, clashGuid, out camera, item1, item2);
                if (pngBytes == null || pngBytes.Length == 0)
                {
                    // The fallback writes camera again, so the uploaded camera belongs to
                    // whichever capture produced the PNG.
                    pngBytes = ImageHelper.CaptureClashViewpointPng(doc, item1, item2, out camera, clashGuid);
                }
            }
            catch (Exception ex)
            {
                _logger?.Warn(ex, "Viewpoint capture threw for clash {ClashGuid}", clashGuid);
            }

            // Null or empty bytes from either a failed or a throwing capture count as a PNG
            // failure and no PNG task is queued; mesh capture below still runs.
            if (pngBytes == null || pngBytes.Length == 0)
            {
                onPngSettled(false);
            }
            else
            {
                // PNG upload runs concurrently with the next clash's capture, bounded by the gate.
                // Settled is invoked whether the upload resolves ok / false / throws.
                uploadTasks.Add(Task.Run(async () =>
                {
                    // The gate is awaited inside the task, so queuing never blocks the capture
                    // loop; only the upload body is limited to four at once.
                    await uploadGate.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        bool ok = await _apiClient.UploadClashViewpointAsync(clashSetId, clashGuid, pngBytes, camera, ct).ConfigureAwait(false);
                        onPngSettled(ok);
                    }
                    catch (Exception ex)
                    {
                        _logger?.Warn(ex, "Viewpoint upload task faulted for clash {ClashGuid}", clashGuid);
                        onPngSettled(false);
                    }
                    finally
                    {
                        uploadGate.Release();
                    }
                }, ct));
            }

            // False tells RunAsync no model was scheduled, so modelTotal is not incremented.
            if (!captureModels || unitConverter == null)
                return false;

            // Extract meshes sequentially on this thread. Both items are bounded by the
            // same radius (2 m, converted to display units) around the clash centre.
            double perItemRadiusDisplay = double.PositiveInfinity;
            // If conversion throws, the radius stays positive infinity and is passed to the
            // extractor unchanged.
            try
            {
                perItemRadiusDisplay = unitConverter.FromMeters(2.0);
            }
            catch (Exception ex)
            {
                _logger?.Warn(ex, "Could not compute radius for {ClashGuid}", clashGuid);
            }

            MeshData meshA = null;
            try
            {
                // A null item leaves its mesh null, which counts as empty below; a throwing
                // extraction is logged and likewise leaves null.
                meshA = item1 != null
                    ? NavisworksMeshExtractor.ExtractMesh(item1, clashCenter, perItemRadiusDisplay)
                    : null;
            }
            catch (Exception ex) { _logger?.Warn(ex, "Mesh extract A failed for {ClashGuid}", clashGuid); }

            MeshData meshB = null;
            try
            {
                meshB = item2 != null
                    ? NavisworksMeshExtractor.ExtractMesh(item2, clashCenter, perItemRadiusDisplay)
                    : null;
            }
            catch (Exception ex) { _logger?.Warn(ex, "Mesh extract B failed for {ClashGuid}", clashGuid); }

            bool emptyA = meshA == null || meshA.IsEmpty;
            bool emptyB = meshB == null || meshB.IsEmpty;
            // With both meshes empty nothing is queued; if only one side has geometry the GLB is
            // still built, with the other mesh passed as it is, possibly null.
            if (emptyA && emptyB)
            {
                return false;
            }

            // Snapshot for closure; the model Settled callback fires exactly once.
            var meshAToBuild = meshA;
            var meshBToBuild = meshB;
            uploadTasks.Add(Task.Run(async () =>
            {
                // GLB assembly runs inside the gate too, so building occupies one of the four
                // slots along with the upload.
                await uploadGate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    GlbBuildResult built;
                    try
                    {
                        built = ClashGlbBuilder.Build(meshAToBuild, meshBToBuild, unitConverter);
                    }
                    catch (Exception ex)
                    {
                        _logger?.Warn(ex, "glb assembly threw for {ClashGuid}", clashGuid);
                        onModelSettled(false);
                        return;
                    }
                    // A null build result or empty byte array counts as a model failure and
                    // nothing is uploaded.
                    if (built?.Bytes == null || built.Bytes.Length == 0)
                    {
                        onModelSettled(false);
                        return;
                    }
                    // Bytes records the GLB's length only; the content itself travels as
                    // built.Bytes in the upload call.
                    var metadata = new ClashViewpointModelMetadata
                    {
                        AnchorWorldMeters = built.AnchorWorldMeters,
                        BoundsMinWorldMeters = built.BoundsMinWorldMeters,
                        BoundsMaxWorldMeters = built.BoundsMaxWorldMeters,
                        Bytes = built.Bytes.Length,
                        TriangleCount = built.TriangleCount,
                        ContentHash = built.ContentHash,
                    };

                    bool ok = await _apiClient.UploadClashViewpointModelAsync(
                        clashSetId, clashGuid, built.Bytes,
                        built.AnchorWorldMeters, ct, metadata).ConfigureAwait(false);
                    onModelSettled(ok);
                }
                catch (Exception ex)
                {
                    _logger?.Warn(ex, "Viewpoint model upload task faulted for clash {ClashGuid}", clashGuid);
                    onModelSettled(false);
                }
                finally
                {
                    uploadGate.Release();
                }
            }, ct));

            // True means a model task was queued, whatever its outcome turns out to be.
            return true;
        }

        /// <summary>
        /// With a window, the update runs on that window's dispatcher and is awaited. Without one,
        /// the update is dropped, since the callers' lambdas dereference the window, and an empty
        /// Background-priority item is awaited on the current dispatcher instead, returning only
        /// after higher-priority work queued there has run.
        /// </summary>
        private static async Task UpdateUiAsync(TaskProgressWindow window, Action update)
        {
            if (window != null)
            {
                await window.Dispatcher.InvokeAsync(update);
            }
            else
            {
                await System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(
                    () => { }, System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Example: 3 of 4 gives 75 %; 4 of 4 gives 100, capped to 99; a total of 0 gives 0.
        /// </summary>
        private static async Task UpdateProgress(TaskProgressWindow progressWindow, int processed, int total)
        {
            // Cap at 99 % — the finalize step follows the upload drain.
            double pct = total > 0 ? Math.Min(99, (processed * 100.0) / total) : 0;
            await UpdateUiAsync(progressWindow, () =>
            {
                progressWindow.SetStatus(LocalizationHelper.GetString("Progress_PublishingAdditionalData"));
                progressWindow.SetProgress(pct);
            });
        }

        /// <summary>
        /// Hides the Clash Detective Navisworks pane during a publish-additional-data
        /// run, returning the panes we actually flipped (so the caller can restore
        /// exactly what we changed and nothing else). Panes that are already hidden
        /// are skipped so we never claim ownership of someone else's pane.
        ///
        /// A pane record matches when its <c>Name</c> or <c>DisplayName</c> contains
        /// "Clash Detective", "ClashDetective" or "LcOpClashDetective"; our own
        /// LorleVan panes are never hidden.
        /// </summary>
        private List<DockPanePlugin> HideClashDetectivePanes()
        {
            var hidden = new List<DockPanePlugin>();
            try
            {
                foreach (PluginRecord rec in Autodesk.Navisworks.Api.Application.Plugins.PluginRecords)
                {
                    try
                    {
                        if (!(rec is DockPanePluginRecord)) continue;
                        if (!rec.IsEnabled) continue;

                        var name = rec.Name ?? string.Empty;
                        var displayName = rec.DisplayName ?? string.Empty;
                        bool clashPane = LooksLikeClashDetective(name) || LooksLikeClashDetective(displayName);
                        // The LorleVan check wins over a Clash Detective name match, so a pane
                        // whose name contains both is left alone.
                        bool lorleVanGuard = name.IndexOf("LorleVan", StringComparison.OrdinalIgnoreCase) >= 0
                                              || displayName.IndexOf("LorleVan", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (!clashPane || lorleVanGuard) continue;

                        // Records whose plugin is not loaded are skipped, so this search never
                        // loads a pane just to hide it.
                        if (rec.LoadedPlugin == null) continue;
                        var dockPane = rec.LoadedPlugin as DockPanePlugin;
                        if (dockPane == null) continue;
                        if (!dockPane.Visible) continue;

                        dockPane.Visible = false;
                        hidden.Add(dockPane);
                        _logger?.Info("Hid Clash Detective pane '{Name}' for capture", name);
                    }
                    catch (Exception ex)
                    {
                        // A failure on one record is logged and the search moves on to the next
                        // record.
                        _logger?.Warn(ex, "Could not inspect plugin {Plugin} while looking for Clash Detective", rec?.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.Warn(ex, "Could not enumerate plugins to hide Clash Detective panes");
            }

            return hidden;
        }

        /// <summary>
        /// Turns back on only the panes HideClashDetectivePanes switched off; a failure on one pane
        /// is logged and the others are still restored.
        /// </summary>
        private void RestoreClashDetectivePanes(List<DockPanePlugin> hiddenPanes)
        {
            if (hiddenPanes == null) return;
            foreach (var pane in hiddenPanes)
            {
                try { pane.Visible = true; }
                catch (Exception ex)
                {
                    _logger?.Warn(ex, "Could not restore visibility of a Clash Detective pane after capture");
                }
            }
        }

        private static bool LooksLikeClashDetective(string s)
        {
            // Null or empty never matches; otherwise the test is a case-insensitive substring
            // check, so "clash detective" matches too.
            if (string.IsNullOrEmpty(s)) return false;
            return s.IndexOf("Clash Detective", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("ClashDetective", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("LcOpClashDetective", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Success and Failure count PNG uploads, and Total is the clash count from the first pass,
        /// so Success plus Failure can fall short of Total when clashes were skipped or the run was
        /// cancelled.
        /// </summary>
        public class Result
        {
            public int Success { get; set; }
            public int Failure { get; set; }
            public int Total { get; set; }
            public bool Cancelled { get; set; }

            /// <summary>3D-model upload tallies. ModelTotal counts the clashes for which a model upload was scheduled.</summary>
            public int ModelSuccess { get; set; }
            public int ModelFailure { get; set; }
            public int ModelTotal { get; set; }
        }
    }
}
