// UpdateBelbenexConnectionTrees calls these converters. They turn the connection's trees (TreeNode,
// WorkspaceTreeChangedNode) into the forms the workspace data store saves (WorkspaceTreeNode,
// TreeChangedNode) and back.
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace VcsTray.CloudDrive.Monitoring
{
    internal static class ConvertVcsWorkspaceTrees
    {
        internal static class FromTreeNodeToWorkspaceTreeNode
        {
            /// <summary>
            /// The local info of each node is taken from the node at the same path of the drive
            /// workspace's tree, when there is one; xlinked subtrees get the xlink's repository.
            /// </summary>
            internal static WorkspaceTreeNode Convert(
                RepositorySpec repSpec,
                TreeNode node,
                WorkspaceTreeNode wkInternalNode,
                XlinkResolver xlinkResolver)
            {
                // The xlink's repository is passed down, so it applies to the whole subtree under
                // the xlink.
                if (node is XlinkTreeNode xlinkNode)
                    repSpec = xlinkResolver.GetValidRepositorySpec(xlinkNode.Xlink, repSpec);

                WorkspaceTreeNode result = new WorkspaceTreeNode(
                    repSpec,
                    node.RevInfo,
                    wkInternalNode?.LocalInfo,
                    node.Name,
                    node.ItemFSProtection,
                    WorkspaceTreeNode.NO_FILE_INDEX);

                if (!node.HasChildren)
                    return result;

                // The child count is known, so the list is sized once.
                result.InitChildrenWithKnownSize(node.ChildrenCount);
                foreach (TreeNode child in node.Children)
                {
                    WorkspaceTreeNode.Raw.AddChild(result, Convert(
                        repSpec, child, GetChild(wkInternalNode, child.Name), xlinkResolver));
                }

                return result;
            }

            static WorkspaceTreeNode GetChild(WorkspaceTreeNode node, string name)
            {
                if (node == null || node.Children == null)
                    return null;

                foreach (WorkspaceTreeNode child in node.Children)
                {
                    if (child.Name == name)
                        return child;
                }

                return null;
            }
        }

        internal static class FromWorkspaceTreeNodeToTreeNode
        {
            internal static TreeNode Convert(WorkspaceTreeNode node)
            {
                // Null in gives null out, also for children.
                if (node == null)
                    return null;

                TreeNode result = new TreeNode(node.Name, node.RevInfo, node.ItemFsProtection);

                if (!node.HasChildren)
                    return result;

                result.InitChildrenWithKnownSize(node.ChildrenCount);
                // Children are copied in source order with no duplicate checks.
                foreach (WorkspaceTreeNode child in node.Children)
                    result.AddChildWithoutChecks(Convert(child));

                return result;
            }
        }

        internal static class FromWorkspaceTreeChangedNodeToTreeChangedNode
        {
            internal static TreeChangedNode Convert(
                RepositorySpec repSpec,
                WorkspaceTreeChangedNode node,
                XlinkResolver xlinkResolver)
            {
                if (node == null)
                    return null;

                // A node of the target type is returned as is, not copied, so later changes to the
                // result change the input.
                if (node is TreeChangedNode treeChangedNode)
                    return treeChangedNode;

                TreeChangedNode result = new TreeChangedNode();
                // Copies the node's own data; children are converted below.
                node.CloneWithoutReferencesTo(result);

                if (!node.HasChildren)
                    return result;

                // Works on a copy of the child list. Every child must be a
                // WorkspaceTreeChangedNode, or the cast throws.
                foreach (TreeNode child in node.GetChildrenCopy())
                {
                    result.AddChildWithoutChecks(Convert(
                        repSpec, (WorkspaceTreeChangedNode)child, xlinkResolver));
                }

                return result;
            }
        }

        internal static class FromTreeChangedNodeToWorkspaceTreeChangedNode
        {
            /// <summary>
            /// A TreeChangedNode already is a WorkspaceTreeChangedNode: nothing to copy.
            /// </summary>
            internal static WorkspaceTreeChangedNode Convert(TreeChangedNode node)
            {
                // The same object is returned, so both sides share it.
                return node;
            }
        }
    }
}
