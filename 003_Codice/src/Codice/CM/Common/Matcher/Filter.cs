/*
 * Keeps a filter's rules as two rule sets: plain rules that select paths, and "!"-prefixed rules
 * that exempt paths from selection. Each text rule is parsed by a RuleExtractor, set up for
 * case-sensitive or case-insensitive matching, into one of the two sets. Other filters can be
 * merged in. PathMatcher reads both sets to decide a path.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Matcher
{
    /// <summary>
    /// Filter class validates if a given file path under a workspace can be retrieved from the file system,
    /// which means that the file is not ignored (or forbidden).
    /// </summary>
    public class Filter
    {
        internal Rules Matches { get { return mMatches; } }
        internal Rules Exceptions { get { return mExceptions; } }

        public bool IsEmpty { get { return mMatches.IsEmpty && mExceptions.IsEmpty; } }

        public Filter(
            IEqualityComparer<string> pathComparer, System.StringComparison pathComparison,
            bool bMatchIgnoringCase)
        {
            mMatches = new Rules(pathComparer, pathComparison);
            mExceptions = new Rules(pathComparer, pathComparison);
            mRuleExtractor = new RuleExtractor(bMatchIgnoringCase);
        }

        public bool ContainsExceptionsUnder(string path)
        {
            if (mExceptions.IsEmpty)
                return false;

            // Exceptions that do not depend on a path could apply anywhere, so they count as lying
            // under any path.
            if (mExceptions.HasPathIndependentRules)
                return true;

            return mExceptions.HasPathRulesStartingWith(path);
        }

        public void AddRule(string rule)
        {
            if (string.IsNullOrEmpty(rule))
                return;

            if (rule[0] != NEGATION_PREFFIX)
            {
                mRuleExtractor.ExtractRule(rule, mMatches);
                return;
            }

            // A lone "!" leaves an empty rule, which is dropped.
            rule = rule.Substring(1);

            if (string.IsNullOrEmpty(rule))
                return;

            mRuleExtractor.ExtractRule(rule, mExceptions);
        }

        public void AddFilter(Filter filter)
        {
            if (filter == null || filter.IsEmpty)
                return;

            // Matches merge into matches and exceptions into exceptions, so negation carries over.
            mMatches.AddRules(filter.Matches);
            mExceptions.AddRules(filter.Exceptions);
        }

        public const char NEGATION_PREFFIX = '!';

        Rules mMatches;
        Rules mExceptions;

        RuleExtractor mRuleExtractor;
    }
}
