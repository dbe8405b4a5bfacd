/*
 * Splits one changed node into a pair of moved-source and moved-destination nodes that reference
 * each other. Checkout, checkin and file-protection state go to the destination only. The
 * destination name defaults to the original name, and the children are copied under the
 * destination.
 */
using Codice.Client.Commands.Tree;
using Codice.CM.Common.Tree;

namespace Codice.Client.Common.Tree
{
    public static class TreeMovedNodeConverter<T>
        where T : WorkspaceTreeChangedNode, new()
    {
        public static void CreateMovedNodesFromChangedNode(
            TreeChangedNode node,
            out TreeChangedNode src,
            out TreeChangedNode dst)
        {
            CreateMovedNodesFromChangedNode(node, node.Name, out src, out dst);
        }

        public static void CreateMovedNodesFromChangedNode(
            TreeChangedNode node,
            string dstName,
            out TreeChangedNode src,
            out TreeChangedNode dst)
        {
            // Both halves start from the same revision info and differ only in status and,
            // optionally, name.
            src = new TreeChangedNode(node.Name, node.RevInfo, TreeNodeStatus.MovedSrc);
            dst = new TreeChangedNode(dstName, node.RevInfo, TreeNodeStatus.MovedDst);

            src.SetMoveReference(dst);
            dst.SetMoveReference(src);

            dst.CheckedOut = node.CheckedOut;
            dst.CheckinData = node.CheckinData;
            dst.ItemFSProtection = node.ItemFSProtection;
            dst.SetAsReplacedFsProtection(node.ReplacedFsProtection);

            // When the node is replaced, the destination records the replacing revision info, and
            // the source's revision info is overwritten with it as well.
            if (node.Replaced)
            {
                dst.SetAsReplaced(node.ReplacedRevInfo);
                src.UpdateRevisionInfo(node.ReplacedRevInfo);
            }

            NodeChildrenCopier.CopyChildren<TreeChangedNode>(
                node, dst);
        }
    }
}
