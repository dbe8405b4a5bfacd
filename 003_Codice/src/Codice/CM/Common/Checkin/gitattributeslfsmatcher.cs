/*
 * Decides which paths are Git LFS files from the filter=lfs lines of a .gitattributes file or a
 * list of lines, and uses that to pick a hash algorithm per path. Parsing sorts each pattern into
 * one of three buckets: bare extensions, exact file names, and regexes for patterns with wildcards
 * or separators. IsLfsFile checks the buckets in that order and stops at the first hit.
 * HashAlgorithmFilter wraps a matcher and returns Sha256 for matching paths and its default
 * otherwise; with no matcher it always returns the default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using Codice.Client.Common;
using Codice.CM.Common.Matcher;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Common.Checkin
{
    //Only supports the following syntax for .gitattributes files:
    //  *.jpg filter=lfs diff=lfs merge=lfs -text
    //  doc/*.jpg filter=lfs diff=lfs merge=lfs -text
    //  ../doc/*.jpg filter=lfs diff=lfs merge=lfs -text
    // For now, the following syntax will be ignored:
    // [attr]lfsbinary -text diff=lfs merge=lfs filter=lfs
    //  data/*.bin lfsbinary
    public class GitAttributesLfsMatcher
    {
        public static GitAttributesLfsMatcher Build(string gitAttributesPath)
        {
            GitAttributesLfsMatcher result = new GitAttributesLfsMatcher();
            // Read errors after the reader is opened are logged, not thrown, so the matcher keeps
            // whatever lines were parsed before the error.
            result.LoadFile(gitAttributesPath);
            return result;
        }

        public static GitAttributesLfsMatcher Build(List<string> lines)
        {
            GitAttributesLfsMatcher result = new GitAttributesLfsMatcher();
            lines.ForEach(result.ParseLine);
            return result;
        }

        /// <summary>
        /// The extension argument is compared as given against entries stored with their leading
        /// dot, so "*.jpg" matches when extension is ".jpg"; fullPath is used only by the regex
        /// rules.
        /// </summary>
        public bool IsLfsFile(string fullPath, string fileName, string extension)
        {
            if (mExtensions.Contains(extension))
                return true;

            if (mNames.Contains(fileName))
                return true;

            foreach (Regex rule in mRegexRules)
            {
                if (rule.IsMatch(fullPath))
                    return true;
            }

            return false;
        }

        private void LoadFile(string filePath)
        {
            StreamReader reader = new StreamReader(filePath);
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    ParseLine(line);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error reading .gitattributes file: {0}, {1}", filePath, ex.Message);
            }
            finally
            {
                reader.Close();
            }
        }

        private void ParseLine(string line)
        {
            ReadOnlySpan<char> trimmedLine = line.AsSpan().Trim();
            if (trimmedLine.IsEmpty)
                return;

            if (trimmedLine[0] == '#')
                return;

            // Lines without filter=lfs anywhere are skipped, so macro definitions and other
            // attributes never reach the classifier.
            if (trimmedLine.IndexOf(LFS_FILTER_TOKEN.AsSpan()) == -1)
                return;

            //first token is the pattern
            int tokenSpace = trimmedLine.IndexOf(' ');
            // Only a space ends the pattern; a line with no space after the pattern is skipped.
            if (tokenSpace <= 0)
                return;

            string pattern = trimmedLine.Slice(0, tokenSpace).ToString();

            if (pattern.Length > 0 && pattern[0] == '!')
            {
                mLog.WarnFormat("Negation pattern in .gitattributes was ignored: {0}", line);
                return;
            }

            ClassifyPattern(pattern, line);
        }

        private void ClassifyPattern(string pattern, string originalLine)
        {
            // Example: "*.jpg" has no separator and no second star, so ".jpg" goes to the
            // extension set; "*.tar.*" has a second star and falls through to the regex rules.
            if (pattern.StartsWith("*.") &&
                pattern.IndexOfAny(PATH_SEPARATORS) == -1 &&
                pattern.IndexOf('*', 1) == -1)
            {
                mExtensions.Add(pattern.Substring(1));
                return;
            }

            if (pattern.StartsWith("**/"))
            {
                string nameOnly = pattern.Substring(3);
                if (nameOnly.IndexOf('/') == -1 && nameOnly.IndexOfAny(WILDCARDS) == -1)
                {
                    mNames.Add(nameOnly);
                    return;
                }
            }

            // A plain name such as "Makefile" matches that file name in any directory.
            if (pattern.IndexOfAny(WILDCARDS) == -1 &&
                pattern.IndexOfAny(PATH_SEPARATORS) == -1)
            {
                mNames.Add(pattern);
                return;
            }

            if (pattern.IndexOfAny(WILDCARDS) != -1 || pattern.IndexOfAny(PATH_SEPARATORS) != -1)
            {
                AddRegexRule(pattern);
                return;
            }

            mLog.WarnFormat("The .gitattributes entry was ignored: {0}", originalLine);
        }

        private void AddRegexRule(string pattern)
        {
            string regexPattern = PatternGenerator.GetPatternFromWildCardPath(pattern);

            // Allow patterns anchored at the start to also match
            // right after any path separator.
            if (regexPattern.StartsWith("^"))
                regexPattern = "(?:^|[\\\\/])" + regexPattern.Substring(1);

            // Regexes ignore case only when PathHelper reports a case-insensitive file system.
            Regex regex = PathHelper.IsCaseInsensitiveFs() ?
                new Regex(regexPattern, RegexOptions.IgnoreCase) :
                new Regex(regexPattern);

            mRegexRules.Add(regex);
        }

        /// <summary>
        /// The extension and name sets compare with the path comparer, so their case rules follow
        /// it.
        /// </summary>
        private readonly HashSet<string> mExtensions = new HashSet<string>(PathHelper.GetPathComparer());
        private readonly HashSet<string> mNames = new HashSet<string>(PathHelper.GetPathComparer());
        private readonly List<Regex> mRegexRules = new List<Regex>();

        public GitAttributesLfsMatcher() {}

        private const string LFS_FILTER_TOKEN = "filter=lfs";

        private static readonly char[] WILDCARDS = { '*', '?' };
        private static readonly char[] PATH_SEPARATORS = { '/', '\\' };

        private static readonly ILog mLog = LogManager.GetLogger("GitAttributesLfsMatcher");
    }

    public class HashAlgorithmFilter
    {
        public HashAlgorithmType HashAlgorithm { get; }
        private readonly GitAttributesLfsMatcher mLfsMatcher;

        internal HashAlgorithmFilter(HashAlgorithmType defaultHashAlgorithm, GitAttributesLfsMatcher lfsMatcher)
        {
            HashAlgorithm = defaultHashAlgorithm;
            mLfsMatcher = lfsMatcher;
        }

        public static HashAlgorithmFilter BuildNoOverride(HashAlgorithmType repositoryDefault)
        {
            return new HashAlgorithmFilter(repositoryDefault, null);
        }

        /// <summary>
        /// Example: with a matcher built from "*.psd filter=lfs", "art/a.psd" gets Sha256 and
        /// "src/a.cs" gets the default.
        /// </summary>
        public HashAlgorithmType GetHashAlgorithmType(string path)
        {
            if (mLfsMatcher == null)
                return HashAlgorithm;

            if (mLfsMatcher.IsLfsFile(path, Path.GetFileName(path), Path.GetExtension(path)))
            {
                return HashAlgorithmType.Sha256;
            }

            return HashAlgorithm;
        }
    }
}
