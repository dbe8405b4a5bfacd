/*
 * Request body listing partial-configure instructions, each a path paired with a load or unload
 * action.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

using Newtonsoft.Json.Converters;

namespace Codice.Client.Api.Model
{
    public class ApiPartialConfigureInfo
    {
        public ApiPartialConfigureInfo()
        {
        }

        [Required]
        public List<PartialConfiguration> Instructions { get; set; }

        public enum PartialConfigureAction
        {
            Load,
            Unload
        }

        public class PartialConfiguration
        {
            [Required]
            public string Path { get; set; }

            /// <summary>
            /// Both the System.Text.Json and Newtonsoft converters are set, so the action is
            /// written and read as its name, Load or Unload, under either serializer.
            /// </summary>
            [Required]
            [JsonConverter(typeof(JsonStringEnumConverter))]
            [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
            public PartialConfigureAction Action { get; set; }
        }
    }
}
