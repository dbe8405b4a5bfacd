/*
 * Copies workspace tree nodes under a given name at three depths: a single node, a node with its
 * direct children, or a whole subtree. CloneNode picks the xlink or the standard constructor by
 * node kind, so an xlink node is still an xlink node in the copy. Repository, revision, local
 * info, protection and file index are passed to the new node as they are, and only the name can
 * change. Only the top node takes the new name; cloned children keep their own names.
 */
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;

namespace Codice.Client.Common.WkTree
{
    public static class WorkspaceNodeCloner
    {
        /// <summary>
        /// Children are cloned through CloneNode, so they come back without children of their own
        /// even when the source children had some.
        /// </summary>
        public static WorkspaceTreeNode GetClonedNodeWithFirstLevelChildren(
            WorkspaceTreeNode node, string name)
        {
            WorkspaceTreeNode cloned = CloneNode(node, name);

            if (!node.HasChildren)
                return cloned;

            // The child collection is sized from the known count first, and then the clones are
            // added through Raw.AddChild in source order.
            cloned.InitChildrenWithKnownSize(node.ChildrenCount);

            foreach (WorkspaceTreeNode child in node.Children)
            {
                WorkspaceTreeNode clonedChild = CloneNode(child, child.Name);

                WorkspaceTreeNode.Raw.AddChild(cloned, clonedChild);
            }

            return cloned;
        }

        /// <summary>
        /// Recursion follows the depth of the source tree, so every descendant is copied.
        /// </summary>
        public static WorkspaceTreeNode CloneTree(WorkspaceTreeNode node, string name)
        {
            WorkspaceTreeNode cloned = CloneNode(node, name);

            if (!node.HasChildren)
                return cloned;

            cloned.InitChildrenWithKnownSize(node.ChildrenCount);

            foreach (WorkspaceTreeNode child in node.Children)
            {
                WorkspaceTreeNode clonedChild = CloneTree(child, child.Name);

                WorkspaceTreeNode.Raw.AddChild(cloned, clonedChild);
            }

            return cloned;
        }

        /// <summary>
        /// The cast below is made only after IsXlinkWkNode has confirmed the node kind.
        /// </summary>
        public static WorkspaceTreeNode CloneNode(WorkspaceTreeNode node, string name)
        {
            if (XlinkWorkspaceTreeNode.IsXlinkWkNode(node))
                return CloneXlinkNode((XlinkWorkspaceTreeNode)node, name);

            return CloneStandardNode(node, name);
        }

        static XlinkWorkspaceTreeNode CloneXlinkNode(
            XlinkWorkspaceTreeNode node, string name)
        {
            return new XlinkWorkspaceTreeNode(
                node.RepSpec,
                node.RevInfo,
                node.LocalInfo,
                name,
                node.ItemFsProtection,
                node.Xlink,
                node.FileIndex);
        }

        static WorkspaceTreeNode CloneStandardNode(WorkspaceTreeNode node, string name)
        {
            return new WorkspaceTreeNode(
                node.RepSpec,
                node.RevInfo,
                node.LocalInfo,
                name,
                node.ItemFsProtection,
                node.FileIndex);
        }
    }
}
