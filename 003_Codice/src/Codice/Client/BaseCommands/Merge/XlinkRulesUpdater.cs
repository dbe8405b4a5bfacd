/*
 * Applies branch expansion rules to one xlink. As XlinkBranchExpander reports new rules, it
 * rewrites in place the rule set of the Xlink object given at construction.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Client.Common.Xlinks;

namespace Codice.Client.BaseCommands.Merge
{
    internal class XlinkRulesUpdater : 
        XlinkBranchExpander.IExpansionRulesUpdater
    {
        internal XlinkRulesUpdater(
            Xlink xlink)
        {
            mXlink = xlink;
        }

        void XlinkBranchExpander.IExpansionRulesUpdater.UpdateExpansionRule(
            string xlinkCmPath, ExpansionRule newRule)
        {
            // A rule that is already present is left as is. Otherwise the rule set is replaced by
            // the one returned from SetWorkingExpansionRule.
            if (WorkingExpansionRuleSetter.ContainsExpansionRule(
                mXlink.ExpansionRules,
                newRule))
                return;

            mXlink.ExpansionRules = WorkingExpansionRuleSetter.SetWorkingExpansionRule(
                mXlink.ExpansionRules,
                newRule);
        }

        Xlink mXlink;
    }
}
