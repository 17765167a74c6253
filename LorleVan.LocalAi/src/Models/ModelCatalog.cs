using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using LorleVan.LocalAi.Storage;
using LorleVan.Shared.Settings;
using NLog;
using Newtonsoft.Json;

namespace LorleVan.LocalAi.Models
{
    /// <summary>
    /// Fetches the remote model catalog (<c>catalog.json</c>).
    /// </summary>
    /// <remarks>
    /// <para>
    /// Uses an unauthenticated anonymous GET against the public catalog
    /// URL. The order of attempts is:
    /// </para>
    /// <list type="number">
    ///   <item>Conditional GET with the cached <c>ETag</c> (if any). A
    ///   <c>304 Not Modified</c> returns the on-disk cache without any
    ///   network payload.</item>
    ///   <item>Successful 200 response → DTO-deserialise, persist to disk,
    ///   update <see cref="LocalAiSettings.ModelCatalogEtag"/> and
    ///   <see cref="LocalAiSettings.LastCatalogFetchUtc"/>, return.</item>
    ///   <item>Network error / non-2xx → fall back to the on-disk cache.</item>
    ///   <item>Cache empty → log + return the embedded fallback.</item>
    /// </list>
    /// </remarks>
    public class ModelCatalog
    {
        /// <summary>
        /// Catalog endpoint; the on-disk copy is written under the models folder with a leading dot
        /// so it never matches the "*.gguf" scans in ModelManager.
        /// </summary>
        private const string CatalogUrl = "https://model-storage.example/models/catalog.json";
        private const string CatalogCacheFileName = ".catalog.json";
        private const string FallbackResourceName = "LorleVan.LocalAi.Resources.model-catalog.fallback.json";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly HttpClient _httpClient;

        /// <summary>
        /// Create a new <see cref="ModelCatalog"/>.
        /// </summary>
        /// <param name="httpClient">
        /// HTTP client used for the fetch. When <c>null</c>, a new
        /// client with a 30-second timeout is created. Callers wishing
        /// to share a client (e.g. for proxy settings) can pass one in.
        /// </param>
        public ModelCatalog(HttpClient httpClient = null)
        {
            // A caller-supplied client is used as is, including its timeout; only the default
            // client gets the 30-second limit.
            _httpClient = httpClient ?? new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30),
            };
        }

        /// <summary>
        /// Resolve the model catalog.
        /// </summary>
        /// <param name="cancellationToken">
        /// Cancellation token propagated to the underlying HTTP call.
        /// </param>
        /// <returns>
        /// The deserialised <see cref="ModelCatalogDocument"/>. Always
        /// non-null — falls back to the embedded resource on any
        /// failure.
        /// </returns>
        public async Task<ModelCatalogDocument> FetchAsync(CancellationToken cancellationToken)
        {
            LocalAppData.EnsureExists();
            var cachePath = Path.Combine(LocalAppData.Models, CatalogCacheFileName);

            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, CatalogUrl))
                {
                    var cachedEtag = LocalAiSettings.ModelCatalogEtag;
                    // The ETag is sent only when the cache file still exists, so a deleted cache
                    // can never produce a 304 with nothing to read.
                    if (!string.IsNullOrEmpty(cachedEtag) && File.Exists(cachePath))
                    {
                        request.Headers.TryAddWithoutValidation("If-None-Match", cachedEtag);
                    }

                    using (var response = await _httpClient.SendAsync(
                        request,
                        HttpCompletionOption.ResponseContentRead,
                        cancellationToken).ConfigureAwait(false))
                    {
                        // A 304 with no cache file falls through to the non-success branch and
                        // then to the embedded fallback.
                        if (response.StatusCode == HttpStatusCode.NotModified && File.Exists(cachePath))
                        {
                            Logger.Debug("Model catalog cache hit (304 Not Modified)");
                            // A 304 whose cache is corrupt goes straight to the embedded copy
                            // without trying another fetch.
                            return ReadCache(cachePath) ?? LoadFallback();
                        }

                        if (response.IsSuccessStatusCode)
                        {
                            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // A body that deserialises to null is neither cached nor returned;
                            // control drops to the disk cache below.
                            var document = JsonConvert.DeserializeObject<ModelCatalogDocument>(json);
                            if (document != null)
                            {
                                // The cache is written before the settings update, so the stored
                                // ETag never points at a file that failed to write.
                                File.WriteAllText(cachePath, json);
                                if (response.Headers.ETag != null)
                                {
                                    // Only updated when the server sends an ETag; an older ETag is
                                    // otherwise kept and paired with the new body.
                                    LocalAiSettings.ModelCatalogEtag = response.Headers.ETag.Tag;
                                }
                                LocalAiSettings.LastCatalogFetchUtc = DateTime.UtcNow;
                                Logger.Info("Fetched model catalog ({Count} models)", document.Models?.Count ?? 0);
                                return document;
                            }
                        }
                        else
                        {
                            Logger.Warn("Catalog fetch returned {Status}", response.StatusCode);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The caller's cancellation is rethrown rather than served from cache, so a
                // cancelled caller never sees stale data as success; the client's own timeout
                // falls through to the cache like any other failure.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, including an invalid cache write or malformed JSON, is logged
                // and handled by the fallback chain below.
                Logger.Warn(ex, "Failed to fetch model catalog from {Url}", CatalogUrl);
            }

            // Offline / failure — try disk cache, then embedded fallback.
            if (File.Exists(cachePath))
            {
                var cached = ReadCache(cachePath);
                if (cached != null)
                {
                    Logger.Debug("Using cached model catalog from disk");
                    return cached;
                }
            }

            Logger.Info("Falling back to embedded model catalog");
            return LoadFallback();
        }

        /// <summary>
        /// Returns null on an unreadable or malformed file so callers can move on to the embedded
        /// catalog.
        /// </summary>
        private static ModelCatalogDocument ReadCache(string path)
        {
            try
            {
                var json = File.ReadAllText(path);
                return JsonConvert.DeserializeObject<ModelCatalogDocument>(json);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to read cached catalog at {Path}", path);
                return null;
            }
        }

        /// <summary>
        /// Never returns null: a missing resource or empty JSON yields an empty document, keeping
        /// FetchAsync's non-null promise.
        /// </summary>
        private static ModelCatalogDocument LoadFallback()
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream(FallbackResourceName))
            {
                if (stream == null)
                {
                    Logger.Error("Embedded fallback catalog resource not found: {Name}", FallbackResourceName);
                    return new ModelCatalogDocument();
                }

                using (var reader = new StreamReader(stream))
                {
                    var json = reader.ReadToEnd();
                    return JsonConvert.DeserializeObject<ModelCatalogDocument>(json) ?? new ModelCatalogDocument();
                }
            }
        }
    }
}
