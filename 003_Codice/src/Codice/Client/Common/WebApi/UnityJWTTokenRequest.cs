/*
 * Request body with one token string, left out of the JSON when null.
 */
using Newtonsoft.Json;

namespace Codice.Client.Common.WebApi
{
    namespace Requests
    {
        public class UnityJWTTokenRequest
        {
            [JsonProperty("token", NullValueHandling = NullValueHandling.Ignore)]
            public string Token { get; set; }
        }
    }
}
