/*
 * Regex helpers that read the value that follows a spec prefix; each returns the captured text, or
 * null when the pattern does not match.
 */
using System.Text.RegularExpressions;
using Codice.CM.Common;

namespace Codice.Client.Common.Specs
{
    internal static class ExtractSpecString
    {
        internal static string Extract(string spec, string prefix)
        {
            // The prefix goes into the pattern unescaped, and the capture runs up to the first
            // '@', so 'br:/main@repo' with prefix 'br:' gives '/main'.
            Regex regEx = new Regex(
                prefix + @"(?<str>[^@]+)",
                RegexOptions.Compiled);

            Match match = regEx.Match(spec);

            if (!match.Success)
                return null;

            return match.Groups["str"].ToString();
        }

        internal static string ExtractExactId(string spec, string prefix)
        {
            // Anchored at both ends: 'cs:12' gives '12', but 'cs:12@repo' gives null.
            Regex regEx = new Regex(
                "^" + prefix + @"(?<id>[0-9]+)$");

            Match match = regEx.Match(spec);

            if (!match.Success)
                return null;

            return match.Groups["id"].ToString();
        }

        internal static string ExtractId(string spec, string prefix)
        {
            // Unanchored, so 'cs:12@repo' gives '12' and so does 'xcs:12'.
            Regex regEx = new Regex(prefix + @"(?<id>[0-9]+)");

            Match match = regEx.Match(spec);

            if (!match.Success)
                return null;

            return match.Groups["id"].ToString();
        }
    }
}
