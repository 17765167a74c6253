/*
 * Keeps one whisper-server process alive on demand. EnsureRunningAsync makes sure the model file
 * exists, downloading it when absent, launches the executable on a free loopback port, waits for
 * any HTTP answer and returns the base URL. An async semaphore serializes startup, while a plain
 * lock guards the process, port and last-use time. A 30-second timer compares the last use,
 * renewed by TouchIdle, with IdleTimeout and stops the process once it is exceeded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LorleVan.LocalAi.Models;
using LorleVan.LocalAi.Sidecar;
using IxlaZo.Shared.Assistant;
using NLog;

namespace LorleVan.LocalAi.Transcription
{
   /// <summary>
   /// Owns the whisper-server.exe process and the model file it serves.
   /// The sidecar is spawned lazily on the first transcription on a free
   /// loopback port, and stopped after the configured idle window.
   /// </summary>
   internal sealed class WhisperSidecarManager : IDisposable
   {
      private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

      private readonly LocalTranscriptionOptions _options;
      private readonly ModelDownloader _downloader;
      /// <summary>
      /// Held across the whole start sequence, including the download and the readiness wait;
      /// SemaphoreSlim allows awaiting inside it, which a lock does not.
      /// </summary>
      private readonly SemaphoreSlim _startGate = new SemaphoreSlim(1, 1);
      private readonly object _gate = new object();

      private Process _process;
      private int _port;
      private Timer _idleTimer;
      private DateTime _lastUseUtc;
      private bool _disposed;

      public WhisperSidecarManager(LocalTranscriptionOptions options, ModelDownloader downloader = null)
      {
         if (options == null)
            throw new ArgumentNullException("options");

         _options = options;
         _downloader = downloader ?? new ModelDownloader();
      }

      /// <summary>Base URL (http://127.0.0.1:port) of the running sidecar; null when stopped.</summary>
      public string BaseUrl
      {
         get
         {
            lock (_gate)
            {
               return _port > 0 ? "http://127.0.0.1:" + _port : null;
            }
         }
      }

      private bool IsRunning
      {
         get
         {
            lock (_gate)
            {
               try
               {
                  // HasExited throws InvalidOperationException when the Process object has no
                  // started process behind it; that case counts as not running.
                  return _process != null && !_process.HasExited && _port > 0;
               }
               catch (InvalidOperationException)
               {
                  return false;
               }
            }
         }
      }

      /// <summary>
      /// Ensures the model is on disk and the sidecar is serving it, then
      /// returns the base URL. Serialized, so concurrent callers cannot
      /// double-spawn.
      /// </summary>
      public async Task<string> EnsureRunningAsync(IProgress<LocalTranscriptionProgress> progress, CancellationToken cancellationToken)
      {
         ThrowIfDisposed();

         // Fast path without the semaphore; the check is repeated after acquiring it because
         // another caller may have finished a start while this one waited.
         if (IsRunning)
         {
            TouchIdle();
            return BaseUrl;
         }

         // If cancelled while waiting, WaitAsync throws before the try block, so Release is
         // skipped for a slot that was never taken.
         await _startGate.WaitAsync(cancellationToken).ConfigureAwait(false);

         try
         {
            ThrowIfDisposed();

            if (IsRunning)
            {
               TouchIdle();
               return BaseUrl;
            }

            // Checked before EnsureModelAsync so a missing executable fails at once without
            // starting a model download.
            var executable = _options.ResolvedWhisperExecutablePath;
            if (!File.Exists(executable))
               throw new FileNotFoundException("whisper-server.exe is not bundled with this plugin installation.", executable);

            var model = await EnsureModelAsync(progress, cancellationToken).ConfigureAwait(false);

            // Progress runs in stage order: DownloadingModel reports from EnsureModelAsync come
            // first, then LoadingModel while the process starts.
            if (progress != null)
               progress.Report(new LocalTranscriptionProgress(LocalTranscriptionStage.LoadingModel, null));

            await StartAsync(executable, model, cancellationToken).ConfigureAwait(false);
            return BaseUrl;
         }
         finally
         {
            _startGate.Release();
         }
      }

      private async Task<string> EnsureModelAsync(IProgress<LocalTranscriptionProgress> progress, CancellationToken cancellationToken)
      {
         // An existing file at ResolvedModelPath is used as is; otherwise the descriptor built
         // below is handed to the downloader and the same path is returned afterwards.
         var modelPath = _options.ResolvedModelPath;
         if (File.Exists(modelPath))
            return modelPath;

         IProgress<DownloadProgress> downloadProgress = null;
         if (progress != null)
         {
            // Percent is capped at 100 and is null when TotalBytes is zero or less; for example 50
            // of 200 bytes reports 25.
            downloadProgress = new Progress<DownloadProgress>(p =>
               progress.Report(new LocalTranscriptionProgress(LocalTranscriptionStage.DownloadingModel,
                  p.TotalBytes > 0 ? (int?)Math.Min(100, (100 * p.BytesDownloaded) / p.TotalBytes) : null)));
         }

         var descriptor = new ModelInfo
         {
            Id = "whisper-base-multilingual",
            Name = "Whisper base (multilingual)",
            Filename = LocalTranscriptionOptions.ModelFileName,
            Url = LocalTranscriptionOptions.ModelUrl,
            Sha256 = LocalTranscriptionOptions.ModelSha256,
            SizeBytes = LocalTranscriptionOptions.ModelSizeBytes
         };

         await _downloader.DownloadAsync(descriptor, downloadProgress, cancellationToken).ConfigureAwait(false);
         return modelPath;
      }

      private async Task StartAsync(string executablePath, string modelPath, CancellationToken cancellationToken)
      {
         // Clear out stale whisper-server instances before claiming a port.
         SidecarProcessUtils.ReapOrphansOnce(executablePath);

         var port = SidecarProcessUtils.FindFreePort();

         var arguments = string.Format("--model \"{0}\" --host 127.0.0.1 --port {1} --language {2}",
            modelPath, port, _options.Language);

         var psi = new ProcessStartInfo
         {
            FileName = executablePath,
            Arguments = arguments,
            WorkingDirectory = Path.GetDirectoryName(executablePath),
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
         };

         var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
         // Both redirected streams are read asynchronously and logged line by line, stdout at
         // Trace and stderr at Debug, so the child's output pipes keep draining.
         process.OutputDataReceived += (_, e) => { if (e.Data != null) Logger.Trace("[whisper:stdout] {Line}", e.Data); };
         process.ErrorDataReceived += (_, e) => { if (e.Data != null) Logger.Debug("[whisper:stderr] {Line}", e.Data); };

         try
         {
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            ChildProcessJob.Default.TryAssign(process);
         }
         catch
         {
            try { process.Dispose(); } catch { /* best effort */ }
            throw;
         }

         lock (_gate)
         {
            // Published before the readiness wait so the probe's process accessor can see it, and
            // so StopProcess can kill it if readiness fails.
            _process = process;
            _port = port;
         }

         Logger.Info("Started whisper-server.exe pid={Pid} port={Port} model={Model}",
            process.Id, port, Path.GetFileName(modelPath));

         try
         {
            // Any HTTP response on "/" means the listener is up.
            await SidecarProcessUtils.WaitForHttpReadinessAsync(
               "http://127.0.0.1:" + port + "/",
               _options.ServerStartupTimeout,
               _ => true,
               () => { lock (_gate) return _process; },
               "whisper-server.exe",
               cancellationToken).ConfigureAwait(false);
         }
         catch
         {
            StopProcess("failed to become ready");
            throw;
         }

         // The idle window is measured from readiness, not from launch, so a slow model load does
         // not count as idle time.
         lock (_gate)
         {
            _lastUseUtc = DateTime.UtcNow;
            StartIdleTimer();
         }
      }

      /// <summary>Marks the sidecar as used now and re-arms the idle window.</summary>
      public void TouchIdle()
      {
         lock (_gate)
            _lastUseUtc = DateTime.UtcNow;
      }

      private void StartIdleTimer()
      {
         DisposeIdleTimer();
         // Idle shutdown has 30-second granularity: with a 10-minute IdleTimeout, a sidecar last
         // used 5:10 after readiness survives the 15:00 check (idle 9:50) and stops at 15:30 (idle
         // 10:20).
         var period = TimeSpan.FromSeconds(30);
         _idleTimer = new Timer(_ => CheckIdle(), null, period, period);
      }

      private void DisposeIdleTimer()
      {
         var timer = _idleTimer;
         _idleTimer = null;
         if (timer != null)
            timer.Dispose();
      }

      private void CheckIdle()
      {
         try
         {
            TimeSpan idle;
            lock (_gate)
            {
               if (_process == null)
                  return;

               // Only the decision happens under the lock; StopProcess runs outside it because it
               // may block for up to two seconds while waiting for the process to exit.
               idle = DateTime.UtcNow - _lastUseUtc;
               if (idle < _options.IdleTimeout)
                  return;
            }

            Logger.Info("whisper-server idle for {Seconds:F0}s — shutting down", idle.TotalSeconds);
            StopProcess("idle timeout");
         }
         catch (Exception e)
         {
            // Caught and logged because an exception escaping a System.Threading.Timer callback
            // would terminate the process.
            Logger.Warn(e, "Whisper idle check failed");
         }
      }

      private void StopProcess(string reason)
      {
         Process process;
         lock (_gate)
         {
            // Clearing state under the lock first makes BaseUrl null and IsRunning false at once;
            // a second concurrent stop then finds null and only disposes the timer.
            process = _process;
            _process = null;
            _port = 0;
         }

         DisposeIdleTimer();

         if (process == null)
            return;

         Logger.Info("Stopping whisper-server.exe ({Reason})", reason);

         try
         {
            if (!process.HasExited)
            {
               process.Kill();
               process.WaitForExit(2000);
            }
         }
         catch (Exception e)
         {
            Logger.Debug(e, "Could not stop whisper-server.exe");
         }
         finally
         {
            try { process.Dispose(); } catch { /* best effort */ }
         }
      }

      private void ThrowIfDisposed()
      {
         if (_disposed)
            throw new ObjectDisposedException("WhisperSidecarManager");
      }

      public void Dispose()
      {
         if (_disposed)
            return;

         _disposed = true;

         // StopProcess runs before the semaphore is disposed; any later EnsureRunningAsync call
         // throws ObjectDisposedException from its first check.
         StopProcess("dispose");
         _startGate.Dispose();
      }
   }
}
