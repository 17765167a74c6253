using System;
using System.IO;
using LorleVan.LocalAi.Storage;

namespace LorleVan.LocalAi.Transcription
{
    /// <summary>
    /// Configuration for the local whisper.cpp–backed speech-to-text service.
    ///
    /// Defaults:
    ///   • ggml-base.bin BASE model (~150 MB).
    ///   • whisper-server.exe HTTP server.
    ///   • 16 kHz mono PCM, 3-minute cap per dictation.
    ///   • 5-min request timeout, 10-min idle timeout.
    /// </summary>
    public sealed class LocalTranscriptionOptions
    {
        /// <summary>Model filename within the local models folder.</summary>
        public const string ModelFileName = "ggml-base.bin";

        /// <summary>HuggingFace download URL, pinned to an exact revision and verified against
        /// <see cref="ModelSha256"/> after download. Repinning the revision requires
        /// recomputing the SHA.</summary>
        public const string ModelUrl =
            "https://huggingface.co/ggerganov/whisper.cpp/resolve/" +
            "5359861c739e955e79d9a303bcbc70fb988958b1/" +
            "ggml-base.bin";

        /// <summary>SHA-256 of the pinned ggml-base.bin file. Verified after download.</summary>
        public const string ModelSha256 = "60ed5bc3dd14eea856493d334349b405782ddcaf0028d4b5df4088345fba2efe";

        /// <summary>Expected file size in bytes (sanity check, not security — the SHA is the security check).</summary>
        public const long ModelSizeBytes = 147_951_465L;

        /// <summary>
        /// Explicit override for the whisper-server executable path. Null → resolved by
        /// <see cref="ResolvedWhisperExecutablePath"/>.
        /// </summary>
        public string WhisperExecutablePath { get; set; }

        /// <summary>
        /// Override for the on-disk model path. Null → derive from
        /// <see cref="LocalAppData.Models"/> + <see cref="ModelFileName"/>.
        /// </summary>
        public string ModelPath { get; set; }

        /// <summary>
        /// Resolves the on-disk whisper-server.exe path: explicit override first, then the
        /// sidecar/whisper folder two levels above the assembly, then the lib/sidecar/whisper
        /// folder next to the assembly.
        /// </summary>
        public string ResolvedWhisperExecutablePath
        {
            get
            {
                // Only a non-whitespace override counts; blank strings fall through to the search.
                if (!string.IsNullOrWhiteSpace(WhisperExecutablePath))
                    return WhisperExecutablePath;

                var assemblyDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // With no assembly location, a bare file name is returned, left to whatever the
                // launcher does with an unqualified name.
                if (string.IsNullOrEmpty(assemblyDir))
                    return "whisper-server.exe";

                // Dev-build sibling — sidecar/whisper/ two levels above the assembly.
                var installRoot = Path.GetDirectoryName(Path.GetDirectoryName(assemblyDir));
                if (!string.IsNullOrEmpty(installRoot))
                {
                    var devCandidate = Path.Combine(installRoot, "sidecar", "whisper", "whisper-server.exe");
                    if (File.Exists(devCandidate)) return devCandidate;
                }

                // Last resort — the lib/ folder next to the assembly.
                return Path.Combine(assemblyDir, "lib", "sidecar", "whisper", "whisper-server.exe");
            }
        }

        /// <summary>
        /// Resolves the on-disk model path. Defaults to the local models folder
        /// (via LocalAppData, ensuring the directory exists).
        /// </summary>
        public string ResolvedModelPath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ModelPath)) return ModelPath;
                // Creates the data folders as a side effect of reading this property.
                LocalAppData.EnsureExists();
                return Path.Combine(LocalAppData.Models, ModelFileName);
            }
        }

        /// <summary>
        /// PCM sample rate the recorder produces. 16 kHz is what whisper models expect.
        /// </summary>
        public int SampleRate { get; set; } = 16000;

        /// <summary>Mono audio.</summary>
        public int Channels { get; set; } = 1;

        /// <summary>Maximum length of a single dictation.</summary>
        public TimeSpan MaxRecordingDuration { get; set; } = TimeSpan.FromMinutes(3);

        /// <summary>Per-request HTTP timeout. Generous so cold load + first inference doesn't false-fail.</summary>
        public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>How long to wait for whisper-server to come up. Allows one minute for slow disks.</summary>
        public TimeSpan ServerStartupTimeout { get; set; } = TimeSpan.FromMinutes(1);

        /// <summary>How long the persistent whisper-server stays warm after the last request.</summary>
        public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromMinutes(10);

        /// <summary>Inference language. "auto" lets whisper detect per-utterance.</summary>
        public string Language { get; set; } = "auto";

        /// <summary>
        /// HTTP path on whisper-server for inference requests. Configurable in case a
        /// whisper.cpp update changes which path the prebuilt binary exposes.
        /// </summary>
        public string InferencePath { get; set; } = "/inference";
    }
}
