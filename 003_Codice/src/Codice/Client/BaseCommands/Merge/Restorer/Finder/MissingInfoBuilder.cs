/*
 * Walks an involved tree and groups missing-item records by mount id. The walk starts with an
 * entry for the given mount and works out each node's workspace path, using the moved location and
 * parent for items the moved finder reports. Nodes whose path is cloaked are recorded. Each xlink
 * node opens, or reuses, an entry for its xlinked mount, and its children are recorded there. The
 * dictionary returned holds the root entry plus one entry per xlink reached.
 */
using System.Collections.Generic;
using System.IO;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Merge.Restorer.Finder
{
    public class MissingInfoBuilder
    {
        MissingInfoBuilder(
            WorkspaceInfo wkInfo,
            ICloakedFilter wkCloakedFilter,
            IMovedFinder mvFinder)
        {
            mWkInfo = wkInfo;
            mWkCloakedFilter = wkCloakedFilter;
            mMvFinder = mvFinder;
        }

        public static Dictionary<MountPointId, MountMissingInfo> Build(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            TreeNode involvedTree,
            ICloakedFilter wkCloakedFilter,
            IMovedFinder mvFinder)
        {
            var missingInfoBuilder = new MissingInfoBuilder(wkInfo, wkCloakedFilter, mvFinder);

            // The root entry uses the tree root's revision.
            var mountMissingInfo = new MountMissingInfo(mount, involvedTree.RevInfo);
            missingInfoBuilder.mMissingInfo[mount.Id] = mountMissingInfo;

            // The starting path is the mount's CM path turned into a workspace path under
            // ClientPath.
            string nodePath = WorkspacePath.GetWorkspacePathFromCmPath(
                wkInfo.ClientPath,
                mount.MountPath,
                Path.DirectorySeparatorChar);

            missingInfoBuilder.WalkTree(involvedTree, nodePath, null, mountMissingInfo);

            return missingInfoBuilder.mMissingInfo;
        }

        void WalkTree(
            TreeNode node,
            string path,
            object parentItemId,
            MountMissingInfo missingInfo)
        {
            MovedInfo moved;
            // A moved item takes its moved path and parent. Its children then inherit the new
            // path, since each child path is combined from this one; for example, a node moved
            // from /a to /b gives its child x the path /b/x.
            if (mMvFinder.TryGetMovedInfo(missingInfo.Mount.Id, node.ItemId, out moved))
            {
                path = WorkspacePath.GetWorkspacePathFromCmPath(
                    mWkInfo.ClientPath,
                    moved.CmPath,
                    Path.DirectorySeparatorChar);

                parentItemId = moved.ParentItemId;
            }

            bool isXlink = XlinkTreeNode.IsXlinkNode(node);

            // An xlink node switches its subtree to the xlinked mount's entry; every other node
            // stays with the entry it was given.
            MountMissingInfo nodeMissingInfo = isXlink ? BuildMissingInfo(
                (XlinkTreeNode)node, path, missingInfo.Mount) : missingInfo;

            if (mWkCloakedFilter.IsCloaked(path))
            {
                // A cloaked xlink is recorded twice. It goes into the parent mount's entry as the
                // xlink itself, and into its own mount's entry as a plain root node with no parent
                // id.
                missingInfo.AddMissingItemInfo(
                    new MissingItemInfo(node, path, parentItemId));

                if (isXlink)
                {
                    node = ConvertToNormalNode((XlinkTreeNode)node);
                    nodeMissingInfo.AddMissingItemInfo(
                        new MissingItemInfo(node, path, null));
                }
            }

            if (!node.HasChildren)
                return;

            // Under an xlink, children get the xlinked root's item id (RevInfo.ItemId) as their
            // parent id, not the xlink node's own id.
            object nodeItemId = isXlink ? node.RevInfo.ItemId : node.ItemId;

            foreach (TreeNode child in node.Children)
                WalkTree(child, Path.Combine(path, child.Name), nodeItemId, nodeMissingInfo);
        }

        MountMissingInfo BuildMissingInfo(
            XlinkTreeNode xlinkNode,
            string path,
            MountPointWithPath parentMount)
        {
            MountPointId xlinkMountId = MountPointId.BuildForXlink(xlinkNode.Xlink.GUID, parentMount.Id);

            MountMissingInfo existingMissingInfo;
            // Reaching the same xlink mount again returns the existing entry, so each mount id has
            // one entry.
            if (mMissingInfo.TryGetValue(xlinkMountId, out existingMissingInfo))
                return existingMissingInfo;

            // The xlink mount's path is the CM form of the node's workspace path.
            MountPointWithPath xlinkMount = new MountPointWithPath(
                xlinkMountId,
                XlinkResolver.Get().
                    GetValidRepositorySpec(xlinkNode.Xlink, parentMount.RepSpec),
                WorkspacePath.ClientToCM(path, mWkInfo.ClientPath));

            MountMissingInfo missingInfo = new MountMissingInfo(xlinkMount, xlinkNode.RevInfo);
            mMissingInfo[xlinkMountId] = missingInfo;

            return missingInfo;
        }

        /// <summary>
        /// Builds a plain node with an empty name, the xlink's target revision and protection, and
        /// the same children.
        /// </summary>
        TreeNode ConvertToNormalNode(XlinkTreeNode xlinkNode)
        {
            TreeNode node = new TreeNode(
                string.Empty, xlinkNode.RevInfo, xlinkNode.ItemFSProtection); 

            if (!xlinkNode.HasChildren)
                return node;

            foreach (TreeNode child in xlinkNode.Children)
                node.AddChildWithoutChecks(child);

            return node;
        }

        WorkspaceInfo mWkInfo;
        IMovedFinder mMvFinder;
        ICloakedFilter mWkCloakedFilter;
        Dictionary<MountPointId, MountMissingInfo> mMissingInfo =
            new Dictionary<MountPointId, MountMissingInfo>();
    }
}
