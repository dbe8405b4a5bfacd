/*
 * Builds changed nodes of type T from tree nodes. ConvertToChanged copies a node into a T, and
 * when a parent is given it swaps the copy in place of the original child. BuildMovedNodes creates
 * the linked source and destination pair for a move. The pair shares the same RevInfo, and the
 * destination receives the source's checkout, replacement, checkin data and children.
 */
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial.TreeOperations
{
    public static class WorkspaceChangedNodeConverter<T>
        where T : WorkspaceTreeChangedNode, new()
    {
        public static T ConvertToChanged(T parent, TreeNode node)
        {
            T changedNode = BuildTreeChangedNode(node);
            if (parent == null)
                return changedNode;

            parent.RemoveChild(node);
            parent.AddChildWithoutChecks(changedNode);
            return changedNode;
        }

        public static T BuildTreeChangedNode(TreeNode node)
        {
            // The copy starts in Normal status, takes the node's children, and gets checkin data
            // derived from its revision.
            T result = new T();
            result.Name = node.Name;
            result.RevInfo = node.RevInfo;
            result.Status = TreeNodeStatus.Normal;
            result.ItemFSProtection = node.ItemFSProtection;
            if (XlinkTreeNode.IsXlinkNode(node))
                result.Xlink = XlinkTreeNode.GetXlink(node);

            result.CheckinData = BuildCheckinData(node.RevInfo);
            NodeChildrenCopier.CopyChildren(node, result);
            return result;
        }

        public static void BuildMovedNodes(
            T srcNode,
            string dstName,
            out T srcMvNode,
            out T dstMvNode)
        {
            srcMvNode = new T();
            srcMvNode.Name = srcNode.Name;
            srcMvNode.RevInfo = srcNode.RevInfo;
            srcMvNode.Status = TreeNodeStatus.MovedSrc;

            // The destination shares the source's RevInfo, so both halves have the same
            // RevInfo.ItemId, which is how MovedNodesWithParentCache pairs them.
            dstMvNode = new T();
            dstMvNode.Name = dstName;
            dstMvNode.RevInfo = srcMvNode.RevInfo;
            dstMvNode.Status = TreeNodeStatus.MovedDst;

            // Each half references the other, which is how IsUndoMove finds the source from the
            // destination.
            srcMvNode.SetMoveReference(dstMvNode);
            dstMvNode.SetMoveReference(srcMvNode);
            if (srcNode.CheckedOut)
            {
                dstMvNode.CheckedOut = true;
            }

            if (srcNode.Replaced)
            {
                dstMvNode.SetAsReplaced(srcNode.ReplacedRevInfo);
            }

            // Only the destination gets the checkin data and children. The source node stays
            // childless.
            dstMvNode.CheckinData = srcNode.CheckinData;
            NodeChildrenCopier.CopyChildren(srcNode, dstMvNode);
        }

        static CheckinItemData BuildCheckinData(RevisionInfo revInfo)
        {
            CheckinItemData result = new CheckinItemData();

            // A null revision gives empty checkin data.
            if (revInfo == null)
                return result;

            result.Hash = revInfo.Hash;
            result.Size = revInfo.Size;
            result.Type = revInfo.Type;
            result.ItemFSProtection = -1;

            return result;
        }
    }
}
