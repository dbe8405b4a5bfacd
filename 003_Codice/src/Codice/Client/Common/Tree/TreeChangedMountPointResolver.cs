/*
 * Works out which mount point a changed-tree node belongs to by walking its ancestors. Every
 * xlinked node opens a nested mount, built on top of the mount of the xlinks above it, starting
 * from the workspace root. IsMountPointRoot runs that walk on a node's parent and then adds the
 * node's own xlink, to decide whether the node itself is the root of a given mount.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.CM.Common.Mount;

namespace Codice.Client.Common.Tree
{
    public static class TreeChangedMountPointResolver
    {
        public static bool IsMountPointRoot(
            MountPointId mountId,
            TreeChangedNode node)
        {
            if (node.Parent == null)
                return mountId.IsWorkspaceRoot;

            // Any node with a parent lies below the tree root, so it can never be the
            // workspace-root mount.
            if (mountId.IsWorkspaceRoot)
                return false;

            if (!node.Xlinked)
                return false;

            // Uses the parent's mount rather than the node's own, because walking from the node
            // itself would already include this node's xlink.
            MountPointId mountPointId =
                MountPointId.BuildForXlink(node.Xlink.GUID, GetMountPointId(node.Parent));

            return mountId.Equals(mountPointId);
        }

        public static MountPointId GetMountPointId(TreeChangedNode node)
        {
            if (node == null)
                return null;

            Stack<TreeChangedNode> parentMountRootNodes = GetParentMountRootNodes(node);

            return GetMountPointId(parentMountRootNodes);
        }

        static Stack<TreeChangedNode> GetParentMountRootNodes(TreeChangedNode node)
        {
            Stack<TreeChangedNode> result = new Stack<TreeChangedNode>();

            while (node != null)
            {
                if (node.Xlinked)
                    result.Push(node);

                node = node.Parent;
            }

            // we need to use a stack 
            // to build the mount ids from the parent to this node
            return result;
        }

        /// <summary>
        /// Example: for root → A (xlink g1) → B (xlink g2), A pops first, giving BuildForXlink(g1,
        /// WORKSPACE_ROOT), and B then wraps that; with no xlinked nodes the result stays
        /// WORKSPACE_ROOT.
        /// </summary>
        static MountPointId GetMountPointId(Stack<TreeChangedNode> parentMountRoots)
        {
            MountPointId mountId = MountPointId.WORKSPACE_ROOT;

            while (parentMountRoots.Count > 0)
            {
                TreeChangedNode xlinkNode = parentMountRoots.Pop();

                mountId = MountPointId.BuildForXlink(xlinkNode.Xlink.GUID, mountId);
            }

            return mountId;
        }
    }
}
