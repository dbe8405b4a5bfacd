// STAND-IN for the web services: the start arguments of the stand-in, which give what the real
// services would know (users and their tokens, organizations and their regions, the last version).
using System;
using System.Collections.Generic;

namespace WebServices
{
    public class WebServicesArguments
    {
        /// <summary>
        /// --port=N (0: any free port), --user=NAME:TOKEN, --organization=NAME=HOST:PORT (the
        /// repository server of the organization's region), --last-version=X.Y.Z.W.
        /// </summary>
        public WebServicesArguments(string[] args)
        {
            foreach (string arg in args)
            {
                string value;

                if (TryGetValue(arg, "--port=", out value))
                    Port = int.Parse(value);
                else if (TryGetValue(arg, "--user=", out value))
                    Add(Tokens, value, ':');
                else if (TryGetValue(arg, "--organization=", out value))
                    Add(Regions, value, '=');
                else if (TryGetValue(arg, "--last-version=", out value))
                    LastVersion = value;
                else
                    throw new ArgumentException("Unknown argument: " + arg);
            }
        }

        static bool TryGetValue(string arg, string prefix, out string value)
        {
            value = arg.StartsWith(prefix) ? arg.Substring(prefix.Length) : null;
            return value != null;
        }

        static void Add(Dictionary<string, string> values, string value, char separator)
        {
            int index = value.IndexOf(separator);
            values[value.Substring(0, index)] = value.Substring(index + 1);
        }

        public int Port = 18080;
        public string LastVersion = string.Empty;
        public readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
        public readonly Dictionary<string, string> Regions = new Dictionary<string, string>();
    }
}
