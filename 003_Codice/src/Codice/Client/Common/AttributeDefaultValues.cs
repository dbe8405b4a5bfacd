/*
 * Extracts default values from a free-text comment that contains a "default:" marker. Parse looks
 * only at the text after the last marker. If that text, trimmed, spans several lines, it is
 * returned whole as one value; otherwise the rest of the marker's line is split into a list. Empty
 * or marker-free comments yield an empty array.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Codice.Client.Common
{
    public static class AttributeDefaultValues
    {
        public static bool HasDefaultMarker(string comment)
        {
            return !string.IsNullOrEmpty(comment)
                && comment.IndexOf(DEFAULT_KEY) != -1;
        }

        public static string[] Parse(string comment)
        {
            if (string.IsNullOrEmpty(comment))
                return new string[] { };

            // The last marker wins: in "default: a\ndefault: b" only "b" is read.
            int defaultKeyFirstPos = comment.LastIndexOf(DEFAULT_KEY);

            if (defaultKeyFirstPos == -1)
                return new string[] { };

            defaultKeyFirstPos = defaultKeyFirstPos + DEFAULT_KEY.Length;

            string[] aMultilineTemplate = ParseMultilineTemplate(
                comment, defaultKeyFirstPos);

            if (aMultilineTemplate != null)
                return aMultilineTemplate;

            int i = comment.IndexOf('\n', defaultKeyFirstPos);

            if (i == -1)
                i = comment.Length;

            string removeExceedingContentFromComment = comment.Substring(
                defaultKeyFirstPos, i - defaultKeyFirstPos).Trim();

            return CommaSeparatedListToArray(removeExceedingContentFromComment);
        }

        static string[] ParseMultilineTemplate(string comment, int startIndex)
        {
            string sCommentMultiline = comment.Substring(startIndex).Trim();

            // Returning null tells Parse to fall back to single-line parsing. A multiline value
            // keeps its inner line breaks and loses only wrapping quotes, e.g. "\"x\ny\"" becomes
            // "x\ny".
            if (sCommentMultiline.IndexOf('\n') == -1)
                return null;

            if (sCommentMultiline.Length >= 2 &&
                sCommentMultiline[0] == '"' &&
                sCommentMultiline[sCommentMultiline.Length - 1] == '"')
            {
                return new[] { sCommentMultiline.Substring(1, sCommentMultiline.Length - 2) };
            }

            return new[] { sCommentMultiline };
        }

        static string[] CommaSeparatedListToArray(string str)
        {
            if (str == string.Empty)
                return new string[] { };

            List<string> result = new List<string>();
            // Each match is either a double-quoted run or a run without commas and spaces. So
            // "open, \"in progress\", done" yields open, in progress, done, while an unquoted in
            // progress would yield two values.
            MatchCollection splittedValues = Regex.Matches(str, @"(?<value>""[^""]*""|[^, ]+)");

            foreach (Match matchValue in splittedValues)
            {
                string value = RemoveWrappingQuotes(matchValue.Groups["value"].Value.Trim());

                // An empty quoted value "\"\"" becomes empty after unquoting and is dropped.
                if (!string.IsNullOrEmpty(value))
                    result.Add(value);
            }

            return result.ToArray();
        }

        static string RemoveWrappingQuotes(string str)
        {
            if (string.IsNullOrEmpty(str))
                return string.Empty;

            if (str.Length >= 2 && str.IndexOf('"') == 0 && str.LastIndexOf('"') == str.Length - 1)
            {
                str = str.Substring(1);
                str = str.Substring(0, str.Length - 1);
            }

            return str;
        }

        const string DEFAULT_KEY = "default:";
    }
}
