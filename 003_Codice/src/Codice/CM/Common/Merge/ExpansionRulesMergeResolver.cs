/*
 * The resolver three-way merges an xlink's expansion rules from base, source and destination rule
 * sets keyed by branch GUID into one list. The working-branch rule is resolved first and added as
 * not user-defined. User-defined rules are then merged twice: once with the destination as first
 * contributor and once with the source. Whenever AddRule emits a rule, it deletes that branch key
 * from all three sets, which keeps a branch from being emitted twice across passes. In a conflict,
 * the rule that is not user-defined wins. If both have the same flag, the first contributor's rule
 * is kept and a warning is logged.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Tree;
using Codice.LogWrapper;

namespace Codice.CM.Common.Merge
{
    public static class ExpansionRulesMergeResolver
    {
        public static IList<ExpansionRule> MergeExpansionRulesFromWritableXlinkConflict(
            RepositorySpec parentRepSpec,
            RepositorySpec xlinkRepSpec,
            string xlinkPath,
            WritableXlinkConflict wConflict,
            BranchInfo workingBrInfo)
        {
            MergeInfo mergeInfo = GetMergeInfo(wConflict);
            LogInfo logInfo = GetLogInfo(parentRepSpec, xlinkRepSpec, xlinkPath);
            // A null working branch becomes Guid.Empty, which makes AddWorkingRule add nothing.
            return MergeRules(mergeInfo, workingBrInfo == null ? Guid.Empty : workingBrInfo.GUID, logInfo);
        }

        public static IList<ExpansionRule> MergeExpansionRulesFromGameUiCheckin(
            RepositorySpec parentRepSpec,
            RepositorySpec xlinkRepSpec,
            string xlinkPath,
            Xlink baseXlink,
            Xlink editionXlink,
            Xlink headXlink)
        {
            MergeInfo mergeInfo = new MergeInfo();
            mergeInfo.BaseInfo = GetContributorInfo(baseXlink);
            mergeInfo.SrcInfo = GetContributorInfo(editionXlink);
            mergeInfo.DstInfo = GetContributorInfo(headXlink);
            LogInfo logInfo = GetLogInfo(parentRepSpec, xlinkRepSpec, xlinkPath);
            IList<ExpansionRule> resultRules = new List<ExpansionRule>();
            if (IsEmpty(mergeInfo))
                return resultRules;
            // Current behaviour does notinclude the DefaultBranch
            // Keep it this way for now so we don't change
            // workspaces and scripting behaviour
            // We will change it in the future when everything is in place
            AddRule(GetWorkingBranchRule(headXlink.ExpansionRules), false, resultRules, mergeInfo);
            MergeUserDefinedRules(mergeInfo, resultRules, logInfo);
            return resultRules;
        }

        /// <summary>
        /// This returns the first rule not flagged as user-defined, or null for a null list or when
        /// every rule is user-defined.
        /// </summary>
        static ExpansionRule GetWorkingBranchRule(IList<ExpansionRule> expansionRules)
        {
            if (expansionRules == null)
                return null;
            foreach(ExpansionRule rule in expansionRules)
            {
                if (rule.bIsUserDefined)
                    continue;
                return rule;
            }
            return null;
        }

        /// <summary>
        /// Two rules are the same when they are reference-equal (including both null) or when their
        /// Branch and TargetBranch are equal. bIsUserDefined is not compared.
        /// </summary>
        static bool IsSameRule(ExpansionRule rule1, ExpansionRule rule2)
        {
            if (rule1 == rule2)
                return true;
            if (rule1 == null || rule2 == null)
                return false;
            if (rule1.TargetBranch != rule2.TargetBranch)
                return false;
            return rule1.Branch == rule2.Branch;
        }

        static IList<ExpansionRule> MergeRules(MergeInfo info, Guid workingBranch, LogInfo logInfo)
        {
            IList<ExpansionRule> resultRules = new List<ExpansionRule>();
            // When all three sets are empty, an empty list is returned without any merging.
            if (IsEmpty(info))
                return resultRules;
            AddWorkingRule(info, resultRules, workingBranch, logInfo);
            MergeUserDefinedRules(info, resultRules, logInfo);
            return resultRules;
        }

        static bool IsEmpty(MergeInfo info)
        {
            if (info.BaseInfo.RulesByBrGuid.Count > 0)
                return false;
            if (info.SrcInfo.RulesByBrGuid.Count > 0)
                return false;
            return info.DstInfo.RulesByBrGuid.Count == 0;
        }

        static void MergeUserDefinedRules(MergeInfo info, IList<ExpansionRule> resultRules, LogInfo logInfo)
        {
            MergeContributorRules(
                info,
                resultRules,
                info.DstInfo.RulesByBrGuid,
                info.SrcInfo.RulesByBrGuid,
                logInfo);

            MergeContributorRules(
                info,
                resultRules,
                info.SrcInfo.RulesByBrGuid,
                info.DstInfo.RulesByBrGuid,
                logInfo);
        }

        static void MergeContributorRules(
            MergeInfo info,
            IList<ExpansionRule> resultRules,
            Dictionary<Guid, ExpansionRule> contributor1Rules,
            Dictionary<Guid, ExpansionRule> contributor2Rules,
            LogInfo logInfo)
        {
            // The values are copied first because AddRule removes keys from this same dictionary
            // inside the loop. Changing a Dictionary while enumerating it throws
            // InvalidOperationException.
            IList<ExpansionRule> cont1RulesClone = new List<ExpansionRule>(contributor1Rules.Values);
            foreach (ExpansionRule cont1Rule in cont1RulesClone)
            {
                if (!cont1Rule.bIsUserDefined)
                    continue;
                ExpansionRule cont2Rule;
                if (!contributor2Rules.TryGetValue(cont1Rule.Branch, out cont2Rule))
                    cont2Rule = null;

                ExpansionRule baseRule;
                if (!info.BaseInfo.RulesByBrGuid.TryGetValue(cont1Rule.Branch, out baseRule))
                    baseRule = null;

                // Example: branch B has rules in the destination and source but not in base. The
                // first pass merges them, and AddRule removes B from the source set, so the second
                // pass never sees B.
                ExpansionRule mergedRule = MergeRule(cont1Rule, cont2Rule, baseRule, logInfo);
                AddRule(mergedRule, true, resultRules, info);
            }
        }

        /// <summary>
        /// With base null, a one-sided rule wins, equal rules give contributor1, and different
        /// rules are a conflict. With one side missing, if the other side equals base the rule was
        /// deleted and null is returned; otherwise the changed side wins. With both present, equal
        /// rules give contributor1, an unchanged side yields the other, and anything else is a
        /// conflict.
        /// </summary>
        static ExpansionRule MergeRule(
            ExpansionRule contributor1Rule,
            ExpansionRule contributor2Rule,
            ExpansionRule baseRule,
            LogInfo logInfo)
        {
            if (contributor1Rule == null && contributor2Rule == null)
                return null;

            if (baseRule == null)
            {
                // Added twice
                if (contributor1Rule == null)
                    return contributor2Rule;
                if (contributor2Rule == null)
                    return contributor1Rule;
                if (IsSameRule(contributor2Rule, contributor1Rule))
                    return contributor1Rule;
                return GetRuleForConflict(contributor1Rule, contributor2Rule, logInfo);
            }

            // Deleted on contributor1
            if (contributor1Rule == null)
            {
                if (IsSameRule(contributor2Rule, baseRule))
                    return null;
                // Contributor2 has modified the rule
                return contributor2Rule;
            }

            // Deleted on contributor2
            if (contributor2Rule == null)
            {
                if (IsSameRule(contributor1Rule, baseRule))
                    return null;
                // Contributor1 has modified the rule
                return contributor1Rule;
            }

            // Changed on both
            if (IsSameRule(contributor2Rule, contributor1Rule))
                return contributor1Rule;
            if (IsSameRule(contributor1Rule, baseRule))
                return contributor2Rule;
            if (IsSameRule(contributor2Rule, baseRule))
                return contributor1Rule;
            return GetRuleForConflict(contributor1Rule, contributor2Rule, logInfo);
        }

        static ExpansionRule GetRuleForConflict(
            ExpansionRule rule1, ExpansionRule rule2, LogInfo logInfo)
        {
            // A non-user-defined rule beats a user-defined one. When the flags are equal, rule1 is
            // kept, which is the destination in the first pass and in AddWorkingRule.
            if (rule1.bIsUserDefined != rule2.bIsUserDefined)
                return !rule1.bIsUserDefined ? rule1 : rule2;
            LogConflict(rule1, rule2, logInfo);
            return rule1;
        }

        static void LogConflict(
            ExpansionRule cont1Rule,
            ExpansionRule cont2Rule,
            LogInfo logInfo)
        {
            // The rule's Branch is printed with the parent repository spec {4}, and both target
            // branches are printed with the xlink repository spec {5}.
            mLog.WarnFormat(
                "On '{0}', the branch 'br:{1}@{4}' has 2 expansion rules: 'br:{2}@{5}' and 'br:{3}@{5}'. The current expansion branch ('br:{2}@{5}') is preserved as valid expansion rule.",
                logInfo.XlinkPath,
                cont1Rule.Branch,
                cont1Rule.TargetBranch,
                cont2Rule.TargetBranch,
                logInfo.ParentRepSpec,
                logInfo.XlinkRepSpec);
        }

        static void AddRule(
            ExpansionRule rule, bool bIsUserDefined, IList<ExpansionRule> rules, MergeInfo info)
        {
            if (rule == null)
                return;
            // When the flag must change, the result of Clone() is edited and added instead of the
            // rule object read from an xlink.
            if (rule.bIsUserDefined != bIsUserDefined)
            {
                rule = rule.Clone();
                rule.bIsUserDefined = bIsUserDefined;
            }
            // Removing the branch from base, source and destination marks it handled, so no later
            // pass merges it again.
            info.BaseInfo.RulesByBrGuid.Remove(rule.Branch);
            info.SrcInfo.RulesByBrGuid.Remove(rule.Branch);
            info.DstInfo.RulesByBrGuid.Remove(rule.Branch);
            rules.Add(rule);
        }

        static void AddWorkingRule(
            MergeInfo info, IList<ExpansionRule> rules, Guid workingBranch, LogInfo logInfo)
        {
            if (workingBranch == Guid.Empty)
                return;
            ExpansionRule dstRule;
            if (!info.DstInfo.RulesByBrGuid.TryGetValue(workingBranch, out dstRule))
                dstRule = null;
            ExpansionRule cont1Rule;
            if (!info.SrcInfo.RulesByBrGuid.TryGetValue(workingBranch, out cont1Rule))
                cont1Rule = null;
            ExpansionRule baseRule;
            if (!info.BaseInfo.RulesByBrGuid.TryGetValue(workingBranch, out baseRule))
                baseRule = null;
            // The destination is passed as contributor1, so on an unresolved conflict the
            // destination rule is kept.
            ExpansionRule mergedRule = MergeRule(dstRule, cont1Rule, baseRule, logInfo);
            // WorkingInfo (this information is extracted from the head xlink of the source changeset
            // of Code Review) will sometimes be not flagged as user defined.
            // Forcing it to be user defined here would result in wrong merges, so we leave it as it is.
            if (mergedRule == null && baseRule != null && !baseRule.bIsUserDefined)
            {
                // A merge that resolves to deletion is reverted to the base rule in this case.
                mergedRule = baseRule;
            }
            AddRule(mergedRule, false, rules, info);
        }

        static MergeInfo GetMergeInfo(WritableXlinkConflict wConflict)
        {
            MergeInfo info = new MergeInfo();
            info.BaseInfo = GetContributorInfo(wConflict.Src.BaseXlink);
            info.SrcInfo = GetContributorInfo(wConflict.Src.Xlink);
            // Without a destination xlink, the base rules are used as the destination. Changes on
            // the source then count as one-sided.
            info.DstInfo = GetContributorInfo(wConflict.Dst == null ? wConflict.Src.BaseXlink : wConflict.Dst.Xlink);
            return info;
        }

        static LogInfo GetLogInfo(RepositorySpec parentRepSpec, RepositorySpec xlinkRepSpec, string xlinkPath)
        {
            LogInfo logInfo = new LogInfo();
            logInfo.ParentRepSpec = parentRepSpec;
            logInfo.XlinkRepSpec = xlinkRepSpec;
            logInfo.XlinkPath = xlinkPath;
            return logInfo;
        }

        /// <summary>
        /// A null xlink or an empty rule list gives an empty set. Rules that share a branch GUID
        /// leave only the last one.
        /// </summary>
        static ContributorInfo GetContributorInfo(Xlink xlink)
        {
            ContributorInfo info = new ContributorInfo();
            if (xlink == null || xlink.ExpansionRules == null || xlink.ExpansionRules.Count == 0)
                return info;
            foreach (ExpansionRule rule in xlink.ExpansionRules)
                info.RulesByBrGuid[rule.Branch] = rule;
            return info;
        }

        class MergeInfo
        {
            internal ContributorInfo BaseInfo;
            internal ContributorInfo SrcInfo;
            internal ContributorInfo DstInfo;
        }

        class LogInfo
        {
            internal RepositorySpec ParentRepSpec;
            internal RepositorySpec XlinkRepSpec;
            internal string XlinkPath;
        }

        class ContributorInfo
        {
            internal Dictionary<Guid, ExpansionRule> RulesByBrGuid = new Dictionary<Guid, ExpansionRule>();
        }
        static readonly ILog mLog = LogManager.GetLogger("Merge");
    }
}
