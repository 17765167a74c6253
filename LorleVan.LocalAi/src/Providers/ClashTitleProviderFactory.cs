using System;
using System.IO;
using System.Threading;
using LorleVan.LocalAi.Models;
using LorleVan.LocalAi.Sidecar;
using LorleVan.LocalAi.Storage;
using LorleVan.Shared.Services;
using LorleVan.Shared.Settings;
using NLog;

namespace LorleVan.LocalAi.Providers
{
    /// <summary>
    /// Holds the process-wide sidecar, model manager and audit repository under one lock. Every
    /// local provider it builds shares them, so only one sidecar process exists per process.
    /// </summary>
    public static class ClashTitleProviderFactory
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly object _gate = new object();

        private static LlamaSidecarManager _sidecarSingleton;
        private static ModelManager _modelManagerSingleton;
        private static ModificationRepository _auditSingleton;
        private static int _exitHookInstalled;

        /// <summary>
        /// Install <see cref="AppDomain.ProcessExit"/> + <see cref="AppDomain.DomainUnload"/> hooks
        /// that stop the sidecar child process before the host process disappears, so no
        /// orphaned <c>llama-server.exe</c> is left holding the model file. Exceptions from the
        /// hooks are logged and swallowed so the host still comes down. Idempotent.
        /// </summary>
        private static void EnsureExitHookInstalled()
        {
            // The first caller flips the flag from 0 to 1 and installs the hooks; every later or
            // concurrent caller returns here.
            if (Interlocked.CompareExchange(ref _exitHookInstalled, 1, 0) != 0)
                return;

            try
            {
                AppDomain.CurrentDomain.ProcessExit += (_, __) =>
                {
                    try { StopSidecar(); }
                    catch (Exception ex) { Logger.Warn(ex, "StopSidecar threw during ProcessExit"); }
                };
                AppDomain.CurrentDomain.DomainUnload += (_, __) =>
                {
                    try { StopSidecar(); }
                    catch (Exception ex) { Logger.Warn(ex, "StopSidecar threw during DomainUnload"); }
                };
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to install sidecar exit hooks");
            }
        }

        /// <summary>
        /// Build the right <see cref="IClashTitleProvider"/> given the current settings:
        /// • Local mode → <see cref="LocalClashTitleProvider"/>, optionally wrapped with the
        ///   server fallback when auto-fallback is enabled.
        /// • Server mode → <see cref="RemoteClashTitleProvider"/> with the existing
        ///   <paramref name="apiClient"/>.
        /// </summary>
        public static IClashTitleProvider Create(IxlaZo.Shared.ApiClient apiClient)
        {
            if (apiClient == null) throw new ArgumentNullException(nameof(apiClient));

            var remote = new RemoteClashTitleProvider(apiClient);

            // Local needs both the mode and the opt-in; otherwise the remote provider is used. If
            // local construction throws, the remote provider is returned so title generation still
            // has a provider.
            if (LocalAiSettings.ExecutionMode == ExecutionMode.Local && LocalAiSettings.LocalAiOptedIn)
            {
                try
                {
                    var local = CreateLocalProvider();
                    if (LocalAiSettings.AutoFallbackToServer)
                    {
                        Logger.Info("Title provider: CompositeClashTitleProvider (Local primary + Remote fallback gated by tier)");
                        // The Func is passed unevaluated, so the tier is re-read on each failed
                        // row rather than fixed at creation.
                        return new CompositeClashTitleProvider(local, remote, SubscriptionTierResolver.Resolve);
                    }
                    Logger.Info("Title provider: LocalClashTitleProvider (sidecar mode, no fallback)");
                    return local;
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Failed to create local provider; falling back to remote");
                    return remote;
                }
            }

            Logger.Info("Title provider: RemoteClashTitleProvider (server mode)");
            return remote;
        }


        /// <summary>
        /// Lookup of a Clash GUID's prior rename history through the same
        /// <see cref="ModificationRepository"/> singleton the local provider uses, so the
        /// result matches the provider's own per-request skip decision.
        /// </summary>
        public static async System.Threading.Tasks.Task<TitleHistorySnapshot> LookupHistoryAsync(Guid guid)
        {
            // Creates the audit singleton lazily under the same lock as CreateLocalProvider, so
            // both paths share one repository instance.
            ModificationRepository audit;
            lock (_gate)
            {
                if (_auditSingleton == null)
                    _auditSingleton = new ModificationRepository();
                audit = _auditSingleton;
            }
            var history = await audit.GetForGuidAsync(guid.ToString()).ConfigureAwait(false);
            // Null is treated as an error, the same rule as
            // LocalClashTitleProvider.GetHistoryAsync.
            if (history == null)
                throw new InvalidOperationException("The title audit query returned no result.");
            return new TitleHistorySnapshot
            {
                HasPriorRecord = history.Count > 0,
                OriginalTitle = System.Linq.Enumerable.FirstOrDefault(history,
                    r => !string.IsNullOrEmpty(r.OriginalClashTitle))?.OriginalClashTitle
            };
        }

        /// <summary>
        /// Provider for the batch pipeline: checks readiness first, then always returns a
        /// plain Local provider without cloud fallback.
        ///
        /// <paramref name="modelId"/> pins the local title model for this one batch.
        /// </summary>
        public static LocalClashTitleProvider CreateLocalBatchProvider(string modelId)
        {
            var error = GetBatchReadiness(modelId);
            if (error != null)
                throw new InvalidOperationException(error);
            return CreateLocalProvider(modelId);
        }

        /// <summary>
        /// Returns null when ready, or the first user-facing reason why not, checking in order: the
        /// id, the model file, then the sidecar executable.
        /// </summary>
        public static string GetBatchReadiness(string modelId)
        {
            if (string.IsNullOrWhiteSpace(modelId))
                return "Select a downloaded local title model.";

            if (!ModelManager.TryGetModelPathFromDisk(modelId, out var modelPath) || !File.Exists(modelPath))
                return "The selected local title model is not downloaded. Open Model Manager to repair it.";

            // Uses default options to find the executable path, not the options of the cached
            // sidecar.
            var executablePath = new LlamaSidecarOptions().ResolvedExecutablePath;
            if (!File.Exists(executablePath))
                return "The local title sidecar is missing: " + executablePath;

            return null;
        }

        /// <summary>
        /// Build a local-only provider; does NOT require LocalAiOptedIn.
        /// </summary>
        public static LocalClashTitleProvider CreateLocalProvider()
        {
            return CreateLocalProvider(null);
        }

        /// <summary>
        /// The exit hook is installed before the singleton exists, so a sidecar created here is
        /// always covered.
        /// </summary>
        private static LocalClashTitleProvider CreateLocalProvider(string batchModelId)
        {
            EnsureExitHookInstalled();
            lock (_gate)
            {
                if (_sidecarSingleton == null)
                {
                    var options = new LlamaSidecarOptions
                    {
                        Port = LocalAiSettings.SidecarPort,
                        IdleTimeout = System.TimeSpan.FromMinutes(Math.Max(1, LocalAiSettings.SidecarIdleTimeoutMinutes))
                    };
                    _sidecarSingleton = new LlamaSidecarManager(options);
                }
                if (_modelManagerSingleton == null) _modelManagerSingleton = new ModelManager();
                if (_auditSingleton == null) _auditSingleton = new ModificationRepository();

                return new LocalClashTitleProvider(_sidecarSingleton, _modelManagerSingleton, _auditSingleton, batchModelId);
            }
        }

        /// <summary>Internal handle for diagnostics/tests; returns null if no sidecar was created.</summary>
        public static LlamaSidecarManager Sidecar
        {
            get
            {
                lock (_gate) { return _sidecarSingleton; }
            }
        }

        /// <summary>
        /// Stop the cached sidecar process, if any.
        /// </summary>
        public static void StopSidecar()
        {
            lock (_gate)
            {
                var sidecar = _sidecarSingleton;
                if (sidecar == null) return;
                // Runs inside the lock, so it cannot overlap the creation of a new sidecar.
                sidecar.Stop();
                // Keep the singleton alive; only the process is dropped.
            }
        }

        /// <summary>
        /// Drop the singleton so the next <see cref="Create"/> reads fresh settings
        /// (port, idle timeout…). The previous one is stopped and disposed.
        /// </summary>
        public static void ResetSidecarForSettingsChange()
        {
            LlamaSidecarManager current;
            lock (_gate)
            {
                // The old instance is swapped out under the lock, but stopping and disposing
                // happen outside it, so concurrent callers are not blocked by a slow shutdown.
                current = _sidecarSingleton;
                _sidecarSingleton = null;
            }
            try { current?.Stop(); }
            catch (Exception ex) { Logger.Warn(ex, "Error stopping sidecar during settings reset"); }
            try { current?.Dispose(); }
            catch { /* swallow — process may already be in its own shutdown path */ }
        }
    }

    /// <summary>
    /// Maps the last-known cloud subscription tier from settings into the runtime tier the
    /// composite provider gates on. Cached locally so the provider doesn't have to
    /// hit the network on every rename.
    /// </summary>
    public static class SubscriptionTierResolver
    {
        /// <summary>
        /// Returns the last-known tier from settings, or <see cref="SubscriptionTier.None"/> when:
        ///   • never fetched, OR
        ///   • the cached value is older than <see cref="StaleAfter"/>.
        /// </summary>
        public static SubscriptionTier Resolve()
        {
            // The cache has no network source here; Cache must be called by whoever fetches the
            // tier.
            var fetchedUtc = LocalAiSettings.LastKnownSubscriptionTierFetchedUtc;
            if (!fetchedUtc.HasValue) return SubscriptionTier.None;

            // A stale tier reads as None so the cloud fallback is no longer enabled.
            if (System.DateTime.UtcNow - fetchedUtc.Value > StaleAfter) return SubscriptionTier.None;

            return LocalAiSettings.LastKnownSubscriptionTier;
        }

        /// <summary>
        /// Persist a fresh tier value together with the current UTC time.
        /// </summary>
        public static void Cache(SubscriptionTier tier)
        {
            LocalAiSettings.LastKnownSubscriptionTier = tier;
            LocalAiSettings.LastKnownSubscriptionTierFetchedUtc = System.DateTime.UtcNow;
        }

        /// <summary>How long we trust the cached tier before it reads as None.</summary>
        public static System.TimeSpan StaleAfter { get; set; } = System.TimeSpan.FromDays(30);
    }
}
