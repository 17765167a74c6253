/*
 * Turns one PCM16 segment into text. It wraps the segment with PcmWav.Wrap, posts it as a
 * multipart form to the sidecar's inference URL, and reads the transcript out of the reply. Each
 * call has its own deadline linked to the caller's token, so a timeout surfaces as
 * TimeoutException while a caller cancellation still surfaces as cancellation. A successful reply
 * resets the sidecar manager's idle clock when a manager was supplied.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using IxlaZo.Shared.Assistant;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace LorleVan.LocalAi.Transcription
{
   /// <summary>
   /// Posts each committed segment to whisper-server's inference endpoint
   /// and returns the "text" field of its JSON body.
   /// A per-request deadline bounds a hung sidecar.
   /// </summary>
   internal sealed class WhisperSegmentTranscriber : ISegmentTranscriber
   {
      private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

      private readonly HttpClient _httpClient;
      private readonly LocalTranscriptionOptions _options;
      private readonly WhisperSidecarManager _sidecar;
      private readonly string _endpoint;
      private readonly string _language;

      public WhisperSegmentTranscriber(string baseUrl, HttpClient httpClient, LocalTranscriptionOptions options, WhisperSidecarManager sidecar, string language)
      {
         // Only baseUrl, httpClient and options are required; sidecar may be null, in which case
         // no idle touch happens, and a blank language becomes "auto".
         if (string.IsNullOrWhiteSpace(baseUrl))
            throw new ArgumentNullException("baseUrl");
         if (httpClient == null)
            throw new ArgumentNullException("httpClient");
         if (options == null)
            throw new ArgumentNullException("options");

         _httpClient = httpClient;
         _options = options;
         _sidecar = sidecar;
         _endpoint = baseUrl.TrimEnd('/') + "/" + options.InferencePath.TrimStart('/');
         _language = string.IsNullOrWhiteSpace(language) ? "auto" : language;
      }

      public async Task<string> TranscribeAsync(byte[] pcm16, int count, CancellationToken cancellationToken)
      {
         var wav = PcmWav.Wrap(pcm16, count, _options.SampleRate, _options.Channels);

         using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
         {
            // The linked source cancels on whichever comes first, the caller's token or
            // RequestTimeout.
            deadline.CancelAfter(_options.RequestTimeout);

            using (var form = new MultipartFormDataContent())
            {
               using (var content = new ByteArrayContent(wav))
               {
                  content.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
                  form.Add(content, "file", "segment.wav");
                  form.Add(new StringContent("json"), "response_format");
                  form.Add(new StringContent(_language), "language");

                  HttpResponseMessage response;
                  try
                  {
                     // A cancellation while the caller's own token is not cancelled means the
                     // deadline expired, so it is rethrown as TimeoutException; a real caller
                     // cancellation skips the filter and propagates unchanged.
                     response = await _httpClient.PostAsync(_endpoint, form, deadline.Token).ConfigureAwait(false);
                  }
                  catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                  {
                     throw new TimeoutException("Whisper inference exceeded " + _options.RequestTimeout);
                  }

                  using (response)
                  {
                     if (!response.IsSuccessStatusCode)
                     {
                        Logger.Error("Whisper inference returned HTTP {Status}", (int)response.StatusCode);
                        throw new HttpRequestException("Whisper returned HTTP " + (int)response.StatusCode);
                     }

                     // The idle clock is touched only after a success status, so failing requests
                     // do not keep the sidecar alive.
                     if (_sidecar != null)
                        _sidecar.TouchIdle();

                     return ExtractText(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                  }
               }
            }
         }
      }

      private static string ExtractText(string json)
      {
         // An empty body, a JSON object without "text", or a null "text" all yield an empty
         // string; a body that is not JSON is returned trimmed as the transcript.
         if (string.IsNullOrWhiteSpace(json))
            return string.Empty;

         try
         {
            var body = JObject.Parse(json);
            return (string)body["text"] ?? string.Empty;
         }
         catch (JsonException)
         {
            // Not a JSON body (plain text): the response is the transcript
            // itself.
            return json.Trim();
         }
      }
   }
}
