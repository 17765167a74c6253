/*
 * Data shapes exchanged with the server's context-model library, serialized by Newtonsoft.Json
 * under the JSON names on each property, plus a request body that writes a byte array with
 * progress. A reservation carries the frame, tiles and the asset and usage revisions seen at
 * review, and the upload state returned for reserve, status and finalize lists the tile keys the
 * server already holds. UploadProgressContent sends its array in fixed chunks and reports the
 * running byte total after each one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LorleVan.Shared.Models;
using Newtonsoft.Json;

namespace LorleVan.Shared.ContextLibrary
{
    /// <summary>What the server's shared context-model library supports (context-models/capabilities).</summary>
    public sealed class ContextLibraryCapabilities
    {
        [JsonProperty("protocolVersion")] public int ProtocolVersion { get; set; }
        [JsonProperty("libraryEnabled")] public bool LibraryEnabled { get; set; }
        [JsonProperty("canPublishNative")] public bool CanPublishNative { get; set; }
        [JsonProperty("maxTileBytes")] public long MaxTileBytes { get; set; }
        [JsonProperty("maxTotalBytes")] public long MaxTotalBytes { get; set; }
    }

    /// <summary>A context model in the organization's library (context-models).</summary>
    public sealed class ContextLibraryAsset
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("projectId")] public string ProjectId { get; set; }
        [JsonProperty("fingerprint")] public string Fingerprint { get; set; }
        [JsonProperty("sourceBinding")] public string SourceBinding { get; set; }
        [JsonProperty("ownedByOrganization")] public bool OwnedByOrganization { get; set; }
        [JsonProperty("activeVersion")] public int? ActiveVersion { get; set; }
    }

    /// <summary>Where a library asset is used (context-models/{id}/usage).</summary>
    public sealed class ContextLibraryUsage
    {
        [JsonProperty("assetRevision")] public long AssetRevision { get; set; }
        [JsonProperty("usageRevision")] public long UsageRevision { get; set; }
        /// <summary>
        /// An instance built in code starts with an empty list rather than null.
        /// </summary>
        [JsonProperty("clashSets")] public List<ContextLibraryUsageSet> ClashSets { get; set; } = new List<ContextLibraryUsageSet>();
    }

    /// <summary>A request to upload a native context model (context-models/native/reserve).</summary>
    public sealed class NativeContextReservation
    {
        [JsonProperty("requestId")] public string RequestId { get; set; }
        [JsonProperty("assetId")] public string AssetId { get; set; }
        [JsonProperty("projectId")] public string ProjectId { get; set; }
        [JsonProperty("ownerScope")] public string OwnerScope { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("sourceBinding")] public string SourceBinding { get; set; }
        [JsonProperty("fingerprint")] public string Fingerprint { get; set; }
        /// <summary>
        /// These stay null when review had no usage, because the planner copies them from
        /// usage?.AssetRevision and usage?.UsageRevision.
        /// </summary>
        [JsonProperty("reviewedAssetRevision")] public long? ReviewedAssetRevision { get; set; }
        [JsonProperty("reviewedUsageRevision")] public long? ReviewedUsageRevision { get; set; }
        [JsonProperty("frame")] public NativeContextFrame Frame { get; set; }
        /// <summary>
        /// Starts empty rather than null when built in code.
        /// </summary>
        [JsonProperty("tiles")] public List<ContextManifestTile> Tiles { get; set; } = new List<ContextManifestTile>();
    }

    /// <summary>The server's view of one native upload (reserve, status, finalize).</summary>
    public sealed class NativeContextUploadState
    {
        [JsonProperty("assetId")] public string AssetId { get; set; }
        [JsonProperty("version")] public int Version { get; set; }
        [JsonProperty("requestId")] public string RequestId { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("locationStatus")] public string LocationStatus { get; set; }
        /// <summary>
        /// Starts empty rather than null when built in code.
        /// </summary>
        [JsonProperty("uploadedTileKeys")] public List<string> UploadedTileKeys { get; set; } = new List<string>();
    }

    /// <summary>Request content that reports how many bytes have been written as it is sent.</summary>
    public sealed class UploadProgressContent : HttpContent
    {
        /// <summary>
        /// 64 KiB is 65,536 bytes; a 150,000-byte array goes out as 65,536, 65,536 and 18,928
        /// bytes, with progress reported as 65,536, 131,072 and 150,000.
        /// </summary>
        private const int ChunkSize = 64 * 1024;
        private readonly byte[] _bytes;
        private readonly Action<long> _progress;
        private readonly CancellationToken _ct;

        public UploadProgressContent(byte[] bytes, Action<long> progress, CancellationToken ct)
        {
            // A null array becomes empty, so nothing is written, progress is never reported and
            // the computed length is 0.
            _bytes = bytes ?? new byte[0];
            _progress = progress;
            _ct = ct;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            for (int sent = 0; sent < _bytes.Length;)
            {
                int count = Math.Min(ChunkSize, _bytes.Length - sent);
                // The token captured at construction cancels every chunk write, whichever send
                // serializes this content.
                await stream.WriteAsync(_bytes, sent, count, _ct).ConfigureAwait(false);
                sent += count;
                // Progress receives the cumulative count sent so far, not the size of the chunk
                // just written.
                _progress?.Invoke(sent);
            }
        }

        /// <summary>
        /// The length is always known from the array, so HttpClient can send a Content-Length
        /// header instead of a chunked body.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = _bytes.Length;
            return true;
        }
    }
}
