/*
 * Turns a WebTriggerConfig into one curl-like option string: an optional -X method, then the URL,
 * then header, --json, signing-secret, --no-wait and variable options in that fixed order. Values
 * that may hold spaces or quotes go through AppendQuoted, which wraps them in single quotes.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace Codice.CM.Triggers
{
    public static class SerializeWebTriggerConfig
    {
        public static string Serialize(WebTriggerConfig config)
        {
            StringBuilder result = new StringBuilder(128);

            // POST is the default and is left out, so a null or POST method adds nothing, while
            // PUT gives "-X PUT " followed by the URL.
            if (config.HttpMethod != null && !config.HttpMethod.Equals(HttpMethod.Post))
            {
                result.Append("-X ");
                result.Append(config.HttpMethod.Method);
                result.Append(' ');
            }

            result.Append(config.Url);

            foreach (KeyValuePair<string, string> header in config.Headers)
            {
                result.Append(" -H ");
                // Key and value are joined as "Key: Value" inside one quoted token.
                AppendQuoted(result, string.Concat(header.Key, ": ", header.Value));
            }

            if (config.JsonInput) result.Append(" --json");

            if (!string.IsNullOrEmpty(config.SigningSecret))
            {
                result.Append(" --signing-secret ");
                AppendQuoted(result, config.SigningSecret);
            }

            if (config.FireAndForget) result.Append(" --no-wait");

            foreach (KeyValuePair<string, string> trigger_variable in config.Variables)
            {
                result.Append(" --var ");
                AppendQuoted(result, string.Concat(trigger_variable.Key, ": ", trigger_variable.Value));
            }

            return result.ToString();
        }

        /// <summary>
        /// Puts a backslash before each backslash and single quote, then wraps the text in single
        /// quotes, so it's becomes 'it\'s'.
        /// </summary>
        static void AppendQuoted(StringBuilder sb, string content)
        {
            sb.Append('\'');

            for (int i = 0; i < content.Length; ++i)
            {
                char c = content[i];
                if (c == '\\' || c == '\'')
                    sb.Append('\\');
                sb.Append(c);
            }

            sb.Append('\'');
        }
    }
}
