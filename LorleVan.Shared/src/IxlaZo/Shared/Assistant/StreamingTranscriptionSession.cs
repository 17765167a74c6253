using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace IxlaZo.Shared.Assistant
{
    /// <summary>
    /// One dictation: cuts the source's PCM into segments at pauses in speech (a simple energy
    /// threshold), transcribes them one after another and raises each text as it arrives.
    /// Silence alone is never sent; audio past MaxSessionDuration is ignored.
    /// </summary>
    public sealed class StreamingTranscriptionSession : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // RMS of 16-bit samples below which a frame counts as silence (about -36 dBFS).
        private const double SilenceRms = 500;
        private static readonly TimeSpan PauseLength = TimeSpan.FromMilliseconds(700);
        // Whisper works on 30-second windows; longer speech without a pause is cut before that.
        private static readonly TimeSpan MaxSegmentLength = TimeSpan.FromSeconds(25);

        private readonly IAudioSource _source;
        private readonly ISegmentTranscriber _transcriber;
        private readonly int _bytesPerSecond;
        private readonly long _maxBytes;
        private readonly object _gate = new object();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly StringBuilder _text = new StringBuilder();

        private MemoryStream _segment = new MemoryStream();
        private bool _segmentHasSpeech;
        private long _trailingSilenceBytes;
        private long _totalBytes;
        private Task _pending = Task.CompletedTask;

        /// <summary>Text of one segment, raised on a worker thread in speaking order.</summary>
        public event EventHandler<string> TextAvailable;

        /// <summary>The source failed, or a segment could not be transcribed (Failure = Transcription).</summary>
        public event EventHandler<AudioSourceFailedEventArgs> Failed;

        public StreamingTranscriptionSession(IAudioSource source, ISegmentTranscriber transcriber, StreamingTranscriptionOptions options)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            _transcriber = transcriber ?? throw new ArgumentNullException(nameof(transcriber));
            options = options ?? new StreamingTranscriptionOptions();
            _bytesPerSecond = options.SampleRate * options.Channels * 2;
            _maxBytes = (long)(options.MaxSessionDuration.TotalSeconds * _bytesPerSecond);
            _source.FrameAvailable += OnFrame;
            _source.Failed += OnSourceFailed;
        }

        /// <summary>All text transcribed so far, segments joined by spaces.</summary>
        public string Text
        {
            get { lock (_text) return _text.ToString(); }
        }

        /// <summary>Starts capture; throws LocalTranscriptionException when the source cannot start.</summary>
        public void Start() => _source.Start();

        /// <summary>Stops capture, transcribes the last segment and returns the whole text.</summary>
        public async Task<string> StopAsync()
        {
            await _source.StopAsync().ConfigureAwait(false);
            Task pending;
            lock (_gate)
            {
                Commit();
                pending = _pending;
            }
            await pending.ConfigureAwait(false);
            return Text;
        }

        private void OnFrame(object sender, PcmFrameEventArgs e)
        {
            lock (_gate)
            {
                if (_totalBytes >= _maxBytes)
                    return;
                var count = (int)Math.Min(e.Count - e.Count % 2, _maxBytes - _totalBytes);
                _totalBytes += count;
                _segment.Write(e.Buffer, 0, count);

                if (Rms(e.Buffer, count) >= SilenceRms)
                {
                    _segmentHasSpeech = true;
                    _trailingSilenceBytes = 0;
                }
                else
                    _trailingSilenceBytes += count;

                var pause = _trailingSilenceBytes >= PauseLength.TotalSeconds * _bytesPerSecond;
                if (_segmentHasSpeech && (pause || _segment.Length >= MaxSegmentLength.TotalSeconds * _bytesPerSecond))
                    Commit();
                else if (!_segmentHasSpeech && pause)
                    ResetSegment(); // nothing said yet: drop the silence
            }
        }

        /// <summary>Queues the current segment behind the earlier ones. Called under _gate.</summary>
        private void Commit()
        {
            if (!_segmentHasSpeech)
            {
                ResetSegment();
                return;
            }
            var pcm = _segment.ToArray();
            ResetSegment();
            var token = _cts.Token;
            _pending = _pending.ContinueWith(_ => TranscribeAsync(pcm, token), TaskScheduler.Default).Unwrap();
        }

        private async Task TranscribeAsync(byte[] pcm, CancellationToken token)
        {
            try
            {
                var text = (await _transcriber.TranscribeAsync(pcm, pcm.Length, token).ConfigureAwait(false))?.Trim();
                if (string.IsNullOrEmpty(text))
                    return;
                lock (_text)
                    _text.Append(_text.Length > 0 ? " " : "").Append(text);
                TextAvailable?.Invoke(this, text);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "A dictation segment could not be transcribed");
                Failed?.Invoke(this, new AudioSourceFailedEventArgs(LocalTranscriptionFailure.Transcription));
            }
        }

        private void ResetSegment()
        {
            _segment = new MemoryStream();
            _segmentHasSpeech = false;
            _trailingSilenceBytes = 0;
        }

        private static double Rms(byte[] buffer, int count)
        {
            if (count < 2)
                return 0;
            double sum = 0;
            for (var i = 0; i + 1 < count; i += 2)
            {
                double s = (short)(buffer[i] | buffer[i + 1] << 8);
                sum += s * s;
            }
            return Math.Sqrt(sum / (count / 2));
        }

        private void OnSourceFailed(object sender, AudioSourceFailedEventArgs e) => Failed?.Invoke(this, e);

        public void Dispose()
        {
            _cts.Cancel();
            _source.FrameAvailable -= OnFrame;
            _source.Failed -= OnSourceFailed;
            _source.Dispose();
        }
    }
}
