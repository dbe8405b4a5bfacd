/*
 * Request body for a subscription that maps one flag and two strings to the 'ugo',
 * 'organizationName' and 'regionName' keys.
 */
using Newtonsoft.Json;

namespace Codice.Client.Common.WebApi
{
    namespace Requests
    {
        public class CreateUnitySubscriptionRequest
        {
            [JsonProperty("ugo", NullValueHandling = NullValueHandling.Ignore)]
            public bool IsUGOSubscription { get; set; }

            /// <summary>
            /// Null strings are left out of the serialized JSON.
            /// </summary>
            [JsonProperty("organizationName", NullValueHandling = NullValueHandling.Ignore)]
            public string BELBENEXOrganizationName { get; set; }

            [JsonProperty("regionName", NullValueHandling = NullValueHandling.Ignore)]
            public string BELBENEXDatacenter { get; set; }
        }
    }
}
