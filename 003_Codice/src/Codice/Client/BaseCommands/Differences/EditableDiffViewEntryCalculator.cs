/*
 * Decides whether the right side of a diff entry can be edited in place, and which path to edit.
 * Only text revisions that are present and not purged qualify. Local data is always editable;
 * anything else needs a workspace that holds the same revision unchanged on disk, found through
 * the workspace tree handler.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;

using Codice.Client.Commands.WkTree;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Differences
{
    public static class EditableDiffViewEntryCalculator
    {
        public static bool IsEditableEntry(
            WorkspaceInfo wkInfo,
            DiffViewEntry entry,
            out string pathForEdition)
        {
            pathForEdition = null;

            if (entry.Right == null || entry.Right.Revision == null)
                return false;

            if (entry.Right.DataType != EnumRevisionType.enTextFile)
                return false;

            if (entry.Right.bIsPurged)
                return false;

            // For local data the path stays null, and callers fall back to the right file.
            if (entry.Right.bLocalData)
                return true;

            if (wkInfo == null)
                return false;

            return IsEditableWorkspaceRevision(
                wkInfo, entry.Right, out pathForEdition);
        }

        public static bool IsEditableWorkspaceRevision(
            WorkspaceInfo wkInfo,
            CodeReviewData rightData,
            out string pathForEdition)
        {
            WorkspaceTreeNode wkNode = null;

            // Any failure while resolving the mount or the node counts as not found, which makes
            // the entry not editable.
            try
            {
                MountPointWithPath mount =
                    GetMountPointWithPath(wkInfo, rightData);

                 wkNode = CmConnection.Get().GetWorkspaceTreeHandler()
                    .GetWorkspaceContentForItem(
                        wkInfo, mount, rightData.Revision.ItemId);
            }
            catch
            {
                // Ignore exception and assume the node has not been found
            }

            return IsEditableWorkspaceTreeNode(
                rightData, wkNode, wkInfo.IsDynamic, out pathForEdition);
        }

        public static bool IsEditableWorkspaceTreeNode(
            CodeReviewData rightData,
            WorkspaceTreeNode wkNode,
            bool bIsVfs,
            out string pathForEdition)
        {
            pathForEdition = null;

            if (wkNode == null)
                return false;

            // The workspace must have exactly the revision shown on the right loaded.
            if (!wkNode.RevInfo.Equals(rightData.Revision))
                return false;

            // A file with local changes on disk no longer matches the revision shown, so it isn't
            // offered for editing.
            if (ChangedFileChecker.IsChanged(
                wkNode.LocalInfo, wkNode.Name, bIsVfs, false))
                return false;

            pathForEdition = wkNode.Name;

            return true;
        }

        static MountPointWithPath GetMountPointWithPath(
            WorkspaceInfo wkInfo, CodeReviewData rightData)
        {
            // A mount whose root is not loaded is resolved as the workspace root of the entry's
            // repository.
            if (rightData.Mount.IsNotLoadedRoot)
            {
                return MountPointWithPath.BuildWorkspaceRootMountPoint(
                    rightData.RepositorySpec);
            }

            return CmConnection.Get().GetWorkspaceTreeHandler()
                .GetMountPointFromId(
                    wkInfo, GetWorkspaceRootXlinkMountPoint(rightData.Mount.Id), true);
        }

        /// <summary>
        /// Rebuilds the chain of mount ids so that it is rooted at WORKSPACE_ROOT, dropping the
        /// outermost parent. For a chain C, B, A (A has no parent), A is popped and discarded, then
        /// B is built under WORKSPACE_ROOT and C under B. A null mountId leaves the stack empty,
        /// and Pop then throws.
        /// </summary>
        static MountPointId GetWorkspaceRootXlinkMountPoint(MountPointId mountId)
        {
            Stack<MountPointId> mounts = new Stack<MountPointId>();

            for(MountPointId mount = mountId;
                mount != null; mount = mount.Parent)
            {
                mounts.Push(mount);
            }

            mounts.Pop();

            MountPointId parentMount = MountPointId.WORKSPACE_ROOT;
            while(mounts.Count > 0)
            {
                parentMount = MountPointId.BuildForXlink(
                    mounts.Pop().Id, parentMount);
            }
            return parentMount;
        }
    }
}
