/*
 * JSON shapes for a list of sign-in providers, each with a URL action, a kind and a display name,
 * plus an error.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Codice.Client.Common.WebApi
{
    namespace Responses
    {
        public class SsoProvider
        {
            /// <summary>
            /// The explicit values keep the numeric JSON form stable; no converter is attached, so
            /// the serializer writes the number.
            /// </summary>
            public enum KnownType
            {
                Email = 0,
                UnityId = 1,
                Google = 2,
                SSO = 3
            };

            [JsonProperty("urlAction")]
            public string UrlAction { get; set; }

            [JsonProperty("Type")]
            public KnownType Type { get; set; }

            [JsonProperty("DisplayName")]
            public string DisplayName { get; set; }

            public const string GOOGLE_URL_ACTION = "google";
            public const string UNITY_URL_ACTION = "unityid";

            /// <summary>
            /// This is the only constructor, so Newtonsoft.Json builds instances through it,
            /// matching urlAction and type to JSON keys; DisplayName is then set through its
            /// setter.
            /// </summary>
            public SsoProvider(string urlAction, KnownType type)
            {
                UrlAction = urlAction;
                Type = type;
            }
        }

        public class SsoProvidersResponse
        {
            [JsonProperty("error")]
            public ErrorResponse.ErrorFields Error { get; set; }

            [JsonProperty("Providers")]
            public List<SsoProvider> SSOProviders { get; set; }
        }
    }
}
