/*
 * Performs the disk side of a fast update: protection changes, deletions and moves. Each operation
 * catches its own exceptions and adds a warning to the FastUpdateApplierResult instead of failing
 * the update, so the caller continues with workspace tree changes. When disk checking is enabled,
 * a file that was locally changed is kept and reported instead of deleted.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.WorkspaceServer;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.Commands;
using Codice.Utils;
using Codice.Client.Commands.WkTree;

namespace Codice.Client.BaseCommands
{
    class FastUpdateDiskOperationsApplier
    {
        internal FastUpdateDiskOperationsApplier(
            WorkspaceInfo wkInfo,
            IWorkspaceTreeHandler wkTreeHandler,
            ReadOnlySetter readOnlySetter,
            bool bCheckOnDisk)
        {
            mWkInfo = wkInfo;
            mWkTreeHandler = wkTreeHandler;
            mReadOnlySetter = readOnlySetter;
            mbCheckDisk = bCheckOnDisk;
        }

        /// <summary>
        /// On Windows this returns at once without applying or warning.
        /// </summary>
        internal void ApplyFsProtectionChanged(
            string path,
            Difference changed,
            FastUpdateApplierResult updResult)
        {
            if (PlatformIdentifier.IsWindows())
                return;

            try
            {
                bool bIsDirectory = changed.IsDirectory;

                BaseServices.SetItemFSProtection(
                    path, bIsDirectory, changed.ItemFSProtection,
                    bIsDirectory ? true : mReadOnlySetter.KeepWritable(path));
            }
            catch (Exception ex)
            {
                updResult.AddWarning(new FastUpdateWarning(
                    path,
                    FastUpdateWarningOperation.SetFsProtection,
                    ex.Message));
            }
        }

        /// <summary>
        /// Fetches the node for the local-change check. A changed file gets a "cannot be deleted"
        /// warning and stays on disk; otherwise DeleteOnDisk removes it.
        /// </summary>
        internal void UnloadPath(
            string path,
            bool bIsDirectory,
            FastUpdateApplierResult updResult)
        {
            try
            {
                WorkspaceTreeNode wkNode = mWkTreeHandler.GetWorkspaceTree(
                    mWkInfo, path, bIsDirectory);

                if (IsChanged(path, bIsDirectory, wkNode, mWkInfo.IsDynamic))
                {
                    updResult.AddWarning(new FastUpdateWarning(
                        path, FastUpdateWarningOperation.Delete,
                        string.Format(BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.CannotBeDeletedChanged),
                            path)));

                    return;
                }

                RmControlledCmdImpl.DeleteOnDisk(
                    path, bIsDirectory, wkNode, mWkInfo.IsDynamic, true);
            }
            catch (Exception ex)
            {
                updResult.AddWarning(new FastUpdateWarning(
                    path, FastUpdateWarningOperation.Delete, ex.Message));
            }
        }

        /// <summary>
        /// Returns the destination actually used, which the preparation step may change through its
        /// ref parameter. When preparation returns true, only the source is deleted; otherwise a
        /// plain disk move is done.
        /// </summary>
        internal string MoveItem(
            string srcPath,
            string dstPath,
            FastUpdateApplierResult updResult)
        {
            try
            {
                bool bCopyDeleteMove = MoveCmdImpl.PrepareMoveOnDiskPreservingData(
                    srcPath, ref dstPath, mWkInfo);

                if (bCopyDeleteMove)
                    BaseServices.DeleteFile(srcPath);
                else
                    MoveCmdImpl.MoveOnDisk(srcPath, dstPath);
            }
            catch (Exception ex)
            {
                updResult.AddWarning(new FastUpdateMovedWarning(
                        srcPath, dstPath, ex.Message));
            }

            return dstPath;
        }

        /// <summary>
        /// Reports a change only for files, and only when disk checking was enabled at
        /// construction.
        /// </summary>
        bool IsChanged(string path, bool bIsDirectory, WorkspaceTreeNode wkNode, bool bIsVfs)
        {
            if (!mbCheckDisk)
                return false;

            if (bIsDirectory)
                return false;

            return ChangedFileChecker.IsChanged(
                wkNode.LocalInfo, path, bIsVfs, true);
        }

        WorkspaceInfo mWkInfo;
        IWorkspaceTreeHandler mWkTreeHandler;
        ReadOnlySetter mReadOnlySetter;
        bool mbCheckDisk;
    }
}
