using System;
using System.Runtime.InteropServices;
using IxlaZo.Shared.Assistant;
using NLog;

namespace LorleVan.LocalAi.Transcription
{
   /// <summary>
   /// Bridges the microphone recorder to the host-independent <see cref="IAudioSource"/>
   /// contract. Tear-down contract: stop input, await the tail, dispose —
   /// exactly the order <see cref="StopAsync"/> implements.
   /// </summary>
   public sealed class MicrophoneAudioSource : IAudioSource
   {
      // HRESULT of ERROR_ACCESS_DENIED: WASAPI reports a revoked or denied
      // OS microphone consent this way. Match the code, not the message:
      // Marshal.GetHRForException renders it as "Access is denied.", which
      // a message match would miss on every non-English OS UI language.
      private const int AccessDeniedHResult = unchecked((int)0x80070005);

      private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

      private readonly MicrophonePcmRecorder _recorder;

      public event EventHandler<PcmFrameEventArgs> FrameAvailable;
      public event EventHandler<AudioSourceFailedEventArgs> Failed;

      public MicrophoneAudioSource(int sampleRate = 16000, int channels = 1)
      {
         _recorder = new MicrophonePcmRecorder(sampleRate, channels);
         _recorder.PcmAvailable += OnPcmAvailable;
      }

      public void Start()
      {
         try
         {
            _recorder.Start();
         }
         catch (COMException e) when (e.HResult == AccessDeniedHResult)
         {
            // Both access-denied paths map to the same failure kind so callers can prompt for
            // microphone consent instead of reporting a device fault.
            throw new LocalTranscriptionException(
               LocalTranscriptionFailure.AccessDenied,
               "Microphone access is denied.", e);
         }
         catch (UnauthorizedAccessException e)
         {
            throw new LocalTranscriptionException(
               LocalTranscriptionFailure.AccessDenied,
               "Microphone access is denied.", e);
         }
         catch (Exception e)
         {
            throw new LocalTranscriptionException(
               LocalTranscriptionFailure.Capture,
               "The microphone could not be opened.", e);
         }
      }

      public async System.Threading.Tasks.Task StopAsync()
      {
         try
         {
            // Completion faults when recording dies with an exception, so a device lost
            // mid-capture surfaces here rather than at Start.
            await _recorder.StopAsync().ConfigureAwait(false);
         }
         catch (Exception e)
         {
            // Deliberately not rethrown: subscribers learn of the loss
            // through the Failed event.
            Logger.Warn(e, "The microphone failed during capture");
            var failed = Failed;
            if (failed != null)
               failed(this, new AudioSourceFailedEventArgs(LocalTranscriptionFailure.Capture));
         }
      }

      private void OnPcmAvailable(object sender, PcmSegmentEventArgs e)
      {
         // Copied to a local so a handler removed on another thread between the null check and the
         // call cannot cause a null dereference.
         var handler = FrameAvailable;
         if (handler != null)
            handler(this, new PcmFrameEventArgs(e.Buffer, e.Count));
      }

      public void Dispose()
      {
         // Unsubscribed first so no frame reaches subscribers after disposal begins.
         _recorder.PcmAvailable -= OnPcmAvailable;
         _recorder.Dispose();
      }
   }
}
