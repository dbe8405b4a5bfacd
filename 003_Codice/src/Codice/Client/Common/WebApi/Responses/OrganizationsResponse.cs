/*
 * JSON shape of an organizations listing: names, a flag for whether an organization can be
 * created, and per-organization details keyed by the JSON object's keys, plus an error.
 */
using System.Collections.Generic;
using Codice.Client.Common.Tree;
using Newtonsoft.Json;

namespace Codice.Client.Common.WebApi.Responses
{
    public class OrganizationsResponse
    {
        [JsonProperty("error")]
        public ErrorResponse.ErrorFields Error { get; set; }

        [JsonProperty("organizations")]
        public List<string> Organizations { get; set; }

        /// <summary>
        /// Ignored by the serializer, so it stays null after deserialization until code sets it.
        /// </summary>
        [JsonIgnore]
        public List<string> CloudServers { get; set; }

        [JsonProperty("canCreateAnOrganization")]
        public bool CanCreateAnOrganization { get; set; }

        [JsonProperty("organizationInfo")]
        public Dictionary<string, OrganizationInformation> OrganizationInfo { get; set; }

        public class OrganizationInformation
        {
            /// <summary>
            /// A constant, not a serialized member, that holds one possible Type string.
            /// </summary>
            [JsonIgnore]
            public const string ORGANIZATION_TYPE_UNITY = "unity";

            [JsonProperty("genesisOrganizationId")]
            public string GenesisOrganizationId { get; set; }
            [JsonProperty("displayName")]
            public string DisplayName { get; set; }
            [JsonProperty("slug")]
            public string Slug { get; set; }
            [JsonProperty("type")]
            public string Type { get; set; }
        }
    }
}
