/*
 * Describes a link from a tree to another repository at a changeset, with branch expansion rules,
 * and supports deep copy and change detection. XlinkChangedChecker compares two links field by
 * field, then compares repository and server unless the link marks them relative. Expansion rules
 * are compared without regard to order by sorting copies. IsTargetChanged ignores the rules, while
 * IsChanged includes them.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace Codice.CM.Common.Tree
{
    [Serializable]
    public class Xlink
    {
        public Guid GUID;
        public string Name;
        public string Root;
        public Guid ChangesetGuid;
        public RepositorySpec RepSpec;
        public bool Writable;
        public bool RelativeRepository;
        public bool RelativeServer;
        public IList<ExpansionRule> ExpansionRules;

        public static readonly Guid PENDING_CHANGES_CSET =
            new Guid("E52F3789-370A-40AB-8E8B-82759D093EC3");

        public void SetNewChangeset(Guid newCsetGuid)
        {
            ChangesetGuid = newCsetGuid;
        }

        /// <summary>
        /// Builds a new instance and fills it through Copy, so it is exactly as deep as Copy.
        /// </summary>
        public virtual Xlink CloneXlink()
        {
            Xlink result = new Xlink();

            Copy(result);

            return result;
        }

        /// <summary>
        /// Copying onto itself does nothing. Otherwise the values are copied, and RepSpec is
        /// rebuilt from its name and server, so the target does not share the source's spec object.
        /// </summary>
        public void Copy(Xlink dstXlink)
        {
            if (this == dstXlink)
                return;

            dstXlink.Writable = Writable;
            dstXlink.GUID = GUID;
            dstXlink.ChangesetGuid = ChangesetGuid;
            dstXlink.Name = Name;

            RepositorySpec spec = RepSpec;
            dstXlink.RepSpec = RepositorySpec.BuildFromNameAndResolvedServer(
                spec.Name, spec.Server);

            dstXlink.Root = Root;
            dstXlink.RelativeRepository = RelativeRepository;
            dstXlink.RelativeServer = RelativeServer;

            // When the source has no rules, the target's existing rules are left as they were.
            // Otherwise the target gets a new list of cloned rules.
            if (ExpansionRules == null)
                return;

            dstXlink.ExpansionRules = new List<ExpansionRule>(ExpansionRules.Count);

            foreach (ExpansionRule rule in ExpansionRules)
                dstXlink.ExpansionRules.Add(rule.Clone());
        }
    }

    [Serializable]
    public class ExpansionRule
    {
        public Guid Branch;
        public Guid TargetBranch;
        public bool bIsUserDefined;

        /// <summary>
        /// All fields are value types, so a member-wise copy is fully independent.
        /// </summary>
        public ExpansionRule Clone()
        {
            ExpansionRule result = new ExpansionRule();

            result.Branch = Branch;
            result.TargetBranch = TargetBranch;
            result.bIsUserDefined = bIsUserDefined;

            return result;
        }
    }

    public static class XlinkChangedChecker
    {
        public static bool IsTargetChanged(Xlink oldXlink, Xlink newXlink)
        {
            return IsChanged(oldXlink, newXlink, false);
        }

        public static bool IsChanged(Xlink oldXlink, Xlink newXlink)
        {
            return IsChanged(oldXlink, newXlink, true);
        }

        static bool IsChanged(Xlink oldXlink, Xlink newXlink, bool bCheckRules)
        {
            // The same reference, including both null, is unchanged, and exactly one null is
            // changed.
            if (oldXlink == newXlink)
                return false;

            if (oldXlink == null || newXlink == null)
                return true;

            if (oldXlink.GUID != newXlink.GUID)
                return true;

            if (oldXlink.ChangesetGuid != newXlink.ChangesetGuid)
                return true;

            if (oldXlink.Writable != newXlink.Writable)
                return true;

            if (oldXlink.RelativeServer != newXlink.RelativeServer)
                return true;

            if (oldXlink.RelativeRepository != newXlink.RelativeRepository)
                return true;

            if (bCheckRules && AreExpansionRulesChanged(oldXlink.ExpansionRules,
                    newXlink.ExpansionRules))
                return true;

            // When the old link has no RepSpec, the result depends only on whether the new one has
            // one.
            if (oldXlink.RepSpec == null)
                return newXlink.RepSpec != null;

            // A relative repository is not compared by name, and a relative server is not compared
            // at all. Server identity is decided by ServerLocator's AreSameServer rather than by
            // string equality.
            if (!oldXlink.RelativeRepository &&
                oldXlink.RepSpec.Name != newXlink.RepSpec.Name)
            {
                return true;
            }

            return !oldXlink.RelativeServer &&
                !ServerLocator.Get().AreSameServer(oldXlink.RepSpec.Server, newXlink.RepSpec.Server);
        }

        static bool AreExpansionRulesChanged(
            IList<ExpansionRule> oldExpansionRules,
            IList<ExpansionRule> newExpansionRules)
        {
            // Null and empty rule lists count the same, as zero rules.
            int sizeOldRules = (oldExpansionRules == null) ? 0 : oldExpansionRules.Count;
            int sizeNewRules = (newExpansionRules == null) ? 0 : newExpansionRules.Count;

            if (sizeOldRules != sizeNewRules)
                return true;

            if (sizeOldRules == 0)
                return false;

            // A single rule is compared directly, with no sorting.
            if (sizeOldRules == 1)
                return !AreSameRules(oldExpansionRules, newExpansionRules);

            // We need to compare unknown number to rules. We sort them to maximize the match
            // but obviously this cost a little time
            ExpansionRuleComparer ruleComparer = new ExpansionRuleComparer();

            // Sorting copies leaves the callers' lists untouched and makes order irrelevant: old
            // [R2, R1] and new [R1, R2] both sort to [R1, R2] and count as unchanged.
            List<ExpansionRule> orderedOldRules = new List<ExpansionRule>(oldExpansionRules);
            orderedOldRules.Sort(ruleComparer);

            List<ExpansionRule> orderedNewRules = new List<ExpansionRule>(newExpansionRules);
            orderedNewRules.Sort(ruleComparer);

            return !AreSameRules(orderedOldRules, orderedNewRules);
        }

        /// <summary>
        /// Walks both lists in step, so the caller must pass lists of equal length.
        /// </summary>
        static bool AreSameRules(
            IList<ExpansionRule> oldExpansionRules,
            IList<ExpansionRule> newExpansionRules)
        {
            for (int i = 0; i < oldExpansionRules.Count; i++)
            {
                ExpansionRule oldRule = oldExpansionRules[i];
                ExpansionRule newRule = newExpansionRules[i];

                if (oldRule.Branch != newRule.Branch)
                    return false;

                if (oldRule.TargetBranch != newRule.TargetBranch)
                    return false;

                if (oldRule.bIsUserDefined != newRule.bIsUserDefined)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Orders by Branch, then TargetBranch, then the user-defined flag with false first. The
        /// same reference returns 0 at once.
        /// </summary>
        class ExpansionRuleComparer : IComparer<ExpansionRule>
        {
            int IComparer<ExpansionRule>.Compare(ExpansionRule x, ExpansionRule y)
            {
                if (x == y)
                    return 0;

                int compare = x.Branch.CompareTo(y.Branch);

                if (compare != 0)
                    return compare;

                compare = x.TargetBranch.CompareTo(y.TargetBranch);

                if (compare != 0)
                    return compare;

                return x.bIsUserDefined.CompareTo(y.bIsUserDefined);
            }
        }
    }
}
