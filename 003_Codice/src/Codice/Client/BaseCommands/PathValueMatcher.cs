/*
 * Maps paths to values of type T using a rules file. A line parser splits each line into a rule
 * and a value, either as rule:value or as value followed by the rule. PathValueMatcher sorts each
 * parsed rule by its shape into an extension, wildcard, path or plain-name table. TryMatchValue
 * then tries the full path, the file name, the extension and the wildcard patterns, in that order,
 * and the first hit wins. Rules build up across loads, and for a repeated rule text in the three
 * plain tables the first value is kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using Codice.Client.Common;
using Codice.Utils;
using Codice.CM.Common.Matcher;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public class PathValueColonLineParser<T> : IPathValueLineParser<T>
    {
        public PathValueColonLineParser(
            ITryParsePathValue<T> valueParser)
        {
            mValueParser = valueParser;
        }

        bool IPathValueLineParser<T>.TryParseLine(
            ReadOnlySpan<char> line,
            out RuleValuePair<T> result)
        {
            // LastIndexOf keeps any earlier colons inside the rule. For example, c:\dir\f.txt:bin
            // gives the rule c:\dir\f.txt and the value text bin.
            int indexOfColon = line.LastIndexOf(':');

            if (indexOfColon < 0)
            {
                result = RuleValuePair<T>.Empty;
                return false;
            }

            // The trimmed text after the colon must parse as a value, or the whole line is
            // rejected.
            if (!mValueParser.TryParse(line[(indexOfColon + 1)..].Trim(), out T value))
            {
                result = RuleValuePair<T>.Empty;
                return false;
            }

            result = new RuleValuePair<T>(
                line[0..indexOfColon].Trim().ToString(),
                value);
            return true;
        }

        readonly ITryParsePathValue<T> mValueParser;
    }

    public class PathValueSpaceLineParser<T> : IPathValueLineParser<T>
    {
        public PathValueSpaceLineParser(
            ITryParsePathValue<T> valueParser)
        {
            mValueParser = valueParser;
        }

        bool IPathValueLineParser<T>.TryParseLine(
            ReadOnlySpan<char> line,
            out RuleValuePair<T> result)
        {
            // The line is trimmed first, so a leading space cannot produce an empty value token.
            line = line.Trim();

            // The first space splits the line: the value comes first and the rest is the rule, so
            // rules may contain spaces. For example, bin my file.dat gives the value text bin and
            // the rule my file.dat.
            int indexOfSpace = line.IndexOf(' ');

            if (indexOfSpace < 0)
            {
                result = RuleValuePair<T>.Empty;
                return false;
            }

            if (!mValueParser.TryParse(line[0..indexOfSpace].Trim(), out T value))
            { 
                result = RuleValuePair<T>.Empty;
                return false;
            }

            result = new RuleValuePair<T>(
                line[(indexOfSpace + 1)..].Trim().ToString(),
                value);

            return true;
        }

        readonly ITryParsePathValue<T> mValueParser;
    }

    public class PathValueMatcher<T>
    {
        public static readonly string NOT_MATCHED_VALUE = string.Empty;

        public PathValueMatcher(IPathValueLineParser<T> lineParser)
        {
            mLineParser = lineParser;
        }

        public void LoadPatternsFile(string patternsFilePath)
        {
            // A missing file leaves the tables unchanged.
            if (!File.Exists(patternsFilePath))
                return;

            using (StreamReader file = new StreamReader(patternsFilePath))
            {
                // A read error stops loading at that point; rules already parsed stay in the
                // tables and the error is only logged.
                try
                {
                    string line;
                    while ((line = file.ReadLine()) != null)
                    {
                        ParseLine(line.AsSpan());
                    }
                }
                catch(Exception e)
                {
                    mLog.ErrorFormat("Error reading filter file: {0}, {1}",
                        patternsFilePath, e.Message);

                    mLog.DebugFormat("Error reading filter file: {0}",
                        e.StackTrace);
                }
            }
        }

        public bool TryMatchValue(
            string fullPath,
            string fileName,
            string ext,
            out T value)
        {
            // The lookups are exact, using the platform path comparer. A file name rule beats an
            // extension rule: with both a.cs and .cs defined, a.cs wins.
            if (TryGetKeyFromDictionary(mCustomPaths, fullPath, out value))
                return true;

            if (TryGetKeyFromDictionary(mCustomNames, fileName, out value))
                return true;

            if (TryGetKeyFromDictionary(mCustomExtensions, ext, out value))
                return true;

            // Wildcard patterns are tried only after every table misses.
            return TryGetKeyFromCustomRegex(fullPath, out value);
        }

        /// <summary>
        /// Only the extension table is consulted here.
        /// </summary>
        internal bool TryMatchValueForExtension(
            string ext,
            out T value)
        {
            return TryGetKeyFromDictionary(mCustomExtensions, ext, out value);
        }

        void ParseLine(ReadOnlySpan<char> line)
        {
            ReadOnlySpan<char> trimmed = line.TrimStart();
            if (trimmed.IsEmpty)
                return;

            // A # after any leading whitespace marks a comment line.
            if (trimmed[0] == '#')
                return;

            if (mLineParser.TryParseLine(trimmed, out RuleValuePair<T> result))
            {
                if (IsExtensionRule(result.Rule))
                {
                    AddToDictionary(mCustomExtensions, result.Rule, result.Value);
                    return;
                }

                if (IsRegExpRule(result.Rule))
                {
                    AddRegExpRule(result.Rule, result.Value);
                    return;
                }

                if (IsPathRule(result.Rule))
                {
                    AddPathRule(result.Rule, result.Value);
                    return;
                }

                AddToDictionary(mCustomNames, result.Rule, result.Value);
                return;
            }

            // Lines that fail to parse are logged and skipped, so the other rules still load.
            mLog.WarnFormat("PathValueMatcher: Error parsing line: {0}", line.ToString());
        }

        bool IsPathRule(string rule)
        {
            return rule.IndexOfAny(PATH_SEPARATORS) != -1;
        }

        bool IsRegExpRule(string rule)
        {
            return rule.IndexOfAny(PATH_WILDCARDS) != -1;
        }

        bool IsExtensionRule(string rule)
        {
            return rule[0] == '.';
        }

        void AddRegExpRule(string rule, T value)
        {
            // The wildcard text is turned into a regex that ignores case on case-insensitive file
            // systems.
            string pattern = PatternGenerator.GetPatternFromWildCardPath(rule);

            Regex regEx = null;
            if (PathHelper.IsCaseInsensitiveFs())
            {
                regEx = new Regex(pattern, RegexOptions.IgnoreCase);
            }
            else
            {
                regEx = new Regex(pattern);
            }

            AddToDictionary(mCustomRegexs, regEx, value);
        }

        void AddPathRule(string rule, T value)
        {
            AddToDictionary(mCustomPaths, rule, value);
        }

        void AddToDictionary<K>(
            Dictionary<K, T> dictionary,
            K key,
            T value)
        {
            // For string keys, a repeated rule keeps its first value. Regex does not override
            // equality, so every wildcard rule is stored even when its text repeats.
            if (dictionary.ContainsKey(key))
                return;

            dictionary.Add(key, value);
        }

        bool TryGetKeyFromDictionary(
            Dictionary<string, T> dict,
            string key,
            out T value)
        {
            // A null or empty key, such as a file without an extension, never matches, and the
            // Dictionary is never called with a null key.
            if (string.IsNullOrEmpty(key))
            {
                value = default(T);
                return false;
            }

            return dict.TryGetValue(key, out value);
        }

        bool TryGetKeyFromCustomRegex(
            string path,
            out T value)
        {
            foreach (KeyValuePair<Regex, T> pair in mCustomRegexs)
            {
                if (pair.Key.IsMatch(path))
                {
                    value = pair.Value;
                    return true;
                }
            }

            value = default(T);
            return false;
        }

        /// <summary>
        /// The path comparer makes the case sensitivity of these three tables follow the platform.
        /// </summary>
        Dictionary<string, T> mCustomPaths =
            new Dictionary<string, T>(PathHelper.GetPathComparer());
        Dictionary<string, T> mCustomNames =
            new Dictionary<string, T>(PathHelper.GetPathComparer());
        Dictionary<string, T> mCustomExtensions =
            new Dictionary<string, T>(PathHelper.GetPathComparer());
        Dictionary<Regex, T> mCustomRegexs = 
            new Dictionary<Regex, T>();
        IPathValueLineParser<T> mLineParser;

        static readonly char[] PATH_WILDCARDS = { '?', '*' };
        static readonly char[] PATH_SEPARATORS = { '/', '\\' };

        static readonly ILog mLog = LogManager.GetLogger("filters");
    }
}
