/*
 * Opens the FileStream behind a file node of the writable drive for reading, writing or reset.
 * Each open tries dynamic files (reads only), then virtual files, then the node's tree content. A
 * read-only controlled node is read straight from the shared file cache. Other nodes use a
 * per-node local content file, which is copied from the cache the first time it is needed. Writing
 * or resetting a read-only controlled node first checks it out under the workspace write lock. A
 * failed checkout or a failed open returns null, so callers must handle a null stream.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.LogWrapper;

using VcsTray.Vfs.Writable.WkTree;
using VcsTray.Vfs.Writable.SharedCache;
using VcsTray.Vfs.Writable.Virtual;
using VcsTray.Vfs.Writable.Dynamic;
using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable
{
    internal static class OpenNodeFileStream
    {
        /// <summary>
        /// The first source that claims the node id wins: dynamic files, then virtual files, then
        /// the tree node.
        /// </summary>
        internal static FileStream ForReading(
            string path,
            Node node,
            DynamicFiles dynamicFiles,
            VirtualFiles virtualFiles,
            FileCache fileCache,
            FileCache.IFileDownloader fileDownloader,
            WorkspaceLocalFiles localFiles,
            RecordItemAccess recordItemAccess,
            IShowNotification showNotification)
        {
            ulong nodeId = node.GetNodeId();

            if (dynamicFiles.TryOpenFileStream(
                nodeId,
                localFiles,
                out FileStream fileStreamFromDynamicFiles))
            {
                return fileStreamFromDynamicFiles;
            }

            if (virtualFiles.TryGetFile(
                nodeId,
                out IVirtualFile virtualFile))
            {
                return virtualFile.OpenForReading();
            }

            return ForReadingTreeNode(
                path,
                node,
                fileCache,
                fileDownloader,
                localFiles,
                recordItemAccess,
                showNotification);
        }

        internal static FileStream ForReadingTreeNode(
            string path,
            Node node,
            FileCache fileCache,
            FileCache.IFileDownloader fileDownloader,
            WorkspaceLocalFiles localFiles,
            RecordItemAccess recordItemAccess,
            IShowNotification showNotification)
        {
            string cachedFilePath;

            Node.Controlled controlled = node.ControlledInfo;

            // A read-only controlled revision needs no local copy, so the stream opens directly on
            // the cache file. That file is fetched or reused using the server, repository id,
            // revision id, size, hash, type and item id.
            if (Node.IsControlledAndReadOnly(controlled))
            {
                cachedFilePath = fileCache.GetFile(
                    controlled.RepSpec.Server,
                    controlled.RevInfo.RepId,
                    controlled.RevInfo.Id,
                    controlled.RevInfo.Size,
                    controlled.RevInfo.Hash,
                    controlled.RevInfo.Type,
                    controlled.RevInfo.ItemId,
                    path,
                    fileDownloader,
                    recordItemAccess,
                    showNotification);

                return BuildFileStream.Build(
                    cachedFilePath,
                    FileMode.Open,
                    FileAccess.Read);
            }

            // The local content file is located by node id, so it is the same for every open of
            // this node.
            string contentPath = localFiles.GetPathForFile(node.GetNodeId());

            // An uncontrolled node has no revision to fetch, so its content exists only in the
            // local file.
            if (controlled == null)
                return OpenLocalContent(
                    path,
                    contentPath,
                    FileAccess.Read,
                    showNotification);

            // A writable controlled node that was already materialised is reopened as is, keeping
            // local edits.
            if (File.Exists(contentPath))
                return OpenLocalContent(
                    path,
                    contentPath,
                    FileAccess.Read,
                    showNotification);

            // First access copies the revision from the cache without overwrite. File.Copy throws
            // IOException if the target appears in between.
            CreateLocalContent(
                path,
                contentPath,
                false,
                controlled.RepSpec,
                controlled.RevInfo,
                fileCache,
                fileDownloader,
                recordItemAccess,
                showNotification);

            return OpenLocalContent(
                path,
                contentPath,
                FileAccess.Read,
                showNotification);
        }

        /// <summary>
        /// Unlike ForReading, dynamic files are not consulted here; only virtual files take
        /// precedence over the tree node.
        /// </summary>
        internal static FileStream ForWriting(
            string path,
            Node node,
            VirtualFiles virtualFiles,
            FileCache fileCache,
            FileCache.IFileDownloader fileDownloader,
            WorkspaceLocalFiles localFiles,
            RecordItemAccess recordCacheAccess,
            WorkspaceInfo wkInfo,
            WorkspaceContent workspaceContent,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            ChangesTreeOperations changesTreeOperations,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IShowNotification showNotification)
        {
            if (virtualFiles.TryGetFile(
                node.GetNodeId(),
                out IVirtualFile virtualFile))
            {
                return virtualFile.OpenForWriting();
            }

            return ForWritingSymlink(
                path,
                node,
                fileCache,
                fileDownloader,
                localFiles,
                recordCacheAccess,
                wkInfo,
                workspaceContent,
                solveWorkingBranch,
                lockItem,
                changesTreeOperations,
                workspaceLockPid,
                operationProcessId,
                wkTree,
                wkChangesTree,
                showNotification);
        }

        internal static FileStream ForWritingSymlink(
            string path,
            Node node,
            FileCache fileCache,
            FileCache.IFileDownloader fileDownloader,
            WorkspaceLocalFiles localFiles,
            RecordItemAccess recordCacheAccess,
            WorkspaceInfo wkInfo,
            WorkspaceContent workspaceContent,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            ChangesTreeOperations changesTreeOperations,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IShowNotification showNotification)
        {
            string contentPath = localFiles.GetPathForFile(node.GetNodeId());

            Node.Controlled controlled = node.ControlledInfo;

            // A read-only controlled node must be checked out before it can be written; null is
            // returned if that fails. The cached content is then copied with overwrite, so any
            // file already at contentPath is replaced.
            if (Node.IsControlledAndReadOnly(controlled))
            {
                if (!TryCheckout(
                    path,
                    node,
                    localFiles,
                    wkInfo,
                    workspaceContent,
                    solveWorkingBranch,
                    lockItem,
                    changesTreeOperations,
                    workspaceLockPid,
                    operationProcessId,
                    wkTree,
                    wkChangesTree,
                    showNotification))
                    return null;

                CreateLocalContent(
                    path,
                    contentPath,
                    true,
                    controlled.RepSpec,
                    controlled.RevInfo,
                    fileCache,
                    fileDownloader,
                    recordCacheAccess,
                    showNotification);

                return OpenLocalContent(
                    path,
                    contentPath,
                    FileAccess.ReadWrite,
                    showNotification);
            }

            // An uncontrolled node, or one whose local file already exists, is opened read-write
            // without touching the cache.
            if (controlled == null || File.Exists(contentPath))
            {
                return OpenLocalContent(
                    path,
                    contentPath,
                    FileAccess.ReadWrite,
                    showNotification);
            }

            // A writable controlled node without local content gets it from the cache first,
            // without overwrite.
            CreateLocalContent(
                path,
                contentPath,
                false,
                controlled.RepSpec,
                controlled.RevInfo,
                fileCache,
                fileDownloader,
                recordCacheAccess,
                showNotification);

            return OpenLocalContent(
                path,
                contentPath,
                FileAccess.ReadWrite,
                showNotification);
        }

        /// <summary>
        /// Virtual files handle their own reset; any other node falls through to ForResetSymlink.
        /// </summary>
        internal static FileStream ForReset(
            string fileName,
            Node node,
            VirtualFiles virtualFiles,
            WorkspaceLocalFiles localFiles,
            WorkspaceInfo wkInfo,
            WorkspaceContent workspaceContent,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            ChangesTreeOperations changesTreeOperations,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IShowNotification showNotification)
        {
            if (virtualFiles.TryGetFile(
                node.GetNodeId(),
                out IVirtualFile virtualFile))
            {
                return virtualFile.OpenForReset();
            }

            return ForResetSymlink(
                fileName,
                node,
                localFiles,
                wkInfo,
                workspaceContent,
                solveWorkingBranch,
                lockItem,
                changesTreeOperations,
                workspaceLockPid,
                operationProcessId,
                wkTree,
                wkChangesTree,
                showNotification);
        }

        /// <summary>
        /// After any needed checkout, FileMode.Create truncates or creates the local content file,
        /// so no cached content is copied. Exceptions from BuildFileStream propagate here, since
        /// there is no catch as in OpenLocalContent.
        /// </summary>
        internal static FileStream ForResetSymlink(
            string fileName,
            Node node,
            WorkspaceLocalFiles localFiles,
            WorkspaceInfo wkInfo,
            WorkspaceContent workspaceContent,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            ChangesTreeOperations changesTreeOperations,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IShowNotification showNotification)
        {
            if (Node.IsControlledAndReadOnly(node.ControlledInfo))
            {
                if (!TryCheckout(
                    fileName,
                    node,
                    localFiles,
                    wkInfo,
                    workspaceContent,
                    solveWorkingBranch,
                    lockItem,
                    changesTreeOperations,
                    workspaceLockPid,
                    operationProcessId,
                    wkTree,
                    wkChangesTree,
                    showNotification))
                {
                    return null;
                }
            }

            return BuildFileStream.Build(
                localFiles.GetPathForFile(node.GetNodeId()),
                FileMode.Create,
                FileAccess.ReadWrite);
        }

        static bool TryCheckout(
            string fileName,
            Node node,
            WorkspaceLocalFiles localFiles,
            WorkspaceInfo wkInfo,
            WorkspaceContent workspaceContent,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            ChangesTreeOperations changesTreeOperations,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IShowNotification showNotification)
        {
            // Waits at most 60 * 1000 ms, that is 60 seconds, for the write lock. On timeout it
            // logs, notifies and reports failure without attempting the checkout.
            if (!workspaceContent.ReaderWriterLock.TryEnterWriteLock(60 * 1000))
            {
                mLog.ErrorFormat("Could not checkout '{0}' because the workspace is busy", fileName);
                showNotification.ShowError(
                    Localization.Get().GetString(
                Localization.Name.CantCheckoutItemNotificationTitle),
                    Localization.Get().GetString(
                Localization.Name.CantCheckoutItemWorkspaceBusyNotificationMessage,
                        node.Name));
                return false;
            }

            try
            {
                // The checkout runs on the tree while holding the write lock. The file name is
                // converted to repository form first.
                return ApplyNodeOperation.TryCheckout(workspaceContent.GetTree(),
                    node,
                    ConvertToCmPath.FromWindows(fileName),
                    localFiles,
                    wkInfo,
                    solveWorkingBranch,
                    lockItem,
                    changesTreeOperations,
                    workspaceLockPid,
                    operationProcessId,
                    wkTree,
                    wkChangesTree,
                    showNotification);
            }
            finally
            {
                // Released in finally so the lock is freed even when the checkout throws.
                workspaceContent.ReaderWriterLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Picks the revision to fetch from the cache: a checked-out revision uses ParentId,
        /// otherwise Id is used. For example, a revision with CheckedOut true, Id 12 and ParentId 9
        /// copies the content of revision 9.
        /// </summary>
        static void CreateLocalContent(
            string path,
            string contentPath,
            bool overwrite,
            RepositorySpec repSpecToCreateLocalContent,
            RevisionInfo revInfoToCreateLocalContent,
            FileCache fileCache,
            FileCache.IFileDownloader fileDownloader,
            RecordItemAccess recordCacheAccess,
            IShowNotification showNotification)
        {
            string cachedFilePath = fileCache.GetFile(
                repSpecToCreateLocalContent.Server,
                revInfoToCreateLocalContent.RepId,
                revInfoToCreateLocalContent.CheckedOut ?
                    revInfoToCreateLocalContent.ParentId :
                    revInfoToCreateLocalContent.Id,
                revInfoToCreateLocalContent.Size,
                revInfoToCreateLocalContent.Hash,
                revInfoToCreateLocalContent.Type,
                revInfoToCreateLocalContent.ItemId,
                path,
                fileDownloader,
                recordCacheAccess,
                showNotification);

            //then copy the file from the cache
            File.Copy(cachedFilePath, contentPath, overwrite);
        }

        /// <summary>
        /// Any exception from opening is logged and shown with the path and message, and null is
        /// returned instead of throwing.
        /// </summary>
        static FileStream OpenLocalContent(
            string path,
            string contentPath,
            FileAccess access,
            IShowNotification showNotification)
        {
            try
            {
                return BuildFileStream.Build(contentPath, FileMode.Open, access);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error opening the local content ({0}) for the file '{1}'. Error: {2}",
                    contentPath, path, ex.Message);
                showNotification.ShowError(
                    Localization.Get().GetString(
                Localization.Name.CantOpenLocalContentNotificationTitle),
                    Localization.Get().GetString(
                Localization.Name.CantOpenLocalContentNotificationMessage,
                        path, ex.Message));
                return null;
            }
        }

        /// <summary>
        /// Logger shared by all methods here for busy-workspace and open failures.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("plasticfs");
    }
}
