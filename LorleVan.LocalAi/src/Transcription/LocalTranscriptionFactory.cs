using System;
using LorleVan.LocalAi.Storage;
using IxlaZo.Shared.Assistant;

namespace LorleVan.LocalAi.Transcription
{
    /// <summary>
    /// Process-wide accessor for the local speech-service singleton, so every caller
    /// talks to the same whisper.cpp instance instead of each spawning its own server.
    ///
    /// Mirrors <see cref="LorleVan.LocalAi.Providers.ClashTitleProviderFactory"/>'s
    /// singleton + <c>AppDomain.ProcessExit</c> hook pattern.
    /// </summary>
    public static class LocalTranscriptionFactory
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly object Gate = new object();

        private static WhisperSpeechService _instance;

        // do not register duplicate hooks.
        private static int _exitHookInstalled;

        /// <summary>
        /// The process-wide local speech service, created lazily on first access.
        /// </summary>
        public static ILocalSpeechService Instance
        {
            get
            {
                // Installed before the instance is created, so a created instance always has
                // shutdown hooks.
                EnsureExitHookInstalled();
                lock (Gate)
                {
                    if (_instance == null)
                        _instance = new WhisperSpeechService();
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Dispose the singleton, killing the whisper-server child process if one was
        /// spawned. Also wired to AppDomain.ProcessExit and DomainUnload so a normal
        /// host shutdown doesn't orphan the child process.
        /// </summary>
        public static void Shutdown()
        {
            // Clearing the field under the lock lets the next Instance access build a new service
            // after Shutdown.
            WhisperSpeechService toDispose = null;
            lock (Gate)
            {
                toDispose = _instance;
                _instance = null;
            }
            // Repeated calls, such as ProcessExit after DomainUnload, find null and do nothing.
            if (toDispose == null) return;
            try { toDispose.Dispose(); }
            catch (Exception ex) { Logger.Warn(ex, "Disposing the local speech service threw"); }
        }

        private static void EnsureExitHookInstalled()
        {
            if (System.Threading.Interlocked.CompareExchange(ref _exitHookInstalled, 1, 0) != 0)
                return;
            try
            {
                // Unlike the title factory's hooks, these do not catch here; Shutdown already logs
                // exceptions from Dispose.
                AppDomain.CurrentDomain.ProcessExit += (s, e) => Shutdown();
                AppDomain.CurrentDomain.DomainUnload += (s, e) => Shutdown();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to install transcription exit hooks");
            }
        }
    }
}
