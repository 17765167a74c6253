/*
 * Sends one non-streaming chat request and returns the reply text. The whole message list and the
 * temperature go out as JSON; the whole response body is read, a non-success status throws
 * HttpRequestException carrying the status and the body, and otherwise choices[0].message.content
 * is returned, or "" when that value is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorleVan.LocalAi.Sidecar
{
   /// <summary>
   /// Minimal client for the OpenAI-compatible chat endpoint llama-server exposes
   /// (POST /v1/chat/completions); returns the first choice's message text.
   /// </summary>
   public class OpenAiChatClient
   {
      // CPU generation of a long prompt can take minutes; cancellation ends it sooner.
      private static readonly HttpClient SharedClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

      private readonly string _endpoint;
      private readonly HttpClient _httpClient;

      public OpenAiChatClient(string baseUrl, HttpClient httpClient = null)
      {
         if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentNullException(nameof(baseUrl));
         _endpoint = baseUrl.TrimEnd('/') + "/v1/chat/completions";
         // Without a caller's client, every instance shares one HttpClient and its 5-minute
         // timeout.
         _httpClient = httpClient ?? SharedClient;
      }

      public async Task<string> CompleteAsync(IEnumerable<ChatMessage> messages, double temperature, CancellationToken cancellationToken)
      {
         // stream = false makes the server answer with one JSON object, which the parsing below
         // expects.
         var body = JsonConvert.SerializeObject(new { messages = messages.ToList(), temperature, stream = false });
         using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
         using (var response = await _httpClient.PostAsync(_endpoint, content, cancellationToken).ConfigureAwait(false))
         {
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
               throw new HttpRequestException("llama-server returned HTTP " + (int)response.StatusCode + ": " + text);
            // A body that is not JSON makes Parse throw; a missing or null content token gives "".
            return (string)JObject.Parse(text).SelectToken("choices[0].message.content") ?? string.Empty;
         }
      }
   }
}
