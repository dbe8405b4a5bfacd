/*
 * Decides whether a server path is selected by a filter by testing it against the filter's match
 * rules and exception rules in a fixed order. A full-path match rule wins over everything,
 * followed by a full-path exception. After that, any exception check that hits returns false
 * before any other match check runs, so exceptions override every match that is not a full path.
 * Each helper consults one category of Rules and returns false early when that category is empty.
 * Directory splitting uses '/' as the separator.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Codice.CM.Common.Matcher
{
    /// <summary>
    /// Main entry point of the filter logic. Given the filter rules (Filter class) and a server path,
    /// PathMatcher.Match returns if the path should be ignored (or forbidden).
    /// </summary>
    public static class PathMatcher
    {
        public static bool Match(Filter filter, string serverPath)
        {
            if (string.IsNullOrEmpty(serverPath))
                return false;

            if (filter == null || filter.IsEmpty)
                return false;

            Rules matchesRules = filter.Matches;
            Rules exceptionRules = filter.Exceptions;

            // A single instance is created up front and shared by the exception and regular
            // directory tests below.
            DirectoryPathMatcher directoryPathMatcher = new DirectoryPathMatcher(serverPath, exceptionRules, matchesRules);

            // This is checked before any exception, so a path listed exactly as a match rule is
            // selected even if an exception would cover it.
            if (MatchFullPath(matchesRules, serverPath))
                return true;

            if (MatchFullPath(exceptionRules, serverPath))
                return false;

            //name match should be checked before than directory match due performance 
            //reasons. When avoiding directory rules filtering is allowed
            //exceptions and match matches should be checked!!!
            if (MatchName(exceptionRules, serverPath))
                return false;

            if (directoryPathMatcher.ExceptionDirectoryPathMatches())
                return false;

            // This comes after the specific exception tests and before any match test, so an
            // everything exception exempts every path not caught by a full-path match.
            if (exceptionRules.ContainsEverythingRule)
                return false;

            if (MatchDirectoryNameContent(exceptionRules, serverPath, UnixPathSeparator))
                return false;

            if (MatchContainsFragment(exceptionRules, serverPath))
                return false;

            if (MatchEndsWithPaths(exceptionRules, serverPath))
                return false;

            if (MatchExtension(exceptionRules, serverPath))
                return false;

            if (MatchExpresion(exceptionRules, serverPath))
                return false;

            // This is reached only when no exception applied.
            if (matchesRules.ContainsEverythingRule)
                return true;

            if (MatchName(matchesRules, serverPath))
                return true;

            if (directoryPathMatcher.RegularDirectoryPathMatches())
                return true;

            if (MatchDirectoryNameContent(
                matchesRules, serverPath, UnixPathSeparator))
                return true;

            if (MatchContainsFragment(matchesRules, serverPath))
                return true;

            if (MatchEndsWithPaths(matchesRules, serverPath))
                return true;

            if (MatchExtension(matchesRules, serverPath))
                return true;

            return MatchExpresion(matchesRules, serverPath);
        }

        static bool MatchFullPath(Rules rules, string serverPath)
        {
            if (rules.FullPaths.Count == 0)
                return false;

            return rules.FullPaths.Contains(serverPath);
        }

        /// <summary>
        /// Looks for a rule directory name among the path's parent folders, not its last segment.
        /// For example, "/src/bin/a.dll" gives the parent "/src/bin/", which splits into "", "src",
        /// "bin" and "". The empty parts are skipped, and a rule "bin" matches.
        /// </summary>
        static bool MatchDirectoryNameContent(Rules rules, string serverPath, char pathSeparator)
        {
            if (rules.DirectoriesContentByName.Count == 0)
                return false;

            string parentPath = GetParentPath(serverPath, pathSeparator);

            if (string.IsNullOrEmpty(parentPath))
                return false;

            string[] parents = parentPath.Split(pathSeparator);

            foreach (string dir in parents)
            {
                if (string.IsNullOrEmpty(dir))
                    continue;

                if (rules.DirectoriesContentByName.Contains(dir))
                    return true;
            }

            return false;
        }

        static bool MatchContainsFragment(Rules rules, string serverPath)
        {
            if (rules.ContainsFragments.Count == 0)
                return false;

            foreach (string path in rules.ContainsFragments)
            {
                // The comparison follows the rule set's case mode, and a fragment found anywhere
                // in the path is enough.
                if (serverPath.IndexOf(path, rules.PathComparison) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the span from the first to the last separator, both included; for example,
        /// "/a/b/c.txt" gives "/a/b/". A path with no separator is returned whole, and "/c.txt"
        /// gives "/", which splits into empty parts only.
        /// </summary>
        static string GetParentPath(string serverPath, char pathSeparator)
        {
            int first = serverPath.IndexOf(pathSeparator);
            int last = serverPath.LastIndexOf(pathSeparator);

            if (first < 0)
                return serverPath;

            return serverPath.Substring(first, last - first + 1);
        }

        static bool MatchName(Rules rules, string serverPath)
        {
            if (rules.Names.Count == 0)
                return false;

            string fileName = string.Empty;

            try
            {
                fileName = Path.GetFileName(serverPath);
            }
            catch (ArgumentException)
            {
                // ArgumentException : An error has occurred parsing the path. 
                // Most common cause: contains an empty string or a file:// url 
                // (like in item imports).
                return false;
            }

            // The last segment, such as "a.dll" for "/src/a.dll", is looked up exactly in the name
            // set.
            return rules.Names.Contains(fileName);
        }

        static bool MatchExtension(Rules rules, string serverPath)
        {
            if (rules.Extensions.Count == 0)
                return false;

            string extension = string.Empty;

            try
            {
                // Path.GetExtension keeps the leading dot, as in ".dll", which is the form
                // RuleExtractor stores for "*.dll" rules. A path without an extension gives an
                // empty string and cannot match.
                extension = Path.GetExtension(serverPath);
            }
            catch (ArgumentException)
            {
                // ArgumentException : An error has occurred parsing the path.
                // Most common cause: contains an empty string or a file:// url 
                // (like in item imports).
                return false;
            }

            if (string.IsNullOrEmpty(extension))
                return false;

            return rules.Extensions.Contains(extension);
        }

        static bool MatchExpresion(Rules rules, string serverPath)
        {
            if (rules.Expressions.Count == 0)
                return false;

            // Each pattern is tested against the whole server path. Regexes built by RuleExtractor
            // start with "^", so they match from the start of the path.
            foreach (Regex expression in rules.Expressions)
            {
                if (expression.IsMatch(serverPath))
                    return true;
            }

            return false;
        }

        static bool MatchEndsWithPaths(Rules rules, string serverPath)
        {
            // Ends-with rules live in a separate structure handed out by Rules, and the whole test
            // is done there.
            DistributedEndsWithRules distributedEndsWithRule =
                rules.GetDistributedEndsWithPaths();

            return distributedEndsWithRule.Match(serverPath);
        }

        const char UnixPathSeparator = '/';
    }
}
