/*
 * Wraps a Filter built with ordinal ignore-case comparers from newline-separated rules and answers
 * whether a path matches it.
 */
using System;

namespace Codice.CM.Common.Lock
{
    public class LockedFilesFilter
    {
        public LockedFilesFilter(string rules)
        {
            // CR characters are removed first so CRLF and LF text split into the same lines; every
            // line, empty ones included, is passed to AddRule.
            rules = rules.Replace("\r", "");
            string[] lockRules = rules.Split('\n');
            mFilter = new Codice.CM.Common.Matcher.Filter(
                StringComparer.OrdinalIgnoreCase,
                StringComparison.OrdinalIgnoreCase,
                true);
            foreach (string lockRule in lockRules)
            {
                mFilter.AddRule(lockRule);
            }
        }
        public bool IsLockable(string fullPath)
        {
            return Codice.CM.Common.Matcher.PathMatcher.Match(mFilter, fullPath);
        }
        Codice.CM.Common.Matcher.Filter mFilter;
    }
}
