/*
 * Picks the id that identifies a workspace node. An xlink node seen as a child is identified by
 * its xlink GUID. Subtree roots and ordinary nodes use the revision item id. ParentNodeCache,
 * ItemPathBuilder and SubtreeInfo all key on these ids.
 */
using Codice.Client.Commands.WkTree;

namespace Codice.CM.WorkspaceServer.Tree.OperationsChecker
{
    internal static class NodeItemIdResolver
    {
        internal static object GetItemId(WorkspaceTreeNode node, SubtreeInfo subtree)
        {
            if (!XlinkWorkspaceTreeNode.IsXlinkWkNode(node))
                return node.RevInfo.ItemId;

            // An xlink node that is itself the subtree root keeps its revision item id.
            if (node == subtree.Root)
                return node.RevInfo.ItemId;

            return XlinkWorkspaceTreeNode.GetXlink(node).GUID;
        }

        internal static object GetRootItemId(WorkspaceTreeNode node)
        {
            return node.RevInfo.ItemId;
        }
        internal static object GetChildItemId(WorkspaceTreeNode node)
        {
            if (XlinkWorkspaceTreeNode.IsXlinkWkNode(node))
                return XlinkWorkspaceTreeNode.GetXlink(node).GUID;

            return node.RevInfo.ItemId;
        }
    }
}
