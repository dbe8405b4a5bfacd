/*
 * Request body with an organization name, a datacenter and an encryption flag; it carries no JSON
 * attributes.
 */
namespace Codice.Client.Common.WebApi
{
    namespace Requests
    {
        public class CreateOrganizationRequest
        {
            public string Name { get; set; }

            public string Datacenter { get; set; }

            public bool IsEncrypted { get; set; }
        }
    }
}
