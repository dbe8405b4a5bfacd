/*
 * Wraps a user search pattern in a compiled, case-insensitive regex. The pattern is first
 * converted from wildcard syntax, then anchored according to quotes and wildcards in the converted
 * text. Fully quoted or wildcard patterns must match the whole input, a pattern with only a
 * leading quote loses that quote, and anything else matches as a substring anywhere in the input.
 */
using System.Text.RegularExpressions;

using Codice.CM.Common.Matcher;
using Codice.Utils;

namespace Codice.Client.Common
{
    public class CaseInsensitiveRegExpMatcher
    {
        public CaseInsensitiveRegExpMatcher(string userPattern)
        {
            CodiceAssert.IsNotNull(userPattern, "User pattern cannot be null");

            mPattern = userPattern;

            string pattern = SetupRegexPattern(userPattern);

            mRegex = new Regex(pattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);
        }

        public string Pattern
        {
            get
            {
                return mPattern;
            }
        }

        public bool Matches(string input)
        {
            return mRegex.IsMatch(input);
        }

        string SetupRegexPattern(string userPattern)
        {
            string pattern = PatternGenerator.ConvertWildcardPatternToRegex(userPattern);

            // Order matters: a fully quoted pattern is checked before the wildcard test, so quoted
            // text containing '*' or '?' is anchored by stripping its quotes rather than by adding
            // more.
            if (IsExactMatch(pattern))
                return SetupExactMatch(pattern);

            if (ContainsWildcards(pattern))
            {
                return SetupWildcardMatch(pattern);
            }

            if (IsPartialExactMatch(pattern))
                return SetupPartialExactMatch(pattern);

            // Left unanchored, so IsMatch succeeds when the pattern occurs anywhere, e.g. abc
            // matches "xABCy".
            return pattern;
        }

        static bool IsExactMatch(string pattern)
        {
            return pattern.StartsWith("\"") && pattern.EndsWith("\"")
                && pattern.Length >= 2;
        }

        static string SetupExactMatch(string pattern)
        {
            string patternBetweenQuotes = pattern.Substring(1, pattern.Length - 2);

            return "^" + patternBetweenQuotes + "$";
        }

        static bool ContainsWildcards(string pattern)
        {
            return pattern.IndexOf('*') >= 0 || pattern.IndexOf('?') >= 0;
        }

        static string SetupWildcardMatch(string pattern)
        {
            string surroundedPattern = SurroundWithQuotes(pattern);

            return SetupExactMatch(surroundedPattern);
        }

        static string SurroundWithQuotes(string pattern)
        {
            string surroundedPattern = pattern;

            if (!pattern.StartsWith("\""))
                surroundedPattern = "\"" + surroundedPattern;

            if (!pattern.EndsWith("\""))
                surroundedPattern = surroundedPattern + "\"";

            return surroundedPattern;
        }

        static bool IsPartialExactMatch(string pattern)
        {
            return pattern.StartsWith("\"") && pattern.Length >= 2;
        }

        static string SetupPartialExactMatch(string pattern)
        {
            // Removes only the leading quote and adds no anchors, so "abc still matches inside
            // longer input.
            return pattern.Substring(1, pattern.Length - 1);
        }

        readonly Regex mRegex;
        readonly string mPattern;
    }
}
