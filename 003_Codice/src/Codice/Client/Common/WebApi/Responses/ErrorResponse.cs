/*
 * Error wrapper whose nested ErrorFields type, a code and a message, is reused as the Error
 * property of the other responses.
 */
using Newtonsoft.Json;

namespace Codice.Client.Common.WebApi.Responses
{
    public class ErrorResponse
    {
        [JsonProperty("error")]
        public ErrorFields Error { get; set; }

        public class ErrorFields
        {
            public string ErrorCode { get; set; }
            public string Message { get; set; }
        }
    }
}
