/*
 * Decides whether a branch is excluded from a lock rule by matching its name against the rule's
 * excluded-branch patterns, in which a leading or trailing '*' acts as a wildcard.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Lock
{
    public static class LockExcludeBranches
    {
        public static bool IsExcludedBranch(BranchInfo branch, LockRule lockRule)
        {
            if (branch == null)
                return false;

            return IsExcludedBranchName(branch.Name, lockRule);
        }

        /// <summary>
        /// An empty name, a null rule or a null pattern list all count as not excluded, as does a
        /// null branch in IsExcludedBranch.
        /// </summary>
        public static bool IsExcludedBranchName(string branchName, LockRule lockRule)
        {
            if (string.IsNullOrEmpty(branchName) || lockRule == null
                || lockRule.ExcludedBranches == null)
            {
                return false;
            }

            return Matches(branchName, lockRule.ExcludedBranches);
        }

        /// <summary>
        /// Patterns are tried in order and the first match wins; comparisons are case-sensitive.
        /// "*" alone matches every name, "*fix*" names containing "fix", "*-fix" names ending in
        /// "-fix", "release*" names starting with "release", and any other pattern must equal the
        /// name. Empty patterns are skipped.
        /// </summary>
        public static bool Matches(string branchName, List<string> excludedBranches)
        {
            foreach (string ignoredBranch in excludedBranches)
            {
                if (string.IsNullOrEmpty(ignoredBranch))
                    continue;

                if (ignoredBranch[0] == '*' && ignoredBranch.Length == 1)
                    return true;

                if (ignoredBranch[0] == '*'
                    && ignoredBranch[ignoredBranch.Length - 1] == '*')
                {
                    string containedString = ignoredBranch.Substring(
                        1, ignoredBranch.Length - 2);

                    if (branchName.Contains(containedString))
                        return true;
                }
                if (ignoredBranch[0] == '*')
                {
                    string endString = ignoredBranch.Substring(
                        1, ignoredBranch.Length - 1);
                    if (branchName.EndsWith(endString))
                        return true;
                }
                if (ignoredBranch[ignoredBranch.Length - 1] == '*')
                {
                    string startString = ignoredBranch.Substring(
                        0, ignoredBranch.Length - 1);
                    if (branchName.StartsWith(startString))
                        return true;
                }
                if (branchName.Equals(ignoredBranch))
                    return true;
            }
            return false;
        }
    }
}
