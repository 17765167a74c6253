/*
 * Starts a transcription session by making sure the whisper sidecar is running, then wiring a
 * microphone source and a segment transcriber bound to that sidecar into a
 * StreamingTranscriptionSession. One HttpClient and one sidecar manager serve every session this
 * service creates. Dispose releases both, but releases the client only when this service created
 * it.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using IxlaZo.Shared.Assistant;
using NLog;

namespace LorleVan.LocalAi.Transcription
{
   /// <summary>
   /// The concrete Whisper engine: microphone capture
   /// (<see cref="MicrophoneAudioSource"/>), the voice-activity/chunking
   /// session (StreamingTranscriptionSession), and whisper.cpp's
   /// whisper-server.exe owned by this type. No NAudio type escapes it.
   /// </summary>
   public sealed class WhisperSpeechService : ILocalSpeechService
   {
      private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

      private readonly LocalTranscriptionOptions _options;
      private readonly HttpClient _httpClient;
      private readonly bool _ownsHttpClient;
      private readonly WhisperSidecarManager _sidecar;
      private bool _disposed;

      public WhisperSpeechService(LocalTranscriptionOptions options = null, HttpClient httpClient = null)
      {
         _options = options ?? new LocalTranscriptionOptions();
         // An injected HttpClient belongs to the caller and is left undisposed.
         _ownsHttpClient = httpClient == null;
         _httpClient = httpClient ?? new HttpClient
         {
            Timeout = Timeout.InfiniteTimeSpan
         };
         _sidecar = new WhisperSidecarManager(_options);
      }

      public async Task<StreamingTranscriptionSession> StartSessionAsync(IProgress<LocalTranscriptionProgress> progress, string language, CancellationToken cancellationToken)
      {
         if (_disposed)
            throw new ObjectDisposedException("WhisperSpeechService");

         if (progress != null)
            progress.Report(new LocalTranscriptionProgress(LocalTranscriptionStage.StartingSidecar, null));

         var baseUrl = await _sidecar.EnsureRunningAsync(progress, cancellationToken).ConfigureAwait(false);

         // A blank per-session language falls back to the configured one; if that is blank too,
         // the transcriber uses "auto".
         var resolvedLanguage = string.IsNullOrWhiteSpace(language) ? _options.Language : language;
         var transcriber = new WhisperSegmentTranscriber(baseUrl, _httpClient, _options, _sidecar, resolvedLanguage);
         var source = new MicrophoneAudioSource(_options.SampleRate, _options.Channels);

         var sessionOptions = new StreamingTranscriptionOptions
         {
            SampleRate = _options.SampleRate,
            Channels = _options.Channels,
            MaxSessionDuration = _options.MaxRecordingDuration
         };

         return new StreamingTranscriptionSession(source, transcriber, sessionOptions);
      }

      public void Dispose()
      {
         if (_disposed)
            return;

         _disposed = true;

         if (_ownsHttpClient)
            _httpClient.Dispose();

         _sidecar.Dispose();
      }
   }
}
