/*
 * Returns a workspace changed node to a normal state. A node that is not moved just becomes
 * Normal; a moved node becomes Copied if it is also replaced, otherwise Normal, and in both cases
 * its move reference is cleared.
 */
namespace Codice.CM.Common.Tree
{
    public static class SetWorkspaceChangedNodeToNormal
    {
        public static void Set(WorkspaceTreeChangedNode node)
        {
            if (!node.Moved)
            {
                node.Status = TreeNodeStatus.Normal;
                return;
            }

            node.Status = node.Replaced ? TreeNodeStatus.Copied : TreeNodeStatus.Normal;
            node.SetMoveReference(null);
        }
    }
}
