/*
 * Keeps at most one llama-server.exe process and the model, port, failure count, state and
 * last-use time that go with it, all guarded by _gate. Callers go through EnsureRunningAsync: a
 * lock-only check returns at once when the right model is ready; otherwise starts are serialized
 * on _startGate, checked again, and run through StartAsync. StopProcess is the one teardown path,
 * used by model changes, failed starts, the Exited handler, the idle timer, Stop and Dispose.
 * Passing it the expected process makes a stale caller do nothing. State changes reach listeners
 * through SetState, which raises StateChanged outside the lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace LorleVan.LocalAi.Sidecar
{
   /// <summary>
   /// Owns the llama-server.exe process serving one GGUF model on a loopback port. Started on
   /// first use, restarted with another model when the model changes, stopped after the idle
   /// window, and started again after a crash up to MaxRestartAttempts times in a row.
   /// </summary>
   public sealed class LlamaSidecarManager : IDisposable
   {
      private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

      private readonly LlamaSidecarOptions _options;
      /// <summary>
      /// Lets only one start run at a time, even across awaits, which a lock cannot do; a caller
      /// that waited here finds the model already serving and only touches the idle time.
      /// </summary>
      private readonly SemaphoreSlim _startGate = new SemaphoreSlim(1, 1);
      /// <summary>
      /// Held only for short reads and writes of the fields below; the process kill and
      /// StateChanged run outside it.
      /// </summary>
      private readonly object _gate = new object();

      private Process _process;
      private string _modelPath;
      private int _port;
      /// <summary>
      /// Counts consecutive failures; StopProcess adds one only when called with failed, and both
      /// Stop and a request for another model reset it to 0.
      /// </summary>
      private int _failures;
      private Timer _idleTimer;
      /// <summary>
      /// CheckIdle compares this against IdleTimeout; TouchIdle and a successful start set it.
      /// </summary>
      private DateTime _lastUseUtc;
      private SidecarState _state = SidecarState.Stopped;
      private bool _disposed;

      public event EventHandler<SidecarStateChangedEventArgs> StateChanged;

      public LlamaSidecarManager(LlamaSidecarOptions options)
      {
         _options = options ?? throw new ArgumentNullException(nameof(options));
      }

      public SidecarState State
      {
         get { lock (_gate) return _state; }
      }

      /// <summary>Base URL (http://127.0.0.1:port) of the ready sidecar; null otherwise.</summary>
      public string BaseUrl
      {
         // The port is 0 after a stop and hidden while Starting, so callers get null until the
         // readiness probe has passed.
         get { lock (_gate) return _state == SidecarState.Ready && _port > 0 ? "http://127.0.0.1:" + _port : null; }
      }

      /// <summary>
      /// Makes sure the sidecar is ready and serving <paramref name="modelPath"/>. Throws
      /// FileNotFoundException when the executable is missing, TimeoutException when it does not
      /// become ready in time, InvalidOperationException when it keeps failing.
      /// </summary>
      public async Task EnsureRunningAsync(string modelPath, CancellationToken cancellationToken)
      {
         ThrowIfDisposed();
         // Fast path without the semaphore: the usual case, where the right model is already
         // ready, only refreshes the idle time.
         if (IsServing(modelPath))
         {
            TouchIdle();
            return;
         }

         await _startGate.WaitAsync(cancellationToken).ConfigureAwait(false);
         try
         {
            ThrowIfDisposed();
            // Checked again because another caller may have started this same model while this one
            // waited for the gate.
            if (IsServing(modelPath))
            {
               TouchIdle();
               return;
            }

            bool failedBefore;
            lock (_gate)
            {
               // With MaxRestartAttempts = 3, the fourth consecutive failure of the same model
               // makes _failures 4, and since 4 > 3 the next call throws here instead of starting
               // again.
               failedBefore = _state == SidecarState.Failed;
               // Another model is a fresh start, not a restart.
               if (!string.Equals(_modelPath, modelPath, StringComparison.OrdinalIgnoreCase))
                  _failures = 0;
               else if (failedBefore && _failures > _options.MaxRestartAttempts)
                  throw new InvalidOperationException("llama-server.exe failed " + _failures + " times in a row; it is not restarted again.");
            }
            // Clears whatever process is current, ready or exited, before a new start; on first
            // use there is none and only the state is set.
            StopProcess(failedBefore ? "restart after failure" : "model change", SidecarState.Stopped);

            var executable = _options.ResolvedExecutablePath;
            // Checked on every start; the finally below still releases the gate when this throws.
            if (!File.Exists(executable))
               throw new FileNotFoundException("llama-server.exe is not bundled with this plugin installation.", executable);

            await StartAsync(executable, modelPath, cancellationToken).ConfigureAwait(false);
         }
         finally
         {
            _startGate.Release();
         }
      }

      private bool IsServing(string modelPath)
      {
         lock (_gate)
            return _state == SidecarState.Ready && _process != null && !_process.HasExited
               && string.Equals(_modelPath, modelPath, StringComparison.OrdinalIgnoreCase);
      }

      private async Task StartAsync(string executablePath, string modelPath, CancellationToken cancellationToken)
      {
         // Runs before any port is chosen, so sidecars left by a dead host are gone before this
         // one starts.
         SidecarProcessUtils.ReapOrphansOnce(executablePath);

         var port = _options.Port > 0 ? _options.Port : SidecarProcessUtils.FindFreePort();
         var slots = _options.ParallelSlots > 0 ? _options.ParallelSlots : SidecarTuner.CalculateParallelSlots(modelPath);
         // With ContextSize 4096, 2 slots and empty AdditionalArgs the string ends in "-np 2 " and
         // TrimEnd drops the trailing space.
         var arguments = string.Format("-m \"{0}\" --host 127.0.0.1 --port {1} -c {2} -np {3} {4}",
            modelPath, port, _options.ContextSize, slots, _options.AdditionalArgs).TrimEnd();

         var process = new Process
         {
            StartInfo = new ProcessStartInfo
            {
               FileName = executablePath,
               Arguments = arguments,
               WorkingDirectory = Path.GetDirectoryName(executablePath),
               UseShellExecute = false,
               RedirectStandardOutput = true,
               RedirectStandardError = true,
               CreateNoWindow = true
            },
            EnableRaisingEvents = true
         };
         // Both streams are redirected, so they are read asynchronously here; a redirected pipe
         // nobody reads can fill up and block the child.
         process.OutputDataReceived += (_, e) => { if (e.Data != null) Logger.Trace("[llama:stdout] {Line}", e.Data); };
         process.ErrorDataReceived += (_, e) => { if (e.Data != null) Logger.Debug("[llama:stderr] {Line}", e.Data); };
         // Captures this exact process, so an Exited event from an older process is ignored by
         // StopProcess's reference check.
         process.Exited += (_, __) => OnExited(process);

         // Published before Start so that the readiness probe and the Exited handler already see
         // this process as the current one.
         lock (_gate)
         {
            _process = process;
            _modelPath = modelPath;
            _port = port;
         }
         SetState(SidecarState.Starting, Path.GetFileName(modelPath));

         try
         {
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The result is ignored: without a job object the sidecar simply is not tied to the
            // host's lifetime.
            ChildProcessJob.Default.TryAssign(process);
            Logger.Info("Started llama-server.exe pid={Pid} port={Port} model={Model}", process.Id, port, Path.GetFileName(modelPath));

            // llama-server answers /health with 503 while it loads the model and 200 once ready.
            await SidecarProcessUtils.WaitForHttpReadinessAsync(
               "http://127.0.0.1:" + port + "/health",
               _options.ReadinessTimeout,
               r => r.IsSuccessStatusCode,
               () => { lock (_gate) return _process; },
               "llama-server.exe",
               cancellationToken).ConfigureAwait(false);
         }
         catch (Exception e)
         {
            // Cancellation ends in Stopped and counts no failure; a timeout or early exit ends in
            // Failed and counts one. If the Exited handler already stopped this process, this call
            // does nothing, so one failure is counted once.
            var cancelled = e is OperationCanceledException;
            StopProcess("failed to become ready", cancelled ? SidecarState.Stopped : SidecarState.Failed, process, !cancelled);
            throw;
         }

         // The idle window starts only once the model is ready, from the moment it became ready.
         lock (_gate)
         {
            _lastUseUtc = DateTime.UtcNow;
            StartIdleTimer();
         }
         SetState(SidecarState.Ready, "port " + port);
      }

      private void OnExited(Process process)
      {
         int code;
         // Reading ExitCode can throw, for example once StopProcess has disposed the process; the
         // log then shows -1.
         try { code = process.ExitCode; } catch { code = -1; }
         // Also runs when StopProcess kills the process itself; by then _process is null or
         // another process, so nothing is counted.
         StopProcess("exited on its own, exit code " + code, SidecarState.Failed, process, true);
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
         // With a 5-minute IdleTimeout the sidecar stops between 5:00 and 5:30 after its last use,
         // as checks come only every 30 seconds.
         var period = TimeSpan.FromSeconds(30);
         _idleTimer = new Timer(_ => CheckIdle(), null, period, period);
      }

      private void DisposeIdleTimer()
      {
         var timer = _idleTimer;
         _idleTimer = null;
         timer?.Dispose();
      }

      private void CheckIdle()
      {
         try
         {
            lock (_gate)
            {
               // No process means it is already stopped; a recent use leaves it running.
               if (_process == null || DateTime.UtcNow - _lastUseUtc < _options.IdleTimeout)
                  return;
            }
            Logger.Info("llama-server idle — shutting down");
            // Called outside the lock because StopProcess takes _gate itself and may wait up to 2
            // seconds for the process to exit.
            Stop();
         }
         catch (Exception e)
         {
            Logger.Warn(e, "Llama idle check failed");
         }
      }

      /// <summary>Stops the process; the next EnsureRunningAsync starts it again.</summary>
      public void Stop()
      {
         // An explicit stop clears the failure count, so the next use starts fresh even after the
         // restart limit was reached.
         lock (_gate)
            _failures = 0;
         StopProcess("stop", SidecarState.Stopped);
      }

      /// <summary>
      /// Stops the current process. With <paramref name="expected"/>, only that process: whoever
      /// stops it first (the exit handler or the failed start) counts the failure, the other does nothing.
      /// </summary>
      private void StopProcess(string reason, SidecarState newState, Process expected = null, bool failed = false)
      {
         Process process;
         lock (_gate)
         {
            process = _process;
            // A stale caller for a process that is no longer current leaves the state, the count
            // and the new process alone.
            if (expected != null && !ReferenceEquals(process, expected))
               return;
            if (failed)
               _failures++;
            _process = null;
            _port = 0;
            // The idle timer goes with the process; StartAsync arms a new one after the next
            // successful start.
            DisposeIdleTimer();
         }
         // The state is set even with no process; SetState raises no event if it is unchanged.
         SetState(newState, reason);
         if (process == null)
            return;

         Logger.Info("Stopping llama-server.exe ({Reason})", reason);
         try
         {
            if (!process.HasExited)
            {
               process.Kill();
               // Killed and given up to 2 seconds to exit; errors are only logged, and the process
               // is disposed either way.
               process.WaitForExit(2000);
            }
         }
         catch (Exception e)
         {
            Logger.Debug(e, "Could not stop llama-server.exe");
         }
         finally
         {
            try { process.Dispose(); } catch { /* best effort */ }
         }
      }

      /// <summary>
      /// StateChanged is raised after the lock is released, so handlers can read State or BaseUrl;
      /// no event when the state did not change.
      /// </summary>
      private void SetState(SidecarState state, string detail)
      {
         SidecarState old;
         lock (_gate)
         {
            old = _state;
            _state = state;
         }
         if (old != state)
            StateChanged?.Invoke(this, new SidecarStateChangedEventArgs(old, state, detail));
      }

      private void ThrowIfDisposed()
      {
         if (_disposed)
            throw new ObjectDisposedException(nameof(LlamaSidecarManager));
      }

      public void Dispose()
      {
         // A second Dispose returns at once; later EnsureRunningAsync calls throw
         // ObjectDisposedException.
         if (_disposed)
            return;
         _disposed = true;
         StopProcess("dispose", SidecarState.Stopped);
         _startGate.Dispose();
      }
   }
}
