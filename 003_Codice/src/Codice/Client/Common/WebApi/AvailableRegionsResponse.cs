/*
 * JSON shape of a response that lists available regions, each with a name and a description, plus
 * an error block and a default entry.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Codice.Client.Common.WebApi
{
    namespace Responses
    {
        public class AvailableRegionsResponse
        {
            [JsonProperty("error")]
            public ErrorResponse.ErrorFields Error { get; set; }

            [JsonProperty("regions")]
            public List<AvailableRegion> RegionDetails { get; set; }

            /// <summary>
            /// An int taken from the 'DefaultDatacenter' key; it stays 0 when the key is absent.
            /// </summary>
            [JsonProperty("DefaultDatacenter")]
            public int DefaultRegionIndex { get; set; }
        }

        public class AvailableRegion
        {
            [JsonProperty("name")]
            public string Name { get; set; }
            [JsonProperty("description")]
            public string Description { get; set; }
        }
    }
}
