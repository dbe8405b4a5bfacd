/*
 * Response with one token string from the 'token' key, omitted when a null is serialized.
 */
using Newtonsoft.Json;

namespace Codice.Client.Common.WebApi
{
    namespace Responses
    {
        public class UnityJWTTokenResponse
        {
            [JsonProperty("token", NullValueHandling = NullValueHandling.Ignore)]
            public string Token { get; set; }
        }
    }
}
