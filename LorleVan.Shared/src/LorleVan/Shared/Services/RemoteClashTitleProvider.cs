/*
 * Gets a clash title from the web service through ApiClient.UploadClashesAsync and turns the
 * outcome into a TitleResult. Clashes that the request marks for skipping never reach the network.
 * A failed call, a reply that is not JSON, or a reply without a usable title all give the same
 * localized failure message. A good title is only trimmed before it is returned.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LorleVan.Shared.Localization;
using Newtonsoft.Json.Linq;
using NLog;

namespace LorleVan.Shared.Services
{
    /// <summary>
    /// Titles from the web service: the request goes out as the clash load call and the reply's
    /// title (a JSON string, or an object with a "title") is used as written, prefixes included.
    /// </summary>
    public class RemoteClashTitleProvider : IClashTitleProvider
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly IxlaZo.Shared.ApiClient _apiClient;

        public RemoteClashTitleProvider(IxlaZo.Shared.ApiClient apiClient) =>
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));

        public string Description => LocalizationHelper.GetString("Provider_Cloud");

        /// <summary>
        /// A fixed value that callers read to limit how many title requests run at once.
        /// </summary>
        public int MaxParallelism => 4;

        public async Task<TitleResult> GetTitleAsync(ClashTitleRequest request, CancellationToken cancellationToken)
        {
            // Only when the request asks for new clashes alone and this clash is not new is it
            // skipped, before any call to the service.
            if (request.NewClashOnly && !request.IsClashStatusNew)
                return TitleResult.Skip(LocalizationHelper.GetString("TitleReview_SkipNotNew"));
            // The first argument and the argument after the target language are passed as null,
            // and a fresh ShouldCancel is created per call, so cancellation here depends only on
            // the token.
            var (json, ok) = await _apiClient.UploadClashesAsync(null, new IxlaZo.Shared.Models.ShouldCancel(), cancellationToken,
                request.NewClashOnly, request.IsClashStatusNew, request.TargetLanguage, null, request.ClashData, request.IsGroup,
                request.NamingStandard, request.NamingStructure, request.Guid, request.UpdatePreviouslyByOption,
                request.OriginalClashTitle, request.ClashTestName, request.IncludeOriginalClashTitle,
                request.IncludeClashTestName, request.NavisworksFileName).ConfigureAwait(false);
            // A failed upload returns at once, and its reply text is not parsed.
            if (!ok) return TitleResult.Fail(LocalizationHelper.GetString("TitleReview_ServerFailed"));
            string title = null;
            try
            {
                // A bare JSON string is taken as the title. For an object, "title" is looked up in
                // any case. An array or a number yields null through the cast to JObject, which
                // then falls to the failure below.
                var reply = JToken.Parse(json);
                title = reply.Type == JTokenType.String ? (string)reply
                    : (string)(reply as JObject)?.GetValue("title", StringComparison.OrdinalIgnoreCase);
            }
            catch (Newtonsoft.Json.JsonException ex) { Logger.Warn(ex, "Unreadable title reply for {Guid}", request.Guid); }
            // A missing, empty or whitespace title reports the same server failure as a failed
            // call.
            return string.IsNullOrWhiteSpace(title)
                ? TitleResult.Fail(LocalizationHelper.GetString("TitleReview_ServerFailed"))
                : TitleResult.Ok(title.Trim());
        }
    }
}
