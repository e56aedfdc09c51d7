/*
 * Wraps Connect's HTTP calls. CreateClient posts a ClientCreate and stores the returned id, which
 * the pincode, subscriber and transfer group paths embed, so it must succeed before those calls.
 * Failures come back as null or false, while network errors from HttpClient still throw.
 */
using BrateNix;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Resources.Types;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.Connect
{
    /// <summary>
    /// The Connect service over HTTP with JSON. The pincode, subscriber and transfer group calls
    /// are made for the client this object created.
    /// </summary>
    public class ConnectResources : IConnectResources
    {
        /// <summary>
        /// Used only for outgoing bodies: properties become camelCase (ProductKey to productKey),
        /// and enums are written by name, e.g. TransferStatus.PAUSED as "PAUSED".
        /// </summary>
        private static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Converters = { new StringEnumConverter() }
        };

        private readonly HttpClient _httpClient;
        /// <summary>
        /// Set only by CreateClient and read by every call whose path starts with
        /// clients/{_clientId}, so those calls need an earlier successful CreateClient.
        /// </summary>
        private string _clientId;

        public ConnectResources(string appName, string releaseTypeOrCustomUrl)
        {
            // The base address fixes the server for this object's lifetime, and the user agent
            // carries the app name on every request.
            _httpClient = new HttpClient { BaseAddress = new Uri(GetBaseUrl(releaseTypeOrCustomUrl)) };
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(appName);
        }

        public async Task<ClientResponse> CreateClient(ClientCreate client)
        {
            using (HttpResponseMessage response = await _httpClient.PostAsync("clients", ToContent(client)))
            {
                if (!response.IsSuccessStatusCode)
                {
                    // A rejected create leaves any earlier _clientId in place.
                    return null;
                }

                // Default deserializer settings match JSON names case-insensitively, so a
                // camel-cased reply still fills Id and rateLimit.
                ClientResponse clientResponse = JsonConvert.DeserializeObject<ClientResponse>(await response.Content.ReadAsStringAsync());
                // A body that parses to null clears the stored id.
                _clientId = clientResponse?.Id;
                return clientResponse;
            }
        }

        /// <summary>
        /// Unlike the pincode and subscriber calls, this call and DestroyClient take the id from
        /// the caller rather than from _clientId.
        /// </summary>
        public Task<bool> UpdateClient(ClientUpdate client, string clientId)
        {
            return Succeeded(_httpClient.PutAsync($"clients/{clientId}", ToContent(client)));
        }

        public Task<bool> DeleteSubscribers()
        {
            return Succeeded(_httpClient.DeleteAsync($"clients/{_clientId}/subscribers"));
        }

        public Task<bool> DeletePincodes()
        {
            return Succeeded(_httpClient.DeleteAsync($"clients/{_clientId}/pincodes"));
        }

        public async Task<Pincode> GeneratePincode()
        {
            // Posts with no body; the Pincode comes back in the reply.
            using (HttpResponseMessage response = await _httpClient.PostAsync($"clients/{_clientId}/pincodes", null))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<Pincode>(await response.Content.ReadAsStringAsync());
            }
        }

        public Task<bool> CreateTransferGroup(TransferGroupCreate transferGroup)
        {
            return Succeeded(_httpClient.PostAsync($"clients/{_clientId}/transfergroups", ToContent(transferGroup)));
        }

        public Task<bool> UpdateTransfer(TransferUpdate transfer)
        {
            // The path uses the transfer's own Uuid, so this call does not need CreateClient to
            // have run.
            return Succeeded(_httpClient.PutAsync($"transfers/{transfer.Uuid}", ToContent(transfer)));
        }

        public Task<bool> DestroyClient(string clientId)
        {
            return Succeeded(_httpClient.DeleteAsync($"clients/{clientId}"));
        }

        /// <summary>
        /// A custom URL is used as given; otherwise the release channel's name picks Connect's
        /// server, and any other name (or none) is production.
        /// </summary>
        private static string GetBaseUrl(string releaseTypeOrCustomUrl)
        {
            string url;
            if (Uri.IsWellFormedUriString(releaseTypeOrCustomUrl, UriKind.Absolute))
            {
                url = releaseTypeOrCustomUrl;
            }
            else
            {
                // Parsing ignores case, so "staging" and "Staging" both pick STAGING; text that
                // names no enum value, or null, falls back to PRODUCTION.
                ReleaseTypeEnum releaseType = Enum.TryParse(releaseTypeOrCustomUrl, true, out ReleaseTypeEnum parsed) ? parsed : ReleaseTypeEnum.PRODUCTION;
                switch (releaseType)
                {
                    case ReleaseTypeEnum.DEVELOP:
                        url = SettingProvider.CONNECT_DEVELOP;
                        break;
                    case ReleaseTypeEnum.STAGING:
                        url = SettingProvider.CONNECT_STAGING;
                        break;
                    default:
                        url = SettingProvider.CONNECT_PRODUCTION;
                        break;
                }
            }

            // The call paths are relative, so they join under the base only when it ends with '/'.
            return url.EndsWith("/") ? url : url + "/";
        }

        private static StringContent ToContent(object body)
        {
            return new StringContent(JsonConvert.SerializeObject(body, _jsonSettings), Encoding.UTF8, "application/json");
        }

        private static async Task<bool> Succeeded(Task<HttpResponseMessage> request)
        {
            // Only the status code is read before the response is disposed, so error bodies are
            // never looked at.
            using (HttpResponseMessage response = await request)
            {
                return response.IsSuccessStatusCode;
            }
        }
    }
}
