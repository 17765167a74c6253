using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LorleVan.LocalAi.Storage;
using NLog;

namespace LorleVan.LocalAi.Models
{
    /// <summary>
    /// Public façade over <see cref="ModelCatalog"/> + <see cref="ModelDownloader"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Caches the fetched catalog on first call; subsequent calls only
    /// re-check the local filesystem. Use <see cref="RefreshCatalogAsync"/>
    /// to force a fresh fetch.
    /// </para>
    /// <para>
    /// All file-system queries use synchronous <see cref="File.Exists"/>
    /// calls — these are tiny enough that the UI-thread impact is
    /// negligible compared with the network round-trip the catalog
    /// fetch triggers.
    /// </para>
    /// </remarks>
    public class ModelManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly ModelCatalog _catalog;
        private readonly ModelDownloader _downloader;

        /// <summary>
        /// Filled once by GetAvailableModelsAsync or RefreshCatalogAsync; the path lookups below
        /// return nothing or throw until then.
        /// </summary>
        private ModelCatalogDocument _cachedDocument;

        /// <summary>
        /// Create a new manager.
        /// </summary>
        /// <param name="catalog">Catalog client. Defaults to a fresh one.</param>
        /// <param name="downloader">Downloader. Defaults to a fresh one.</param>
        public ModelManager(ModelCatalog catalog = null, ModelDownloader downloader = null)
        {
            _catalog = catalog ?? new ModelCatalog();
            _downloader = downloader ?? new ModelDownloader();
        }

        /// <summary>
        /// Get the full list of models from the catalog, with
        /// per-model <see cref="ModelInfo.IsDownloaded"/> /
        /// <see cref="ModelInfo.DownloadedUtc"/> populated from the
        /// local filesystem.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task<IReadOnlyList<ModelInfo>> GetAvailableModelsAsync(CancellationToken cancellationToken)
        {
            // Not locked: two concurrent first calls can both fetch, and the last one to finish
            // wins.
            if (_cachedDocument == null)
            {
                _cachedDocument = await _catalog.FetchAsync(cancellationToken).ConfigureAwait(false);
            }

            // The catalog's own ModelInfo objects are changed in place, so earlier returned lists
            // also see the new flags.
            return MarkDownloadedFlags(_cachedDocument.Models ?? new List<ModelInfo>());
        }

        /// <summary>
        /// Force re-fetch of the catalog, ignoring the in-memory cache.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task RefreshCatalogAsync(CancellationToken cancellationToken)
        {
            _cachedDocument = await _catalog.FetchAsync(cancellationToken).ConfigureAwait(false);
            Logger.Debug("Refreshed catalog ({Count} models)", _cachedDocument.Models?.Count ?? 0);
        }

        /// <summary>
        /// Download a model. See <see cref="ModelDownloader.DownloadAsync"/>.
        /// </summary>
        public Task DownloadAsync(
            ModelInfo model,
            IProgress<DownloadProgress> progress,
            CancellationToken cancellationToken)
        {
            return _downloader.DownloadAsync(model, progress, cancellationToken);
        }

        /// <summary>
        /// Resolve a model id to its on-disk GGUF path.
        /// </summary>
        /// <param name="modelId">Catalog id.</param>
        /// <exception cref="InvalidOperationException">
        /// Thrown when the catalog hasn't been fetched yet.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Thrown when the id is not present in the in-memory catalog.
        /// </exception>
        /// <exception cref="FileNotFoundException">
        /// Thrown when the id exists in the catalog but the file isn't on
        /// disk yet.
        /// </exception>
        public string GetModelPath(string modelId)
        {
            if (_cachedDocument?.Models == null)
            {
                throw new InvalidOperationException(
                    "Catalog has not been loaded; call GetAvailableModelsAsync first");
            }

            // Ids match case-insensitively; with duplicate ids the first entry wins.
            var model = _cachedDocument.Models.FirstOrDefault(
                m => string.Equals(m.Id, modelId, StringComparison.OrdinalIgnoreCase));

            if (model == null)
            {
                throw new ArgumentException($"Model '{modelId}' not found in catalog", nameof(modelId));
            }

            // Unlike MarkDownloadedFlags, this does not check for an empty Filename; that case
            // ends in the models folder itself, which File.Exists reports as missing.
            var path = Path.Combine(LocalAppData.Models, model.Filename);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(
                    $"Model '{modelId}' is not downloaded", path);
            }

            return path;
        }

        /// <summary>
        /// Returns true when a local GGUF path for <paramref name="modelId"/> is on disk.
        /// </summary>
        public bool TryGetModelPath(string modelId, out string path)
        {
            path = null;
            if (_cachedDocument?.Models == null) return false;

            var model = _cachedDocument.Models.FirstOrDefault(
                m => string.Equals(m.Id, modelId, StringComparison.OrdinalIgnoreCase));
            if (model == null) return false;

            var candidate = Path.Combine(LocalAppData.Models, model.Filename);
            if (!File.Exists(candidate)) return false;
            path = candidate;
            return true;
        }

        /// <summary>
        /// Remove a model file (and any partial) from disk. No-op when the
        /// files do not exist. The catalog document is left untouched.
        /// </summary>
        public void DeleteModel(string modelId)
        {
            // Without a loaded catalog the id cannot be mapped to a file name, so nothing is
            // deleted.
            if (_cachedDocument?.Models == null) return;

            var model = _cachedDocument.Models.FirstOrDefault(
                m => string.Equals(m.Id, modelId, StringComparison.OrdinalIgnoreCase));
            if (model == null) return;

            var basePath = LocalAppData.Models;
            TryDelete(Path.Combine(basePath, model.Filename));
            // Must match ModelDownloader's partial suffix so an interrupted download is removed as
            // well.
            TryDelete(Path.Combine(basePath, model.Filename + ".partial"));
            Logger.Info("Deleted model {Id}", modelId);
        }

        /// <summary>
        /// True when at least one <c>.gguf</c> exists directly under <see cref="LocalAppData.Models"/>.
        /// Does not require a fetched catalog.
        /// </summary>
        public static bool HasAnyDownloadedModel()
        {
            var dir = LocalAppData.Models;
            if (!Directory.Exists(dir)) return false;
            return Directory.EnumerateFiles(dir, "*.gguf", SearchOption.TopDirectoryOnly).Any();
        }

        /// <summary>
        /// Resolve an on-disk GGUF by substring match on the filename stem (catalog-independent).
        /// </summary>
        public static bool TryGetModelPathFromDisk(string modelId, out string path)
        {
            // Blank ids are rejected because an empty substring would match every model file.
            path = null;
            if (string.IsNullOrWhiteSpace(modelId)) return false;

            var dir = LocalAppData.Models;
            if (!Directory.Exists(dir)) return false;

            // First match in enumeration order; an id that is a substring of several stems gives
            // an undefined pick.
            var match = Directory.EnumerateFiles(dir, "*.gguf", SearchOption.TopDirectoryOnly)
                .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f)
                    .IndexOf(modelId, StringComparison.OrdinalIgnoreCase) >= 0);

            if (match == null) return false;
            path = match;
            return true;
        }

        private static IReadOnlyList<ModelInfo> MarkDownloadedFlags(IList<ModelInfo> models)
        {
            var basePath = LocalAppData.Models;
            foreach (var m in models)
            {
                if (string.IsNullOrEmpty(m.Filename))
                {
                    m.IsDownloaded = false;
                    m.DownloadedUtc = null;
                    continue;
                }

                var fullPath = Path.Combine(basePath, m.Filename);
                if (File.Exists(fullPath))
                {
                    m.IsDownloaded = true;
                    try
                    {
                        // Last-write time of the file, set when the downloader moved it into
                        // place, not a separate record.
                        m.DownloadedUtc = File.GetLastWriteTimeUtc(fullPath);
                    }
                    catch
                    {
                        m.DownloadedUtc = null;
                    }
                }
                else
                {
                    m.IsDownloaded = false;
                    m.DownloadedUtc = null;
                }
            }

            // Copied so the caller gets a snapshot list, even though its elements are shared.
            return models.ToList();
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to delete {Path}", path);
            }
        }
    }
}
