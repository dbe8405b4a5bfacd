/*
 * JSON shape of a response that offers two help actions, contact and subscription, each a message
 * with a button caption and URL, alongside an optional error.
 */
using Newtonsoft.Json;

namespace Codice.Client.Common.WebApi
{
    namespace Responses
    {
        public class CloudOrganizationHelpActionsResponse
        {
            [JsonProperty("contact")]
            public Action Contact { get; set; }
            [JsonProperty("subscription")]
            public Action Subscription { get; set; }

            [JsonProperty("error")]
            public ErrorResponse.ErrorFields Error { get; set; }

            /// <summary>
            /// Shared shape for both actions; Button stays null when the JSON has no 'button' key.
            /// </summary>
            public class Action
            {
                [JsonProperty("message")]
                public string Message { get; set; }
                [JsonProperty("button")]
                public ActionButton Button { get; set; }
            }

            public class ActionButton
            {
                [JsonProperty("caption")]
                public string Caption { get; set; }
                [JsonProperty("url")]
                public string Url { get; set; }
            }
        }
    }
}
