/*
 * Posts the assistant's JSON bodies through whichever ApiClient the provider returns at the time
 * of each call. SendTurnAsync writes the session id into the serialised request and refuses an
 * answer that deserialises to null. QueryClashCardsAsync logs any failure except cancellation and
 * returns null instead. Both calls go through PostAsync, which applies a fixed per-call timeout
 * together with the caller's token. For any non-success status, PostAsync throws an
 * HttpRequestException that carries the endpoint, the status code and the response body.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace IxlaZo.Shared.Assistant
{
    /// <summary>
    /// The assistant's traffic through the signed-in ApiClient: POST ai/assistant/turns and
    /// POST ai/assistant/cards/query. The client is asked for on every call, so a new sign-in is used.
    /// </summary>
    public class AssistantTransport : IAssistantTransport
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // A turn waits for the model (and server-side tools); a card query is a plain read.
        private static readonly TimeSpan TurnTimeout = TimeSpan.FromMinutes(3);
        private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Called once per request. A null result means signed out and fails that request.
        /// </summary>
        private readonly Func<ApiClient> _apiClientProvider;

        public AssistantTransport(Func<ApiClient> apiClientProvider)
        {
            _apiClientProvider = apiClientProvider ?? throw new ArgumentNullException(nameof(apiClientProvider));
        }

        public async Task<AssistantTurnResponse> SendTurnAsync(string sessionId, AssistantTurnRequest request, CancellationToken cancellationToken)
        {
            // A null request is sent as the fields of an empty request. sessionId is written after
            // serialisation, so the argument always sets that property.
            var body = JObject.FromObject(request ?? new AssistantTurnRequest());
            body["sessionId"] = sessionId;
            var json = await PostAsync("ai/assistant/turns", body, TurnTimeout, cancellationToken).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<AssistantTurnResponse>(json) ?? throw new InvalidOperationException("The assistant sent an empty answer.");
        }

        public async Task<ClashPreviewPayload> QueryClashCardsAsync(JObject body, CancellationToken cancellationToken)
        {
            // Cancellation still propagates, so a stopped chat is not mistaken for a failed query.
            try
            {
                // A null body is posted as {}.
                return JsonConvert.DeserializeObject<ClashPreviewPayload>(await PostAsync("ai/assistant/cards/query", body ?? new JObject(), QueryTimeout, cancellationToken).ConfigureAwait(false));
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                Logger.Warn(ex, "Clash card query failed");
                return null;
            }
        }

        private async Task<string> PostAsync(string endpoint, JObject body, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var api = _apiClientProvider() ?? throw new InvalidOperationException("Not signed in.");
            using (var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"))
            using (var response = await api.PostAsyncWithTimeoutAndCancellation(endpoint, content, timeout, cancellationToken).ConfigureAwait(false))
            {
                // The body is read before the status check, so an error response's text ends up in
                // the exception message.
                var text = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException(endpoint + " answered " + (int)response.StatusCode + ": " + text);
                return text;
            }
        }
    }
}
