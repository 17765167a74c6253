using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LorleVan.Shared.Entitlement;
using LorleVan.Shared.Services;

namespace IxlaZo.Shared
{
    public partial class ApiClient : IModelSourceMappingsApi, IPreparedMatrixClient
    {
        /// <summary>The general client, under the name the title upload uses.</summary>
        private HttpClient client => _httpClient;

        /// <summary>The signed-in user's e-mail, as the access token states it (null when signed out).</summary>
        private string LocalUserEmail => JwtMetadata.TryParse(_accessToken, out var metadata) ? metadata.Email : null;

        /// <summary>
        /// Sends a freshly built request through the operation client, which has no timeout of its
        /// own: the caller's token carries the limit.
        /// </summary>
        private Task<HttpResponseMessage> SendRequestAsync(Func<HttpRequestMessage> requestFactory, CancellationToken ct)
            => _operationHttpClient.SendAsync(requestFactory(), ct);

        private Task<HttpResponseMessage> PutAsync(string endpoint, string json, CancellationToken ct)
            => HttpRequestReplay.SendJsonAsync(_httpClient, HttpMethod.Put, endpoint, json, ct);
    }
}
