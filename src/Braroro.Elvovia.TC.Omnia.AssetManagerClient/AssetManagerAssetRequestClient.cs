using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace Braroro.Elvovia.TC.Omnia.AssetManagerClient
{
    /// <summary>
    /// Client of the asset manager's api/AssetRequest.
    /// </summary>
    public class AssetManagerAssetRequestClient
    {
        private readonly HttpClient httpClient;

        public AssetManagerAssetRequestClient(HttpClient httpClient)
        {
            this.httpClient = httpClient;
        }

        /// <summary>
        /// Disables or enables an asset; false when the service refuses or answers other than 2xx.
        /// </summary>
        public async Task<bool> DisableAsync(DisableAssetCmd cmd)
        {
            using var response = await httpClient.PostAsJsonAsync("api/AssetRequest/Disable", cmd);
            return response.IsSuccessStatusCode && await response.Content.ReadFromJsonAsync<bool>();
        }
    }
}
