/*
 * Target type for the organization JSON that GetOrganizationInfo deserializes, whose camel-case
 * naming policy maps onto these properties; a null Region makes that lookup report failure.
 */
namespace Codice.CM.Common.WebApi.Responses
{
    public class UnityOrganizationResponse
    {
        public class RegionInfo
        {
            public string Name { get; set; }
            public string PlasticUrl { get; set; }
            public string HttpUrl { get; set; }
            public int Version { get; set; }
        }

        public string GenesisOrganizationId { get; set; }
        public string DisplayName { get; set; }
        public string Slug { get; set; }
        public string Status { get; set; }
        public string Type { get; set; }
        public bool IsEncrypted { get; set; }
        public RegionInfo Region { get; set; }
    }
}
