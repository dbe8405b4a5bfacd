/*
 * Expansion-rule callback bound to a single xlink changed node. Each rule the branch expander
 * reports is merged into that node's ClientXLink rules through WorkingExpansionRuleSetter, and the
 * merged set replaces the old one.
 */
using Codice.Client.Commands.Tree;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common.Tree;

namespace Codice.Client.GameUI.Checkin
{
    internal class XlinkRulesUpdater : XlinkBranchExpander.IExpansionRulesUpdater
    {
        TreeChangedNode mXlinkNode;

        internal XlinkRulesUpdater(TreeChangedNode xlinkNode)
        {
            mXlinkNode = xlinkNode;
        }

        /// <summary>
        /// xlinkCmPath is not used, so every rule goes to the node given to the constructor.
        /// </summary>
        public void UpdateExpansionRule(
            string xlinkCmPath, ExpansionRule newRule)
        {
            mXlinkNode.ClientXLink.ExpansionRules =
                WorkingExpansionRuleSetter.SetWorkingExpansionRule(
                    mXlinkNode.ClientXLink.ExpansionRules, newRule);
        }
    }
}
