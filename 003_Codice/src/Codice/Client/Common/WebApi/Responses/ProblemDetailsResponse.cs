/*
 * JSON shape of a problem-details error body with type, title, status, detail and instance; null
 * members are left out when serializing.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Codice.Client.Common.WebApi.Responses
{
    public class ProblemDetailsResponse
    {
        public ProblemDetailsResponse()
        {
            // The ordinal comparer makes extension keys case-sensitive.
            Extensions = new Dictionary<string, object>(System.StringComparer.Ordinal);
        }

        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }

        [JsonProperty("title", NullValueHandling = NullValueHandling.Ignore)]
        public string Title { get; set; }

        /// <summary>
        /// Nullable, so an absent status stays null instead of becoming 0.
        /// </summary>
        [JsonProperty("status", NullValueHandling = NullValueHandling.Ignore)]
        public int? Status { get; set; }
        [JsonProperty("detail", NullValueHandling = NullValueHandling.Ignore)]
        public string Detail { get; set; }

        [JsonProperty("instance", NullValueHandling = NullValueHandling.Ignore)]
        public string Instance { get; set; }

        /// <summary>
        /// Collects every JSON member that no named property maps, and writes those members back at
        /// the top level when serializing.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, object> Extensions { get; set; }
    }
}
