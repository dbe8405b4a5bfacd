/*
 * JSON shape of a token response with a user, three token strings and an error.
 */
using Newtonsoft.Json;

namespace Codice.Client.Common.WebApi.Responses
{
    public class OAuthTokenResponse
    {
        /// <summary>
        /// A public field rather than a property; the attribute still maps it to 'authAccessToken'.
        /// </summary>
        [JsonProperty("authAccessToken")]
        public string AuthAccessToken;

        [JsonProperty("user")]
        public string User { get; set; }

        [JsonProperty("accessToken")]
        public string AccessToken { get; set; }

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }

        [JsonProperty("error")]
        public ErrorResponse.ErrorFields Error { get; set; }
    }
}
