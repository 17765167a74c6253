using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using LorleVan.Shared.Models;

namespace LorleVan.Shared.ContextLibrary
{
    /// <summary>
    /// User-facing transfer progress for a context model upload. Percent is capped at 100.
    /// </summary>
    public sealed class ContextTransferProgress
    {
        /// <summary>Source model currently being transferred. May be empty.</summary>
        public string ModelName { get; set; }
        /// <summary>Bytes accepted by the service (resume-aware, so this may start above zero).</summary>
        public long SentBytes { get; set; }
        /// <summary>Total bytes in the manifest, independent of how many are already accepted.</summary>
        public long TotalBytes { get; set; }
        /// <summary>Count of accepted service tiles.</summary>
        public int AcceptedTiles { get; set; }
        /// <summary>Total manifest tiles.</summary>
        public int TotalTiles { get; set; }
        /// <summary>Measured session throughput. New bytes are compared with SentBytes at session start, so resume bytes do not inflate speed.</summary>
        public double BytesPerSecond { get; set; }
        /// <summary>
        /// An empty manifest reports 100 percent rather than dividing by zero.
        /// </summary>
        public double Percent => TotalBytes == 0 ? 100 : Math.Min(100, SentBytes * 100.0 / TotalBytes);
        public string Summary => (string.IsNullOrWhiteSpace(ModelName) ? "" : ModelName + " · ")
            + (SentBytes / 1048576.0).ToString("N1") + " / " + (TotalBytes / 1048576.0).ToString("N1") + " MB transferred · "
            + AcceptedTiles + " / " + TotalTiles + " tiles accepted"
            + (BytesPerSecond > 0 ? " · " + (BytesPerSecond / 1048576.0).ToString("N1") + " MB/s" : "");
    }

    public static class ContextTileTransfer
    {
        /// <summary>Uploads tiles not yet accepted, up to three requests at once, and recomputes aggregate progress and session speed after each progress callback and each completed tile. The report delegate is invoked on the transfer task, not the Navisworks UI thread.</summary>
        public static async Task RunAsync(IReadOnlyList<ContextManifestTile> tiles,
            IEnumerable<string> acceptedKeys,
            Func<ContextManifestTile, Action<long>, CancellationToken, Task> upload,
            Action<ContextTransferProgress> report,
            CancellationToken ct,
            int concurrency = 3)
        {
            // Values outside 1 to 3 throw, so callers can never run more than three uploads at
            // once.
            if (concurrency < 1 || concurrency > 3) throw new ArgumentOutOfRangeException("concurrency");
            var accepted = new HashSet<string>(acceptedKeys ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            // Already-accepted tiles count as fully sent from the start. With 10 tiles of 1 MB and
            // 4 accepted, progress opens at 4 MB of 10 MB. ToDictionary throws if two tiles share
            // a key.
            var sent = tiles.ToDictionary(t => t.Key, t => accepted.Contains(t.Key) ? t.Bytes : 0L);

            var initialBytes = sent.Values.Sum();
            var totalBytes = tiles.Sum(t => t.Bytes);
            var sync = new object(); var clock = Stopwatch.StartNew();
            var remaining = tiles.Where(t => !accepted.Contains(t.Key)).ToList();
            Action recompute = () => { var s = sent.Values.Sum();
                if (report != null) report(new ContextTransferProgress { SentBytes = s, TotalBytes = totalBytes,
                    AcceptedTiles = tiles.Count(t => accepted.Contains(t.Key)), TotalTiles = tiles.Count,
                    BytesPerSecond = clock.Elapsed.TotalSeconds > .2 ? Math.Max(0, s - initialBytes) / clock.Elapsed.TotalSeconds : 0 });
            };
            recompute();
            using (var stop = CancellationTokenSource.CreateLinkedTokenSource(ct))
            using (var gate = new SemaphoreSlim(concurrency))
            {
                await Task.WhenAll(remaining.Select(async tile =>
                {
                    // Checking again after the gate opens stops queued tiles from starting once a
                    // sibling has failed and cancelled the shared token.
                    await gate.WaitAsync(stop.Token); try { stop.Token.ThrowIfCancellationRequested(); await upload(tile,
                            bytes =>
                            { lock (sync) { sent[tile.Key] = Math.Max(0, Math.Min(tile.Bytes, bytes)); recompute(); } },
                            stop.Token);
                        lock (sync) { sent[tile.Key] = tile.Bytes; accepted.Add(tile.Key); recompute(); }
                    } catch { stop.Cancel(); throw; } finally { gate.Release(); }
                }).ToList());
                // Rethrows when the caller cancelled even if every upload finished, so
                // cancellation is never reported as success.
                ct.ThrowIfCancellationRequested();
            }
        }
    }
}
