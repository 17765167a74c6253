using System;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NLog;

namespace LorleVan.LocalAi.Transcription
{
   /// <summary>PCM extracted from the recorder's reused native buffer.</summary>
   public sealed class PcmSegmentEventArgs : EventArgs
   {
      public byte[] Buffer { get; private set; }
      public int Count { get; private set; }

      public PcmSegmentEventArgs(byte[] buffer, int count)
      {
         Buffer = buffer;
         Count = count;
      }
   }

   /// <summary>
   /// Shared microphone capture: native device format → mono →
   /// WDL resampling → 16-bit PCM, next to the NAudio types so they never
   /// leak into the runtime.
   ///
   /// Event contract: <see cref="PcmAvailable"/> fires on a NAudio worker
   /// thread, per converted chunk. The args' buffer is reused for the next
   /// chunk, and <see cref="Completion"/> may settle while chunks are still
   /// in flight — the consumer owns marshalling, copying and the final drain.
   /// </summary>
   public sealed class MicrophonePcmRecorder : IDisposable
   {
      private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

      private const int ReadBufferBytes = 16 * 1024;

      private readonly WaveFormat _targetFormat;
      private readonly object _gate = new object();
      private readonly byte[] _readBuffer = new byte[ReadBufferBytes];

      private WasapiCapture _capture;
      private BufferedWaveProvider _captured;
      private IWaveProvider _converted;
      private TaskCompletionSource<bool> _stopped;
      private bool _disposed;

      public event EventHandler<PcmSegmentEventArgs> PcmAvailable;

      /// <summary>The output format every <see cref="PcmSegmentEventArgs"/> is in.</summary>
      public WaveFormat TargetFormat { get { return _targetFormat; } }

      /// <summary>Converted bytes produced across the recorder's lifetime; valid once settled.</summary>
      public long BytesRecorded { get; private set; }

      /// <summary>
      /// Settles when the device has stopped.
      /// Faults if recording dies with an exception (the unplug path).
      /// Capture is "ended" when this settles — never when Stop is called.
      /// </summary>
      public Task Completion
      {
         // Before the first Start there is nothing to wait for, so an already completed task is
         // returned.
         get { lock (_gate) return _stopped != null ? _stopped.Task : Task.FromResult(true); }
      }

      public MicrophonePcmRecorder(int sampleRate = 16000, int channels = 1)
      {
         _targetFormat = new WaveFormat(sampleRate, 16, channels);
      }

      /// <summary>Opens the device with its preferred input format and starts capturing.</summary>
      public void Start()
      {
         ThrowIfDisposed();

         lock (_gate)
         {
            if (_capture != null)
               throw new InvalidOperationException("Recorder is already running.");

            // A fresh completion source per Start, so an earlier run's result never settles a
            // later wait.
            _stopped = new TaskCompletionSource<bool>();
            BytesRecorded = 0;

            var capture = new WasapiCapture();
            try
            {
               // ReadFully is false so Read returns only what was captured instead of padding with
               // silence; ten seconds bounds the backlog held between callbacks.
               _captured = new BufferedWaveProvider(capture.WaveFormat) { ReadFully = false, BufferDuration = TimeSpan.FromSeconds(10) };
               _converted = BuildConversionChain(_captured, _targetFormat);

               capture.DataAvailable += OnDataAvailable;
               capture.RecordingStopped += OnRecordingStopped;
               capture.StartRecording();

               // Assigned only after StartRecording succeeds, so a failed start leaves the
               // recorder idle and Start can be retried.
               _capture = capture;
               Logger.Info("Microphone open: device format {In} → target {Out}",
                  capture.WaveFormat, _targetFormat);
            }
            catch
            {
               capture.DataAvailable -= OnDataAvailable;
               capture.RecordingStopped -= OnRecordingStopped;
               try { capture.Dispose(); } catch { /* best effort */ }
               _captured = null;
               _converted = null;
               // Cleared so Completion reports an already finished task instead of one that would
               // never settle.
               _stopped = null;
               throw;
            }
         }
      }

      /// <summary>
      /// Stops capture; <see cref="Completion"/> settles once the
      /// RecordingStopped handler has run.
      /// Completion can settle while OnDataAvailable chunks are in flight.
      /// </summary>
      public Task StopAsync()
      {
         WasapiCapture capture;
         Task completion;

         lock (_gate)
         {
            capture = _capture;
            // Read under the lock together with the capture, so both belong to the same run.
            completion = _stopped != null ? _stopped.Task : Task.FromResult(true);
         }

         if (capture == null)
            return completion;

         try
         {
            // Not awaited here: the device thread raises RecordingStopped, which settles the
            // returned task.
            capture.StopRecording();
         }
         catch (Exception e)
         {
            Logger.Debug(e, "StopRecording threw; the RecordingStopped handler still settles the wait");
         }

         return completion;
      }

      private static IWaveProvider BuildConversionChain(IWaveProvider source, WaveFormat target)
      {
         ISampleProvider stage = source.ToSampleProvider();

         // Only the channel count is checked against the target; any other output width throws.
         if (stage.WaveFormat.Channels != target.Channels)
         {
            if (target.Channels != 1)
               throw new NotSupportedException("Only mono output is supported.");

            // Stereo uses NAudio's downmixer; any other layout is averaged.
            ISampleProvider mono = stage.WaveFormat.Channels == 2
               ? (ISampleProvider)new StereoToMonoSampleProvider(stage)
               : new ChannelAverageSampleProvider(stage);

            stage = mono;
         }

         // Resampling runs after the downmix, so it processes one channel instead of several.
         if (stage.WaveFormat.SampleRate != target.SampleRate)
            stage = new WdlResamplingSampleProvider(stage, target.SampleRate);

         // Converts float samples to 16-bit PCM; the result matches TargetFormat, for example
         // 16000 Hz mono at 32000 bytes per second.
         return new SampleToWaveProvider16(stage);
      }

      private void OnDataAvailable(object sender, WaveInEventArgs e)
      {
         try
         {
            BufferedWaveProvider captured;
            IWaveProvider converted;

            lock (_gate)
            {
               captured = _captured;
               converted = _converted;
            }

            // Null after a stop; a late callback from the device is dropped.
            if (captured == null || converted == null)
               return;

            captured.AddSamples(e.Buffer, 0, e.BytesRecorded);

            int read;
            while ((read = converted.Read(_readBuffer, 0, _readBuffer.Length)) > 0)
            {
               // Updated only on the device thread, which is why it is read as final only after
               // Completion settles.
               BytesRecorded += read;

               var handler = PcmAvailable;
               if (handler != null)
                  handler(this, new PcmSegmentEventArgs(_readBuffer, read));

               // A short read means the conversion source is drained; the
               // device delivers again shortly, so don't spin on Read.
               if (read < _readBuffer.Length)
                  break;
            }
         }
         catch (Exception ex)
         {
            // Conversion failure mid-capture: end capture on the device
            // thread; the runtime observes the loss as an unplug.
            Logger.Error(ex, "Microphone conversion failed; stopping capture");
            try
            {
               // Stopping raises RecordingStopped, which settles Completion and ends the session
               // the same way an unplug does.
               if (_capture != null)
                  _capture.StopRecording();
            }
            catch { /* best effort */ }
         }
      }

      private void OnRecordingStopped(object sender, StoppedEventArgs e)
      {
         WasapiCapture capture;
         TaskCompletionSource<bool> stopped;

         lock (_gate)
         {
            capture = _capture;
            stopped = _stopped;
            // Clearing all three under the lock makes any in-flight OnDataAvailable return early
            // on its next chunk.
            _capture = null;
            _captured = null;
            _converted = null;
         }

         if (capture != null)
         {
            capture.DataAvailable -= OnDataAvailable;
            capture.RecordingStopped -= OnRecordingStopped;
            try { capture.Dispose(); } catch { /* best effort */ }
         }

         if (stopped == null)
            return;

         // A device error faults Completion; a normal stop completes it with true.
         if (e != null && e.Exception != null)
            stopped.TrySetException(e.Exception);
         else
            stopped.TrySetResult(true);
      }

      private void ThrowIfDisposed()
      {
         if (_disposed)
            throw new ObjectDisposedException("MicrophonePcmRecorder");
      }

      public void Dispose()
      {
         if (_disposed)
            return;

         // Set first so a second Dispose, or a Start racing it, sees the flag.
         _disposed = true;

         // Not awaited: this may run on a NAudio worker thread, where
         // Completion settles.
         try { StopAsync(); } catch { /* best effort */ }

         WasapiCapture capture;
         TaskCompletionSource<bool> stopped;

         lock (_gate)
         {
            capture = _capture;
            stopped = _stopped;
            _capture = null;
            _captured = null;
            _converted = null;
         }

         if (capture == null)
            return;

         // Unsubscribed before Dispose so the device cannot call back into a disposed recorder.
         // Disposed outside the lock, since it waits for the device thread, which may need the lock.
         capture.DataAvailable -= OnDataAvailable;
         capture.RecordingStopped -= OnRecordingStopped;
         try { capture.Dispose(); } catch { /* best effort */ }

         // The RecordingStopped handler no longer runs for this capture, so Completion settles here.
         if (stopped != null)
            stopped.TrySetResult(true);
      }
   }

   /// <summary>
   /// Mixes any number of channels down to mono by averaging them.
   /// </summary>
   internal sealed class ChannelAverageSampleProvider : ISampleProvider
   {
      private readonly ISampleProvider _source;
      private readonly int _sourceChannels;
      private float[] _sourceBuffer;

      public ChannelAverageSampleProvider(ISampleProvider source)
      {
         _source = source;
         _sourceChannels = source.WaveFormat.Channels;
         WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
      }

      public WaveFormat WaveFormat { get; private set; }

      public int Read(float[] buffer, int offset, int count)
      {
         // One output sample needs one input sample per channel, for example 512 mono samples from
         // 6 channels needs 3072 floats.
         var needed = count * _sourceChannels;
         if (_sourceBuffer == null || _sourceBuffer.Length < needed)
            _sourceBuffer = new float[needed];

         // Integer division drops any trailing partial frame.
         var samplesRead = _source.Read(_sourceBuffer, 0, needed) / _sourceChannels;

         for (var i = 0; i < samplesRead; i++)
         {
            var sum = 0f;
            for (var channel = 0; channel < _sourceChannels; channel++)
               sum += _sourceBuffer[i * _sourceChannels + channel];

            buffer[offset + i] = sum / _sourceChannels;
         }

         return samplesRead;
      }
   }
}
