using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace LorleVan.LocalAi.Sidecar
{
   /// <summary>Process and port helpers shared by the llama and whisper sidecar managers.</summary>
   public static class SidecarProcessUtils
   {
      private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
      private static readonly HashSet<string> Reaped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      private static readonly HttpClient Probe = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

      /// <summary>
      /// Kills sidecars left running from this exact executable by an earlier host that died
      /// before it could stop them. Done once per executable and process, before the first start,
      /// so it never meets a sidecar this process started.
      /// </summary>
      public static void ReapOrphansOnce(string exePath)
      {
         lock (Reaped)
         {
            if (!Reaped.Add(exePath))
               return;
         }

         foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath)))
         {
            try
            {
               // Only the same file counts: another installation's sidecar is not an orphan of ours.
               if (process.Id != Process.GetCurrentProcess().Id
                   && string.Equals(process.MainModule?.FileName, exePath, StringComparison.OrdinalIgnoreCase))
               {
                  Logger.Info("Killing orphaned {Name} pid={Pid}", Path.GetFileName(exePath), process.Id);
                  process.Kill();
               }
            }
            catch (Exception e)
            {
               Logger.Debug(e, "Could not inspect process {Pid}", process.Id);
            }
            finally
            {
               process.Dispose();
            }
         }
      }

      /// <summary>A loopback port free at the time of the call.</summary>
      public static int FindFreePort()
      {
         var listener = new TcpListener(IPAddress.Loopback, 0);
         listener.Start();
         try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
         finally { listener.Stop(); }
      }

      /// <summary>
      /// Polls <paramref name="url"/> until <paramref name="isReady"/> accepts a response. Throws
      /// InvalidOperationException when the process exits first and TimeoutException when the
      /// time runs out.
      /// </summary>
      public static async Task WaitForHttpReadinessAsync(string url, TimeSpan timeout, Func<HttpResponseMessage, bool> isReady,
         Func<Process> process, string name, CancellationToken cancellationToken)
      {
         var deadline = DateTime.UtcNow + timeout;
         while (true)
         {
            cancellationToken.ThrowIfCancellationRequested();
            var p = process();
            if (p == null || p.HasExited)
               throw new InvalidOperationException(name + " exited before it became ready" + (p != null ? " (exit code " + p.ExitCode + ")" : ""));

            try
            {
               using (var response = await Probe.GetAsync(url, cancellationToken).ConfigureAwait(false))
               {
                  if (isReady(response))
                     return;
               }
            }
            catch (Exception e) when (!cancellationToken.IsCancellationRequested && (e is HttpRequestException || e is TaskCanceledException))
            {
               // Not listening yet (connection refused) or still loading.
            }

            if (DateTime.UtcNow > deadline)
               throw new TimeoutException(name + " did not become ready within " + timeout);
            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
         }
      }
   }
}
