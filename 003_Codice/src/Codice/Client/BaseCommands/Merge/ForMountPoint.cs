/*
 * Extracts the part of a workspace changes tree that belongs to one mount point and rewrites
 * xlinks within it. GetWkChanges takes the whole tree for the root mount, or the node at the
 * mount's xlink path otherwise. When the workspace has xlinks, it clones that sub-tree. It then
 * clears xlink identity from the sub-tree root and replaces each xlinked child with a childless
 * node carrying the xlink.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Merge
{
    public static class ForMountPoint
    {
        public static ChangedNode GetWkChanges(
            WorkspaceInfo wkInfo,
            MountPoint mount,
            TreeChangedNode chgTree,
            IWorkspaceTreeHandler wkTreeHandler)
        {
            // Returns null when the mount is not on the workspace, the tree is null, or the
            // mount's xlink or its node cannot be found.
            if (!mount.Id.IsOnWorkspace())
                return null;

            if (chgTree == null)
                return null;

            WorkspaceXlinkList xlinks = wkTreeHandler.GetWorkspaceXlinks(wkInfo);

            chgTree = GetSubChangesTree(mount.Id, chgTree, xlinks);

            if (chgTree == null)
                return null;

            if (!xlinks.IsEmpty())
            {
                // Cloned because the following steps rename and replace nodes; the caller's tree
                // is left unchanged.
                chgTree = TreeChangedNodeCloner.CloneTree(chgTree);
                ProcessXlinkChanges(chgTree, xlinks);
            }

            return chgTree;
        }

        static TreeChangedNode GetSubChangesTree(
            MountPointId mountId,
            TreeChangedNode chgTree,
            WorkspaceXlinkList xlinks)
        {
            if (mountId.IsRoot)
                return chgTree;

            WorkspaceXlink xlink = xlinks.GetById(mountId);
            if (xlink == null)
                return null;

            return TreeWalker.GetNodeForPath(
                xlink.Path,
                chgTree) as TreeChangedNode;
        }

        static void ProcessXlinkChanges(
            TreeChangedNode chgTree,
            WorkspaceXlinkList xlinks)
        {
            if (chgTree.Xlinked)
            {
                // For an xlink mount the sub-tree root is the xlink node itself; clearing its name
                // and xlink lets it stand as this mount's root.
                chgTree.Name = string.Empty;
                chgTree.Xlink = null;
            }

            CutXlinkSubTrees(chgTree, xlinks);
        }

        static void CutXlinkSubTrees(
            TreeChangedNode chgNode,
            WorkspaceXlinkList xlinks)
        {
            if (!chgNode.HasChildren)
                return;

            // Goes backwards because each replacement is appended by AddChild after RemoveChildAt;
            // the appended node lands past the current index and is not visited again.
            for (int i = chgNode.ChildrenCount - 1; i >= 0; i--)
            {
                TreeChangedNode child = chgNode.GetChild(i) as TreeChangedNode;

                // Deleted or moved-away xlinks keep their own ClientXLink, while live ones are
                // looked up in the workspace xlinks by the child's path.
                if (child.Deleted || child.MovedSrc)
                {
                    if (child.Xlinked)
                    {
                        chgNode.RemoveChildAt(i);
                        chgNode.AddChild(CreateXlinkChild(child, child.ClientXLink));
                    }
                    else
                    {
                        CutXlinkSubTrees(child, xlinks);
                    }

                    continue;
                }

                if (!child.Xlinked)
                {
                    CutXlinkSubTrees(child, xlinks);
                    continue;
                }

                WorkspaceXlink xlink = xlinks.GetByPath(child.GetCmPath());

                chgNode.RemoveChildAt(i);
                chgNode.AddChild(CreateXlinkChild(child, xlink));
            }
        }

        static TreeChangedNode CreateXlinkChild(
            TreeChangedNode child, ClientXlink xlink)
        {
            // When the child has nested changes but its target is unchanged, a clone is pointed at
            // the pending-changes changeset with id -1, leaving the original xlink object
            // unmodified.
            bool mustOverrideLinkTarget = child.HasChildren &&
                !XlinkChangedChecker.IsTargetChanged(child.ClientXLink, xlink);

            if (mustOverrideLinkTarget)
            {
                xlink = xlink.CloneClientXlink();
                xlink.ChangesetGuid = Xlink.PENDING_CHANGES_CSET;
                xlink.ChangesetId = -1;
            }

            TreeChangedNode result = new TreeChangedNode(xlink);
            result.Name = child.Name;
            result.Status = child.Status;

            return result;
        }
    }
}
