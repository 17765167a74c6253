using System;
using System.IO;
using System.Reflection;

#pragma warning disable CA1416

namespace LorleVan.LocalAi.Sidecar
{
   /// <summary>
   /// Options controlling how the local llama.cpp sidecar process is launched.
   /// </summary>
   public class LlamaSidecarOptions
   {
      /// <summary>
      /// Path to llama-server.exe. When null or empty,
      /// <see cref="ResolvedExecutablePath"/> locates the bundled copy.
      /// </summary>
      public string ExecutablePath { get; set; }

      /// <summary>
      /// Context window size to allocate at model load time.
      /// </summary>
      public int ContextSize { get; set; } = 4096;

      /// <summary>
      /// Path to the .gguf model file to load.
      /// </summary>
      public string ModelPath { get; set; }

      /// <summary>
      /// Optional TCP port. Zero by default.
      /// </summary>
      public int Port { get; set; }

      /// <summary>
      /// Number of parallel server slots.
      /// </summary>
      public int ParallelSlots { get; set; }

      /// <summary>
      /// How long after the sidecar process starts to wait for it to become
      /// ready before declaring it stuck. Default: 2 minutes.
      /// </summary>
      public TimeSpan ReadinessTimeout { get; set; } = TimeSpan.FromMinutes(2);

      /// <summary>
      /// How long after the server's last successful request before shutting
      /// down automatically. Default: 10 minutes.
      /// </summary>
      public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromMinutes(10);

      /// <summary>
      /// Additional command-line arguments for llama-server.exe.
      /// </summary>
      public string AdditionalArgs { get; set; } = "";

      /// <summary>
      /// Maximum number of automatic sidecar restarts. Default 3.
      /// </summary>
      public int MaxRestartAttempts { get; set; } = 3;

      /// <summary>
      /// Resolved path to llama-server.exe. Uses the configured path when
      /// non-empty; otherwise looks for sidecar/llama-server.exe two
      /// directories above this assembly, falling back to
      /// lib/sidecar/llama-server.exe beside it.
      /// </summary>
      public string ResolvedExecutablePath
      {
         get
         {
            // A configured path is returned unchecked; only the bundled locations are searched.
            if (!string.IsNullOrEmpty(ExecutablePath))
               return ExecutablePath;

            string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Without an assembly location the bare file name is returned and left to the process
            // search path.
            if (string.IsNullOrEmpty(assemblyDir))
               return "llama-server.exe";

            // Two levels up from the assembly directory, for example C:\app\lib\plugin becomes
            // C:\app, giving C:\app\sidecar\llama-server.exe.
            string installRoot = Path.GetDirectoryName(Path.GetDirectoryName(assemblyDir));
            if (!string.IsNullOrEmpty(installRoot))
            {
               var installPath = Path.Combine(installRoot, "sidecar", "llama-server.exe");
               if (File.Exists(installPath))
                  return installPath;
            }

            // Returned even when the file is absent, so callers must check that it exists.
            return Path.Combine(assemblyDir, "lib", "sidecar", "llama-server.exe");
         }
      }
   }
}
