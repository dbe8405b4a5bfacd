/*
 * Response that carries a URL from the 'url' key and an optional error.
 */
using Newtonsoft.Json;

namespace Codice.Client.Common.WebApi.Responses
{
    public class WelcomePageResponse
    {
        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("error")]
        public ErrorResponse.ErrorFields Error { get; set; }
    }
}
