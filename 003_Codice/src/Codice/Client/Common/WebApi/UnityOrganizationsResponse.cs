/*
 * JSON shape of an organization list in which each entry has a genesis id and a name; null values
 * are skipped when serializing, and a JSON null leaves the property unchanged.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Codice.Client.Common.WebApi
{
    namespace Responses
    {
        public class UnityOrganizationsResponse
        {
            [JsonProperty("organizations", NullValueHandling = NullValueHandling.Ignore)]
            public List<Organization> Organizations { get; set; }

            public class Organization
            {
                [JsonProperty("genesisId", NullValueHandling = NullValueHandling.Ignore)]
                public string GenesisId { get; set; }

                [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
                public string Name { get; set; }
            }
        }
    }
}
