/*
 * Builds an NLog configuration that sends every level from Trace to Fatal to both a rolling log
 * file under the user's temp folder and the console, then installs it as the process-wide
 * configuration and exposes a logger. Each new instance replaces the global configuration again.
 */
using NLog;
using NLog.Config;
using NLog.Targets;
using System.IO;


namespace LorleVan.Shared.Services
{
    public class LoggingService
    {
        public Logger Logger { get; set; }

        public LoggingService()
        {

            LoggingConfiguration config = new LoggingConfiguration();


            string logFileDirectory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "LorleVanLogs");


            // CreateDirectory does nothing when the folder already exists, so repeated
            // construction is harmless.
            Directory.CreateDirectory(logFileDirectory);

            FileTarget fileTarget = new FileTarget("logfile")
            {
                FileName = logFileDirectory + "\\AppLog.Log",   // Relative to Temp folder
                ArchiveFileName = logFileDirectory + "\\archives\\AppLog.{#}.Log",
                ArchiveNumbering = ArchiveNumberingMode.DateAndSequence,
                ArchiveEvery = FileArchivePeriod.Day,
                ArchiveDateFormat = "yyyy-MM-dd",
                ArchiveAboveSize = 10 * 1024 * 1024, // 10 MB per file limit
                MaxArchiveFiles = 5, // Keep max of 5 archived files
                MaxArchiveDays = 14,
                EnableArchiveFileCompression = true,
            };

            ConsoleTarget consoleTarget = new ConsoleTarget("logconsole");


            config.AddRule(LogLevel.Trace, LogLevel.Fatal, fileTarget);
            config.AddRule(LogLevel.Trace, LogLevel.Fatal, consoleTarget);


            // Assigning LogManager.Configuration reconfigures every NLog logger in the process,
            // not only the one created below.
            LogManager.Configuration = config;
            // GetCurrentClassLogger names the logger after the calling class, here LoggingService.
            Logger = LogManager.GetCurrentClassLogger();
        }

    }
}
