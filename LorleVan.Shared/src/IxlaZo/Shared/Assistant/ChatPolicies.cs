using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using IxlaZo.Shared.Models;

namespace IxlaZo.Shared.Assistant
{
    /// <summary>When the chat may ask the server for clash data.</summary>
    public static class ChatRemoteAccessPolicy
    {
        /// <summary>Only a signed-in, online session with an API client; an offline session works from what it has.</summary>
        public static bool CanLoadRemoteData(bool isLoggedIn, bool isOffline, bool hasApiClient)
            => isLoggedIn && !isOffline && hasApiClient;
    }

    /// <summary>A conversation's pin as the list shows it, applied once the server has confirmed it.</summary>
    public static class ConversationPinState
    {
        public static void Apply(AIConversationSummary conversation, bool pinned)
        {
            if (conversation != null) conversation.Pinned = pinned;
        }
    }

    /// <summary>
    /// Images in assistant markdown (![alt](url "title")): found so the host can download them, then
    /// put back inline as data URIs, since the chat's markdown view loads no remote images itself.
    /// Plain links stay links.
    /// </summary>
    public static class ChatImageInliner
    {
        private static readonly Regex Image = new Regex(@"(!\[[^\]]*\]\(\s*<?)(https?://[^\s)>]+)(>?(?:\s+""[^""]*"")?\s*\))", RegexOptions.IgnoreCase);

        public static List<string> FindImageUrls(string markdown)
            => string.IsNullOrEmpty(markdown) ? new List<string>()
            : Image.Matches(markdown).Cast<Match>().Select(m => m.Groups[2].Value).Distinct().ToList();

        /// <summary>The markdown with each downloaded image's URL replaced by its data URI; images not in the map keep their URL.</summary>
        public static string Apply(string markdown, Dictionary<string, string> urlToDataUri)
        {
            if (string.IsNullOrEmpty(markdown) || urlToDataUri == null || urlToDataUri.Count == 0) return markdown;
            return Image.Replace(markdown, m => urlToDataUri.TryGetValue(m.Groups[2].Value, out var dataUri)
                ? m.Groups[1].Value + dataUri + m.Groups[3].Value
                : m.Value);
        }
    }
}
