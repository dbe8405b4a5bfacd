/*
 * Presents ConfigurationTreeNode to the generic INodeAdapter contract, so xlink expansion can run
 * over configuration trees. Each query or update goes straight to the node's own property or
 * method. When a target tree is needed, it is loaded through TargetTreeLoader as a configuration
 * tree.
 */
using System.Collections;

using Codice.Client.Common.GameUI;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer.DataStore.Trees;

namespace Codice.CM.WorkspaceServer.Tree.GameUI.HeadTree
{
    class ConfigurationNodeAdapter : INodeAdapter<ConfigurationTreeNode>
    {
        public bool HasChildren(ConfigurationTreeNode node)
        {
            return node.HasChildren;
        }

        public System.Collections.IEnumerable GetChildren(ConfigurationTreeNode node)
        {
            return node.Children;
        }

        public bool IsXlinkNode(ConfigurationTreeNode node)
        {
            return node.IsXlink;
        }

        public ClientXlink GetXlink(ConfigurationTreeNode node)
        {
            return node.Xlink;
        }

        public RevisionInfo GetRevision(ConfigurationTreeNode node)
        {
            return node.RevInfo;
        }

        public void UpdateXlinkRootRevision(ConfigurationTreeNode node, RevisionInfo revInfo)
        {
            // Stores the target tree's root revision on the xlink node, through the node's own
            // setter.
            node.SetHeadXlinkRooRevision(revInfo);
        }

        public void AddChild(ConfigurationTreeNode node, ConfigurationTreeNode child)
        {
            node.AddChild(child);
        }

        public MountTreeContent<ConfigurationTreeNode> GetTargetContent(
            WorkspaceInfo wkInfo,
            ConfigurationTreeNode xlinkNode,
            MountPointId mountId,
            RepositoryInfo repInfo,
            long csetId,
            string rootCmPath)
        {
            // The target is loaded using the xlink node's own Mount rather than the mountId
            // argument. That Mount was built by TreeNodeConverter from the xlink GUID and the
            // parent mount.
            return TargetTreeLoader.GetTargetConfigurationTree(
                wkInfo, xlinkNode.Mount, repInfo, csetId, rootCmPath);
        }
    }
}
