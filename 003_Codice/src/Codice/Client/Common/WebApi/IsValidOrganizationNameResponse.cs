/*
 * Response with an error block and a validity flag; the flag has no attribute, so it binds by its
 * property name.
 */
using Newtonsoft.Json;

namespace Codice.Client.Common.WebApi
{
    namespace Responses
    {
        public class IsValidOrganizationNameResponse
        {
            [JsonProperty("error")]
            public ErrorResponse.ErrorFields Error { get; set; }

            public bool IsValidOrganizationName { get; set; }
        }
    }
}
