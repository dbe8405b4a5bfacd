/*
 * Lets the xlink branch expander record an expansion rule on a writable xlink in the virtual
 * workspace tree. It finds the xlink's node by path under the root node and throws if the node,
 * its xlink or write access is missing. When the rule is already present nothing changes;
 * otherwise the updated rule list is stored on the xlink and both the changes tree entry and the
 * node are checked out.
 */
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using System;
using VcsTray.Vfs.Writable.Tree;
using VcsTray.Vfs.Writable.WkTree;

namespace VcsTray.Vfs.Writable.BranchExpansion
{
    internal class VirtualWorkspaceExpansionRulesUpdater : XlinkBranchExpander.IExpansionRulesUpdater
    {
        void XlinkBranchExpander.IExpansionRulesUpdater.UpdateExpansionRule(
            string xlinkCmPath, ExpansionRule newRule)
        {
            Node node = WalkTree.FindByCmPath(mRootNode, xlinkCmPath);

            if (node == null)
            {
                throw new Exception(string.Format(
                    "No node found under path '{0}'", xlinkCmPath));
            }

            Node.Controlled controlled = node.ControlledInfo;

            if (controlled == null || controlled.Xlink == null)
                throw new Exception(string.Format("No xlink found at '{0}'", xlinkCmPath));

            Xlink xlink = controlled.Xlink;
            if (!xlink.Writable)
                throw new Exception("Cannot modify a read-only xlink!");

            // Returning early here means an already present rule never triggers a checkout of the
            // xlink.
            if (WorkingExpansionRuleSetter.ContainsExpansionRule(
                    xlink.ExpansionRules, newRule))
                return;

            xlink.ExpansionRules = WorkingExpansionRuleSetter.SetWorkingExpansionRule(
                xlink.ExpansionRules, newRule);

            mChangesTreeOperations.Checkout(xlinkCmPath);

            node.Checkout(3, new Codice.CM.Common.SEID("plasticdrive", false));
        }

        internal VirtualWorkspaceExpansionRulesUpdater(
            Node rootNode, ChangesTreeOperations changesTreeOperations)
        {
            mRootNode = rootNode;
            mChangesTreeOperations = changesTreeOperations;
        }

        readonly Node mRootNode;
        readonly ChangesTreeOperations mChangesTreeOperations;
    }
}
