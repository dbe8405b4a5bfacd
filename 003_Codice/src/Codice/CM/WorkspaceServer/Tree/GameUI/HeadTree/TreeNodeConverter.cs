/*
 * Recursively copies a TreeNode tree into a ConfigurationTreeNode tree, attaching to each node the
 * MountPoint it belongs to. At an xlink node, a new MountPoint is derived from the xlink GUID and
 * the current mount id, with the xlink's repository spec resolved against the current mount. That
 * mount then applies to the xlink node and everything beneath it. Converted xlink nodes are
 * appended to xlinkNodes in pre-order, parents before their descendants.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Xlinks;
using Codice.Client.Common.GameUI;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.WorkspaceServer.Tree.GameUI.HeadTree
{
    static class TreeNodeConverter
    {
        internal static ConfigurationTreeNode ConvertTree(
            MountPoint mount,
            TreeNode node,
            IList<ConfigurationTreeNode> xlinkNodes)
        {
            if (XlinkTreeNode.IsXlinkNode(node))
            {
                Xlink xlink = XlinkTreeNode.GetXlink(node);
                // Copy the MountPoint replacing the mountId of the current with the one for the xlink
                mount = new MountPoint(
                    MountPointId.BuildForXlink(xlink.GUID, mount.Id),
                    XlinkResolver.Get().GetValidRepositorySpec(xlink, mount.RepSpec));
            }

            ConfigurationTreeNode newNode = BuildConfigurationNode(
                mount, node);

            if (newNode.IsXlink)
                xlinkNodes.Add(newNode);

            if (!node.HasChildren)
                return newNode;

            foreach (TreeNode child in node.Children)
                newNode.AddChild(ConvertTree(mount, child, xlinkNodes));

            return newNode;
        }

        static ConfigurationTreeNode BuildConfigurationNode(
            MountPoint mount, TreeNode node)
        {
            // The as-cast leaves the xlink null for nodes whose xlink is not a ClientXlink,
            // including non-xlink nodes.
            return new ConfigurationTreeNode(
                node.Name,
                node.RevInfo,
                mount,
                null,
                XlinkTreeNode.GetXlink(node) as ClientXlink,
                node.ItemFSProtection,
                false);
        }
    }
}
