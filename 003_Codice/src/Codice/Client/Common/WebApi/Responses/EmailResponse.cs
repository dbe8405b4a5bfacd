/*
 * Response that carries only an optional error block.
 */
using Newtonsoft.Json;

namespace Codice.Client.Common.WebApi.Responses
{
    public class EmailResponse
    {
        [JsonProperty("error")]
        public ErrorResponse.ErrorFields Error { get; set; }
    }
}
