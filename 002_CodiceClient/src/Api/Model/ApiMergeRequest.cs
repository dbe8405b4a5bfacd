/*
 * Request body naming the merge source through a required JSON field called sourceSpec.
 */
using System.ComponentModel.DataAnnotations;

using Newtonsoft.Json;

namespace Codice.Client.Api.Model
{
    public class ApiMergeRequest
    {
        public ApiMergeRequest()
        {
        }

        [JsonProperty("sourceSpec")]
        [Required]
        public string SourceSpec { get; set; }
    }
}
