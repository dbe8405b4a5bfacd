/*
 * Applies file-system operations made on a writable virtual drive (checkout, file creation over a
 * reused path, rename, rename over an existing file, and delete) to an in-memory Node tree and to
 * a ChangesTreeOperations record of pending changes. Most entry points first ask WorkspaceLock
 * whether the calling process may operate. They then resolve the mount point for the path, check
 * the xlink context and the working branch, and only after that change the changes tree and the
 * node tree. Failures are logged, shown through IShowNotification and returned as false, so the
 * caller can reject the file-system request. When controlled content changes while the workspace
 * is not locked, SetControlledContentAsChanged stamps both last-edit trees with the same UTC
 * instant. TryDelete combines CanDeleteControlledDir or CanDeleteControlledFile with CleanUp, and
 * TryRenameWithOverride builds on TryDelete, TryRename and TryCheckout.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.WorkspaceServer.Tree;
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.LogWrapper;
using VcsTray.Vfs.Writable.Tree;
using VcsTray.Vfs.Writable.Virtual;
using VcsTray.Vfs.Writable.WkTree;

namespace VcsTray.Vfs.Writable
{
    internal static class ApplyNodeOperation
    {
        /// <summary>
        /// Checks out a controlled node. It refuses when the workspace lock disallows this process,
        /// resolves the mount that owns cmPath, requires the xlink context to allow modification
        /// and a working branch for that mount, and then delegates to TryPerfomCheckout. It returns
        /// true only on success; every false return has already notified the user.
        /// </summary>
        internal static bool TryCheckout(
            Node root,
            Node node,
            string cmPath,
            WorkspaceLocalFiles localFiles,
            WorkspaceInfo wkInfo,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            ChangesTreeOperations changesTreeOperations,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IShowNotification showNotification)
        {
            // Another process holds the workspace lock, so the user is told which operation owns
            // it and the checkout is refused.
            if (!WorkspaceLock.IsOperationAllowed(workspaceLockPid, operationProcessId))
            {
                LockingOperationType lockingOperationType = WorkspaceLock.ReadLockingOperationType(
                    root, localFiles);

                showNotification.ShowWorkspaceLockedNotification(
                    wkInfo.Name, lockingOperationType);

                return false;
            }

            try
            {
                // The list of nodes walked down to the mount is not used here for anything else,
                // but it is handed to the xlink check below.
                MountPointWithPath mount = WalkTree.GetMountPointWithPath(
                    root, cmPath, out List<WalkTree.NodeWithPath> unused);

                if (!IsUnderModifiableXlink.Check(
                    cmPath, mount.Id, "checkout",
                    unused, changesTreeOperations, showNotification))
                {
                    return false;
                }

                // A null branch means the mount has no branch to check out on, which is reported
                // as its own error instead of an unexpected one.
                BranchInfo coBranch = solveWorkingBranch.GetWorkingBranchByMount(root, mount);

                if (coBranch == null)
                {
                    mLog.ErrorFormat(
                        "Could not checkout '{0}' because there is no checkout branch.", cmPath);

                    showNotification.ShowError(
                        Localization.Get().GetString(
                            Localization.Name.CantCheckoutItemNotificationTitle),
                        Localization.Get().GetString(
                            Localization.Name.CantCheckoutItemNoWorkingBranchNotificationMessage,
                        node.Name));
                    return false;
                }

                // An exclusive lock is requested only when no process holds the workspace lock. If
                // it is locked by the allowed process, TryPerfomCheckout records the checkout
                // without asking for an exclusive lock.
                bool tryExclusiveLock = !WorkspaceLock.IsLocked(workspaceLockPid);

                if (!TryPerfomCheckout(node, cmPath, mount, wkInfo, coBranch,
                    lockItem, changesTreeOperations, tryExclusiveLock, showNotification))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception from mount resolution, branch solving or the checkout itself ends
                // here. The stack trace is logged only at debug level.
                mLog.ErrorFormat(
                    "Could not checkout item '{0}': {1}", cmPath, ex.Message);
                if (mLog.IsDebugEnabled())
                    mLog.DebugFormat(
                        "StackTrace:{0}{1}",
                        Environment.NewLine, ex.StackTrace);

                showNotification.ShowError(
                    Localization.Get().GetString(
                        Localization.Name.CantCheckoutItemNotificationTitle),
                    Localization.Get().GetString(
                        Localization.Name.CantCheckoutItemUnexpectedErrorNotificationMessage,
                        node.Name, ex.Message));
                return false;
            }

            // The last-edit stamps are refreshed only while the workspace is unlocked. Under a
            // lock the checkout is recorded but the trees are not stamped.
            if (!WorkspaceLock.IsLocked(workspaceLockPid))
                SetControlledContentAsChanged(wkTree, wkChangesTree, null);

            return true;
        }

        /// <summary>
        /// Runs after a new file node has been added at path. If that path matches a special-edit
        /// candidate recorded by an earlier controlled rename, the original item's edit is applied
        /// and the new node takes its controlled info instead of staying private. It returns true
        /// when there is nothing to apply, and false only when applying the edit fails.
        /// </summary>
        internal static bool TryHandleReusedPathOnFileCreation(
            Node root,
            string path,
            ReadOnlySpan<char> parentPath,
            ReadOnlySpan<char> name,
            Node parent,
            Node newFileNode,
            WorkspaceLocalFiles localFiles,
            WorkspaceInfo wkInfo,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            ISaveControlledContentAsPrivate saveControlledContentAsPrivate,
            ChangesTreeOperations changesTreeOperations,
            SpecialEditMovedCandidates specialEditCandidates,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IShowNotification showNotification)
        {
            if (!WorkspaceLock.IsOperationAllowed(workspaceLockPid, operationProcessId))
            {
                LockingOperationType lockingOperationType = WorkspaceLock.ReadLockingOperationType(
                    root, localFiles);

                showNotification.ShowWorkspaceLockedNotification(
                    wkInfo.Name, lockingOperationType);

                // The directory that is being inspected is the one that has been created by hand, not
                // by the drive. So the operation is covered and return "all ok".
                return true;
            }

            // No matching candidate means the new file is simply private, so the creation stands
            // as it is.
            if (!ReusedPathSpecialEdit.TryGetOriginalItem(
                path, parentPath, name, changesTreeOperations, specialEditCandidates,
                out TreeChangedNode originalItem))
            {
                return true;
            }

            if (!ReusedPathSpecialEdit.TryApplyEdit(
                root, parent, originalItem, path, parentPath, name,
                wkInfo, solveWorkingBranch, lockItem, saveControlledContentAsPrivate,
                changesTreeOperations, specialEditCandidates,
                workspaceLockPid, wkTree, wkChangesTree,
                showNotification,
                out Node.Controlled controlled))
            {
                // The edit could not be applied, so the freshly created node is removed from its
                // parent rather than left as a private file over the reused path.
                parent.DeleteChild(newFileNode);
                return false;
            }

            // The xlink argument is passed as null, so the new file never becomes an xlink.
            // Repository spec, revision, protection and local info come from the item the edit
            // resolved.
            newFileNode.SetControlledInfo(
                controlled.RepSpec, controlled.RevInfo, null,
                controlled.FsProtection,
                controlled.LocalInfo);

            return true;
        }

        /// <summary>
        /// Renames srcNode onto a destination that already exists. Normally the destination is
        /// deleted and a plain rename follows. When a private file overwrites a controlled file,
        /// the destination is instead checked out and its controlled identity moves onto srcNode,
        /// so the content is replaced in place rather than deleted and re-added.
        /// </summary>
        internal static bool TryRenameWithOverride(
            Node root,
            Node srcNode,
            Node dstNode,
            Node srcPparent,
            Node dstParent,
            string srcPath,
            string dstPath,
            ReadOnlySpan<char> dstName,
            WorkspaceLocalFiles localFiles,
            WorkspaceInfo wkInfo,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            IUnlockItem unlockItem,
            ISaveControlledContentAsPrivate saveControlledContentAsPrivate,
            ChangesTreeOperations changesTreeOperations,
            SpecialEditMovedCandidates specialEditCandidates,
            LastCreatedFiles lastCreatedFiles,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IMarkFilesAsDirty markFilesAsDirty,
            LocalItemIdSequencer localItemIdSequencer,
            IShowNotification showNotification)
        {
            // If the src is not controlled and the dst is controlled means that the user
            // has canceled a checkout operation using the explorer context menu. So what we
            // have to do is to remove the newly created file and restore the old one.
            if (srcNode.IsControlled() || !dstNode.IsControlled() || srcNode.IsDirectory() ||
                dstNode.IsDirectory())
            {
                // The general case removes the destination through the full delete path first,
                // including lock, branch and xlink checks. If that is refused, nothing is renamed.
                if (!TryDelete(
                    root, dstNode, dstPath, localFiles, wkInfo, solveWorkingBranch,
                    unlockItem, saveControlledContentAsPrivate, changesTreeOperations,
                    specialEditCandidates, lastCreatedFiles,
                    workspaceLockPid, operationProcessId,
                    wkTree, wkChangesTree, showNotification))
                {
                    return false;
                }

                // Drops the local-files entry keyed by the destination's node id so that it does
                // not outlive the node that was just deleted.
                localFiles.Delete(dstNode.GetNodeId());

                return TryRename(
                    root, srcNode, srcPparent, dstParent, srcPath, dstPath,
                    localFiles, wkInfo, solveWorkingBranch,
                    lockItem, saveControlledContentAsPrivate,
                    changesTreeOperations, specialEditCandidates,
                    workspaceLockPid, operationProcessId,
                    wkTree, wkChangesTree, markFilesAsDirty, localItemIdSequencer,
                    showNotification);
            }

            // Captured before TryCheckout so that IsCheckedOut tells whether the destination was
            // already checked out before this call.
            Node.Controlled controlledInfo = dstNode.ControlledInfo;

            // The destination must be checked out before the source can take its identity. A
            // failed checkout aborts before either node is moved or removed.
            if (!controlledInfo.IsCheckedOut &&
                !TryCheckout(
                    root, dstNode, ConvertToCmPath.FromWindows(dstPath),
                    localFiles, wkInfo, solveWorkingBranch, lockItem,
                    changesTreeOperations,
                    workspaceLockPid, operationProcessId,
                    wkTree, wkChangesTree,
                    showNotification))
            {
                return false;
            }

            // The destination leaves the tree in both cases. Its local-files entry is deleted only
            // when it was already checked out on entry.
            dstParent.DeleteChild(dstNode);
            if (controlledInfo.IsCheckedOut)
                localFiles.Delete(dstNode.GetNodeId());

            // Read again so that the copied values include whatever the checkout above changed on
            // the destination node.
            controlledInfo = dstNode.ControlledInfo;
            // The private source takes every piece of the destination's controlled info, including
            // the xlink, and is then moved into the destination's parent under the destination's
            // name.
            srcNode.SetControlledInfo(
                controlledInfo.RepSpec, controlledInfo.RevInfo, controlledInfo.Xlink,
                controlledInfo.FsProtection, controlledInfo.LocalInfo);
            MoveNode(srcNode, srcPparent, dstParent, dstName);

            if (!WorkspaceLock.IsLocked(workspaceLockPid))
                SetControlledContentAsChanged(wkTree, wkChangesTree, null);

            return true;
        }

        /// <summary>
        /// Renames or moves a node. Controlled nodes go through TryRenameControlled, which records
        /// a move in the changes tree. Private directories are only moved in the tree, without a
        /// lock check. Private files are moved as well, but if the destination path matches a
        /// special-edit candidate, the file first adopts the original item's controlled info.
        /// </summary>
        internal static bool TryRename(
            Node root,
            Node node,
            Node srcParent,
            Node dstParent,
            string srcPath,
            string dstPath,
            WorkspaceLocalFiles localFiles,
            WorkspaceInfo wkInfo,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            ISaveControlledContentAsPrivate saveControlledContentAsPrivate,
            ChangesTreeOperations changesTreeOperations,
            SpecialEditMovedCandidates specialEditCandidates,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IMarkFilesAsDirty markFilesAsDirty,
            LocalItemIdSequencer localItemIdSequencer,
            IShowNotification showNotification)
        {
            if (node.IsControlled())
            {
                if (!WorkspaceLock.IsOperationAllowed(workspaceLockPid, operationProcessId))
                {
                    LockingOperationType lockingOperationType = WorkspaceLock.ReadLockingOperationType(
                        root, localFiles);

                    showNotification.ShowWorkspaceLockedNotification(
                        wkInfo.Name, lockingOperationType);

                    return false;
                }

                // The locked state is passed on so that TryRenameControlled refreshes the
                // last-edit stamps only while the workspace is unlocked.
                return TryRenameControlled(
                    root, node, srcParent, dstParent, srcPath, dstPath,
                    wkInfo, solveWorkingBranch, lockItem,
                    changesTreeOperations, specialEditCandidates,
                    WorkspaceLock.IsLocked(workspaceLockPid),
                    wkTree, wkChangesTree, markFilesAsDirty, localItemIdSequencer,
                    showNotification);
            }

            ReadOnlySpan<char> newName = GetNameFromWinFspPath.Get(dstPath);
            // A private directory has no pending change to record, so the move affects the node
            // tree only.
            if (node.IsDirectory())
            {
                MoveNode(node, srcParent, dstParent, newName);
                return true;
            }

            if (!WorkspaceLock.IsOperationAllowed(workspaceLockPid, operationProcessId))
            {
                LockingOperationType lockingOperationType = WorkspaceLock.ReadLockingOperationType(
                    root, localFiles);

                showNotification.ShowWorkspaceLockedNotification(
                    wkInfo.Name, lockingOperationType);

                // The file that is being inspected is the one that has been created by the drive but
                // the destination is the one created by hand, not by the drive. So we move it to the
                // new location because the operation is covered and return "all ok".
                MoveNode(node, srcParent, dstParent, newName);
                return true;
            }

            // The destination's parent path and name are what the special-edit lookup matches
            // against earlier recorded moves.
            ReadOnlySpan<char> parentPath = GetParentWinFspPath.Get(dstPath);

            if (!ReusedPathSpecialEdit.TryGetOriginalItem(
                dstPath, parentPath, newName,
                changesTreeOperations, specialEditCandidates,
                out TreeChangedNode originalItem))
            {
                // No candidate matches, so the private file just moves.
                MoveNode(node, srcParent, dstParent, newName);
                return true;
            }

            if (!ReusedPathSpecialEdit.TryApplyEdit(
                root, dstParent, originalItem, dstPath, parentPath, newName,
                wkInfo, solveWorkingBranch, lockItem, saveControlledContentAsPrivate,
                changesTreeOperations, specialEditCandidates,
                workspaceLockPid, wkTree, wkChangesTree,
                showNotification,
                out Node.Controlled controlled))
            {
                // On failure the node stays under its source parent, because nothing has been
                // moved yet.
                return false;
            }

            // Same adoption as on file creation. The xlink is null and the remaining controlled
            // fields come from the resolved original item. The node is moved only after it has
            // become controlled.
            node.SetControlledInfo(
                controlled.RepSpec, controlled.RevInfo, null, controlled.FsProtection,
                controlled.LocalInfo);
            MoveNode(node, srcParent, dstParent, newName);

            return true;
        }

        /// <summary>
        /// Only validates whether a controlled directory may be deleted; the deletion itself
        /// happens in CleanUp. It checks the workspace lock, the xlink context and the working
        /// branch. A directory below an xlink already registered for deletion passes at once. An
        /// xlink directory that passes is registered, so that later deletes beneath it are
        /// accepted.
        /// </summary>
        internal static bool CanDeleteControlledDir(
            Node root,
            Node node,
            string path,
            WorkspaceLocalFiles localFiles,
            string wkName,
            ISolveWorkingBranch solveWorkingBranch,
            ChangesTreeOperations changesTreeOperations,
            XlinksPendingToDelete xlinksPendingToDelete,
            int workspaceLockPid,
            int operationProcessId,
            IShowNotification showNotification)
        {
            if (!WorkspaceLock.IsOperationAllowed(workspaceLockPid, operationProcessId))
            {
                LockingOperationType lockingOperationType = WorkspaceLock.ReadLockingOperationType(
                    root, localFiles);

                showNotification.ShowWorkspaceLockedNotification(wkName, lockingOperationType);

                return false;
            }

            string cmPath = ConvertToCmPath.FromWindows(path);

            try
            {
                // For an xlink the mount is resolved from the parent path instead of the xlink's
                // own path, while cmPath itself is still used for the xlink check and for
                // messages.
                bool bIsXlink = node.ControlledInfo.Xlink != null;

                MountPointWithPath mount = WalkTree.GetMountPointWithPath(
                    root,
                    bIsXlink ?
                        ConvertToCmPath.FromWindows(
                            GetParentWinFspPath.Get(path).ToString()) :
                        cmPath,
                    out List<WalkTree.NodeWithPath> parentWalk);

                // Deleting the contents of an xlink that is already pending deletion is covered by
                // that xlink's delete, so no further checks run.
                if (IsUnderXlinkPendingToRemove(parentWalk, xlinksPendingToDelete))
                    return true;

                if (!IsUnderModifiableXlink.Check(cmPath, mount.Id, "delete",
                    parentWalk, changesTreeOperations, showNotification))
                {
                    return false;
                }

                // An id of -1 means the mount has no working branch.
                long coBranch = solveWorkingBranch.GetWorkingBranchIdByMount(root, mount);

                if (coBranch == -1)
                {
                    mLog.ErrorFormat(
                        "Could not delete '{0}' because there is no checkout branch.", cmPath);

                    showNotification.ShowError(
                        Localization.Get().GetString(
                            Localization.Name.CantDeleteItemNotificationTitle),
                        Localization.Get().GetString(
                            Localization.Name.CantDeleteItemNoWorkingBranchNotificationMessage,
                        cmPath));
                    return false;
                }

                // TryDelete passes a null collection, so registration only happens for callers
                // that supply one. DeleteControlled unregisters the xlink once its delete has been
                // recorded.
                if (bIsXlink && xlinksPendingToDelete != null)
                    xlinksPendingToDelete.Register(node);

                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Could not delete item '{0}': {1}", cmPath, ex.Message);
                if (mLog.IsDebugEnabled())
                    mLog.DebugFormat(
                        "StackTrace:{0}{1}",
                        Environment.NewLine, ex.StackTrace);

                showNotification.ShowError(
                    Localization.Get().GetString(
                        Localization.Name.CantDeleteItemNotificationTitle),
                    Localization.Get().GetString(
                        Localization.Name.CantDeleteItemUnexpectedErrorNotificationMessage,
                        cmPath, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Validates deleting a controlled file. It runs the same lock, pending-xlink, xlink and
        /// branch checks as for directories. It then checks whether the delete is really the second
        /// half of a move made as create plus delete, in which case TryHandleSpecialMove turns it
        /// into a recorded move. It returns false when the delete must be refused.
        /// </summary>
        internal static bool CanDeleteControlledFile(
            Node root,
            Node node,
            string path,
            WorkspaceLocalFiles localFiles,
            WorkspaceInfo wkInfo,
            ISolveWorkingBranch solveWorkingBranch,
            ISaveControlledContentAsPrivate saveControlledContentAsPrivate,
            ChangesTreeOperations changesTreeOperations,
            LastCreatedFiles lastCreatedFiles,
            XlinksPendingToDelete xlinksPendingToDelete,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IShowNotification showNotification)
        {
            if (!WorkspaceLock.IsOperationAllowed(workspaceLockPid, operationProcessId))
            {
                LockingOperationType lockingOperationType = WorkspaceLock.ReadLockingOperationType(
                    root, localFiles);

                showNotification.ShowWorkspaceLockedNotification(
                    wkInfo.Name, lockingOperationType);

                return false;
            }

            string cmPath = ConvertToCmPath.FromWindows(path);

            try
            {
                MountPointWithPath mount = WalkTree.GetMountPointWithPath(
                    root, cmPath, out List<WalkTree.NodeWithPath> parentWalk);

                if (IsUnderXlinkPendingToRemove(parentWalk, xlinksPendingToDelete))
                    return true;

                if (!IsUnderModifiableXlink.Check(cmPath, mount.Id, "delete",
                    parentWalk, changesTreeOperations, showNotification))
                {
                    return false;
                }

                long coBranch = solveWorkingBranch.GetWorkingBranchIdByMount(root, mount);

                if (coBranch == -1)
                {
                    mLog.ErrorFormat(
                        "Could not delete '{0}' because there is no checkout branch.", cmPath);

                    showNotification.ShowError(
                        Localization.Get().GetString(
                            Localization.Name.CantDeleteItemNotificationTitle),
                        Localization.Get().GetString(
                            Localization.Name.CantDeleteItemNoWorkingBranchNotificationMessage,
                        cmPath));
                    return false;
                }

                // A directory reaching this method passes the common checks but skips move
                // detection, which only applies to files.
                if (node.IsDirectory())
                    return true;

                return TryHandleSpecialMove(
                    root, node, path, cmPath,
                    changesTreeOperations, saveControlledContentAsPrivate, lastCreatedFiles,
                    WorkspaceLock.IsLocked(workspaceLockPid),
                    wkTree, wkChangesTree);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Could not delete item '{0}': {1}", cmPath, ex.Message);
                if (mLog.IsDebugEnabled())
                    mLog.DebugFormat(
                        "StackTrace:{0}{1}",
                        Environment.NewLine, ex.StackTrace);

                showNotification.ShowError(
                    Localization.Get().GetString(
                        Localization.Name.CantDeleteItemNotificationTitle),
                    Localization.Get().GetString(
                        Localization.Name.CantDeleteItemUnexpectedErrorNotificationMessage,
                        cmPath, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Performs the delete once the checks have passed. A private node is just removed from its
        /// parent, with no lock check. A controlled node has its locks released and its delete
        /// recorded in the changes tree, any special-edit candidate with this destination is
        /// dropped, and the node leaves the tree. The stamps are refreshed last, only when the
        /// workspace is unlocked.
        /// </summary>
        internal static void CleanUp(
            Node root,
            Node node,
            string path,
            WorkspaceLocalFiles localFiles,
            string wkName,
            Guid wkGuid,
            ISolveWorkingBranch solveWorkingBranch,
            IUnlockItem unlockItem,
            ChangesTreeOperations changesTreeOperations,
            SpecialEditMovedCandidates specialEditCandidates,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            XlinksPendingToDelete xlinksPendingToDelete,
            IShowNotification showNotification)
        {
            if (!node.IsControlled())
            {
                DeleteChild(root, node, path);
                return;
            }

            if (!WorkspaceLock.IsOperationAllowed(workspaceLockPid, operationProcessId))
            {
                LockingOperationType lockingOperationType = WorkspaceLock.ReadLockingOperationType(
                    root, localFiles);

                showNotification.ShowWorkspaceLockedNotification(wkName, lockingOperationType);

                // The content that is being inspected is the one that has been created by hand, not
                // by the drive. So the operation is covered and return "all ok".
                return;
            }

            DeleteControlled(
                root, node, path, wkGuid, solveWorkingBranch, unlockItem, changesTreeOperations,
                xlinksPendingToDelete, showNotification);

            // Removes any special-edit candidate whose destination is this path, so that a later
            // file created here is not matched against a move into a path that has since been
            // deleted.
            specialEditCandidates.TryDeleteByDestination(path);

            DeleteChild(root, node, path);

            if (WorkspaceLock.IsLocked(workspaceLockPid))
                return;

            SetControlledContentAsChanged(wkTree, wkChangesTree, null);
        }

        /// <summary>
        /// Deletes a node after validating it. Controlled nodes must pass the directory or file
        /// check first. Both checks receive a null xlink collection, so no pending-xlink shortcut
        /// or registration happens here. Private nodes go straight to CleanUp.
        /// </summary>
        internal static bool TryDelete(
            Node root,
            Node node,
            string path,
            WorkspaceLocalFiles localFiles,
            WorkspaceInfo wkInfo,
            ISolveWorkingBranch solveWorkingBranch,
            IUnlockItem unlockItem,
            ISaveControlledContentAsPrivate saveControlledContentAsPrivate,
            ChangesTreeOperations changesTreeOperations,
            SpecialEditMovedCandidates specialEditCandidates,
            LastCreatedFiles lastCreatedFiles,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IShowNotification showNotification)
        {
            if (node.IsControlled())
            {
                bool bIsOk = node.IsDirectory() ?
                    CanDeleteControlledDir(
                        root, node, path, localFiles,
                        wkInfo.Name,
                        solveWorkingBranch, changesTreeOperations, null,
                        workspaceLockPid, operationProcessId, showNotification) :
                    CanDeleteControlledFile(
                        root, node, path, localFiles,
                        wkInfo, solveWorkingBranch, saveControlledContentAsPrivate,
                        changesTreeOperations, lastCreatedFiles, null,
                        workspaceLockPid, operationProcessId,
                        wkTree, wkChangesTree,
                        showNotification);

                if (!bIsOk)
                    return false;
            }

            // When TryHandleSpecialMove has turned a file delete into a move, it has already
            // cleared the node's controlled info, so CleanUp only removes the node from the tree
            // and records no delete.
            CleanUp(root, node, path, localFiles,
                wkInfo.Name, wkInfo.Id, solveWorkingBranch, unlockItem,
                changesTreeOperations, specialEditCandidates,
                workspaceLockPid, operationProcessId,
                wkTree, wkChangesTree,
                null,
                showNotification);
            return true;
        }

        /// <summary>
        /// Marks the workspace tree and the changes tree as edited at the same UtcNow instant, so
        /// both report an identical last-edit time. A null markFilesAsDirty skips the extra
        /// refresh.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void SetControlledContentAsChanged(
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IMarkFilesAsDirty markFilesAsDirty)
        {
            DateTime now = DateTime.UtcNow;
            wkTree.Update(now);
            wkChangesTree.Update(now);

            if (markFilesAsDirty == null)
                return;

            markFilesAsDirty.UpdateWkTrees();
        }

        /// <summary>
        /// Turns the private ancestors along parentPath into controlled directories that are added
        /// locally. The walk is ordered from top to bottom. Each node gets a local add revision on
        /// the checkout branch with a fresh item id, and the AddInfo records are chained parent to
        /// child. For private /a and /a/b the walk is [/a, /a/b], so the /a record contains the /b
        /// record and one Add registers the whole chain under /a.
        /// </summary>
        static bool TryAddParents(
            Node root,
            ReadOnlySpan<char> parentPath,
            RepId repId,
            RepositorySpec repSpec,
            long checkoutBranchId,
            ChangesTreeOperations changesTreeOperations,
            LocalItemIdSequencer localItemIdSequencer)
        {
            List<WalkTree.NodeWithPath> walkTree = WalkTree.GetPrivateNodesFromTopToBottom(
                root, parentPath);

            // A null or empty walk means no private ancestor was found, so there is nothing to add
            // and the caller reports the parent as private.
            if (walkTree == null || walkTree.Count == 0)
            {
                mLog.ErrorFormat(
                    "Could not found private parents to add from '{0}'",
                    parentPath.ToString());
                return false;
            }

            AddInfo firstAddInfo = null;
            AddInfo lastAddInfo = null;

            foreach (WalkTree.NodeWithPath nodeWithPath in walkTree)
            {
                RevisionInfo revInfo =
                    LocalRevisionInfoBuilder.BuildLocalAddRevisionInfo(
                        repId,
                        checkoutBranchId,
                        localItemIdSequencer.GeItemId(),
                        EnumRevisionType.enDirectory,
                        null);

                // Marks the directory as controlled with the new add revision, keeping its local
                // creation time and the directory attribute.
                nodeWithPath.Node.InitControlled(
                    nodeWithPath.Node.GetLocalCreationTime(),
                    System.IO.FileAttributes.Directory,
                    0,
                    repSpec,
                    revInfo,
                    null,
                    -1);

                AddInfo addInfo = new AddInfo(
                    nodeWithPath.Node.Name, EnumItemType.enDirectory, -1, EnumRevisionType.enDirectory);

                addInfo.RevInfo = revInfo;

                // The first directory becomes the head of the chain. Every later one is nested
                // under the previous record, mirroring the top-to-bottom order of the walk.
                if (firstAddInfo == null)
                {
                    firstAddInfo = addInfo;
                    lastAddInfo = addInfo;
                    continue;
                }

                lastAddInfo.Add(addInfo);
                lastAddInfo = addInfo;
            }

            // Only the head is registered, under the topmost private path, because it carries the
            // nested records for the deeper directories.
            changesTreeOperations.Add(walkTree[0].Path, firstAddInfo);
            return true;
        }

        /// <summary>
        /// Records a rename or move of a controlled node. It rejects xlinks, moves between
        /// different mount points, contexts the xlink check disallows and mounts without a working
        /// branch. It adds private destination parents as needed and checks out a same-directory
        /// special-edit rename. Only then does it record the move, register file moves as
        /// special-edit candidates, stamp the trees and move the node. The node is moved last,
        /// after every check has passed.
        /// </summary>
        static bool TryRenameControlled(
            Node root,
            Node node,
            Node parentSrc,
            Node parentDst,
            string path,
            string newPath,
            WorkspaceInfo wkInfo,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            ChangesTreeOperations changesTreeOperations,
            SpecialEditMovedCandidates specialEditCandidates,
            bool bIsWorkspaceLocked,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IMarkFilesAsDirty markFilesAsDirty,
            LocalItemIdSequencer localItemIdSequencer,
            IShowNotification showNotification)
        {
            string cmPath = ConvertToCmPath.FromWindows(path);
            string cmNewPath = ConvertToCmPath.FromWindows(newPath);
            // The destination's parent is used both to find the destination mount and, when it is
            // private, as the path whose ancestors TryAddParents adds.
            ReadOnlySpan<char> cmParentPath = CmPath.GetParent(cmNewPath);

            if (node.ControlledInfo.Xlink != null)
            {
                mLog.ErrorFormat(
                    "Could not rename '{0}' because it's an Xlink.", cmPath);

                showNotification.ShowError(
                    Localization.Get().GetString(
                        Localization.Name.CantMoveItemNotificationTitle),
                    Localization.Get().GetString(
                        Localization.Name.CantMoveItemIsXlinkNotificationMessage,
                    cmPath));
                return false;
            }

            MountPointWithPath mount = WalkTree.GetMountPointWithPath(
                root, cmPath, out List<WalkTree.NodeWithPath> parentWalk);

            // The destination mount is resolved from the destination's parent, because the node is
            // not at the destination yet.
            MountPointWithPath mountNew = WalkTree.GetMountPointWithPath(
                    root, cmParentPath, out List<WalkTree.NodeWithPath> _);

            if (!mount.Id.Equals(mountNew.Id))
            {
                mLog.ErrorFormat(
                    "Could not rename '{0}' to '{1}' because " +
                    "the source and the destination are not on the same mount point.",
                    cmPath, cmNewPath);

                showNotification.ShowError(
                    Localization.Get().GetString(
                        Localization.Name.CantMoveItemNotificationTitle),
                    Localization.Get().GetString(
                        Localization.Name.CantMoveItemDifferentMountPointsNotificationMessage,
                    cmPath));
                return false;
            }

            if (!IsUnderModifiableXlink.Check(cmPath, mount.Id, "move",
                parentWalk, changesTreeOperations, showNotification))
            {
                return false;
            }

            BranchInfo coBranch = solveWorkingBranch.GetWorkingBranchByMount(root, mount);

            if (coBranch == null)
            {
                mLog.ErrorFormat(
                    "Could not rename '{0}' because there is no checkout branch.", cmPath);

                showNotification.ShowError(
                    Localization.Get().GetString(
                        Localization.Name.CantMoveItemNotificationTitle),
                    Localization.Get().GetString(
                        Localization.Name.CantMoveItemNoWorkingBranchNotificationMessage,
                    cmPath));
                return false;
            }

            // A controlled item cannot be moved under a private directory, so the private parents
            // are added first, on the same repository and checkout branch as the node.
            if (!parentDst.IsControlled())
            {
                if (!TryAddParents(root, cmParentPath, node.ControlledInfo.RevInfo.RepId,
                    node.ControlledInfo.RepSpec, coBranch.Id, changesTreeOperations,
                    localItemIdSequencer))
                {
                    mLog.ErrorFormat(
                        "Could not rename '{0}' to '{1}' because '{2}' is private.",
                        cmPath, cmNewPath, cmParentPath.ToString());

                    showNotification.ShowError(
                        Localization.Get().GetString(
                            Localization.Name.CantMoveItemNotificationTitle),
                        Localization.Get().GetString(
                            Localization.Name.CantMoveItemPrivateParentsCantBeAddedNotificationMessage,
                        cmPath));
                    return false;
                }
            }

            ReadOnlySpan<char> newName = GetNameFromWinFspPath.Get(newPath);

            // A rename inside the same directory that SpecialEditNames recognises as a special
            // edit checks the item out first, with an exclusive lock, unless it is already checked
            // out.
            if (parentSrc == parentDst &&
                SpecialEditNames.IsSpecialEditRename(node.Name, newName))
            {
                if (!node.ControlledInfo.IsCheckedOut &&
                    !TryPerfomCheckout(node, cmPath, mount, wkInfo, coBranch, lockItem,
                        changesTreeOperations, true, showNotification))
                {
                    return false;
                }
            }

            // The move is recorded with repository paths. File moves are also kept as special-edit
            // candidates with both Windows paths and names; this is the collection that
            // ReusedPathSpecialEdit.TryGetOriginalItem later searches.
            changesTreeOperations.Move(cmPath, cmNewPath);
            if (!node.IsDirectory())
                specialEditCandidates.RegisterMove(path, newPath, node.Name, newName);

            if (!bIsWorkspaceLocked)
                SetControlledContentAsChanged(wkTree, wkChangesTree, null);

            MoveNode(node, parentSrc, parentDst, newName);
            return true;
        }

        /// <summary>
        /// Checks out node on coBranch. When tryExclusiveLock is set, an exclusive checkout must be
        /// obtained first; if it is refused, nothing is recorded. The checkout is then recorded in
        /// the changes tree and afterwards marked on the node. Exceptions are reported and returned
        /// as false.
        /// </summary>
        static bool TryPerfomCheckout(
            Node node,
            string cmPath,
            MountPointWithPath mount,
            WorkspaceInfo wkInfo,
            BranchInfo coBranch,
            ILockItem lockItem,
            ChangesTreeOperations changesTreeOperations,
            bool tryExclusiveLock,
            IShowNotification showNotification)
        {
            try
            {
                if (tryExclusiveLock)
                {
                    Node.Controlled controlled = node.ControlledInfo;

                    if (!TryGetExclusiveCheckout.Try(wkInfo, mount, controlled.RevInfo, cmPath, coBranch,
                        lockItem, showNotification))
                    {
                        return false;
                    }
                }

                changesTreeOperations.Checkout(cmPath);
                node.Checkout(coBranch.Id, PlasticDriveUser.USER);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Could not checkout item '{0}': {1}", cmPath, ex.Message);
                if (mLog.IsDebugEnabled())
                    mLog.DebugFormat(
                        "StackTrace:{0}{1}",
                        Environment.NewLine, ex.StackTrace);

                showNotification.ShowError(
                    Localization.Get().GetString(
                        Localization.Name.CantCheckoutItemNotificationTitle),
                    Localization.Get().GetString(
                        Localization.Name.CantCheckoutItemUnexpectedErrorNotificationMessage,
                        node.Name, ex.Message));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Finds the parent through the parent part of childPath and removes the child from it. The
        /// parent is found by path rather than taken from the node.
        /// </summary>
        static void DeleteChild(
            Node root, Node child, string childPath)
        {
            Node parent = WalkTree.Find(
                root, GetParentWinFspPath.Get(childPath));

            parent.DeleteChild(child);
        }

        /// <summary>
        /// Releases locks and records the delete of a controlled node. For a directory, every
        /// unlock candidate found under its changed path is released in one call. For a file, the
        /// single lock is released only when the file is checked out, using its mount-relative
        /// path, item id and resolved branch. An unlock failure is logged and shown but does not
        /// stop the delete from being recorded.
        /// </summary>
        static void DeleteControlled(
            Node root,
            Node node,
            string path,
            Guid wkGuid,
            ISolveWorkingBranch solveWorkingBranch,
            IUnlockItem unlockItem,
            ChangesTreeOperations changesTreeOperations,
            XlinksPendingToDelete xlinksPendingToDelete,
            IShowNotification showNotification)
        {
            ISolveBranchNameForUnlock solveBranchNameForUnlock =
                new SolveBranchNameForUnlock(root, solveWorkingBranch);
            Node.Controlled controlled = node.ControlledInfo;
            string cmPath = ConvertToCmPath.FromWindows(path);

            if (node.IsDirectory())
            {    
                try
                {
                    unlockItem.UnlockItems(
                        wkGuid,
                        FindUnlockCandidates.FindUnderDir(
                            controlled.RepSpec,
                            changesTreeOperations.FindChangedOnPath(cmPath),
                            solveBranchNameForUnlock));
                }
                catch (Exception ex)
                {
                    showNotification.ShowError(
                        Localization.Get().GetString(
                            Localization.Name.CantUnlockItemNotificationTitle),
                        Localization.Get().GetString(
                            Localization.Name.CantUnlockItemsUnderPathNotificationMessage,
                        cmPath, ex.Message));
                    mLog.ErrorFormat(
                        "Locks under '{0}' cannot be released. Error:{1}", cmPath, ex.Message);
                }

                changesTreeOperations.Delete(cmPath);
                // Pairs with the registration made in CanDeleteControlledDir, so the xlink stops
                // being treated as pending once its delete has been recorded.
                if (controlled.Xlink != null && xlinksPendingToDelete != null)
                    xlinksPendingToDelete.Unregister(node);

                return;
            }

            if (controlled.IsCheckedOut)
            {
                TreeChangedNode treeChanged = changesTreeOperations.FindChangedOnPath(cmPath);
                BranchInfo branchName = solveBranchNameForUnlock.GetBranchName(
                    controlled.RepSpec, treeChanged);

                try
                {
                    unlockItem.UnlockItem(
                        wkGuid,
                        controlled.RepSpec,
                        GetMountRelativeCmPath.FromChgNode(treeChanged),
                        controlled.RevInfo.ItemId,
                        branchName);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "The lock of '{0}' cannot be released. Error:{1}", cmPath, ex.Message);

                    showNotification.ShowError(
                        Localization.Get().GetString(
                            Localization.Name.CantUnlockItemNotificationTitle),
                        Localization.Get().GetString(
                            Localization.Name.CantUnlockItemNotificationMessage,
                        cmPath, ex.Message));
                }
            }

            changesTreeOperations.Delete(cmPath);
        }

        /// <summary>
        /// Detects a file delete that completes a move done as create plus delete. It needs a
        /// recently created file recorded as this file's move destination, with the same name,
        /// whose parent exists and is controlled and still holds that exact node under that name.
        /// If any condition fails, it returns true and the plain delete proceeds. For example,
        /// deleting x.txt after x.txt was created under another controlled directory becomes a move
        /// of the item to that new path.
        /// </summary>
        static bool TryHandleSpecialMove(
            Node root,
            Node node,
            string path,
            string cmPath,
            ChangesTreeOperations changesTreeOperations,
            ISaveControlledContentAsPrivate saveControlledContentAsPrivate,
            LastCreatedFiles lastCreatedFiles,
            bool bIsWorkspaceLocked,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree)
        {
            if (!lastCreatedFiles.TryGetMovedDestinationForDeletedFile(
                node,
                out LastCreatedFiles.CreateFileInfo moveDestination))
            {
                return true;
            }

            ReadOnlySpan<char> parentPath = GetParentWinFspPath.Get(
                moveDestination.Path);
            ReadOnlySpan<char> newName = GetNameFromWinFspPath.Get(
                moveDestination.Path);

            if (!PathHelper.IsSameName(newName, node.Name))
                return true;

            Node newParent = WalkTree.Find(root, parentPath);

            if (newParent == null)
                return true;

            if (!newParent.IsControlled())
                return true;

            // Compares references, so a different node that has since taken the same name does not
            // count as the move destination.
            if (!ReferenceEquals(newParent.GetChildByName(newName), moveDestination.Node))
                return true;

            // A detected move cannot be recorded while the workspace is locked, so the delete is
            // refused.
            if (bIsWorkspaceLocked)
                return false;

            Node.Controlled controlled = node.ControlledInfo;
            moveDestination.Node.SetControlledInfo(
                controlled.RepSpec, controlled.RevInfo, null, controlled.FsProtection,
                controlled.LocalInfo);

            string cmNewPath = ConvertToCmPath.FromWindows(moveDestination.Path);
            changesTreeOperations.Move(cmPath, cmNewPath);
            // Saves the old content while the node still carries its controlled info. Clearing
            // that info afterwards makes CleanUp treat the node as private.
            saveControlledContentAsPrivate.Save(node, path);
            node.CleanControlledInfo();

            SetControlledContentAsChanged(wkTree, wkChangesTree, null);
            return true;
        }

        /// <summary>
        /// Removes the node from its source parent and adds it to the destination under newName.
        /// When both parents are the same node this is a rename in place.
        /// </summary>
        static void MoveNode(Node node, Node parentSrc, Node parentDst, ReadOnlySpan<char> newName)
        {
            parentSrc.DeleteChild(node);
            parentDst.AddChild(node, newName);
        }

        /// <summary>
        /// Returns true if any node walked on the way to the mount is registered as a pending xlink
        /// delete. A null collection means nothing is pending.
        /// </summary>
        static bool IsUnderXlinkPendingToRemove(
            List<WalkTree.NodeWithPath> parentXlinkNodes,
            XlinksPendingToDelete xlinksPendingToDelete)
        {
            if (xlinksPendingToDelete == null)
                return false;

            foreach (WalkTree.NodeWithPath nodeWithParentXlink in parentXlinkNodes)
            {
                if (xlinksPendingToDelete.Contains(nodeWithParentXlink.Node))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Shared by every method in this class for error logs and debug-level stack traces.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("plasticfs");
    }
}
