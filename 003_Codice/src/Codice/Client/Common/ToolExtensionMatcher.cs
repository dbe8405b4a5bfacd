/*
 * Tells whether a file name matches any entry of a semicolon-separated pattern list. An entry is
 * used as a regular expression if it looks like one, becomes "*" plus the entry if it starts with
 * a dot, and otherwise goes through PatternGenerator as a wildcard path. Case sensitivity follows
 * the file system.
 */
using System;
using System.Text.RegularExpressions;

using Codice.CM.Common.Matcher;

namespace Codice.Client.Common
{
    internal static class ToolExtensionMatcher
    {
        internal static bool IsMatch(string fileName, string allpatterns)
        {
            RegexOptions options = PathHelper.IsCaseInsensitiveFs() ?
                RegexOptions.IgnoreCase : RegexOptions.None;

            string[] patterns = allpatterns.Split(';');

            foreach (string pattern in patterns)
            {
                // Empty entries, such as those from ";;" or a trailing ";", are skipped. This also
                // keeps the index-0 checks in ToRegEx off empty strings.
                if (string.IsNullOrEmpty(pattern))
                    continue;

                if (Regex.IsMatch(fileName, ToRegEx(pattern), options))
                    return true;
            }

            return false;
        }

        static string ToRegEx(string input)
        {
            if (IsRegex(input))
                return input;

            if (IsExtension(input))
            {
                input = "*" + input;
            }

            return PatternGenerator.GetPatternFromWildCardPath(input);
        }

        static bool IsExtension(string input)
        {
            return input[0] == '.';
        }

        /// <summary>
        /// A leading "^", a trailing "$" or a "|" anywhere marks an entry as a regular expression,
        /// so "a|b" is used verbatim.
        /// </summary>
        static bool IsRegex(string input)
        {
            if (input[0] == '^')
                return true;

            if (input[input.Length - 1] == '$')
                return true;

            return input.IndexOf('|') > -1;
        }
    }
}
