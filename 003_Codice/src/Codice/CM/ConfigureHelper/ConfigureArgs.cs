/*
 * Turns command-line arguments of the form --key=value into a key-value lookup. BuildFromCla runs
 * every argument through the nested Argument parser and stops at the first bad one. It then prints
 * a localized message and returns null rather than a partial set. Get returns null for keys that
 * were not given. Keys match case-sensitively, so --LDAPserver and --ldapserver are different
 * keys.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.ConfigureHelper
{
    public class ConfigureArgs
    {
        public int Count { get { return mArgs.Count; } }

        public static ConfigureArgs BuildFromCla(string[] cliArgs)
        {
            ConfigureArgs args = new ConfigureArgs();
            foreach (string cliArg in cliArgs)
            {
                try
                {
                    var argument = Argument.Build(cliArg);

                    if (argument == null)
                    {
                        Console.WriteLine(ConfigureHelperLocalization.GetString(
                            ConfigureHelperLocalization.Name.InvalidParameter, cliArg));
                        return null;
                    }

                    // A repeated key makes Dictionary.Add throw, and the catch turns that into an
                    // error message and a null result. For example, '--language=en --language=es'
                    // fails.
                    args.mArgs.Add(argument.Key, argument.Value);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("{0}{1}",
                        ConfigureHelperLocalization.GetString(
                            ConfigureHelperLocalization.Name.MsgError),
                        Localization.GetCorrectExceptionMessage(ex.Message));

                    return null;
                }
            }

            return args;
        }

        public string Get(string key)
        {
            string value;
            if (mArgs.TryGetValue(key, out value))
                return value;

            return null;
        }

        Dictionary<string, string> mArgs = new Dictionary<string, string>();

        class Argument
        {
            internal readonly string Key;
            internal readonly string Value;

            const string ARG_PREFIX = "--";

            /// <summary>
            /// Splits at the first '='. Because the argument starts with "--", that '=' is at index
            /// 2 or later, so the key length is never negative. For example, '--LDAPpassword=a=b'
            /// gives key 'LDAPpassword' and value 'a=b'. '--=x' has an empty key and is rejected.
            /// '--port=' has an empty value, which is accepted.
            /// </summary>
            internal static Argument Build(string arg)
            {
                if (string.IsNullOrEmpty(arg) || !arg.StartsWith(ARG_PREFIX))
                    return null;

                int idxEqual = arg.IndexOf('=');

                if (idxEqual == -1)
                    return null;

                string key = arg.Substring(ARG_PREFIX.Length, idxEqual - ARG_PREFIX.Length);

                if (key == string.Empty)
                    return null;

                string value = arg.Substring(idxEqual + 1);

                return new Argument(key, value);
            }

            Argument(string key, string value)
            {
                Key = key;
                Value = value;
            }
        }
    }
}
