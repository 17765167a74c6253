/*
 * Downloads one model file into the local models folder and resumes interrupted transfers.
 * DownloadAsync checks the final file, opens an HTTP GET that carries a Range header when a
 * `.partial` file exists, and decides from the status code whether to append, restart or treat the
 * partial as complete. StreamToPartialAsync writes the body to the partial and reports throttled
 * progress. VerifyHashAsync checks the SHA256 before the partial is renamed to the final name.
 * Report and ReportError turn each stage into a DownloadProgress for the optional sink.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LorleVan.LocalAi.Storage;
using NLog;

namespace LorleVan.LocalAi.Models
{
    /// <summary>
    /// Resumable, hash-verifying downloader for individual GGUF models.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Idempotent: if the target file already exists at the expected
    /// filename, the download is a no-op. If a partial sits at
    /// <c>{filename}.partial</c>, the download resumes from the partial's
    /// length using an HTTP Range request. After the body is fully
    /// received the SHA256 is verified; on mismatch the partial is
    /// deleted and an <see cref="IOException"/> propagated.
    /// </para>
    /// </remarks>
    public class ModelDownloader
    {
        /// <summary>
        /// ModelManager.DeleteModel appends the same ".partial" literal, so both values must stay
        /// equal for deletes to remove interrupted downloads.
        /// </summary>
        private const string PartialSuffix = ".partial";
        /// <summary>
        /// One size serves the network copy loop, the FileStream buffers and the hashing loop.
        /// </summary>
        private const int BufferSize = 81920; // 80 KB
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Throttles Downloading reports: one is sent only after at least 100 ms have passed since
        /// the previous one, measured per chunk written.
        /// </summary>
        private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(100);

        private readonly HttpClient _httpClient;

        /// <summary>
        /// Create a new <see cref="ModelDownloader"/>.
        /// </summary>
        /// <param name="httpClient">
        /// HTTP client. Defaults to a long-lived client (no timeout) so a
        /// 20 GB download doesn't bail mid-stream.
        /// </param>
        public ModelDownloader(HttpClient httpClient = null)
        {
            // With an infinite timeout, the cancellation token is the only way to abort a stalled
            // transfer on the default client.
            _httpClient = httpClient ?? new HttpClient
            {
                Timeout = Timeout.InfiniteTimeSpan,
            };
        }

        /// <summary>
        /// Download a model from its catalog URL.
        /// </summary>
        /// <param name="model">The model to download.</param>
        /// <param name="progress">
        /// Optional sink for progress updates. Reports at most every
        /// <see cref="ProgressInterval"/> to avoid flooding the UI.
        /// </param>
        /// <param name="cancellationToken">Cancels the in-flight request.</param>
        /// <exception cref="ArgumentNullException">
        /// Thrown when <paramref name="model"/> is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// Thrown when the model has no URL or filename.
        /// </exception>
        /// <exception cref="OperationCanceledException">
        /// Propagated when cancellation is requested. The partial file
        /// is preserved for the next attempt.
        /// </exception>
        /// <exception cref="IOException">
        /// Thrown when the downloaded file fails SHA256 verification or
        /// when the server returns an unexpected status code.
        /// </exception>
        public async Task DownloadAsync(
            ModelInfo model,
            IProgress<DownloadProgress> progress,
            CancellationToken cancellationToken)
        {
            // These checks run before any folder is created or any file is touched.
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (string.IsNullOrEmpty(model.Url)) throw new ArgumentException("Model has no URL", nameof(model));
            if (string.IsNullOrEmpty(model.Filename)) throw new ArgumentException("Model has no filename", nameof(model));

            // Creates the models folder so that the partial FileStream below can be opened.
            LocalAppData.EnsureExists();
            var finalPath = Path.Combine(LocalAppData.Models, model.Filename);
            var partialPath = finalPath + PartialSuffix;

            // An existing final file counts as done without re-hashing, and Completed is reported
            // with the catalog size rather than the file's real length.
            if (File.Exists(finalPath))
            {
                Logger.Info("Model {Id} already present at {Path}", model.Id, finalPath);
                Report(progress, model, model.SizeBytes, model.SizeBytes, DownloadState.Completed);
                return;
            }

            Report(progress, model, 0, model.SizeBytes, DownloadState.Starting);

            // The partial's byte length is the resume offset; for example, a 400,000,000-byte
            // partial requests "bytes=400000000-".
            var resumeFrom = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0L;

            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, model.Url))
                {
                    if (resumeFrom > 0)
                    {
                        // An open-ended range asks for everything from resumeFrom to the end of
                        // the file.
                        request.Headers.Range = new RangeHeaderValue(resumeFrom, null);
                        Logger.Debug("Resuming model {Id} from byte {Offset}", model.Id, resumeFrom);
                    }

                    // ResponseHeadersRead lets the status be checked and the body streamed without
                    // buffering a multi-gigabyte payload in memory.
                    using (var response = await _httpClient
                        .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                        .ConfigureAwait(false))
                    {
                        // Set only when a 416 response shows that the partial already holds the
                        // whole file; it makes the code skip streaming and go straight to
                        // verification.
                        var partialComplete = false;
                        // If the partial sits but the server ignores Range (returns 200 full body),
                        // restart the download from byte 0 rather than appending garbage.
                        if (resumeFrom > 0 && response.StatusCode == HttpStatusCode.OK)
                        {
                            Logger.Info(
                                "Server returned 200 instead of 206 for {Id}; restarting from byte 0",
                                model.Id);
                            // A failed delete is ignored because resumeFrom becomes 0, which makes
                            // StreamToPartialAsync open the partial with FileMode.Create and
                            // truncate it anyway.
                            try { File.Delete(partialPath); } catch { }
                            resumeFrom = 0;
                        }
                        else if (resumeFrom > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                        {
                            // The partial already holds every byte when its length equals the full
                            // size; otherwise it is dropped so the next attempt starts fresh.
                            if (response.Content.Headers.ContentRange?.Length != resumeFrom)
                            {
                                // The throw below is caught by the general handler, which reports
                                // Failed and rethrows.
                                try { File.Delete(partialPath); } catch { }
                                throw new IOException(
                                    $"Download failed for {model.Id}: HTTP {(int)response.StatusCode}");
                            }
                            // For example, a 1,000-byte partial and a 416 whose Content-Range
                            // length is 1,000 skip the body and go on to hashing.
                            partialComplete = true;
                        }
                        else if (!response.IsSuccessStatusCode
                            && response.StatusCode != HttpStatusCode.PartialContent)
                        {
                            // A 206 reply to a request made without a Range header also passes
                            // this check. Non-success statuses throw here, and the partial is
                            // kept.
                            throw new IOException(
                                $"Download failed for {model.Id}: HTTP {(int)response.StatusCode}");
                        }

                        // When resuming, Content-Length covers only the remaining bytes, so the
                        // offset is added back: 400 MB on disk plus a 600 MB body gives 1,000 MB.
                        // After a 200 restart, resumeFrom is 0 and the total is just
                        // Content-Length.
                        var totalBytes = (response.Content.Headers.ContentLength ?? 0L) + resumeFrom;
                        // The catalog size is used only when the sum is not positive, that is,
                        // with no Content-Length and no resume offset.
                        if (totalBytes <= 0) totalBytes = model.SizeBytes;

                        if (!partialComplete)
                        await StreamToPartialAsync(
                            response,
                            partialPath,
                            model,
                            totalBytes,
                            resumeFrom,
                            progress,
                            cancellationToken).ConfigureAwait(false);
                    }
                }

                // Also reached when nothing was streamed because the partial was already complete.
                Report(progress, model, model.SizeBytes, model.SizeBytes, DownloadState.Verifying);

                // When the model carries no hash, the partial is moved into place without any
                // verification.
                if (!string.IsNullOrEmpty(model.Sha256))
                {
                    var ok = await VerifyHashAsync(partialPath, model.Sha256, cancellationToken).ConfigureAwait(false);
                    if (!ok)
                    {
                        Logger.Error("SHA256 mismatch for {Id} — deleting partial", model.Id);
                        // Deleting the partial on a mismatch makes the next attempt start from
                        // byte 0 instead of resuming corrupt data.
                        try { File.Delete(partialPath); } catch { }
                        throw new IOException($"Downloaded file failed integrity check for model {model.Id}");
                    }
                }

                // File.Move throws if the destination exists, so any file that appeared at the
                // final path since the first check is removed first.
                if (File.Exists(finalPath))
                {
                    File.Delete(finalPath);
                }

                File.Move(partialPath, finalPath);
                Logger.Info("Model {Id} downloaded and verified ({Path})", model.Id, finalPath);
                Report(progress, model, model.SizeBytes, model.SizeBytes, DownloadState.Completed);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the request, the stream copy or the hashing all land here;
                // the partial stays on disk so the next call can resume.
                Logger.Info("Download cancelled for {Id}; partial preserved at {Path}", model.Id, partialPath);
                // The reported byte count is the offset at which this attempt started, not the
                // number of bytes written during it.
                Report(progress, model, resumeFrom, model.SizeBytes, DownloadState.Cancelled);
                throw;
            }
            catch (Exception ex)
            {
                // Catches the IOExceptions thrown above and any other failure, reports Failed with
                // the message, then rethrows to the caller.
                Logger.Warn(ex, "Download failed for {Id}", model.Id);
                ReportError(progress, model, ex.Message);
                throw;
            }
        }

        private async Task StreamToPartialAsync(
            HttpResponseMessage response,
            string partialPath,
            ModelInfo model,
            long totalBytes,
            long initialOffset,
            IProgress<DownloadProgress> progress,
            CancellationToken cancellationToken)
        {
            using (var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var fileStream = new FileStream(partialPath, initialOffset > 0 ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
            {
                var buffer = new byte[BufferSize];
                // The counter starts at the resume offset, so every report shows the absolute
                // position in the whole file.
                long bytesDownloaded = initialOffset;
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                var lastReportedBytes = bytesDownloaded;
                var lastReportTime = stopwatch.Elapsed;

                int read;
                while ((read = await responseStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                    bytesDownloaded += read;

                    var elapsed = stopwatch.Elapsed - lastReportTime;
                    if (elapsed >= ProgressInterval)
                    {
                        // The rate is computed over the last interval only; for example, 8,000,000
                        // bytes in 0.1 s gives 80,000,000 bytes/s. The Math.Max floor keeps the
                        // divisor positive.
                        var bytesPerSec = (bytesDownloaded - lastReportedBytes) / Math.Max(elapsed.TotalSeconds, 0.001);
                        // The remaining bytes divided by that rate give the estimate; for example,
                        // 400,000,000 bytes left at 80,000,000 bytes/s gives 5 seconds.
                        TimeSpan? etr = bytesPerSec > 0
                            ? TimeSpan.FromSeconds((totalBytes - bytesDownloaded) / bytesPerSec)
                            : null;

                        progress?.Report(new DownloadProgress
                        {
                            ModelId = model.Id,
                            BytesDownloaded = bytesDownloaded,
                            TotalBytes = totalBytes,
                            State = DownloadState.Downloading,
                            BytesPerSecond = bytesPerSec,
                            EstimatedTimeRemaining = etr,
                        });

                        lastReportedBytes = bytesDownloaded;
                        lastReportTime = stopwatch.Elapsed;
                    }
                }

                // The final report after the loop gives the sink the last byte count even when the
                // last chunk arrived within the throttle interval.
                progress?.Report(new DownloadProgress
                {
                    ModelId = model.Id,
                    BytesDownloaded = bytesDownloaded,
                    TotalBytes = totalBytes,
                    State = DownloadState.Downloading,
                });
            }
        }

        private static Task<bool> VerifyHashAsync(string filePath, string expectedSha256, CancellationToken cancellationToken)
        {
            // Hashing runs on the thread pool because the file is read synchronously.
            return Task.Run(() =>
            {
                using (var sha = SHA256.Create())
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: false))
                {
                    var buffer = new byte[BufferSize];
                    int read;
                    while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // The token is checked once per 80 KB block, so a cancel stops the hashing
                        // of a large file quickly.
                        cancellationToken.ThrowIfCancellationRequested();
                        sha.TransformBlock(buffer, 0, read, null, 0);
                    }
                    // An empty final block finishes the hash so that sha.Hash becomes available.
                    sha.TransformFinalBlock(buffer, 0, 0);
                    // The digest becomes lowercase hex without separators; for example, the bytes
                    // AB 01 become "ab01".
                    var hash = BitConverter.ToString(sha.Hash).Replace("-", string.Empty).ToLowerInvariant();
                    // The expected value is trimmed and lowercased, so uppercase hashes or hashes
                    // with surrounding spaces from the catalog still match.
                    return string.Equals(hash, expectedSha256.Trim().ToLowerInvariant(), StringComparison.Ordinal);
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Passing a null sink is allowed; every helper uses a null-conditional call.
        /// </summary>
        private static void Report(IProgress<DownloadProgress> progress, ModelInfo model, long bytes, long total, DownloadState state)
        {
            progress?.Report(new DownloadProgress
            {
                ModelId = model.Id,
                BytesDownloaded = bytes,
                TotalBytes = total,
                State = state,
            });
        }

        /// <summary>
        /// Failure reports carry only the id, the state and the message; byte counts are left at
        /// their defaults.
        /// </summary>
        private static void ReportError(IProgress<DownloadProgress> progress, ModelInfo model, string message)
        {
            progress?.Report(new DownloadProgress
            {
                ModelId = model.Id,
                State = DownloadState.Failed,
                ErrorMessage = message,
            });
        }
    }
}
