/*
 * Decides whether a directory path is governed by the exception rules or the regular match rules
 * by comparing the lengths of the starts-with rules each set returns for the path. The two checks
 * share two lazily filled length fields, so each rule set is searched at most once per instance
 * and the second check reuses the first one's result.
 */
using Codice.Utils;

namespace Codice.CM.Common.Matcher
{
    internal class DirectoryPathMatcher
    {
        internal DirectoryPathMatcher(
            string fullPath,
            Rules exceptions,
            Rules matches)
        {
            mFullPath = fullPath;
            mExceptions = exceptions.GetDistributedStartsWithPaths();
            mMatches = matches.GetDistributedStartsWithPaths();
        }

        internal bool ExceptionDirectoryPathMatches()
        {
            if (mExceptionRuleLength == NOT_CALCULATED)
                mExceptionRuleLength = ExceptionMatch();

            if (mExceptionRuleLength == NOT_FOUND)
                return false;

            if (mMatchRuleLength == NOT_CALCULATED)
                mMatchRuleLength = RegularMatch();

            // An exception wins on a tie, or when no regular rule matched, since that case is
            // stored as -1.
            return (mExceptionRuleLength > 0) &&
                   (mExceptionRuleLength >= mMatchRuleLength);
        }

        internal bool RegularDirectoryPathMatches()
        {
            if (mMatchRuleLength == NOT_CALCULATED)
                mMatchRuleLength = RegularMatch();

            if (mMatchRuleLength == NOT_FOUND)
                return false;

            if (mExceptionRuleLength == NOT_CALCULATED)
                mExceptionRuleLength = ExceptionMatch();

            // Strictly greater, so with an exception rule of length 6 and a match rule of length 6
            // this returns false while ExceptionDirectoryPathMatches returns true.
            return (mMatchRuleLength > 0) &&
                   (mMatchRuleLength > mExceptionRuleLength);
        }

        int ExceptionMatch()
        {
            string path = mExceptions.GetLongestRuleForPath(mFullPath);
            if (path == null)
                return NOT_FOUND;

            return path.Length;
        }

        int RegularMatch()
        {
            string path = mMatches.GetLongestRuleForPath(mFullPath);
            if (path == null)
                return NOT_FOUND;

            return path.Length;
        }

        DistributedStartWithRules mExceptions;
        DistributedStartWithRules mMatches;

        string mFullPath;
        const int NOT_CALCULATED = -2;
        const int NOT_FOUND = -1;
        int mExceptionRuleLength = NOT_CALCULATED;
        int mMatchRuleLength = NOT_CALCULATED;
    }
}
