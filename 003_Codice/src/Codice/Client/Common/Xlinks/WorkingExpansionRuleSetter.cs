/*
 * Compares and replaces expansion rules on an xlink's rule list. A rule counts as present only
 * when its source branch, its target branch and its user-defined flag all match. Setting a working
 * rule removes every generated rule and any user-defined rule for the same source branch, then
 * appends the working rule.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.Common.Xlinks
{
    public static class WorkingExpansionRuleSetter
    {
        public static bool ContainsExpansionRule(
            IList<ExpansionRule> currentRules, ExpansionRule newRule)
        {
            // A null list contains no rules; newRule itself must not be null, because its fields
            // are read for each entry.
            if (currentRules == null)
                return false;

            foreach (ExpansionRule rule in currentRules)
            {
                if (rule.Branch != newRule.Branch)
                    continue;

                if (rule.TargetBranch != newRule.TargetBranch)
                    continue;

                if (rule.bIsUserDefined != newRule.bIsUserDefined)
                    continue;

                return true;
            }

            return false;
        }

        /// <summary>
        /// A list passed in is changed in place and also returned; null gets a new list. Example:
        /// [generated A, user B, user C], where C has the working rule's branch, becomes [user B,
        /// working rule].
        /// </summary>
        public static IList<ExpansionRule> SetWorkingExpansionRule(
            IList<ExpansionRule> rules, ExpansionRule workingRule)
        {
            if (rules == null)
                rules = new List<ExpansionRule>();

            // The walk runs from the end so that RemoveAt does not shift entries that have not
            // been checked yet.
            int index = rules.Count - 1;

            while (index >= 0)
            {
                ExpansionRule rule = rules[index];

                bool bShouldRemoveRule = !rule.bIsUserDefined
                    || rule.Branch == workingRule.Branch;

                if (bShouldRemoveRule)
                {
                    rules.RemoveAt(index);
                }

                index--;
            }

            rules.Add(workingRule);

            return rules;
        }
    }
}
