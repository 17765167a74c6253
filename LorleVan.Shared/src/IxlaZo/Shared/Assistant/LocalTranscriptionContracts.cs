using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxlaZo.Shared.Assistant
{
    /// <summary>A local speech-to-text engine; each dictation is one session.</summary>
    public interface ILocalSpeechService : IDisposable
    {
        /// <summary>Prepares the engine (model, server) and returns a session that is not started yet.</summary>
        Task<StreamingTranscriptionSession> StartSessionAsync(IProgress<LocalTranscriptionProgress> progress, string language, CancellationToken cancellationToken);
    }

    /// <summary>Delivers 16-bit PCM frames in the session's format.</summary>
    public interface IAudioSource : IDisposable
    {
        event EventHandler<PcmFrameEventArgs> FrameAvailable;
        event EventHandler<AudioSourceFailedEventArgs> Failed;
        void Start();
        /// <summary>Stops capture; every frame recorded so far has been raised when the task ends.</summary>
        Task StopAsync();
    }

    /// <summary>Turns one committed segment of 16-bit PCM into text.</summary>
    public interface ISegmentTranscriber
    {
        Task<string> TranscribeAsync(byte[] pcm16, int count, CancellationToken cancellationToken);
    }

    /// <summary>The buffer may be reused by the source after the handler returns: copy what you keep.</summary>
    public sealed class PcmFrameEventArgs : EventArgs
    {
        public PcmFrameEventArgs(byte[] buffer, int count)
        {
            Buffer = buffer;
            Count = count;
        }

        public byte[] Buffer { get; }
        public int Count { get; }
    }

    public sealed class AudioSourceFailedEventArgs : EventArgs
    {
        public AudioSourceFailedEventArgs(LocalTranscriptionFailure failure)
        {
            Failure = failure;
        }

        public LocalTranscriptionFailure Failure { get; }
    }

    public enum LocalTranscriptionFailure
    {
        /// <summary>The OS refused microphone access.</summary>
        AccessDenied,
        /// <summary>The device could not be opened or failed while recording.</summary>
        Capture,
        /// <summary>A segment could not be transcribed.</summary>
        Transcription
    }

    public class LocalTranscriptionException : Exception
    {
        public LocalTranscriptionException(LocalTranscriptionFailure failure, string message, Exception innerException = null)
            : base(message, innerException)
        {
            Failure = failure;
        }

        public LocalTranscriptionFailure Failure { get; }
    }

    public enum LocalTranscriptionStage
    {
        StartingSidecar,
        DownloadingModel,
        LoadingModel
    }

    public sealed class LocalTranscriptionProgress
    {
        public LocalTranscriptionProgress(LocalTranscriptionStage stage, int? percent)
        {
            Stage = stage;
            Percent = percent;
        }

        public LocalTranscriptionStage Stage { get; }
        /// <summary>0–100 when known (model download), else null.</summary>
        public int? Percent { get; }
    }

    public sealed class StreamingTranscriptionOptions
    {
        public int SampleRate { get; set; } = 16000;
        public int Channels { get; set; } = 1;
        /// <summary>Audio past this length is not transcribed.</summary>
        public TimeSpan MaxSessionDuration { get; set; } = TimeSpan.FromMinutes(3);
    }
}
