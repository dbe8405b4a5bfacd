/*
 * Turns a new file created at a path whose controlled file was just deleted, or just moved to
 * another name in the same folder, into an edit of that controlled file. TryGetOriginalItem looks
 * in the changes tree for such a deleted file or move destination. TryApplyEdit then gets an
 * exclusive checkout, reuses or rebuilds the controlled info, and undoes the temporary delete or
 * move in the changes tree. It marks the node checked out and, when the moved file's node still
 * exists under the parent, copies its content as private. Checkout attempts per path are throttled
 * to one every ten seconds through the shared move-candidate store.
 */
using System;

using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;

using VcsTray.Vfs.Writable.Tree;
using VcsTray.Vfs.Writable.Virtual;
using VcsTray.Vfs.Writable.WkTree;

namespace VcsTray.Vfs.Writable
{
    internal static class ReusedPathSpecialEdit
    {
        /// <summary>
        /// Returns true when a file, not a directory, can stand as the original item for the new
        /// path, and passes its changed node out. Two cases are tried in order: first a deleted
        /// child with the same name under the parent's changed node, then the destination of the
        /// last controlled move whose source was this exact path.
        /// </summary>
        internal static bool TryGetOriginalItem(
            string path,
            ReadOnlySpan<char> parentPath,
            ReadOnlySpan<char> name,
            ChangesTreeOperations changesTreeOperations,
            SpecialEditMovedCandidates lastControlledMoved,
            out TreeChangedNode specialEditChgNode)
        {
            specialEditChgNode = null;

            // No changed node for the parent folder means nothing there was deleted or moved, so
            // there is nothing to reuse.
            TreeChangedNode chgNodeOnNewParentPath =
                changesTreeOperations.FindChangedOnPath(
                    ConvertToCmPath.FromWindows(parentPath.ToString()));

            if (chgNodeOnNewParentPath == null)
                return false;

            specialEditChgNode = FindChangedNode
                .GetRawChildByNameAndStatus<TreeChangedNode>(
                    chgNodeOnNewParentPath,
                    name,
                    TreeNodeStatus.Deleted,
                    PathHelper.GetPathComparison());

            // A deleted entry with this name wins over the move case; if it is a directory, the
            // out node stays set but the result is false.
            if (specialEditChgNode != null)
                return !specialEditChgNode.IsDirectory();

            // The second case needs a recorded move from this same path.
            if (!lastControlledMoved.TryGetDestinationFromLastSource(
                path, out string lastMovedDestination))
                return false;

            ReadOnlySpan<char> lastMovedDestinationName =
                GetNameFromWinFspPath.Get(lastMovedDestination);

            // The two names must pass the SpecialEditNames check, and the destination must sit in
            // the same parent folder. Example: a move from a\f.txt to a\f.tmp passes the parent
            // check for a new a\f.txt, while a move to b\f.tmp does not.
            if (!SpecialEditNames.IsValidSourceAndDestination(
                name, lastMovedDestinationName))
                return false;

            if (!PathHelper.IsSameCleanPath(
                parentPath,
                GetParentWinFspPath.Get(lastMovedDestination)))
                return false;

            // Looked up on the parent's changed node by the destination name; it counts only if it
            // is a file flagged as a move destination.
            specialEditChgNode = (TreeChangedNode)chgNodeOnNewParentPath.GetChildByName(
                lastMovedDestinationName, PathHelper.GetPathComparison());

            return (specialEditChgNode != null) &&
                !specialEditChgNode.IsDirectory() &&
                specialEditChgNode.MovedDst;
        }

        /// <summary>
        /// Applies the reuse found by TryGetOriginalItem. Returns false with null info when no
        /// exclusive checkout could be had; otherwise returns true with controlled info that is
        /// checked out.
        /// </summary>
        internal static bool TryApplyEdit(
            Node root,
            Node parentNode,
            TreeChangedNode specialEditChgNode,
            string path,
            ReadOnlySpan<char> parentPath,
            ReadOnlySpan<char> name,
            WorkspaceInfo wkInfo,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            ISaveControlledContentAsPrivate saveControlledContentAsPrivate,
            ChangesTreeOperations changesTreeOperations,
            SpecialEditMovedCandidates lastControlledMoved,
            int workspaceLockPid,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IShowNotification showNotification,
            out Node.Controlled editControlledInfo)
        {
            // Only deleted nodes and move destinations are handled; any other status throws.
            if (!specialEditChgNode.Deleted &&
                !specialEditChgNode.MovedDst)
            {
                throw new NotSupportedException(
                    specialEditChgNode.Status +
                    "is not supported for special edition");
            }

            if (!TryGetExclusiveCheckoutForEdit(
                    root,
                    specialEditChgNode,
                    path,
                    parentPath,
                    wkInfo,
                    solveWorkingBranch,
                    lockItem,
                    changesTreeOperations,
                    lastControlledMoved,
                    showNotification,
                    out long coBrId))
            {
                editControlledInfo = null;
                return false;
            }

            // Looked up before UndoTmpChangeOnChangedTree renames the change node, because the
            // real tree still holds the moved file under its destination name. A deleted item has
            // no node to look up.
            var editNode = specialEditChgNode.Deleted ? null :
                parentNode.GetChildByName(
                    specialEditChgNode.Name);

            // For a deleted item, the controlled info is rebuilt from the change node's revision
            // and protection plus the parent's repository spec. Its local time is the later of the
            // parent's creation time and the revision time.
            editControlledInfo = editNode != null ?
                editNode.ControlledInfo : new Node.Controlled(
                    parentNode.ControlledInfo.RepSpec,
                    specialEditChgNode.RevInfo,
                    null,
                    specialEditChgNode.ItemFSProtection,
                    BuildFileLocalInfoFromRevision(
                        specialEditChgNode.RevInfo,
                        DateTime.FromFileTimeUtc(
                            (long)parentNode.GetFileInfo().CreationTime)));

            // Reverts the delete or move in the changes tree, so the item reads as a file at the
            // new name before it is marked checked out.
            specialEditChgNode = UndoTmpChangeOnChangedTree(
                specialEditChgNode,
                name);

            specialEditChgNode.CheckedOut = true;

            // The moved file's old content is saved as private content of the new path, then the
            // node drops its controlled info, which now belongs to the edit.
            if (editNode != null)
            {
                saveControlledContentAsPrivate.Save(editNode, path);
                editNode.CleanControlledInfo();
            }

            // Info that is already checked out is kept; otherwise the checkout is recorded on
            // coBrId, the branch found by TryGetExclusiveCheckoutForEdit.
            if (!editControlledInfo.IsCheckedOut)
            {
                editControlledInfo = Node.Controlled.Checkout(
                    editControlledInfo, coBrId, PlasticDriveUser.USER);
            }

            // Tree timestamps are refreshed only when WorkspaceLock does not report the lock for
            // workspaceLockPid.
            if (!WorkspaceLock.IsLocked(workspaceLockPid))
                SetControlledContentAsChanged(wkTree, wkChangesTree);

            // The candidate is removed so the same move is not matched again for this path.
            lastControlledMoved.TryDeleteBySource(path);

            return true;
        }

        /// <summary>
        /// Returns true at once, with coBrId -1, for a change node that is already checked out.
        /// Otherwise it resolves the mount point and working branch and asks
        /// TryGetExclusiveCheckout. Every attempt that gets past the throttle stamps the try time
        /// for the path, whatever its result.
        /// </summary>
        static bool TryGetExclusiveCheckoutForEdit(
            Node root,
            TreeChangedNode specialEditChgNode,
            string path,
            ReadOnlySpan<char> parentPath,
            WorkspaceInfo wkInfo,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            ChangesTreeOperations changesTreeOperations,
            SpecialEditMovedCandidates lastControlledMoved,
            IShowNotification showNotification,
            out long coBrId)
        {
            if (specialEditChgNode.CheckedOut)
            {
                coBrId = UNCHECKEDOUT_BRID;
                return true;
            }

            bool testLastEditTry =
                lastControlledMoved.TryGetElapsedTimeSinceLastEditTryBySourcePath(
                    path, out TimeSpan timeElapsedSinceLastTry);

            // Throttle: a try for this path less than ten seconds ago fails at once. Example: a
            // last try 4 s ago gives false with no further work, while 12 s ago goes on.
            if (testLastEditTry && (timeElapsedSinceLastTry.TotalSeconds < TIME_FOR_ANOTHER_TRY_IN_SECS))
            {
                coBrId = UNCHECKEDOUT_BRID;
                return false;
            }

            string cmPath = ConvertToCmPath.FromWindows(path);
            // Mount point of the parent path, plus the xlink nodes crossed on the way, which the
            // xlink check below needs.
            MountPointWithPath mountPoint = WalkTree.GetMountPointWithPath(root,
                ConvertToCmPath.FromWindows(parentPath.ToString()),
                out System.Collections.Generic.List<WalkTree.NodeWithPath> xlinkNodesAlongPath);

            // Items under an xlink that cannot be modified are refused; IsUnderModifiableXlink
            // gets the notifier so it can report that.
            if (!IsUnderModifiableXlink.Check(
                    cmPath,
                    mountPoint.Id,
                    "handle special edit for",
                    xlinkNodesAlongPath,
                    changesTreeOperations,
                    showNotification))
            {
                lastControlledMoved.UpdateLastEditTryTrimeBySourcePath(path,
                    DateTime.UtcNow);

                coBrId = UNCHECKEDOUT_BRID;
                return false;
            }

            BranchInfo coBranch = solveWorkingBranch.GetWorkingBranchByMount(root,
                    mountPoint);

            // Without a working branch no checkout is possible, so the user gets an error
            // notification and the failure is logged.
            if (coBranch == null)
            {
                showNotification.ShowError(
                    Localization.Get().GetString(
                        Localization.Name.CantHandleSpecialEditForItemNotificationTitle),
                    Localization.Get().GetString(
                        Localization.Name.CantHandleSpecialEditForItemNoWorkingBranchNotificationMessage, cmPath));

                mLog.ErrorFormat(
                    "Could not handle special edit for '{0}' because " +
                    "there is no checkout branch.", cmPath);

                lastControlledMoved.UpdateLastEditTryTrimeBySourcePath(path,
                    DateTime.UtcNow);

                coBrId = UNCHECKEDOUT_BRID;
                return false;
            }

            bool result = TryGetExclusiveCheckout.Try(
                wkInfo,
                mountPoint,
                specialEditChgNode.RevInfo,
                cmPath,
                coBranch,
                lockItem,
                showNotification);

            // Stamped after the checkout call as well, so a failed exclusive checkout is not
            // retried within ten seconds.
            lastControlledMoved.UpdateLastEditTryTrimeBySourcePath(path,
                DateTime.UtcNow);

            // The branch id is returned even when result is false; TryApplyEdit uses it only after
            // success.
            coBrId = coBranch.Id;
            return result;
        }

        /// <summary>
        /// Reverts the temporary change and returns the same node it was given. A deleted node just
        /// goes back to Normal. For a move, when the node and its move reference share a parent and
        /// the reference already has the new name, both are detached, the node is reset to normal,
        /// takes that name and is re-added, so the move disappears. Otherwise the node is only
        /// renamed to the new name.
        /// </summary>
        static TreeChangedNode UndoTmpChangeOnChangedTree(
            TreeChangedNode specialEditChgNode,
            ReadOnlySpan<char> name)
        {
            if (specialEditChgNode.Deleted)
            {
                specialEditChgNode.Status = TreeNodeStatus.Normal;
                return specialEditChgNode;
            }

            TreeChangedNode srcNode = specialEditChgNode;
            TreeChangedNode dstNode = (TreeChangedNode)srcNode.GetMoveReference();
            TreeChangedNode dstParent = dstNode.Parent;
            TreeChangedNode srcParent = srcNode.Parent;

            if ((dstParent == srcParent) &&
                name.SequenceEqual(dstNode.Name))
            {
                dstParent.RemoveChild(dstNode);
                srcParent.RemoveChild(srcNode);

                SetWorkspaceChangedNodeToNormal.Set(srcNode);

                srcNode.Name = dstNode.Name;

                dstParent.AddChild(srcNode);

                return srcNode;
            }

            srcNode.Name = name.ToString();

            return srcNode;
        }

        static FileLocalInfo BuildFileLocalInfoFromRevision(
            RevisionInfo revInfo,
            DateTime parentUtcDate)
        {
            // Picks the later of the two times. Example: parent time 500 and revision time 300
            // give 500.
            DateTime utcDate = parentUtcDate > revInfo.UtcTimeStamp ?
                parentUtcDate : revInfo.UtcTimeStamp;

            return new FileLocalInfo(utcDate, revInfo.Size, revInfo.Hash);
        }

        static void SetControlledContentAsChanged(
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree)
        {
            // One timestamp for both trees, so they report the same last edit.
            DateTime timeStamp = DateTime.UtcNow;

            wkTree.Update(timeStamp);
            wkChangesTree.Update(timeStamp);
        }

        /// <summary>
        /// Sentinel branch id meaning no checkout branch was resolved.
        /// </summary>
        const long UNCHECKEDOUT_BRID = -1;
        const int TIME_FOR_ANOTHER_TRY_IN_SECS = 10;

        static readonly ILog mLog = LogManager.GetLogger("plasticfs");
    }
}
