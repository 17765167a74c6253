using System;

namespace LorleVan.Shared
{
    public enum UpdatePromptSeverity { Optional, Required }

    /// <summary>An update to offer the user: from the update feed, or from the server refusing this version.</summary>
    public class UpdatePrompt
    {
        public UpdatePrompt(UpdatePromptSeverity severity, string version, string downloadUrl, string message)
        {
            Severity = severity;
            Version = version;
            DownloadUrl = downloadUrl;
            Message = message;
        }

        public UpdatePromptSeverity Severity { get; }
        public string Version { get; }
        public string DownloadUrl { get; }
        /// <summary>Text to show instead of the localized one; null for feed prompts.</summary>
        public string Message { get; }

        /// <summary>Null when the feed offers nothing newer; a mandatory update is Required.</summary>
        public static UpdatePrompt FromFeed(bool isUpdateAvailable, bool mandatory, string currentVersion, string downloadUrl)
            => isUpdateAvailable
                ? new UpdatePrompt(mandatory ? UpdatePromptSeverity.Required : UpdatePromptSeverity.Optional, currentVersion, downloadUrl, null)
                : null;
    }

    public static class UpdateUrl
    {
        /// <summary>Only absolute http/https URLs pass, so the shell is never handed a path or another scheme.</summary>
        public static bool TryGetHttpUri(string value, out Uri uri)
        {
            if (Uri.TryCreate(value?.Trim(), UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                return true;
            }
            uri = null;
            return false;
        }
    }
}
