/*
 * Emits the XML updated-item notifications for one update node by comparing its workspace entry
 * with the incoming revision. A new item is reported as Added, and the same revision id in the
 * same repository emits nothing. A different repository or item id produces a Deleted for the old
 * revision plus an Added for the new one; any other case is Changed.
 */
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.Client.Commands.WkTree;

namespace Codice.Client.BaseCommands.Update
{
    internal static class XmlNotifier
    {
        internal static void XmlNotifyCreatedAndChangedUpdatedItems(
            MessageManager messageManager,
            UpdateNode node)
        {
            if (node.WkNode == null)
            {
                messageManager.NotifyXmlUpdatedItemIfNecessary(
                    node.Path, node.TreeNode.RevInfo, UpdatedItem.Type.Added);
                return;
            }

            bool bIsSameRep = node.WkNode.RepSpec.Equals(node.Mount.RepSpec);
            if (node.WkNode.RevInfo.Id == node.TreeNode.RevInfo.Id & bIsSameRep)
                return;

            if (!bIsSameRep || !(node.WkNode.RevInfo.ItemId == node.TreeNode.RevInfo.ItemId))
            {
                messageManager.NotifyXmlUpdatedItemIfNecessary(
                    node.Path, node.WkNode.RevInfo, UpdatedItem.Type.Deleted);
                messageManager.NotifyXmlUpdatedItemIfNecessary(
                    node.Path, node.TreeNode.RevInfo, UpdatedItem.Type.Added);
            }
            else
            {
                messageManager.NotifyXmlUpdatedItemIfNecessary(
                    node.Path, node.TreeNode.RevInfo, UpdatedItem.Type.Changed);
            }
        }
    }
}
