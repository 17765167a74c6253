// Stand-in for AutoUpdater.NET: reads the update feed, compares its version with the running
// assembly's and reports the outcome through CheckForUpdateEvent. The feed is plain XML:
//   <item><version>1.2.0.0</version><url>https://…/setup.exe</url><mandatory>false</mandatory></item>
using System;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);

    public static class AutoUpdater
    {
        public static event CheckForUpdateEventHandler CheckForUpdateEvent;

        /// <summary>Checks in the background; a feed that can't be read or parsed is reported in Error.</summary>
        public static void Start(string appCast, Assembly myAssembly)
        {
            Task.Run(() => CheckForUpdateEvent?.Invoke(Check(appCast, myAssembly)));
        }

        private static UpdateInfoEventArgs Check(string appCast, Assembly myAssembly)
        {
            try
            {
                string xml;
                using (var client = new WebClient()) xml = client.DownloadString(appCast);
                var item = XElement.Parse(xml);
                var version = (string)item.Element("version");
                var mandatory = (string)item.Element("mandatory");
                return new UpdateInfoEventArgs
                {
                    CurrentVersion = version,
                    DownloadURL = (string)item.Element("url"),
                    Mandatory = mandatory == null ? (bool?)null : bool.Parse(mandatory.Trim()),
                    IsUpdateAvailable = new Version(version.Trim()) > myAssembly.GetName().Version
                };
            }
            catch (Exception exception)
            {
                return new UpdateInfoEventArgs { Error = exception };
            }
        }
    }

    public class UpdateInfoEventArgs : EventArgs
    {
        public Exception Error { get; set; }

        public bool IsUpdateAvailable { get; set; }

        /// <summary>The feed's version, i.e. the version an update would install.</summary>
        public string CurrentVersion { get; set; }

        public string DownloadURL { get; set; }

        public bool? Mandatory { get; set; }
    }
}
