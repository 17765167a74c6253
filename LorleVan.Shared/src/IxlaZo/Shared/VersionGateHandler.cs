using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace IxlaZo.Shared
{
    /// <summary>What the server said when it refused this client version.</summary>
    public class VersionBlockInfo
    {
        public string MinVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Watches every API answer for the server's refusal of this client version: HTTP 426 with
    /// {"error":"client_version_blocked", "minVersion", "downloadUrl", "message"}. A refusal raises
    /// <see cref="ClientVersionBlocked"/>; every answer, the refusal included, goes on to the caller.
    /// (A 426 without that error code is a server that is too old, which the callers handle.)
    /// </summary>
    public class VersionGateHandler : DelegatingHandler
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static event Action<VersionBlockInfo> ClientVersionBlocked;

        public VersionGateHandler(HttpMessageHandler innerHandler) : base(innerHandler) { }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode != System.Net.HttpStatusCode.UpgradeRequired || response.Content == null) return response;
            JObject body = null;
            // Reading buffers the content, so the caller can still read it afterwards.
            try { body = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false)); } catch (JsonException) { }
            if (!string.Equals((string)body?["error"], "client_version_blocked", StringComparison.Ordinal)) return response;
            var info = new VersionBlockInfo { MinVersion = (string)body["minVersion"], DownloadUrl = (string)body["downloadUrl"], Message = (string)body["message"] };
            Logger.Warn("The server refused this client version; minimum {MinVersion}", info.MinVersion);
            ClientVersionBlocked?.Invoke(info);
            return response;
        }
    }
}
