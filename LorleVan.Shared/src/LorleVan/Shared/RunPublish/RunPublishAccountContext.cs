using System.Threading.Tasks;
using IxlaZo.Shared;

namespace LorleVan.Shared.RunPublish
{
    public static class RunPublishAccountContext
    {
        /// <summary>
        /// The organization of the signed-in account (null for a personal account). The token is
        /// refreshed first, so a switch of organization made on the server is seen here.
        /// </summary>
        public static async Task<string> OrganizationAsync(ApiClient api)
        {
            if (api == null) return null;
            await api.GetValidAccessTokenAsync();
            return api.CurrentMappingOrganizationIdentity;
        }
    }
}
