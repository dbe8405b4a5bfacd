/*
 * Reads ignore-pattern files line by line and feeds them into a Filter. Lines are trimmed, and
 * blank lines or lines starting with "#" are skipped. Each remaining rule loses a leading
 * "$workspace" and has its backslashes turned into forward slashes, while any leading "!" negation
 * is kept. A missing file adds nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Codice.CM.Common.Matcher
{
    public static class FilterReader
    {
        public static void LoadMatchPatterns(
            Filter filter,
            string file)
        {
            if (!File.Exists(file))
                return;

            List<string> rules = ReadPatternLines(file);

            foreach (string rule in rules)
                filter.AddRule(NormalizeRulePath(rule));
        }

        public static List<string> ReadPatternLines(string file)
        {
            List<string> result = new List<string>();

            if (!File.Exists(file))
                return result;

            // Any read error stops reading and returns the lines collected so far, so a failing
            // file yields a partial or empty list instead of an exception.
            try
            {
                using (StreamReader reader = new StreamReader(file))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (IsWhitespaceOrComment(line))
                            continue;

                        result.Add(line);
                    }

                    return result;
                }
            }
            catch
            {
                return result;
            }
        }

        /// <summary>
        /// Unlike ReadPatternLines, this keeps blank and comment lines (only trimming them) and
        /// does not catch read errors.
        /// </summary>
        public static List<string> ReadAllLines(string file)
        {
            if (!File.Exists(file))
                return new List<string>();

            return File.ReadAllLines(file).Select(line => line.Trim()).ToList();
        }

        public static bool IsWhitespaceOrComment(string line)
        {
            // Lines passed here are already trimmed, so "#" must be the first non-blank character
            // to mark a comment.
            return string.IsNullOrWhiteSpace(line) || line[0] == '#';
        }

        static string NormalizeRulePath(string entry)
        {
            // For example, "!$workspace\bin\" loses its "!" and "$workspace", becomes "/bin/", and
            // is returned as "!/bin/". A rule that ends up empty is dropped later by
            // Filter.AddRule.
            string normalized = entry;

            if (IsAnExceptionRule(normalized))
                normalized = normalized.Substring(1);

            if (normalized.StartsWith("$workspace"))
            {
                normalized = normalized.Substring("$workspace".Length);
            }

            normalized = normalized.Replace(WindowsPathSeparator, UnixPathSeparator);

            return IsAnExceptionRule(entry) ? Filter.NEGATION_PREFFIX + normalized : normalized;
        }

        static bool IsAnExceptionRule(string entry)
        {
            // Entries come from non-blank trimmed lines, so index 0 always exists.
            return entry[0] == Filter.NEGATION_PREFFIX;
        }

        const string UnixPathSeparator = "/";
        const string WindowsPathSeparator = "\\";
    }
}
