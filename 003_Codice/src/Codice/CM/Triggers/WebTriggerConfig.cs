/*
 * Holds one parsed web trigger's settings; WebTriggerClient overwrites SigningSecret and the
 * Variables values with decrypted ones before building each request.
 */
using System.Collections.Generic;
using System.Net.Http;

namespace Codice.CM.Triggers
{
    public sealed class WebTriggerConfig
    {
        public readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        public readonly List<KeyValuePair<string, string>> Variables = new List<KeyValuePair<string, string>>();

        public HttpMethod HttpMethod;
        public string Url;
        public bool JsonInput;
        public bool FireAndForget;
        public string SigningSecret;
    }
}
