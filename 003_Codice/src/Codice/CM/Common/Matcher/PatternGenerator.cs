/*
 * Turns wildcard rules into .NET regular expression text. Regex metacharacters are escaped first,
 * with the backslash handled before the rest so the backslashes added by later escapes are not
 * doubled. '?' becomes '.' (any one character), and this happens after dots are escaped, so it
 * stays a wildcard. GetPatternFromWildCardPath then gives '**' any-depth meaning and '*'
 * single-segment meaning, while ConvertWildcardPatternToRegex maps every '*' to '.*'.
 */
using System.IO;

namespace Codice.CM.Common.Matcher
{
    public static class PatternGenerator
    {
        public static string GetPatternFromWildCardPath(string wildCardPath)
        {
            // The pattern is anchored at the start. The end is left open when the path ends with
            // the platform directory separator, so the pattern also matches anything below it.
            string pattern = "^{0}";

            if (wildCardPath[wildCardPath.Length - 1] != Path.DirectorySeparatorChar)
                pattern += "$";

            return string.Format(
                pattern,
                ReplaceRegexCharsExceptWildcard(wildCardPath)
                    .Replace(AnyDepthWildcard, DotExpression + DirectoryDepthSeparator)
                    .Replace(AnyCharacterSequenceWildcard, AnyDepthDirectoryWildcard)
                    .Replace(DirectoryDepthSeparator, AnyCharacterSequenceWildcard));
        }

        public static string ConvertWildcardPatternToRegex(string pattern)
        {
            // No anchors are added, so the result matches anywhere unless the caller anchors it.
            // For example, "a*.txt" becomes "a.*\.txt".
            return ReplaceRegexCharsExceptWildcard(pattern)
                .Replace(AnyCharacterSequenceWildcard, AnyCharacterSequenceRegex);
        }

        static string ReplaceRegexCharsExceptWildcard(string pattern)
        {
            return pattern
                .Replace(BackslashExpression, BackslashRegex)
                .Replace(DotExpression, DotRegex)
                .Replace(OpenParenthesisExpression, OpenParenthesisRegex)
                .Replace(CloseParenthesisExpression, CloseParenthesisRegex)
                .Replace(OpenBracketExpression, OpenBracketRegex)
                .Replace(CloseBracketExpression, CloseBracketRegex)
                .Replace(OpenBraceExpression, OpenBraceRegex)
                .Replace(CloseBraceExpression, CloseBraceRegex)
                .Replace(AlternationExpression, AlternationRegex)
                .Replace(NumberRepetitionExpression, NumberRepetitionRegex)
                .Replace(NonGreedyExpression, NonGreedyRegex)
                .Replace(SingleCharacterExpression, DotExpression);
        }

        const string SingleCharacterExpression = "?";
        const string DotExpression = ".";
        const string DotRegex = @"\.";

        const string BackslashExpression = @"\";
        const string BackslashRegex = @"\\";

        const string OpenParenthesisExpression = "(";
        const string OpenParenthesisRegex = @"\(";
        const string CloseParenthesisExpression = ")";
        const string CloseParenthesisRegex = @"\)";

        const string OpenBracketExpression = "[";
        const string OpenBracketRegex = @"\[";
        const string CloseBracketExpression = "]";
        const string CloseBracketRegex = @"\]";

        const string OpenBraceExpression = "{";
        const string OpenBraceRegex = @"\{";
        const string CloseBraceExpression = "}";
        const string CloseBraceRegex = @"\}";

        const string AlternationExpression = "|";
        const string AlternationRegex = @"\|";
        const string NumberRepetitionExpression = "#";
        const string NumberRepetitionRegex = @"\#";
        const string NonGreedyExpression = "+";
        const string NonGreedyRegex = @"\+";

        const string AnyCharacterSequenceWildcard = "*";
        const string DirectoryDepthSeparator = "·";
        const string AnyDepthWildcard = "**";
        const string AnyCharacterSequenceRegex = ".*";
        /// <summary>
        /// This is any run of characters other than '\' or '/', that is, at most one path segment.
        /// </summary>
        const string AnyDepthDirectoryWildcard = @"[^\\\/]*";
    }
}
