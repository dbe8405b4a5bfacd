/*
 * Presents plain TreeNode trees to the generic INodeAdapter contract. Xlink queries go through the
 * XlinkTreeNode helpers, and children are attached without checks. When a target tree is needed,
 * it is loaded through TargetTreeLoader as a plain tree, using the mount id passed in.
 */
using System.Collections;

using Codice.Client.Common;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer.DataStore.Trees;

namespace Codice.CM.WorkspaceServer.Tree.GameUI.HeadTree
{
    class TreeNodeAdapter : INodeAdapter<TreeNode>
    {
        public bool HasChildren(TreeNode node)
        {
            return node.HasChildren;
        }

        public System.Collections.IEnumerable GetChildren(TreeNode node)
        {
            return node.Children;
        }

        public bool IsXlinkNode(TreeNode node)
        {
            return XlinkTreeNode.IsXlinkNode(node);
        }

        public ClientXlink GetXlink(TreeNode node)
        {
            // The cast relies on the node's xlink already being a ClientXlink, as set by
            // TargetTreeLoader.ResolveXlinks.
            return (ClientXlink)XlinkTreeNode.GetXlink(node);
        }

        public RevisionInfo GetRevision(TreeNode node)
        {
            return node.RevInfo;
        }

        public void UpdateXlinkRootRevision(TreeNode node, RevisionInfo revInfo)
        {
            // The xlink node's own revision is overwritten with the target tree's root revision.
            node.UpdateRevisionInfo(revInfo);
        }

        public void AddChild(TreeNode node, TreeNode child)
        {
            // Uses AddChildWithoutChecks when grafting the target tree's children under the xlink
            // node.
            node.AddChildWithoutChecks(child);
        }

        public MountTreeContent<TreeNode> GetTargetContent(
            WorkspaceInfo wkInfo,
            TreeNode xlinkNode,
            MountPointId mountId,
            RepositoryInfo repInfo,
            long csetId,
            string rootCmPath)
        {
            return TargetTreeLoader.GetTargetTree(
                wkInfo, mountId, repInfo, csetId, rootCmPath);
        }
    }
}
