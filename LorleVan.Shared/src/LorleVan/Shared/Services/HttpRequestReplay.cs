using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LorleVan.Shared.Services
{
    /// <summary>
    /// Builds requests that can be sent again: an HttpRequestMessage and its content can be sent only
    /// once, so a retry (after a token refresh or a dropped connection) needs a fresh message.
    /// </summary>
    public static class HttpRequestReplay
    {
        public static Task<HttpResponseMessage> SendJsonAsync(HttpClient client, HttpMethod method, string url, string json, CancellationToken ct)
            => SendAsync(client, method, url, () => new StringContent(json ?? "", Encoding.UTF8, "application/json"), ct);

        public static Task<HttpResponseMessage> SendAsync(HttpClient client, HttpMethod method, string url, Func<HttpContent> contentFactory, CancellationToken ct)
            => client.SendAsync(new HttpRequestMessage(method, url) { Content = contentFactory?.Invoke() }, ct);

        /// <summary>Reads the content once and returns a factory that makes identical copies (headers included).</summary>
        public static async Task<Func<HttpContent>> CreateBufferedContentFactoryAsync(HttpContent content)
        {
            if (content == null) return () => null;
            var bytes = await content.ReadAsByteArrayAsync().ConfigureAwait(false);
            var headers = content.Headers;
            return () =>
            {
                var copy = new ByteArrayContent(bytes);
                foreach (var header in headers)
                    if (!string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                        copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
                return copy;
            };
        }
    }

    /// <summary>Posts with a limit of its own, for clients whose Timeout is infinite.</summary>
    public static class HttpClientTimeout
    {
        public static async Task<HttpResponseMessage> PostAsync(HttpClient client, string url, HttpContent content, TimeSpan timeout, CancellationToken ct)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                cts.CancelAfter(timeout);
                try
                {
                    return await client.PostAsync(url, content, cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Our own limit ran out; the caller did not cancel.
                    throw new TimeoutException("The request to " + url + " did not finish within " + timeout.TotalSeconds + " s.");
                }
            }
        }
    }
}
