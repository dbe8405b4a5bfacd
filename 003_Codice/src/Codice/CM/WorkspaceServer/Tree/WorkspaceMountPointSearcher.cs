/*
 * Maps workspace tree nodes and paths to mount points. The workspace root is one mount point, and
 * each xlink node starts a nested one whose id chains onto its parent mount's id. Path lookups go
 * through the shared WorkspaceNodeSearcher. From there the code either climbs Parent links to the
 * nearest root or xlink node, or walks the tree breadth-first from the workspace root, queuing
 * each xlink it finds as a new MountTree. Whether a node counts as the root is decided by the
 * searcher's current root node, so results follow whatever root it holds.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.WkTree;
using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace Codice.CM.WorkspaceServer.Tree
{
    internal class WorkspaceMountPointSearcher
    {
        internal WorkspaceMountPointSearcher(WorkspaceNodeSearcher nodeSearcher)
        {
            mNodeSearcher = nodeSearcher;
        }

        /// <summary>
        /// Resolves the parent of the last controlled node on cmPath, collects the mount roots
        /// above it, and returns them outermost first: the workspace root, then each nested xlink
        /// built with its parent's id. For /a/xl/b/f, where xl is an xlink and the whole path
        /// exists, the lookup gives b and the list is the workspace root followed by xl. A path
        /// that resolves to nothing, such as "/", yields an empty list.
        /// </summary>
        internal IList<MountPointWithPath> GetMountPointsParentsOfFromRootToBottom(string cmPath)
        {
            List<MountPointWithPath> result = new List<MountPointWithPath>();

            WorkspaceTreeNode node = mNodeSearcher.GetNodeForPath(cmPath,
                WorkspaceNodeSearcher.SearchPathOptions.LastControlledNodeOnPath |
                WorkspaceNodeSearcher.SearchPathOptions.IsCmPath |
                WorkspaceNodeSearcher.SearchPathOptions.ReturnParent);

            if (node == null)
                return result;

            // The climb pushes the nearest mount root first and the topmost one last, so the first
            // Pop gives the outermost node, which is used as the workspace root mount.
            Stack<WorkspaceTreeNode> mountPointRootNodes = GetMountPointRootNodesFromWkRootToNode(node);

            MountPointWithPath currentMountPoint = MountPointWithPath.BuildWorkspaceRootMountPoint(
                mountPointRootNodes.Pop().RepSpec);

            result.Add(currentMountPoint);

            while (mountPointRootNodes.Count > 0)
            {
                currentMountPoint = BuildXlinkMountPointWithPath(mountPointRootNodes.Pop(), currentMountPoint.Id);
                result.Add(currentMountPoint);
            }

            return result;
        }

        /// <summary>
        /// Returns the mount containing the last controlled node on cmPath, or null when nothing on
        /// the path resolves.
        /// </summary>
        internal MountPointWithPath GetMountPointFromCmPath(string cmPath)
        {
            WorkspaceTreeNode node = mNodeSearcher.GetNodeForPath(cmPath,
                WorkspaceNodeSearcher.SearchPathOptions.LastControlledNodeOnPath |
                WorkspaceNodeSearcher.SearchPathOptions.IsCmPath);

            return GetMountPointWithPathFromNode(node);
        }

        internal MountPoint GetMountPointFromNode(WorkspaceTreeNode node)
        {
            MountPointId id = GetMountPointIdFromNode(node);
            if (id == null)
                return null;

            return new MountPoint(id, node.RepSpec);
        }

        /// <summary>
        /// Climbs from node toward the root, pushing each xlink node met and then the root. It then
        /// rebuilds the id from the top down: the root gives WORKSPACE_ROOT, and each popped xlink
        /// wraps the current id with its GUID. For root &gt; x1 &gt; x2 &gt; node, the result is
        /// x2's id over x1's id over WORKSPACE_ROOT. A node that is itself an xlink is part of the
        /// chain as its own mount.
        /// </summary>
        internal MountPointId GetMountPointIdFromNode(WorkspaceTreeNode node)
        {
            if (node == null)
                return null;

            if (mNodeSearcher.IsRootNode(node))
                return MountPointId.WORKSPACE_ROOT;

            Stack<WorkspaceTreeNode> xlinkWkNodes = new Stack<WorkspaceTreeNode>();

            for (; node != null; node = node.Parent)
            {
                if (mNodeSearcher.IsRootNode(node))
                {
                    xlinkWkNodes.Push(node);
                    break;
                }

                if (XlinkWorkspaceTreeNode.IsXlinkWkNode(node))
                    xlinkWkNodes.Push(node);
            }

            WorkspaceTreeNode wkNode = xlinkWkNodes.Pop();

            // If the climb ended without meeting the root node, the chain starts from null instead
            // of WORKSPACE_ROOT.
            MountPointId result = mNodeSearcher.IsRootNode(wkNode) ? MountPointId.WORKSPACE_ROOT : null;
            while (xlinkWkNodes.Count > 0)
            {
                result = MountPointId.BuildForXlink(
                    XlinkWorkspaceTreeNode.GetXlink(xlinkWkNodes.Pop()).GUID, result);
            }

            return result;
        }

        /// <summary>
        /// Returns null when the id does not lead to a loaded node. Otherwise it pairs the id with
        /// that node's repository and cm path.
        /// </summary>
        internal MountPointWithPath GetMountPointWithPath(
            MountPointId mountId, WorkspaceTreeNode wkRootNode)
        {
            WorkspaceTreeNode rootNode = GetMountIdRootNode(mountId, wkRootNode);

            if (rootNode == null)
                return null;

            return new MountPointWithPath(mountId, rootNode.RepSpec, WorkspaceNodeOperations.GetCmPath(rootNode));
        }

        /// <summary>
        /// Searches breadth-first over mount trees from the workspace root and only descends into
        /// mounts that are ancestors of mountId. Null and not-loaded ids give null. An id whose
        /// parent chain does not end at WORKSPACE_ROOT is rejected before any walk.
        /// </summary>
        internal WorkspaceTreeNode GetMountIdRootNode(MountPointId mountId, WorkspaceTreeNode wkRootNode)
        {
            if (mountId == null || mountId.IsNotLoadedRoot)
                return null;

            if (mountId.IsWorkspaceRoot)
                return wkRootNode;

            // Holds mountId and every parent id; only the keys are used, as a set.
            Dictionary<MountPointId, object> involvedMounts = CalculateInvolvedMounts(mountId);
            if (!involvedMounts.ContainsKey(MountPointId.WORKSPACE_ROOT))
                return null;

            Queue<MountTree> pendingMountTrees = new Queue<MountTree>();
            pendingMountTrees.Enqueue(new MountTree(wkRootNode, MountPointId.WORKSPACE_ROOT));
            while (pendingMountTrees.Count > 0)
            {
                MountTree mountTree = pendingMountTrees.Dequeue();

                if (mountId.Equals(mountTree.MountId))
                {
                    return mountTree.RootNode;
                }

                // mount point is nested in another mount point. Skip the branch since it
                // won't contain the searched mount point
                //    -xlink1
                //      -xlink2
                //  In that case involvedMounts = workspace, xlink1 but not xlink2
                if (!involvedMounts.ContainsKey(mountTree.MountId))
                    continue;

                WalkMountTree(mountTree, pendingMountTrees);
            }

            return null;
        }

        /// <summary>
        /// Resolves mount.MountPath and checks that the node found there really roots the given
        /// mount, throwing InvalidMountPointException when it does not.
        /// </summary>
        internal WorkspaceTreeNode GetMountPointRootNode(MountPointWithPath mount)
        {
            WorkspaceTreeNode rootNode = mNodeSearcher.GetNodeForPath(mount.MountPath,
                WorkspaceNodeSearcher.SearchPathOptions.IsCmPath);

            if (!IsMountPointRoot(rootNode, mount.Mount))
                throw new InvalidMountPointException(mount, mNodeSearcher.WkInfo);

            return rootNode;
        }

        /// <summary>
        /// Lists the workspace root mount first and then every xlink mount in queue order. That
        /// order puts every xlink one level deep before any xlink nested two levels deep.
        /// </summary>
        internal static List<MountPointWithPath> GetWorkspaceMountPoints(WorkspaceTreeNode wkRootNode)
        {
            List<MountPointWithPath> result = new List<MountPointWithPath>();

            result.Add(MountPointWithPath.BuildWorkspaceRootMountPoint(wkRootNode.RepSpec));

            Queue<MountTree> pendingMountTrees = new Queue<MountTree>();
            pendingMountTrees.Enqueue(new MountTree(wkRootNode, MountPointId.WORKSPACE_ROOT));
            while (pendingMountTrees.Count > 0)
            {
                MountTree mountTree = pendingMountTrees.Dequeue();

                if (XlinkWorkspaceTreeNode.IsXlinkWkNode(mountTree.RootNode))
                {
                    MountPointWithPath mp = new MountPointWithPath(
                        mountTree.MountId,
                                    mountTree.RootNode.RepSpec,
                                    WorkspaceNodeOperations.GetCmPath(mountTree.RootNode));

                    result.Add(mp);
                }

                WalkMountTree(mountTree, pendingMountTrees);
            }

            return result;
        }

        /// <summary>
        /// For the workspace root mount the node must be the searcher's root. For any other mount
        /// it must compute the same mount id. In both cases the repository must match as well.
        /// </summary>
        bool IsMountPointRoot(WorkspaceTreeNode node, MountPoint mount)
        {
            if (node == null)
                return false;

            if (mount.Id.IsWorkspaceRoot)
            {
                if (!mNodeSearcher.IsRootNode(node))
                    return false;

                return mount.RepSpec.Equals(node.RepSpec);
            }

            MountPointId nodeMountId = GetMountPointIdFromNode(node);

            if (!nodeMountId.Equals(mount.Id))
                return false;

            return mount.RepSpec.Equals(node.RepSpec);
        }

        /// <summary>
        /// Climbs to the nearest mount root and describes it by id, repository and cm path; returns
        /// null when there is no mount root above node.
        /// </summary>
        MountPointWithPath GetMountPointWithPathFromNode(WorkspaceTreeNode node)
        {
            WorkspaceTreeNode mountPointRootNode = GetMountPointRootNodeFromNode(node);
            if (mountPointRootNode == null)
                return null;

            MountPoint mountPoint = GetMountPointFromNode(mountPointRootNode);

            return new MountPointWithPath(mountPoint, WorkspaceNodeOperations.GetCmPath(mountPointRootNode));
        }

        /// <summary>
        /// Pushes every root or xlink node from node up to the top, so the outermost one ends on
        /// top of the stack.
        /// </summary>
        Stack<WorkspaceTreeNode> GetMountPointRootNodesFromWkRootToNode(WorkspaceTreeNode node)
        {
            Stack<WorkspaceTreeNode> result = new Stack<WorkspaceTreeNode>();
            for (; node != null; node = node.Parent)
            {
                if (IsMountPointRoot(node))
                    result.Push(node);
            }

            return result;
        }

        WorkspaceTreeNode GetMountPointRootNodeFromNode(WorkspaceTreeNode node)
        {
            for (; node != null; node = node.Parent)
            {
                if (IsMountPointRoot(node))
                    return node;
            }

            return null;
        }

        /// <summary>
        /// A node starts a mount point when it is the searcher's root or an xlink node.
        /// </summary>
        bool IsMountPointRoot(WorkspaceTreeNode node)
        {
            if (mNodeSearcher.IsRootNode(node))
                return true;

            return XlinkWorkspaceTreeNode.IsXlinkWkNode(node);
        }

        /// <summary>
        /// For x2 nested in x1, the keys are x2, x1 and WORKSPACE_ROOT.
        /// </summary>
        static Dictionary<MountPointId, object> CalculateInvolvedMounts(MountPointId mountId)
        {
            Dictionary<MountPointId, object> result = new Dictionary<MountPointId, object>();
            for (; mountId != null; mountId = mountId.Parent)
            {
                result.Add(mountId, null);
            }

            return result;
        }

        /// <summary>
        /// Walks breadth-first through the nodes of one mount and stops at xlink children. Each
        /// such child is queued as its own MountTree, with an id built from its GUID over this
        /// mount's id, and is not entered here. Non-xlink leaf children are skipped because nothing
        /// below them can be an xlink.
        /// </summary>
        static void WalkMountTree(
            MountTree mountTree,
            Queue<MountTree> pendingMountTrees)
        {
            if (!mountTree.RootNode.HasChildren)
                return;

            Queue<WorkspaceTreeNode> nodes = new Queue<WorkspaceTreeNode>();
            nodes.Enqueue(mountTree.RootNode);

            // this loop searches all nodes in this mount point
            while (nodes.Count > 0)
            {
                WorkspaceTreeNode node = nodes.Dequeue();
                foreach (WorkspaceTreeNode child in node.Children)
                {
                    if (XlinkWorkspaceTreeNode.IsXlinkWkNode(child))
                    {
                        MountPointId id = MountPointId.BuildForXlink(
                            XlinkWorkspaceTreeNode.GetXlink(child).GUID, mountTree.MountId);

                        pendingMountTrees.Enqueue(new MountTree(child, id));
                        continue;
                    }

                    if (!child.HasChildren)
                        continue;

                    nodes.Enqueue(child);
                }
            }
        }

        static MountPointWithPath BuildXlinkMountPointWithPath(
            WorkspaceTreeNode xlinkRootNode,
            MountPointId parentMountId)
        {
            return new MountPointWithPath(
                BuildXlinkMountPoint(xlinkRootNode, parentMountId),
                    WorkspaceNodeOperations.GetCmPath(xlinkRootNode));
        }

        /// <summary>
        /// The asserts require xlinkRootNode to carry xlink data and a parent mount id to nest
        /// under.
        /// </summary>
        static MountPoint BuildXlinkMountPoint(
            WorkspaceTreeNode xlinkRootNode,
            MountPointId parentMountId)
        {
            ClientXlink xlink = XlinkWorkspaceTreeNode.GetXlink(xlinkRootNode);

            CmAssert.AssertIsNotNull(xlink, "Wrong mount point root.");
            CmAssert.AssertIsNotNull(parentMountId, "Missing parent mount.");

            return new MountPoint(
                MountPointId.BuildForXlink(xlink.GUID, parentMountId), xlinkRootNode.RepSpec);
        }

        /// <summary>
        /// Pairs a mount's root node with its id; this is the unit queued during the breadth-first
        /// walks.
        /// </summary>
        class MountTree
        {
            internal readonly WorkspaceTreeNode RootNode;
            internal readonly MountPointId MountId;

            internal MountTree(WorkspaceTreeNode root, MountPointId id)
            {
                RootNode = root;
                MountId = id;
            }
        }

        readonly WorkspaceNodeSearcher mNodeSearcher;
    }
}
