/*
 * Implements the expansion rules updater by discarding every update, so branch expansion can run
 * without recording any rule change.
 */
using Codice.Client.Common.Xlinks;
using Codice.CM.Common.Tree;

namespace Codice.CM.WorkspaceServer.BranchExpansion
{
    internal class EmptyExpansionRulesUpdater : XlinkBranchExpander.IExpansionRulesUpdater
    {
        public void UpdateExpansionRule(string xlinkCmPath, ExpansionRule newRule)
        {
        }
    }
}
