/*
 * Copies a node of the workspace's cached tree and its descendants into standalone trees. The
 * copies are either plain TreeNodes or ConfigurationTreeNodes that carry mount points and local
 * info. Both public methods hold the cached WorkspaceTree's reader lock for the whole copy and
 * release it in finally. They need it because the Unsafe accessors read internal nodes directly.
 * Copies are built breadth-first from a queue of source and result node pairs. Xlink nodes become
 * XlinkTreeNodes in the plain tree. In the configuration tree they open a new mount point derived
 * from the xlink GUID and the parent mount.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.Client.Common.GameUI;

namespace Codice.CM.WorkspaceServer.Tree
{
    using Client = Codice.Client;

    public static class LoadWorkspaceTree
    {
        /// <summary>
        /// Returns null when wkPath has no node. With bRecurse false, only the node and its direct
        /// children are copied.
        /// </summary>
        public static ConfigurationTreeNode AsConfigurationTree(
            WorkspaceInfo wkInfo, string wkPath, bool bRecurse)
        {
            // Both arguments are checked here, while AsTree checks only wkInfo.
            CmAssert.CheckForNullParams(wkPath, wkInfo);

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);
            wkTree.AcquireReaderLock();

            try
            {
                WorkspaceTreeNode wkTreeNode = wkTree.UnsafeGetInternalNode(wkPath);
                if (wkTreeNode == null)
                    return null;

                MountPoint mount = wkTree.UnsafeGetMountPointFromInternalNode(wkTreeNode);

                // The workspace root is named with the workspace's client path, and any other node
                // keeps its own name.
                string nodeName = PathHelper.IsSamePath(wkInfo.ClientPath, wkPath) ?
                        wkInfo.ClientPath : wkTreeNode.Name;

                return BuildConfigurationTree(mount, nodeName, wkTreeNode, bRecurse);
            }
            finally
            {
                wkTree.ReleaseReaderLock();
            }
        }

        public static TreeNode AsTree(WorkspaceInfo wkInfo, string wkPath)
        {
            CmAssert.CheckForNullParams(wkInfo);

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);
            wkTree.AcquireReaderLock();

            try
            {
                WorkspaceTreeNode wkTreeNode = wkTree.UnsafeGetInternalNode(wkPath);
                if (wkTreeNode == null)
                    return null;

                // A node without children comes back as a single root node.
                return BuildTree(wkTreeNode);
            }
            finally
            {
                wkTree.ReleaseReaderLock();
            }
        }

        static TreeNode BuildTree(WorkspaceTreeNode wkTree)
        {
            // The copied root always gets an empty name and FileSystemProtection.NONE, whatever
            // the source node has.
            TreeNode rootNode = new TreeNode(
                string.Empty, wkTree.RevInfo, FileSystemProtection.NONE);

            if (!wkTree.HasChildren)
                return rootNode;

            Queue<NodeConversionPair<WorkspaceTreeNode, TreeNode>> pendingToAdd =
                new Queue<NodeConversionPair<WorkspaceTreeNode, TreeNode>>();

            pendingToAdd.Enqueue(
                    new NodeConversionPair<WorkspaceTreeNode, TreeNode>(wkTree, rootNode));

            while (pendingToAdd.Count > 0)
            {
                NodeConversionPair<WorkspaceTreeNode, TreeNode> conversion =
                    pendingToAdd.Dequeue();

                foreach (WorkspaceTreeNode wkChild in conversion.SourceNode.Children)
                {
                    TreeNode newChild = new TreeNode(
                        wkChild.Name, wkChild.RevInfo, wkChild.ItemFsProtection);

                    // The plain copy is wrapped before it is added, so the xlink node is the one
                    // linked into the result.
                    if (XlinkWorkspaceTreeNode.IsXlinkWkNode(wkChild))
                    {
                        newChild = new XlinkTreeNode(
                            newChild, ((XlinkWorkspaceTreeNode)wkChild).Xlink);
                    }

                    conversion.ResultNode.AddChildWithoutChecks(newChild);

                    if (!wkChild.HasChildren)
                        continue;

                    // Xlink nodes with children are enqueued as well, so their content is copied
                    // beneath the XlinkTreeNode.
                    pendingToAdd.Enqueue(
                        new NodeConversionPair<WorkspaceTreeNode, TreeNode>(wkChild, newChild));
                }
            }
            return rootNode;
        }

        static ConfigurationTreeNode BuildConfigurationTree(
            MountPoint mount, string name,
            WorkspaceTreeNode wkTree, bool bRecurse)
        {
            // The root's mount comes from the workspace tree, and its xlink is set only when the
            // root node itself is an xlink.
            ConfigurationTreeNode rootNode = new ConfigurationTreeNode(
                name,
                wkTree.RevInfo,
                mount,
                wkTree.LocalInfo,
                XlinkWorkspaceTreeNode.GetXlink(wkTree),
                wkTree.ItemFsProtection,
                true);

            if (!wkTree.HasChildren)
                return rootNode;

            Queue<NodeConversionPair<WorkspaceTreeNode, ConfigurationTreeNode>> pendingToAdd =
                new Queue<NodeConversionPair<WorkspaceTreeNode, ConfigurationTreeNode>>();

            pendingToAdd.Enqueue(
                new NodeConversionPair<WorkspaceTreeNode, ConfigurationTreeNode>(wkTree, rootNode));

            while (pendingToAdd.Count > 0)
            {
                NodeConversionPair<WorkspaceTreeNode, ConfigurationTreeNode> conversion =
                    pendingToAdd.Dequeue();

                foreach (WorkspaceTreeNode wkChild in conversion.SourceNode.Children)
                {
                    ConfigurationTreeNode child = AddChild(conversion.ResultNode, wkChild);

                    // Without bRecurse no pairs are enqueued, so the loop ends after the root's
                    // first level.
                    if (!wkChild.HasChildren || !bRecurse)
                        continue;

                    pendingToAdd.Enqueue(
                        new NodeConversionPair<WorkspaceTreeNode, ConfigurationTreeNode>(
                            wkChild, child));
                }
            }
            return rootNode;
        }

        static ConfigurationTreeNode AddChild(
            ConfigurationTreeNode resultNode, WorkspaceTreeNode wkChild)
        {
            Client.Commands.Xlinks.ClientXlink xlink = XlinkWorkspaceTreeNode.GetXlink(wkChild);

            // A plain child inherits its parent's mount. An xlink child gets a mount with id
            // BuildForXlink(GUID, parent mount id) and the xlink's repository spec. Its own
            // children then inherit that mount, because the parent mount is read when each child
            // is added.
            MountPoint chidldMount = xlink == null ? resultNode.Mount :
                new MountPoint(MountPointId.BuildForXlink(xlink.GUID, resultNode.Mount.Id), xlink.RepSpec);

            ConfigurationTreeNode childNode = new ConfigurationTreeNode(
                wkChild.Name,
                wkChild.RevInfo,
                chidldMount,
                wkChild.LocalInfo,
                xlink,
                wkChild.ItemFsProtection,
                true);

            resultNode.AddChild(childNode);
            return childNode;
        }
    }
}
