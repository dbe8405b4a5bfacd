/*
 * Serves a workspace as a WinFsp user-mode file system, answering each Windows file request from
 * an in-memory Node tree that WorkspaceContent holds. Callbacks resolve paths with WalkTree.Find
 * from GetRoot. When a path is not in the tree they fall back to DynamicFiles, and VirtualFiles
 * handles nodes with special content. Per-open state lives in the nested FileDescriptor, whose
 * backing FileStream is opened lazily, under a Monitor lock on the descriptor, by Read, Write,
 * Overwrite and SetFileSize. Tree edits run under WorkspaceContent.ReaderWriterLock and are
 * followed by IncreaseVersion. Init must precede Mounted, and Mounted starts the transaction
 * server, bindings thread and downloader that Unmounted stops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

using Fsp;
using Fsp.Interop;

using Codice.Client.Commands;
using Codice.CM.Client.Differences;
using Codice.CM.Common;
using Codice.CM.Common.Fuse;
using Codice.LogWrapper;
using Codice.Utils;

using PlasticGui.WorkspaceWindow;

using VcsTray.Vfs.AlnoVex;
using VcsTray.Vfs.AlnoVex.Shared;
using VcsTray.Vfs.Writable.BranchExpansion;
using VcsTray.Vfs.Writable.Dynamic;
using VcsTray.Vfs.Writable.SharedCache;
using VcsTray.Vfs.Writable.Tree;
using VcsTray.Vfs.Writable.Virtual;
using VcsTray.Vfs.Writable.WkTree;

using FileAttributes = System.IO.FileAttributes;
using FileInfo = Fsp.Interop.FileInfo;

namespace VcsTray.Vfs.Writable.WinFsp
{
    /// <summary>
    /// WinFsp file-system object for one workspace. Besides the FileSystemBase callbacks, it
    /// receives selector-change notifications, forwards dirty-file updates to the notification
    /// channel that Init creates, and answers symlink queries for the other mounted instances
    /// reached through IFindFileSystem.
    /// </summary>
    class PlasticFileSystem : FileSystemBase,
        PlasticSelector.INotifySelectorChanged,
        IMarkFilesAsDirty,
        ISymlinkFileSystem
    {
        /// <summary>
        /// Only stores collaborators and builds the helpers that share them. mNotifyEventsWinFsp
        /// and mMarkFilesAsDirtyOperations stay null until Init runs, so dirty-marking calls that
        /// arrive earlier cannot reach the host.
        /// </summary>
        internal PlasticFileSystem(
            WorkspaceInfo wkInfo,
            WorkspaceContent content,
            PlasticAPI plasticApi,
            WorkspaceLocalFiles wkLocalFiles,
            VirtualFiles virtualFiles,
            PlasticWkTree wkTree,
            PlasticWkChangesTree wkChangesTree,
            PlasticSelector selector,
            PlasticSetSelectorProgress setSelectorProgress,
            FileCache fileCache,
            FileCache.IFileDownloader fileDownloader,
            RecordItemAccess recordItemAccess,
            Codice.Utils.Buffers.FlexibleBufferPool bufferPool,
            short downloadThreadsCount,
            int unityDebugPrintLevel,
            IFindFileSystem findFileSystem,
            IShowNotification showNotification,
            CancellationTokenSource prefetchStrategyToken)
        {
            mWkInfo = wkInfo;
            mWorkspaceContent = content;
            // A single ChangesTreeOperations instance is shared by SolveWorkingBranch and every
            // node operation below, so all of them act on the same changes view of this content.
            mChangesTreeOperations = new ChangesTreeOperations(content);
            mFileCache = fileCache;
            mPlasticApi = plasticApi;
            mLocalFiles = wkLocalFiles;
            mVirtualFiles = virtualFiles;
            mWkTree = wkTree;
            mWkChangesTree = wkChangesTree;
            mSetSelectorProgress = setSelectorProgress;
            // Built once; the same array is handed to every GetSecurity and GetSecurityByName
            // call.
            mDefaultSecurityDescriptor = GetDefaultSecurityDescriptor();
            // Records files made by Create, which CheckCanDeleteFile and the rename-with-override
            // path later consult.
            mLastCreatedFiles = new LastCreatedFiles(fileCache, wkLocalFiles, bufferPool);
            mDownloadThreadsCount = downloadThreadsCount;
            mRecordItemAccess = recordItemAccess;
            mFileDownloader = fileDownloader;
            mUnityDebugPrintLevel = unityDebugPrintLevel;
            mFindFileSystem = findFileSystem;

            mShowNotification = showNotification;

            // Resolves the working branch from the selector and the same shared changes-tree
            // operations; it is passed into every controlled-item operation.
            mSolveWorkingBranch = new SolveWorkingBranch(selector, mChangesTreeOperations);
            mLockItem = new LockItem();
            mUnlockItem = new UnlockItem();
            mPrefetchStrategyToken = prefetchStrategyToken;
            // Shares the cache, downloader and local store with the read paths, so content saved
            // as private comes from the same places reads use.
            mSaveControlledContentAsPrivate = new SaveControlledContentAsPrivate(
                mFileCache, mFileDownloader, mLocalFiles, mRecordItemAccess, mShowNotification);
        }

        /// <summary>
        /// Returns at once and runs ChangeSelector.Run on a thread pool thread with a snapshot of
        /// the shared state plus this instance. Two quick selector changes can therefore overlap,
        /// because nothing here orders them.
        /// </summary>
        void PlasticSelector.INotifySelectorChanged.NotifySelectorChanged(string newSelector)
        {
            ThreadPool.QueueUserWorkItem(ChangeSelector.Run, new ChangeSelector.Info(
                mWkInfo, mWorkspaceContent, mFileCache, mPlasticApi, mWkTree,
                mWkChangesTree, newSelector, this, mSetSelectorProgress, mRecordItemAccess,
                mFileDownloader, mSolveWorkingBranch, mDownloadThreadsCount, mShowNotification));
        }

        /// <summary>
        /// Forwards to MarkFilesAsDirty.Update with the operations object that Init creates; before
        /// Init that object is still null.
        /// </summary>
        void IMarkFilesAsDirty.UpdateAfterSelectorChanged(
            Node oldTree, Node newTree, List<ClientDiff> differences)
        {
            MarkFilesAsDirty.Update(oldTree, newTree, differences, mMarkFilesAsDirtyOperations);
        }

        /// <summary>
        /// Pushes path-change notifications to WinFsp. An empty or null list, or a call made before
        /// Init, does nothing.
        /// </summary>
        void IMarkFilesAsDirty.UpdatePathsAfterSelectorChanged(List<NotifyData> notifications)
        {
            if (notifications == null
                || notifications.Count == 0)
                return;

            // The volatile field is copied once, so the null check and the Notify call use the
            // same instance even if another thread assigns it in between.
            NotifyEventsWinFsp notifyEventsWinFsp = mNotifyEventsWinFsp;

            if (notifyEventsWinFsp == null)
                return;

            notifyEventsWinFsp.Notify(notifications);
        }


        /// <summary>
        /// Left empty; there are no extra workspace trees to refresh in this file system.
        /// </summary>
        void IMarkFilesAsDirty.UpdateWkTrees()
        {
        }

        /// <summary>
        /// True only for a node that exists in the tree and carries the reparse-point flag. Dynamic
        /// files are not consulted, so paths that exist only there report false.
        /// </summary>
        bool ISymlinkFileSystem.IsSymlink(string fileName)
        {
            Node node = WalkTree.Find(GetRoot(), fileName);

            if (node == null)
                return false;

            return node.IsReparsePoint();
        }

        /// <summary>
        /// Returns null when the path is missing or is not a reparse point. Otherwise it reads the
        /// target text that is stored as the node's content.
        /// </summary>
        string ISymlinkFileSystem.GetSymlinkTargetPath(string fileName)
        {
            Node node = WalkTree.Find(GetRoot(), fileName);

            if (node == null || !node.IsReparsePoint())
                return null;

            // Only a file-type symlink whose target turns out to be a directory is changed.
            // Checking this resolves the target, possibly in another mounted instance or on disk,
            // so each later call on an already-flagged node skips the check because IsDirectory is
            // then true.
            if (!node.IsDirectory() && IsDirectorySymlink(mWkInfo.ClientPath, fileName, node))
            {
                // By converting a file symlink to a directory symlink we can guarantee a performant open action.
                // A file symlink requires target path resolution after open.
                // Some processes (i.e. VsCode in WSL) try to open the symlink target path and fail if it is a directory,
                // even if they just want to set the working directory to the symlink target path.
                // A sample use case of this problem is running "find . -type l -exec realpath {} \;" from WSL with an open project in VsCode.
                node.UpdateFileAttributes(node.GetFileInfo().FileAttributes | (uint)FileAttributes.Directory);
                // The node's attributes changed, so the content version is bumped for anything
                // that watches it.
                mWorkspaceContent.IncreaseVersion();
            }

            string targetPath;
            // The success flag is ignored; targetPath is null when the node's content stream could
            // not be opened, and that null is returned.
            TryGetSymlinkTargetPathFromNode(fileName, node, out targetPath);
            return targetPath;
        }

        /// <summary>
        /// Called by the WinFsp host before mounting. It sets the volume characteristics, then
        /// creates the notification objects that need the host. Those objects are why
        /// selector-driven dirty marking only works once this has run.
        /// </summary>
        public override Int32 Init(Object hostObj)
        {
            FileSystemHost host = (FileSystemHost)hostObj;

            host.SectorSize = 4096;
            host.SectorsPerAllocationUnit = 1;
            host.MaxComponentLength = 255;
            // Lets the host cache returned file info for 1000 ms, so changes made outside these
            // callbacks can appear with that delay.
            host.FileInfoTimeout = 1000;
            // Lookups are case-insensitive, while names keep their stored casing. Open and
            // GetDirInfoByName therefore hand back the stored name as the normalized name.
            host.CaseSensitiveSearch = false;
            host.CasePreservedNames = true;
            host.UnicodeOnDisk = true;
            host.PersistentAcls = false; // Windows to check acls in winfsp, not us
            host.PostCleanupWhenModifiedOnly = true;
            host.PassQueryDirectoryFileName = true;
            host.FlushAndPurgeOnCleanup = true;
            host.VolumeSerialNumber = 0;
            // The constant FILE_SYSTEM_NAME is what Windows reports as this volume's file-system
            // name.
            host.FileSystemName = FILE_SYSTEM_NAME;
            // Enables the reparse-point callbacks (ResolveReparsePoints,
            // Get/Set/DeleteReparsePoint) that back symlink support.
            host.ReparsePoints = true;
            host.ReparsePointsAccessCheck = false;

            // The notifier wraps the host, so it can only be built here; the dirty-marking
            // operations and the tree hook below both depend on it.
            mNotifyEventsWinFsp = new NotifyEventsWinFsp(host);
            mMarkFilesAsDirtyOperations = new MarkFilesAsDirtyOperations(mNotifyEventsWinFsp);

            // Hooks the workspace tree so that nodes it updates send change notifications through
            // the same notifier.
            mWkTree.AddMarkUpdatedNodesAsDirty(
                new MarkUpdatedNodesAsDirty(mNotifyEventsWinFsp));

            return STATUS_SUCCESS;
        }

        /// <summary>
        /// Free space is the free space of the drive that holds the file cache. Total adds the
        /// cache's current size, so with 50 GB free and 2 GB cached the volume shows 52 GB total
        /// and 50 GB free.
        /// </summary>
        public override Int32 GetVolumeInfo(out VolumeInfo volumeInfo)
        {
            UInt64 driveAvailableFreeSpace = DiskFreeSpace.Get(mFileCache.BasePath);
            UInt64 writableCachedSize = (UInt64)mFileCache.GetTotalSizeInBytes();

            volumeInfo = new VolumeInfo();
            volumeInfo.SetVolumeLabel(VOLUME_LABEL);
            volumeInfo.FreeSize = driveAvailableFreeSpace;
            volumeInfo.TotalSize = driveAvailableFreeSpace + writableCachedSize;

            return STATUS_SUCCESS;
        }

        /// <summary>
        /// Used by WinFsp before opening a path. A tree node answers from its own attributes, a
        /// dynamic file answers from DynamicFiles, and anything else is not found.
        /// </summary>
        public override Int32 GetSecurityByName(
            String fileName,
            out UInt32 fileAttributes,
            ref Byte[] securityDescriptor)
        {
            bool isReadOnly;

            Node root = GetRoot();
            Node node = WalkTree.Find(root, fileName, out isReadOnly);

            // A missing node gives -1, which becomes 0xFFFFFFFF here. That value stays in the out
            // parameter on the not-found return unless the dynamic-file branch replaces it.
            fileAttributes = (UInt32)GetFileAttributesFromNode(node);

            // When WalkTree.Find flags the path as read-only, STATUS_REPARSE is returned before
            // the security descriptor is assigned, so the caller's buffer is left as it was.
            if (isReadOnly)
                return STATUS_REPARSE;

            securityDescriptor = mDefaultSecurityDescriptor;

            if (node != null)
                return STATUS_SUCCESS;

            FileAttributes attributes;

            if (mDynamicFiles.TryGetFileAttributes(
                    root, fileName, mVirtualFiles, out attributes))
            {
                fileAttributes = (UInt32)attributes;
                return STATUS_SUCCESS;
            }

            return STATUS_OBJECT_NAME_NOT_FOUND;
        }

        /// <summary>
        /// Logs message and stack trace to the plasticfs log, then lets the base class pick the
        /// status code.
        /// </summary>
        public override Int32 ExceptionHandler(
            Exception ex)
        {
            mLog.ErrorFormat("Error: {0}{1}{2}",
                ex.Message, Environment.NewLine, ex.StackTrace);

            return base.ExceptionHandler(ex);
        }

        /// <summary>
        /// Starts per-mount services. The transaction server must exist before SetupDotVirtual,
        /// because its Port is written into the dynamic setup. The file downloader is started last.
        /// </summary>
        public override Int32 Mounted(Object host)
        {
            LogConverter logger = new LogConverter(LogManager.GetLogger("AlnoVex"));

            // The same queue goes both to the transaction server and to the bindings loop, which
            // is what connects the two.
            var inputTransactionQueue = new BufferBlock<NewTransactionRequest>();
            mTransactionServer = new TransactionServer(
                logger, UNITY_VIRTUAL_PATTERN, inputTransactionQueue);

            mBindings = new ServiceAPIBindings(logger, this, mWkInfo.ClientPath);
            mBindingsToken = new CancellationTokenSource();
            // The bindings loop runs on its own background thread, so it never keeps the process
            // alive; it stops when mBindingsToken is cancelled in Unmounted.
            mBindingsThread = new Thread(
                    () =>
                    {
                        mBindings.Run(inputTransactionQueue, logger,
                            mBindingsToken.Token);
                    });
            mBindingsThread.IsBackground = true;
            mBindingsThread.Start();

            mDynamicFiles.SetupDotVirtual(
                mTransactionServer.Port, mUnityDebugPrintLevel, mLocalFiles);

            mFileDownloader.Start();
            return STATUS_SUCCESS;
        }

        /// <summary>
        /// Cancels both tokens before joining, so the bindings loop can see cancellation and let
        /// Join return. A null thread means teardown already ran, and returning then skips the
        /// disposals, the downloader stop and the dynamic-file deletion.
        /// </summary>
        public override void Unmounted(Object host)
        {
            mBindingsToken.Cancel();
            // Also stops any PrefetchPathsAsync work, which uses this token's Token.
            mPrefetchStrategyToken.Cancel();

            if (mBindingsThread == null)
                return;

            mBindingsThread.Join();
            mBindings.Dispose();
            mTransactionServer.Dispose();
            // Cleared after disposal, so a second Unmounted call takes the early return.
            mBindingsThread = null;

            mFileDownloader.Stop();

            // Dynamic files are removed from the local store only after the downloader stops.
            mDynamicFiles.DeleteAll(mLocalFiles);
        }

        /// <summary>
        /// Renaming the volume is not supported: the request is logged and refused with an empty
        /// VolumeInfo.
        /// </summary>
        public override Int32 SetVolumeLabel(
            String volumeLabel,
            out VolumeInfo volumeInfo)
        {
            volumeInfo = default(VolumeInfo);

            mLog.ErrorFormat(
                "SetVolumeLabel {0}. " +
                "STATUS_INVALID_DEVICE_REQUEST",
                volumeLabel);

            return STATUS_INVALID_DEVICE_REQUEST;
        }

        /// <summary>
        /// Creates a file or directory under an existing parent. A missing parent gives
        /// access-denied rather than not-found, and an existing name gives a collision. A file gets
        /// its backing local file opened immediately for read/write, while a directory gets a
        /// descriptor with no stream.
        /// </summary>
        public override Int32 Create(
            String fileName,
            UInt32 createOptions,
            UInt32 grantedAccess,
            UInt32 fileAttributes,
            Byte[] securityDescriptor,
            UInt64 allocationSize,
            out Object fileNodeObj,
            out Object fileDescObj,
            out FileInfo fileInfo,
            out String normalizedName)
        {
            // The requested path is handed back as the normalized name unchanged, keeping the
            // caller's casing for new items.
            normalizedName = fileName;

            ReadOnlySpan<char> parentPath = GetParentWinFspPath.Get(fileName);
            ReadOnlySpan<char> name = GetNameFromWinFspPath.Get(fileName);
            Node parentNode = WalkTree.Find(GetRoot(), parentPath);

            if (parentNode == null)
            {
                fileNodeObj = null;
                fileDescObj = null;
                fileInfo = default(FileInfo);
                return STATUS_ACCESS_DENIED;
            }

            // ExistChildWithName runs before any lock is taken, so the child is created later by
            // TryCreate*Node under the workspace lock.
            if (parentNode.ExistChildWithName(name))
            {
                fileNodeObj = null;
                fileDescObj = null;
                fileInfo = default(FileInfo);
                return STATUS_OBJECT_NAME_COLLISION;
            }

            if (CreateOptions.IsDirectoryCreateSet(createOptions))
            {
                Node dirNode;

                // Directory creation only fails when the workspace read lock cannot be taken
                // within 60 s, which is reported as an internal error.
                if (!TryCreateDirNode(name, parentNode, mWorkspaceContent, out dirNode))
                {
                    fileNodeObj = null;
                    fileDescObj = null;
                    fileInfo = default(FileInfo);
                    return STATUS_INTERNAL_ERROR;
                }

                fileNodeObj = dirNode;
                fileDescObj = new FileDescriptor(GetOperationProcessId(), fileName);
                fileInfo = FromNode(dirNode);
                return STATUS_SUCCESS;
            }

            // Captured once so the same id goes into node creation, the descriptor and, for a lock
            // file, mWorkspaceLockPid.
            int processId = GetOperationProcessId();

            Node fileNode;

            if (!TryCreateFileNode(
                    fileName, parentPath, name, parentNode,
                    mWorkspaceContent, mLocalFiles, mWkInfo,
                    mSolveWorkingBranch, mLockItem, mSaveControlledContentAsPrivate,
                    mChangesTreeOperations, mSpecialEditCandidates,
                    mWorkspaceLockPid, processId,
                    mWkTree, mWkChangesTree, mShowNotification,
                    allocationSize, out fileNode))
            {
                fileNodeObj = null;
                fileDescObj = null;
                fileInfo = default(FileInfo);
                return STATUS_INTERNAL_ERROR;
            }

            fileNodeObj = fileNode;

            // FileMode.CreateNew on the node's local path; the stream goes into the descriptor so
            // the first Write does not need the lazy open path.
            fileDescObj = FileDescriptor.BuildWithStream(
                processId, fileName,
                BuildFileStream.Build(
                    mLocalFiles.GetPathForFile(fileNode.GetNodeId()),
                    FileMode.CreateNew, FileAccess.ReadWrite));

            // Remembers which process created the workspace lock file; this id is passed to later
            // node operations and reset to 0 when the file is deleted in Cleanup.
            if (IsWorkspaceLockFile.Check(name))
                mWorkspaceLockPid = processId;

            fileInfo = FromNode(fileNode);
            // Registered only after the node and its stream exist, so delete and rename checks can
            // recognise it as freshly created.
            mLastCreatedFiles.RegisterCreatedFile(fileNode, fileName);
            return STATUS_SUCCESS;
        }

        /// <summary>
        /// Private nodes and checked-out nodes count as Modified. A controlled, unmodified node is
        /// Local when its revision's content file exists in the cache and Virtual otherwise.
        /// </summary>
        FileStatus GetNodeStatus(Node n)
        {
            Node.Controlled controlled = n.ControlledInfo;
            if (controlled == null || controlled.IsCheckedOut) return FileStatus.Modified;
            string fileContent = mFileCache.GetFilePath(
                controlled.RepSpec.Server,
                controlled.RevInfo.RepId,
                controlled.RevInfo.Id);
            return File.Exists(fileContent) ? FileStatus.Local : FileStatus.Virtual;
        }

        /// <summary>
        /// Walks depth-first and yields one entry per file; directories produce no entry of their
        /// own. depth 0 is always expanded, so a non-recursive call on a directory lists its direct
        /// files and skips its subdirectories, which are at depth 1.
        /// </summary>
        internal IEnumerable<FileStatusEntry> GetFileStatus(string dir, Node node, bool recursive, int depth = 0)
        {
            // The root node's Name is empty, so its path stays as given instead of gaining a
            // trailing component.
            string fullPath =node.Name == string.Empty? dir :  Path.Combine(dir, node.Name);
            if (!node.IsDirectory()) {
                yield return new FileStatusEntry { Filename = fullPath, Status = GetNodeStatus(node) };
            }
            else if(recursive || depth == 0)
            {
                foreach (var cNode in node.GetChildrenCopy())
                {
                    foreach (FileStatusEntry e in GetFileStatus(fullPath, cNode, recursive, depth + 1))
                        yield return e;
                }
            }
        }

        /// <summary>
        /// Throws when the path is not in the tree. For a non-root node the parent path is passed,
        /// so combining it with node.Name in the recursive overload rebuilds the requested path.
        /// </summary>
        internal IEnumerable<FileStatusEntry> GetFileStatus(string path, bool recursive) {
            Node root = GetRoot();
            Node node = WalkTree.Find(root, path);
            if (node == null)
                throw new Exception("Cannot get the status of path '" + path + "'");

            string parent = node == root ? path : GetParentWinFspPath.Get(path).ToString();
            return GetFileStatus(parent, node, recursive);
        }

        /// <summary>
        /// Lazily yields exactly one value per input path, in order. That value is an empty string
        /// for private, checked-out or revision-less nodes, and otherwise the revision hash as
        /// uppercase hex from Convert.ToHexString.
        /// </summary>
        internal IEnumerable<string> GetContentIDs(string[] paths) {
            foreach (string path in paths)
            {
                Node node = WalkTree.Find(GetRoot(), path);
                var controlled = node.ControlledInfo;
                if (controlled == null || controlled.IsCheckedOut || controlled.RevInfo == null) {
                    yield return "";
                    continue; 
                }
                yield return Convert.ToHexString(controlled.RevInfo.Hash.Hash);
            }
        }
        
        internal Task PrefetchPathsAsync(string prefetchBasePath, string[] prefetchRequests)
        {
            // Reads the download pool size from client configuration at call time rather than
            // using mDownloadThreadsCount from construction.
            short downloadThreadsCount = Codice.Client.Common.ClientConfig.Get().GetDownloadPoolSize();

            // Runs on the thread pool and resolves GetRoot inside the task. The downloader takes
            // mPrefetchStrategyToken, which Unmounted cancels.
            return Task.Run(() => PrefetchUpdateStrategy.Run(GetRoot(), prefetchBasePath, prefetchRequests, new UpdateFileCache(mFileCache), new UpdateFileDownloader(mFileCache, downloadThreadsCount, mPrefetchStrategyToken.Token)));
        }

        /// <summary>
        /// Opens an existing item in stages: a missing tree node falls back to dynamic files; a
        /// directory or file opened only for deletion is validated immediately; virtual files need
        /// TrySetup to succeed. The content stream is not opened here except by the dynamic path.
        /// </summary>
        public override Int32 Open(
            String path,
            UInt32 createOptions,
            UInt32 grantedAccess,
            out Object fileNodeObj,
            out Object fileDescObj,
            out FileInfo fileInfo,
            out String normalizedName)
        {
            Node node = GetRoot();

            // The granted access mask is converted once to FileSystemRights and reused by every
            // branch below.
            var onlyRequestedDeleteAccess = GrantedAccess.GetFileSystemRights(grantedAccess);

            Node childNode = WalkTree.Find(node, path);

            if (childNode == null)
            {
                Node gluonNode;

                if (mDynamicFiles.TryOpenFile(
                        node, path, onlyRequestedDeleteAccess,
                        mFileCache, mFileDownloader, mVirtualFiles, mLocalFiles,
                        mRecordItemAccess, mShowNotification, out gluonNode))
                {
                    fileNodeObj = gluonNode;
                    fileDescObj = new FileDescriptor(GetOperationProcessId(), path);
                    fileInfo = FromNode(gluonNode);
                    // The normalized name swaps the last component for the stored name, so opening
                    // "\Dir\readme.TXT" for a node named "README.txt" returns "\Dir\README.txt".
                    normalizedName = GetNormalizedPath(path, gluonNode.Name);
                    return STATUS_SUCCESS;
                }

                fileNodeObj = null;
                fileDescObj = null;
                fileInfo = default(FileInfo);
                normalizedName = null;
                return STATUS_OBJECT_NAME_NOT_FOUND;
            }

            fileNodeObj = childNode;
            normalizedName = GetNormalizedPath(path, childNode.Name);

            if (childNode.IsDirectory())
            {
                // A delete-only open of a directory runs the delete check now. On refusal, its
                // specific status, such as STATUS_DIRECTORY_NOT_EMPTY, is returned.
                if (GrantedAccess.IsOnlyDeleteAccess(onlyRequestedDeleteAccess))
                {
                    int statusCode;
                    if (!CheckCanDeleteDir(childNode, path,
                            mWorkspaceContent, mLocalFiles, mWkInfo.Name,
                            mSolveWorkingBranch, mChangesTreeOperations,
                            mXlinksPendingToDelete, mWorkspaceLockPid,
                            GetOperationProcessId(), mShowNotification, out statusCode))
                    {
                        fileNodeObj = null;
                        fileDescObj = null;
                        fileInfo = default(FileInfo);
                        normalizedName = null;
                        return statusCode;
                    }

                    mWorkspaceContent.IncreaseVersion();
                }

                fileInfo = FromNode(childNode);
                fileDescObj = new FileDescriptor(GetOperationProcessId(), path);
                return STATUS_SUCCESS;
            }

            IVirtualFile virtualFile;

            // Virtual files refuse delete-only opens with an internal error. Other opens succeed
            // only when TrySetup accepts the requested rights, and access is denied otherwise.
            if (mVirtualFiles.TryGetFile(childNode.GetNodeId(), out virtualFile))
            {
                if (!GrantedAccess.IsOnlyDeleteAccess(onlyRequestedDeleteAccess)
                    && virtualFile.TrySetup(onlyRequestedDeleteAccess))
                {
                    fileDescObj = new FileDescriptor(GetOperationProcessId(), path);
                    fileInfo = FromNode(childNode);
                    return STATUS_SUCCESS;
                }

                fileNodeObj = null;
                fileDescObj = null;
                fileInfo = default(FileInfo);
                normalizedName = null;

                if (GrantedAccess.IsOnlyDeleteAccess(onlyRequestedDeleteAccess))
                    return STATUS_INTERNAL_ERROR;

                return STATUS_ACCESS_DENIED;
            }

            int processId = GetOperationProcessId();

            // A delete-only open of a regular file runs the full delete check under the workspace
            // lock. A controlled file may be changed by that check, so the version is bumped when
            // it passes.
            if (GrantedAccess.IsOnlyDeleteAccess(onlyRequestedDeleteAccess))
            {
                if (!CheckCanDeleteFile(childNode, path,
                        mWorkspaceContent, mLocalFiles, mWkInfo,
                        mSolveWorkingBranch, mSaveControlledContentAsPrivate,
                        mChangesTreeOperations, mLastCreatedFiles,
                        mXlinksPendingToDelete, mWorkspaceLockPid,
                        processId, mWkTree, mWkChangesTree, mShowNotification))
                {
                    fileNodeObj = null;
                    fileDescObj = null;
                    fileInfo = default(FileInfo);
                    normalizedName = null;
                    return STATUS_INTERNAL_ERROR;
                }

                mWorkspaceContent.IncreaseVersion();
            }

            // No stream is attached; the first Read, Write, Overwrite or SetFileSize on this
            // descriptor opens one lazily.
            fileDescObj = new FileDescriptor(processId, path);
            fileInfo = FromNode(childNode);
            return STATUS_SUCCESS;
        }

        /// <summary>
        /// Truncates an open file to zero length. A missing stream, or a controlled read-only node,
        /// gets its stream opened through OpenNodeFileStream.ForReset under the descriptor lock
        /// before the truncation.
        /// </summary>
        public override Int32 Overwrite(
            Object fileNodeObj,
            Object fileDescObj,
            UInt32 fileAttributes,
            bool replaceFileAttributes,
            UInt64 allocationSize,
            out FileInfo fileInfo)
        {
            Node node = (Node)fileNodeObj;
            FileDescriptor desc = (FileDescriptor)fileDescObj;

            FileStream fileStream = desc.FileStream;

            // Fast path: a stream that already exists for a node that is not
            // controlled-and-read-only is used without locking.
            if (fileStream == null
                || Node.IsControlledAndReadOnly(node.ControlledInfo))
            {
                bool lockTaken = false;
                try
                {
                    // Waits up to 60 s for the descriptor; a timeout is reported as an internal
                    // error and nothing is changed.
                    Monitor.TryEnter(desc, 60000, ref lockTaken);
                    if (!lockTaken)
                    {
                        fileInfo = default(FileInfo);
                        return STATUS_INTERNAL_ERROR;
                    }

                    // Re-read inside the lock, because another thread may have replaced the stream
                    // while this one waited.
                    fileStream = desc.FileStream;

                    if (fileStream != null
                        && Node.IsControlledAndReadOnly(node.ControlledInfo))
                    {
                        // A stream opened on a controlled read-only node is closed and replaced by
                        // the reset stream.
                        fileStream.Close();
                        fileStream = null;
                    }

                    if (fileStream == null)
                    {
                        fileStream = OpenNodeFileStream.ForReset(
                            desc.Path, node,
                            mVirtualFiles, mLocalFiles,
                            mWkInfo, mWorkspaceContent,
                            mSolveWorkingBranch, mLockItem,
                            mChangesTreeOperations,
                            mWorkspaceLockPid, desc.ProcessId,
                            mWkTree, mWkChangesTree, mShowNotification);

                        // The result is stored even when null, so the descriptor never keeps the
                        // stream closed just above.
                        desc.UpdateStream(fileStream);

                        if (fileStream == null)
                        {
                            fileInfo = default(FileInfo);
                            return STATUS_INTERNAL_ERROR;
                        }
                    }
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(desc);
                }
            }

            if (!fileStream.CanWrite)
            {
                fileInfo = default(FileInfo);
                return STATUS_INTERNAL_ERROR;
            }

            // Truncates the backing file; the node is then given size 0 and the caller's
            // allocation size with the current UTC time.
            fileStream.SetLength(0);

            node.UpdateWriteLocalInfoWithAllocationSize(
                DateTime.UtcNow, 0, allocationSize);

            fileInfo = FromNode(node);
            mWorkspaceContent.IncreaseVersion();
            return STATUS_SUCCESS;
        }

        /// <summary>
        /// Runs when the last handle to an open closes. In order it: stamps edit times, shrinks an
        /// oversized allocation, closes the descriptor's stream, and, when CleanupDelete is set,
        /// removes the node and its local file.
        /// </summary>
        public override void Cleanup(
            Object fileNodeObj,
            Object fileDescObj,
            String fileName,
            UInt32 flags)
        {
            Node node = (Node)fileNodeObj;
            FileDescriptor desc = (FileDescriptor)fileDescObj;

            ulong nodeId = node.GetNodeId();

            if ((flags & (CleanupSetLastWriteTime | CleanupSetChangeTime)) != 0)
            {
                // One FILETIME value is used for both stamps; zero is passed for whichever of the
                // two flags is not set.
                ulong now = (ulong)DateTime.UtcNow.ToFileTimeUtc();
                node.UpdateEditTimes(
                    (flags & CleanupSetLastWriteTime) == 0 ? 0 : now,
                    (flags & CleanupSetChangeTime) == 0 ? 0 : now);

                IVirtualFile virtualFile;
                // A virtual file is told its content changed only when this descriptor had a
                // stream open, meaning data could have been written through it.
                if (desc.FileStream != null && mVirtualFiles.TryGetFile(nodeId, out virtualFile))
                {
                    virtualFile.ContentChanged();
                }
            }

            if ((flags & CleanupSetAllocationSize) != 0)
            {
                Node.FileInfo info = node.GetFileInfo();

                long currentAllocation = (long)info.AllocationSize;
                // The allocation is only ever shrunk here, to the size computed from FileSize; an
                // allocation smaller than that is left as it is.
                long expectedAllocation = (long)Node.CalculateAllocationSize(info.FileSize);

                if (expectedAllocation < currentAllocation)
                {
                    node.UpdateSizeAndAllocationSize((long)info.FileSize, expectedAllocation);
                    mWorkspaceContent.IncreaseVersion();
                }
            }

            // Streams of open dynamic files and virtual nodes stay open here; Close hands those to
            // their own CloseFile methods instead.
            if (desc.FileStream != null
                && !mDynamicFiles.IsFileOpen(nodeId)
                && !mVirtualFiles.Contains(nodeId))
            {
                desc.FileStream.Close();
                desc.UpdateStream(null);
            }

            // Everything below runs only when the file was marked for deletion.
            if ((flags & CleanupDelete) == 0)
                return;

            // Cleared before CleanUp is called, so CleanUp receives 0 as the workspace-lock id
            // when the lock file itself is deleted.
            if (IsWorkspaceLockFile.Check(node.Name))
                mWorkspaceLockPid = 0;

            // Virtual nodes are never removed from the tree or local store.
            if (mVirtualFiles.Contains(node.GetNodeId()))
                return;

            // Waits up to 120 s for exclusive access; on timeout an exception is thrown instead of
            // leaving a half-deleted node.
            if (!mWorkspaceContent.ReaderWriterLock.TryEnterWriteLock(120000))
            {
                throw new Exception(
                    string.Format("Cleanup for '{0}' failed because" +
                        " it cannot acquire the workspace lock.", desc.Path));
            }

            try
            {
                // A directory that still has children is left in place. This return still passes
                // through the finally and skips the local-file delete and version bump.
                if (node.GetChildrenCount() > 0)
                    return;

                ApplyNodeOperation.CleanUp(
                    GetRoot(),
                    node,
                    desc.Path,
                    mLocalFiles,
                    mWkInfo.Name, mWkInfo.Id,
                    mSolveWorkingBranch, mUnlockItem,
                    mChangesTreeOperations, mSpecialEditCandidates,
                    mWorkspaceLockPid, desc.ProcessId,
                    mWkTree, mWkChangesTree, mXlinksPendingToDelete, mShowNotification);
            }
            finally
            {
                mWorkspaceContent.ReaderWriterLock.ExitWriteLock();
            }

            // The local backing file is deleted only after the lock is released and the node has
            // been cleaned up.
            mLocalFiles.Delete(node.GetNodeId());
            mWorkspaceContent.IncreaseVersion();
        }

        /// <summary>
        /// Directories and null nodes have nothing to release. DynamicFiles is asked first, and
        /// VirtualFiles only when it declines. When either claims the stream, it takes over closing
        /// it.
        /// </summary>
        public override void Close(
            Object fileNodeObj,
            Object fileDescObj)
        {
            FileDescriptor desc = (FileDescriptor)fileDescObj;
            Node node = (Node)fileNodeObj;
            if (node == null) return;
            if (node.IsDirectory()) return;

            FileStream stream = desc.FileStream;

            if (mDynamicFiles.CloseFile(node.GetNodeId(), stream, mLocalFiles)
                || mVirtualFiles.CloseFile(node, stream))
            {
                return;
            }

            if (stream != null)
                stream.Close();
        }

        /// <summary>
        /// Reads from the node's backing stream at the given offset. The end-of-file check uses the
        /// node's recorded size, and a missing or non-readable stream is opened lazily under the
        /// descriptor lock.
        /// </summary>
        public override unsafe Int32 Read(
            Object fileNodeObj,
            Object fileDescObj,
            IntPtr buffer,
            UInt64 offset,
            UInt32 length,
            out UInt32 bytesTransferred)
        {
            FileDescriptor desc = (FileDescriptor)fileDescObj;
            Node node = (Node)fileNodeObj;

            // A read at or past the node's size ends here, before any stream is opened or content
            // is fetched.
            if (offset >= node.GetFileInfo().FileSize)
            {
                bytesTransferred = 0;
                return STATUS_END_OF_FILE;
            }

            FileStream fileStream = desc.FileStream;

            int readBytes;

            // A stream can exist but be write-only, having been opened by Write or Overwrite; that
            // stream is closed and reopened for reading.
            if (fileStream == null
                || !fileStream.CanRead)
            {
                bool lockTaken = false;
                try
                {
                    Monitor.TryEnter(desc, 60000, ref lockTaken);
                    if (!lockTaken)
                    {
                        bytesTransferred = 0;
                        return STATUS_ACCESS_DENIED;
                    }

                    fileStream = desc.FileStream;

                    if (fileStream != null
                        && !fileStream.CanRead)
                    {
                        fileStream.Close();
                        fileStream = null;
                    }

                    if (fileStream == null)
                    {
                        // ForReading receives the file cache and downloader, so the first read of
                        // content that is not cached can be slow.
                        fileStream = OpenNodeFileStream.ForReading(
                            desc.Path,
                            node, mDynamicFiles, mVirtualFiles,
                            mFileCache, mFileDownloader, mLocalFiles,
                            mRecordItemAccess, mShowNotification);

                        desc.UpdateStream(fileStream);

                        if (fileStream == null)
                        {
                            // No stream could be produced, so the read is reported as end of file
                            // rather than as an error.
                            bytesTransferred = 0;
                            return STATUS_END_OF_FILE;
                        }
                    }
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(desc);
                }
            }

            if (!fileStream.CanRead)
            {
                bytesTransferred = 0;
                return STATUS_ACCESS_DENIED;
            }

            // Splits the 64-bit offset into the two 32-bit halves of the overlapped structure;
            // offset 0x1_0000_0010 gives OffsetHigh 1 and OffsetLow 0x10.
            NativeOverlapped overlapped = new NativeOverlapped();
            overlapped.OffsetLow = unchecked((int)offset);
            overlapped.OffsetHigh = unchecked((int)(offset >> 32));

            // A failed ReadFile returns the NTSTATUS mapped from the Win32 error together with any
            // partial byte count.
            if (!ReadFile(fileStream.SafeFileHandle, buffer, unchecked((int)length),
                out readBytes, new IntPtr(&overlapped)))
            {
                int lastError = Marshal.GetLastWin32Error();
                bytesTransferred = (uint)readBytes;
                return FileSystemBase.NtStatusFromWin32((uint)lastError);
            }

            bytesTransferred = (uint)readBytes;
            return STATUS_SUCCESS;
        }

        /// <summary>
        /// Writes at the given offset through a writable backing stream opened lazily under the
        /// descriptor lock. It handles append mode and constrained I/O, and it grows the node's
        /// recorded size when the write extends past the end.
        /// </summary>
        public override unsafe Int32 Write(
            Object fileNodeObj,
            Object fileDescObj,
            IntPtr buffer,
            UInt64 offset,
            UInt32 length,
            bool writeToEndOfFile,
            bool constrainedIo,
            out UInt32 bytesTransferred,
            out FileInfo fileInfo)
        {
            Node fileNode = (Node)fileNodeObj;
            FileDescriptor desc = (FileDescriptor)fileDescObj;

            FileStream fileStream = desc.FileStream;

            if (fileStream == null
                || !fileStream.CanWrite)
            {
                bool lockTaken = false;
                try
                {
                    Monitor.TryEnter(desc, 60000, ref lockTaken);
                    if (!lockTaken)
                    {
                        bytesTransferred = 0;
                        fileInfo = default(FileInfo);
                        return STATUS_ACCESS_DENIED;
                    }

                    fileStream = desc.FileStream;

                    // A read-only stream, for example from an earlier Read, is closed and replaced
                    // by a stream opened for writing.
                    if (fileStream != null
                        && !fileStream.CanWrite)
                    {
                        fileStream.Close();
                        fileStream = null;
                    }

                    if (fileStream == null)
                    {
                        fileStream = OpenNodeFileStream.ForWriting(
                            desc.Path, fileNode, mVirtualFiles,
                            mFileCache, mFileDownloader, mLocalFiles,
                            mRecordItemAccess, mWkInfo, mWorkspaceContent,
                            mSolveWorkingBranch, mLockItem,
                            mChangesTreeOperations, mWorkspaceLockPid,
                            desc.ProcessId, mWkTree, mWkChangesTree, mShowNotification);

                        desc.UpdateStream(fileStream);

                        if (fileStream == null)
                        {
                            bytesTransferred = 0;
                            fileInfo = default(FileInfo);
                            return STATUS_ACCESS_DENIED;
                        }
                    }
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(desc);
                }
            }

            if (!fileStream.CanWrite)
            {
                bytesTransferred = 0;
                fileInfo = default(FileInfo);
                return STATUS_ACCESS_DENIED;
            }

            // Append mode replaces the offset with the node's current size.
            if (writeToEndOfFile)
                offset = fileNode.GetFileInfo().FileSize;

            ulong resultingFileSize = fileNode.GetFileInfo().FileSize;

            // Constrained I/O may not extend the file. With size 100, a write of 20 bytes at
            // offset 90 is clipped to 10 bytes, and one at offset 100 writes nothing yet returns
            // success.
            if (constrainedIo)
            {
                if (offset >= resultingFileSize)
                {
                    bytesTransferred = 0;
                    fileInfo = default(FileInfo);
                    return STATUS_SUCCESS;
                }

                if (offset + length > resultingFileSize)
                    length = unchecked((uint)(resultingFileSize - offset));
            }

            NativeOverlapped overlapped = new NativeOverlapped();
            overlapped.OffsetLow = unchecked((int)offset);
            overlapped.OffsetHigh = unchecked((int)(offset >> 32));
            IntPtr overlappedPtr = new IntPtr(&overlapped);

            int writtenBytes;

            if (!WriteFile(
                    fileStream.SafeFileHandle, buffer, unchecked((int)length),
                    out writtenBytes, overlappedPtr))
            {
                int lastError = Marshal.GetLastWin32Error();

                // A full disk additionally raises an out-of-space notification for the path before
                // the error status is returned.
                if (lastError == ERROR_DISK_FULL)
                    mShowNotification.ShowOutOfSpaceNotification(
                        mWkInfo, desc.Path);

                bytesTransferred = (uint)writtenBytes;
                fileInfo = FromNode(fileNode);

                return FileSystemBase.NtStatusFromWin32((uint)lastError);
            }

            bytesTransferred = (uint)writtenBytes;

            // The recorded size grows only when the write ends past it; writing 20 bytes at offset
            // 90 of a 100-byte file sets the size to 110.
            if (offset + bytesTransferred > resultingFileSize)
                fileNode.UpdateSize((long)(offset + bytesTransferred));

            fileInfo = FromNode(fileNode);
            mWorkspaceContent.IncreaseVersion();

            return STATUS_SUCCESS;
        }

        /// <summary>
        /// A null node returns success at once. Otherwise Flush(true) pushes buffered data to disk,
        /// and the current node info is returned.
        /// </summary>
        public override Int32 Flush(
            Object fileNodeObj,
            Object fileDescObj,
            out FileInfo fileInfo)
        {
            FileDescriptor desc = (FileDescriptor)fileDescObj;
            Node node = (Node)fileNodeObj;

            if (node == null)
            {
                fileInfo = default(FileInfo);
                return STATUS_SUCCESS;
            }

            // NOTE: it seems that when creating a file with a stream (i.e. gluon ws folder within xlink)
            // the first flush gets called before any write operation
            // So stream is null.
            FileStream stream = desc.FileStream;
            if (stream != null)
                stream.Flush(true);

            fileInfo = FromNode(node);
            return STATUS_SUCCESS;
        }

        /// <summary>
        /// Reports the node's stored info; a null node context is refused with
        /// STATUS_INVALID_DEVICE_REQUEST.
        /// </summary>
        public override Int32 GetFileInfo(
            Object fileNodeObj,
            Object fileDescObj,
            out FileInfo fileInfo)
        {
            Node node = (Node)fileNodeObj;
            if (node == null)
            {
                fileInfo = default(FileInfo);
                return STATUS_INVALID_DEVICE_REQUEST;
            }

            fileInfo = FromNode(node);
            return STATUS_SUCCESS;
        }

        /// <summary>
        /// Every time equal to 0xFFFFFFFFFFFFFFFF is passed to the node as 0, while the attribute
        /// value is forwarded unchanged.
        /// </summary>
        public override Int32 SetBasicInfo(
            Object fileNodeObj,
            Object fileDescObj,
            UInt32 fileAttributes,
            UInt64 creationTime,
            UInt64 lastAccessTime,
            UInt64 lastWriteTime,
            UInt64 changeTime,
            out FileInfo fileInfo)
        {
            Node node = (Node)fileNodeObj;

            node.SetBasicInfo(
                fileAttributes,
                creationTime == unchecked(0xffffffffffffffff) ?
                    0 : creationTime,
                lastAccessTime == unchecked(0xffffffffffffffff) ?
                    0 : lastAccessTime,
                lastWriteTime == unchecked(0xffffffffffffffff) ?
                    0 : lastWriteTime,
                changeTime == unchecked(0xffffffffffffffff) ?
                    0 : changeTime);

            fileInfo = FromNode(node);
            return STATUS_SUCCESS;
        }

        /// <summary>
        /// Handles both allocation-size and end-of-file changes. Unchanged values return early
        /// except on virtual nodes, which always go through the resize path.
        /// </summary>
        public override Int32 SetFileSize(
            Object fileNodeObj,
            Object fileDescObj,
            UInt64 newSize,
            bool setAllocationSize,
            out FileInfo fileInfo)
        {
            Node node = (Node)fileNodeObj;
            FileDescriptor desc = (FileDescriptor)fileDescObj;

            bool isVirtual = mVirtualFiles.Contains(node.GetNodeId());

            Node.FileInfo initialInfo = node.GetFileInfo();
            long initialAllocation = (long)initialInfo.AllocationSize;
            long initialSize = (long)initialInfo.FileSize;

            if (setAllocationSize)
            {
                long allocationSize = (long)newSize;
                if (!isVirtual && allocationSize == initialAllocation)
                {
                    fileInfo = FromNode(node);
                    return STATUS_SUCCESS;
                }

                // The size stays unchanged unless the new allocation is smaller. With size 5000
                // and a requested allocation of 4096, the stream is cut to 4096 and both values
                // become 4096.
                long resultingSize = initialSize;

                // actually set end of file to the size, if allocation is lower than size (desktop does this for instance, downloaded .partial files in chrome)
                if (allocationSize < initialSize)
                {
                    resultingSize = allocationSize;

                    if (!ResizeDescriptorFileStream(node, desc, resultingSize))
                    {
                        fileInfo = default(FileInfo);
                        return STATUS_ACCESS_DENIED; // internal stream silently failed
                    }
                }

                node.UpdateSizeAndAllocationSize(resultingSize, allocationSize);
                mWorkspaceContent.IncreaseVersion();

                fileInfo = FromNode(node);
                return STATUS_SUCCESS;
            }
            else
            {
                long size = (long)newSize;

                if (!isVirtual && size == initialSize)
                {
                    fileInfo = FromNode(node);
                    return STATUS_SUCCESS;
                }

                // Changing the end of file always resizes the backing stream first, so the node's
                // size is never updated when the stream could not follow.
                if (!ResizeDescriptorFileStream(node, desc, size))
                {
                    fileInfo = default(FileInfo);
                    return STATUS_ACCESS_DENIED; // internal stream silently failed
                }

                node.UpdateSize(size);
                mWorkspaceContent.IncreaseVersion();

                fileInfo = FromNode(node);
                return STATUS_SUCCESS;
            }
        }

        /// <summary>
        /// Sets the backing stream's length, opening a writable stream under the descriptor lock
        /// when none exists or the node is controlled-and-read-only. A new length of 0 uses
        /// ForReset, while other lengths use ForWriting, which gets the cache and downloader.
        /// </summary>
        private bool ResizeDescriptorFileStream(Node node, FileDescriptor fileDesc, long newLength)
        {
            FileStream fileStream = fileDesc.FileStream;
            if (fileStream == null
                || Node.IsControlledAndReadOnly(node.ControlledInfo))
            {

                bool lockTaken = false;
                try
                {
                    Monitor.TryEnter(fileDesc, 60000, ref lockTaken);
                    // A 60 s lock timeout gives false, which callers report as access denied.
                    if (!lockTaken) return false; // cannot set file size, not pass

                    fileStream = fileDesc.FileStream;

                    if (fileStream != null
                        && Node.IsControlledAndReadOnly(node.ControlledInfo))
                    {
                        fileStream.Close();
                        fileStream = null;
                    }

                    if (fileStream == null)
                    {
                        fileStream = newLength == 0 ?
                            OpenNodeFileStream.ForReset(
                                fileDesc.Path, node,
                                mVirtualFiles, mLocalFiles,
                                mWkInfo, mWorkspaceContent,
                                mSolveWorkingBranch, mLockItem,
                                mChangesTreeOperations,
                                mWorkspaceLockPid, fileDesc.ProcessId,
                                mWkTree, mWkChangesTree, mShowNotification) :
                            OpenNodeFileStream.ForWriting(
                                fileDesc.Path, node, mVirtualFiles,
                                mFileCache, mFileDownloader, mLocalFiles, mRecordItemAccess,
                                mWkInfo, mWorkspaceContent,
                                mSolveWorkingBranch, mLockItem,
                                mChangesTreeOperations,
                                mWorkspaceLockPid, fileDesc.ProcessId,
                                mWkTree, mWkChangesTree, mShowNotification);

                        // Unlike Overwrite, a failed open returns false before touching the
                        // descriptor, so its existing stream reference is kept.
                        if (fileStream == null) return false;

                        fileDesc.UpdateStream(fileStream);
                    }
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(fileDesc);
                }
            }

            if (!fileStream.CanWrite) return false;

            fileStream.SetLength(newLength);
            return true;
        }

        /// <summary>
        /// Final check before a delete is committed, using the id of the process that opened the
        /// handle, which is taken from the descriptor. Directories return the check's own status;
        /// files map failure to an internal error.
        /// </summary>
        public override Int32 CanDelete(
            Object fileNodeObj,
            Object fileDescObj,
            String fileName)
        {
            Node node = (Node)fileNodeObj;
            int operationProcessId = ((FileDescriptor)fileDescObj).ProcessId;

            if (node.IsDirectory())
            {
                int statusCode;
                CheckCanDeleteDir(node, fileName,
                    mWorkspaceContent, mLocalFiles, mWkInfo.Name, mSolveWorkingBranch, mChangesTreeOperations,
                    mXlinksPendingToDelete, mWorkspaceLockPid, operationProcessId, mShowNotification, out statusCode);
                return statusCode;
            }

            if (CheckCanDeleteFile(node, fileName,
                    mWorkspaceContent, mLocalFiles, mWkInfo,
                    mSolveWorkingBranch, mSaveControlledContentAsPrivate,
                    mChangesTreeOperations, mLastCreatedFiles,
                    mXlinksPendingToDelete, mWorkspaceLockPid,
                    operationProcessId, mWkTree, mWkChangesTree, mShowNotification))
            {
                return STATUS_SUCCESS;
            }

            return STATUS_INTERNAL_ERROR;
        }

        /// <summary>
        /// Moves or renames a tree node under the workspace write lock. Virtual or open dynamic
        /// files are refused with a user notification. An existing target is replaced only when
        /// replaceIfExists is set.
        /// </summary>
        public override Int32 Rename(
          Object fileNodeObj,
          Object fileDescObj,
          String fileName,
          String newFileName,
          bool replaceIfExists)
        {
            Node root = GetRoot();

            ReadOnlySpan<char> parentPath = GetParentWinFspPath.Get(fileName);
            Node parentNode = WalkTree.Find(root, parentPath);

            if (parentNode == null)
                return STATUS_OBJECT_NAME_NOT_FOUND;

            // The source is looked up by its parent's child list rather than from fileNameObj, so
            // a stale node object cannot be moved.
            Node nodeToMove = parentNode.GetChildByName(
                GetNameFromWinFspPath.Get(fileName));

            if (nodeToMove == null)
                return STATUS_OBJECT_NAME_NOT_FOUND;

            if (mVirtualFiles.Contains(nodeToMove.GetNodeId())
                || mDynamicFiles.IsFileOpen(nodeToMove.GetNodeId()))
            {
                mShowNotification.ShowError(
                        Localization.Get().GetString(
                            Localization.Name.CantMoveItemNotificationTitle),
                        Localization.Get().GetString(
                            Localization.Name.CantMoveItemIsVirtualFileNotificationMessage,
                            nodeToMove.Name));

                return STATUS_ACCESS_DENIED;
            }

            ReadOnlySpan<char> newParentPath = GetParentWinFspPath.Get(newFileName);

            // When the parent paths match exactly, as ordinal characters, the parent node is
            // reused; a parent path that differs only in case is looked up again.
            Node newParentNode = parentPath.SequenceEqual(newParentPath) ? 
                parentNode : WalkTree.Find(root, newParentPath);

            if (newParentNode == null)
                return STATUS_OBJECT_NAME_NOT_FOUND;

            ReadOnlySpan<char> newName = GetNameFromWinFspPath.Get(newFileName);

            Node newExistingNode = newParentNode.GetChildByName(newName);

            // on case insensitive filesystems, the child node can be returned from a lower-case first
            // upper-case second (or whichever) request for that child, for a parent that has just added it
            // So if the item is found by the search, but we are just changing upper and lower case, we
            // will not treat found node as an existing file we are replacing, because that is how renaming works
            if (nodeToMove == newExistingNode &&
                parentNode == newParentNode &&
                !newName.SequenceEqual(nodeToMove.Name) &&
                newName.Equals(nodeToMove.Name, StringComparison.OrdinalIgnoreCase))
            {
                newExistingNode = null;
            }

            if (newExistingNode != null
                && !replaceIfExists)
                return STATUS_OBJECT_NAME_COLLISION;

            // On timeout this returns before the try, so neither the lock release nor the version
            // bump in the finally runs.
            if (!mWorkspaceContent.ReaderWriterLock.TryEnterWriteLock(60000))
                return STATUS_INTERNAL_ERROR;

            try
            {
                if (newExistingNode != null)
                {
                    if (ApplyNodeOperation.TryRenameWithOverride(
                            root, nodeToMove, newExistingNode,
                            parentNode, newParentNode,
                            fileName, newFileName, newName,
                            mLocalFiles, mWkInfo,
                            mSolveWorkingBranch, mLockItem, mUnlockItem,
                            mSaveControlledContentAsPrivate,
                            mChangesTreeOperations,
                            mSpecialEditCandidates, mLastCreatedFiles,
                            mWorkspaceLockPid,
                            ((FileDescriptor)fileDescObj).ProcessId,
                            mWkTree, mWkChangesTree,
                            null, // undo search for moved object
                            mWkChangesTree.GetLocalItemIdSequencer(),
                            mShowNotification))
                    {
                        return STATUS_SUCCESS;
                    }

                    return STATUS_INTERNAL_ERROR;
                }

                if (ApplyNodeOperation.TryRename(
                        root, nodeToMove,
                        parentNode, newParentNode,
                        fileName, newFileName,
                        mLocalFiles, mWkInfo,
                        mSolveWorkingBranch, mLockItem,
                        mSaveControlledContentAsPrivate,
                        mChangesTreeOperations,
                        mSpecialEditCandidates, mWorkspaceLockPid,
                        ((FileDescriptor)fileDescObj).ProcessId,
                        mWkTree, mWkChangesTree,
                        null, // undo search for moved object
                        mWkChangesTree.GetLocalItemIdSequencer(),
                        mShowNotification))
                {
                    return STATUS_SUCCESS;
                }

                return STATUS_INTERNAL_ERROR;
            }
            finally
            {
                // The lock is released and the version bumped whether the rename succeeded or
                // failed.
                mWorkspaceContent.ReaderWriterLock.ExitWriteLock();
                mWorkspaceContent.IncreaseVersion();
            }
        }

        /// <summary>
        /// Every node reports the same fixed descriptor; nothing is stored per file.
        /// </summary>
        public override Int32 GetSecurity(
            Object fileNodeObj,
            Object fileDescObj,
            ref Byte[] securityDescriptor)
        {
            securityDescriptor = mDefaultSecurityDescriptor;
            return STATUS_SUCCESS;
        }

        /// <summary>
        /// Security changes are accepted and ignored.
        /// </summary>
        public override Int32 SetSecurity(
            Object FileNode,
            Object FileDesc,
            AccessControlSections Sections,
            Byte[] SecurityDescriptor)
        {
            return STATUS_SUCCESS;
        }

        /// <summary>
        /// Lists a directory into the WinFsp buffer. A null marker starts a new listing with "."
        /// and "..". A non-null marker resumes after the named child, which lets the host page
        /// through large directories by calling again when the buffer fills.
        /// </summary>
        public override Int32 ReadDirectory(
            Object fileNodeObj,
            Object fileDescObj,
            String pattern,
            String marker,
            IntPtr buffer,
            UInt32 length,
            out UInt32 bytesTransferred)
        {
            FileDescriptor desc = (FileDescriptor)fileDescObj;

            bytesTransferred = 0;
            Node node = (Node)fileNodeObj;
            if (node == null || !node.IsDirectory())
                return STATUS_INVALID_DEVICE_REQUEST;

            if (marker == null)
            {
                // "." and ".." both carry the listed directory's own file info.
                DirInfo dotDirInfo = new DirInfo();
                dotDirInfo.FileInfo = FromNode(node);
                dotDirInfo.SetFileNameBuf(".");
                Api.FspFileSystemAddDirInfo(
                    ref dotDirInfo, buffer, length, out bytesTransferred);

                dotDirInfo.SetFileNameBuf("..");
                Api.FspFileSystemAddDirInfo(
                    ref dotDirInfo, buffer, length, out bytesTransferred);
            }

            bool lockTaken = false;
            try
            {
                // Important: when we patch Fsp.FileSystem, make sure that marker is still valid
                node.AcquireLockForGetChildrenUnsafe(60000, ref lockTaken);

                if (!lockTaken)
                    return STATUS_INTERNAL_ERROR;

                List<Node> children = node.GetChildrenUnsafe();
                if (children == null)
                {
                    Api.FspFileSystemEndDirInfo(buffer, length, out bytesTransferred);
                    return STATUS_SUCCESS;
                }

                // Resumes right after the marker: with children [a, b, c] and marker "b", listing
                // continues at index 2 with "c".
                int startIndex = marker == null ?
                    0 :
                    Node.GetExistingChildIndex(children, marker) + 1;

                for (int i = startIndex; i < children.Count; ++i)
                {
                    Node childNode = children[i];
                    IVirtualFile virtualFile;
                    if (mVirtualFiles.TryGetFile(childNode.GetNodeId(), out virtualFile))
                    {
                        // Virtual files can hide themselves from listings. Listed ones are set up
                        // with ReadAttributes first, so the info added below is current.
                        if (!virtualFile.ShouldGetListed())
                            continue;

                        virtualFile.TrySetup(FileSystemRights.ReadAttributes);
                    }

                    DirInfo dirInfo = new DirInfo();
                    dirInfo.FileInfo = FromNode(childNode);
                    dirInfo.SetFileNameBuf(childNode.Name);
                    // A full buffer ends the call with success and no end marker; WinFsp then
                    // calls back with the last name as marker.
                    if (!Api.FspFileSystemAddDirInfo(
                            ref dirInfo, buffer, length, out bytesTransferred))
                    {
                        return STATUS_SUCCESS;
                    }
                }
            }
            finally
            {
                node.ReleaseLockForGetChildrenUnsafe(ref lockTaken);
            }

            // Reached only after every child was added, so the end marker tells WinFsp the listing
            // is complete.
            Api.FspFileSystemEndDirInfo(buffer, length, out bytesTransferred);
            return STATUS_SUCCESS;
        }

        public override Int32 GetStreamInfo(
            Object FileNode,
            Object FileDesc,
            IntPtr Buffer,
            UInt32 Length,
            out UInt32 BytesTransferred)
        {
            return base.GetStreamInfo(FileNode, FileDesc, Buffer, Length, out BytesTransferred);
        }

        /// <summary>
        /// Reports no named streams for any file.
        /// </summary>
        public override Boolean GetStreamEntry(
            Object FileNode,
            Object FileDesc,
            ref Object Context,
            out String StreamName,
            out UInt64 StreamSize,
            out UInt64 StreamAllocationSize)
        {
            StreamName = null;
            StreamSize = 0;
            StreamAllocationSize = 0;
            return false;
        }

        /// <summary>
        /// Looks up one name in a directory for WinFsp. The stored name is returned so callers see
        /// its real casing, with dynamic files as a fallback and the requested name echoed back
        /// when nothing matches.
        /// </summary>
        public override Int32 GetDirInfoByName(
            Object parentNodeObj,
            Object parentDescObj,
            String fileName,
            out String normalizedName,
            out FileInfo fileInfo)
        {
            Node parentNode = (Node)parentNodeObj;

            Node childNode = parentNode.GetChildByName(fileName);

            if (childNode != null)
            {
                normalizedName = childNode.Name;
                fileInfo = FromNode(childNode);
                return STATUS_SUCCESS;
            }

            if (mDynamicFiles.TryGetNodeForDirInfo(
                    parentNode, fileName, mVirtualFiles, mFileCache, out childNode))
            {
                normalizedName = childNode.Name;
                fileInfo = FromNode(childNode);
                return STATUS_SUCCESS;
            }

            normalizedName = fileName;
            fileInfo = default(FileInfo);
            return STATUS_OBJECT_NAME_NOT_FOUND;
        }

        /// <summary>
        /// Resolves symlinks in a path, possibly across mounted instances, through SolveSymlinks.
        /// The resolved name is returned as reparse data in the caller's buffer, whose capacity is
        /// read from pSize and whose used length is written back there.
        /// </summary>
        public override Int32 ResolveReparsePoints(
            String fileName,
            UInt32 reparsePointIndex,
            bool resolveLastPathComponent,
            out IoStatusBlock ioStatus,
            IntPtr buffer,
            IntPtr pSize)
        {
            string resolvedName;

            if (!SolveSymlinks.TrySolve(
                    mWkInfo.ClientPath, fileName,
                    (int)reparsePointIndex,
                    resolveLastPathComponent,
                    mFindFileSystem, out resolvedName))
            {
                // On failure the reported size is zeroed and the path is treated as not found.
                Marshal.WriteInt64(pSize, 0);
                ioStatus.Status = 0;
                ioStatus.Information = IntPtr.Zero;
                return STATUS_OBJECT_PATH_NOT_FOUND;
            }

            ioStatus.Status = STATUS_REPARSE;
            ioStatus.Information = new IntPtr(0xA000000CL);

            byte[] reparseData = ReparseDataBuffer.BuildAsWinFspSolverResult(resolvedName);

            Int64 size = Marshal.ReadInt64(pSize);
            // Data larger than the caller's capacity is not copied, and pSize keeps the capacity
            // the caller passed.
            if (reparseData.Length > size)
                return STATUS_REPARSE_POINT_NOT_RESOLVED;

            Marshal.Copy(reparseData, 0, buffer, reparseData.Length);
            Marshal.WriteInt64(pSize, reparseData.Length);

            return STATUS_REPARSE;
        }

        /// <summary>
        /// Turns a possibly relative path into an absolute one with GetFullPath, so
        /// "C:\wk\dir\..\lib" becomes "C:\wk\lib", then removes a final separator through
        /// PathHelper.RemoveLastSlash.
        /// </summary>
        static string CanonizePath(string path)
        {
            path = Path.GetFullPath(path);
            path = Codice.Client.Common.PathHelper.RemoveLastSlash(
                path, Path.DirectorySeparatorChar);
            return path;
        }

        public override Int32 GetReparsePoint(
            Object fileNode,
            Object fileDescObj,
            String fileName,
            ref Byte[] reparseData)
        {
            return GetReparsePointFromNode(
                fileName, (Node)fileNode, ref reparseData);
        }

        /// <summary>
        /// Turns an empty file, an empty directory or an existing reparse point into a symlink
        /// whose target is stored as the node's content. Relative targets are accepted only on
        /// directories and are marked with SYMBOLIC_LINK_ATTRIBUTE.
        /// </summary>
        public override Int32 SetReparsePoint(
            Object fileNode,
            Object fileDescObj,
            String fileName,
            Byte[] reparseData)
        {
            Node node = (Node)fileNode;
            Node.FileInfo info = node.GetFileInfo();

            bool isDir = node.IsDirectory();

            if (isDir && node.GetChildrenCount() > 0)
                return STATUS_INVALID_DEVICE_REQUEST;

            // A regular file with content cannot become a link, because its content would be
            // overwritten by the target text.
            if (!isDir && !node.IsReparsePoint() && info.FileSize != 0)
                return STATUS_INVALID_DEVICE_REQUEST;

            string targetPath;
            bool isRelativeSymlink;

            if (!ReparseDataBuffer.TryGetSubstituteNameFromReparseData(
                    reparseData, out targetPath, out isRelativeSymlink))
                return STATUS_INVALID_DEVICE_REQUEST;

            // A directory has no backing local file, so an empty one is created to hold the target
            // text written below.
            if (!node.IsReparsePoint() && node.IsDirectory())
            {
                using (File.Create(
                        mLocalFiles.GetPathForFile(node.GetNodeId())))
                {
                }
            }

            if (isRelativeSymlink && !node.IsDirectory())
                return STATUS_NOT_A_DIRECTORY;

            uint resultingAttrib = info.FileAttributes | (uint)FileAttributes.ReparsePoint;
            if (isRelativeSymlink)
            {
                // This internal bit makes FromNode and GetReparsePointFromNode report the link
                // with the junction tag rather than the symlink tag.
                resultingAttrib |= SYMBOLIC_LINK_ATTRIBUTE;
            }

            if (info.FileAttributes != resultingAttrib)
                node.UpdateFileAttributes(resultingAttrib);

            FileDescriptor desc = (FileDescriptor)fileDescObj;
            SetSymlinkTargetPath(desc, node, targetPath);
            
            return STATUS_SUCCESS;
        }

        /// <summary>
        /// Removes the link flags from a node. The data passed in must carry the header for the
        /// node's own tag. A directory's backing file is deleted, while a file keeps its node with
        /// emptied content.
        /// </summary>
        public override Int32 DeleteReparsePoint(
            Object fileNode,
            Object fileDescObj,
            String fileName,
            Byte[] reparseData)
        {
            Node node = (Node)fileNode;
            Node.FileInfo info = node.GetFileInfo();

            if (!node.IsReparsePoint())
                return STATUS_INVALID_DEVICE_REQUEST;

            // We only allow setting or deleting the reparse point if you pass the same exact one
            // If we don't do this the file system could appear as symlink and we can't get the symlink info
            // Even if some of this operations are seemingly pointless, they are required in order to have symlink working
            // Note that setreparsepoint/deletereparsepoint have different behavior with/to the OS
            // Even if we call deletereparsepoint and setreparsepoint we should have directories symlink showing as symlink (deletereparsepoint removes the reparse but we remove the flagged file)
            // We cannot omit any of these calls since the expected behavior is a bit different in each platform
            // For NTFS the reparse point is removed AND the underlying file is changed to non-tagged (ie its attributes are changed)

            uint reparseTag = node.IsJunctionMountPoint() ?
                (uint)ReparseTag.Junction : (uint)ReparseTag.Symlink;

            if (!ReparseDataBuffer.HasHeader(reparseData, reparseTag))
                return STATUS_INVALID_DEVICE_REQUEST;

            // Clears both the reparse-point attribute and the internal link bit, so FromNode
            // reports an ordinary item from now on.
            uint resultingAttrib = info.FileAttributes
                & ~((uint)FileAttributes.ReparsePoint | SYMBOLIC_LINK_ATTRIBUTE);

            node.UpdateFileAttributes(resultingAttrib);

            if (node.IsDirectory())
            {
                mLocalFiles.Delete(node.GetNodeId());
                mWorkspaceContent.IncreaseVersion();
                return STATUS_SUCCESS;
            }

            FileDescriptor desc = (FileDescriptor)fileDescObj;
            TruncateSymlinkTargetPath(desc, node);

            return STATUS_SUCCESS;
        }

        /// <summary>
        /// Rebuilds reparse data from the stored target. Nodes with SYMBOLIC_LINK_ATTRIBUTE get
        /// junction data and others get symlink data, matching the tag that FromNode reports.
        /// </summary>
        int GetReparsePointFromNode(string fileName,
            Node node, ref byte[] reparseData)
        {
            if (!node.IsReparsePoint())
                return STATUS_NOT_A_REPARSE_POINT;

            string targetPath;
            if (!TryGetSymlinkTargetPathFromNode(
                    fileName, node, out targetPath))
                return STATUS_IO_REPARSE_DATA_INVALID;

            if ((node.GetFileInfo().FileAttributes & SYMBOLIC_LINK_ATTRIBUTE) != 0)
            {
                reparseData = ReparseDataBuffer.BuildForJunction(targetPath);
                return STATUS_SUCCESS;
            }

            reparseData = ReparseDataBuffer.BuildForSymlink(targetPath);
            
            return STATUS_SUCCESS;
        }

        /// <summary>
        /// Reads the whole node content as text through a stream opened with the cache and
        /// downloader, so content that is not yet cached is fetched first. The text is then
        /// converted from the stored form to a Windows path.
        /// </summary>
        bool TryGetSymlinkTargetPathFromNode(
            string fileName, Node node, out string targetPath)
        {
            FileStream stream = OpenNodeFileStream.ForReadingTreeNode(fileName, node,
                mFileCache, mFileDownloader, mLocalFiles, mRecordItemAccess, mShowNotification);

            if (stream == null)
            {
                targetPath = null;
                return false;
            }

            using (stream)
            {
                using (var reader = new StreamReader(stream))
                {
                    targetPath = reader.ReadToEnd();
                }
            }

            targetPath = ConvertToWindowsPath.FromCmPath(targetPath);
            return true;
        }

        /// <summary>
        /// Decides whether a symlink's target is a directory. The target is made absolute relative
        /// to the link's folder. It is checked in the owning mounted instance when IFindFileSystem
        /// finds one, and on the real disk otherwise.
        /// </summary>
        bool IsDirectorySymlink(
            string wkPath, string fileName, Node node)
        {
            string targetPath;
            if (!TryGetSymlinkTargetPathFromNode(fileName, node, out targetPath))
                return false;

            string symlinkFolder = Path.GetDirectoryName(wkPath + fileName);

            // We wan't to either point inside the same filesystem, or outside of it.
            // We don't care about "between nested/other filesystems" target path.
            // Since we cannot see those and there is no way to sync them in case of symlinks being untracked.

            targetPath = CanonizePath(Path.Combine(symlinkFolder, targetPath));

            string relativePath;
            PlasticFileSystem targetPathFileSystem;

            if (!mFindFileSystem.TryFromPath(
                    targetPath,
                    out targetPathFileSystem, out relativePath))
                return Directory.Exists(targetPath);

            Node targetNode = WalkTree.Find(targetPathFileSystem.GetRoot(), relativePath);
            return targetNode != null && targetNode.IsDirectory();
        }

        /// <summary>
        /// Stores a link target as the node's content: converted to the stored path form,
        /// truncated, then written as UTF-16. The recorded size is two bytes per character, so a
        /// target "lib" records 6.
        /// </summary>
        void SetSymlinkTargetPath(
            FileDescriptor fileDesc, Node node, string targetPath)
        {
            targetPath = ConvertToCmPath.FromWindows(targetPath);

            FileStream fs = OpenNodeFileStream.ForWritingSymlink(
                fileDesc.Path, node, mFileCache, mFileDownloader,
                mLocalFiles, mRecordItemAccess, mWkInfo, mWorkspaceContent,
                mSolveWorkingBranch, mLockItem, mChangesTreeOperations,
                mWorkspaceLockPid, fileDesc.ProcessId,
                mWkTree, mWkChangesTree, mShowNotification);

            using (fs)
            {
                fs.SetLength(0);

                using (StreamWriter sw = new StreamWriter(fs,
                    System.Text.Encoding.Unicode))
                {
                    sw.Write(targetPath);
                }
            }

            node.UpdateSize(2 * targetPath.Length);
            mWorkspaceContent.IncreaseVersion();
        }

        /// <summary>
        /// Empties the stored target through a reset stream and records size 0, leaving the node
        /// itself in place.
        /// </summary>
        void TruncateSymlinkTargetPath(
            FileDescriptor fileDesc, Node node)
        {
            FileStream fs = OpenNodeFileStream.ForResetSymlink(
                fileDesc.Path, node,
                mLocalFiles, mWkInfo, mWorkspaceContent,
                mSolveWorkingBranch, mLockItem, mChangesTreeOperations,
                mWorkspaceLockPid, fileDesc.ProcessId,
                mWkTree, mWkChangesTree, mShowNotification);

            using (fs)
            {
                fs.SetLength(0);
            }

            node.UpdateSize(0);
            mWorkspaceContent.IncreaseVersion();
        }

        /// <summary>
        /// The tree is fetched from WorkspaceContent on every call rather than cached in this
        /// class.
        /// </summary>
        Node GetRoot()
        {
            return mWorkspaceContent.GetTree();
        }

        /// <summary>
        /// Only the Directory, ReparsePoint and Normal bits are derived. A directory symlink gives
        /// Directory|ReparsePoint, a plain file gives Normal, and a missing node gives -1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static int GetFileAttributesFromNode(Node node)
        {
            if (node == null)
                return -1;

            int result = node.IsDirectory() ? (int)FileAttributes.Directory : 0;

            if (node.IsReparsePoint())
                result |= (int)FileAttributes.ReparsePoint;

            if (result == 0)
                result = (int)FileAttributes.Normal;

            return result;
        }

        /// <summary>
        /// Converts node info for WinFsp, using the node id as the index number. The internal link
        /// bit is stripped before the attributes are handed out.
        /// </summary>
        static FileInfo FromNode(Node node)
        {
            Node.FileInfo info = node.GetFileInfo();

            var result = new FileInfo();
            result.IndexNumber = node.GetNodeId();
            result.AllocationSize = info.AllocationSize;
            result.ChangeTime = info.ChangeTime;
            result.CreationTime = info.CreationTime;
            result.FileAttributes = info.FileAttributes & ~SYMBOLIC_LINK_ATTRIBUTE; // not passing any custom attributes to Windows
            result.FileSize = info.FileSize;
            result.LastAccessTime = info.LastAccessTime;
            result.LastWriteTime = info.LastWriteTime;
            result.HardLinks = 0;

            if ((info.FileAttributes & (uint)FileAttributes.ReparsePoint) == 0)
                return result;

            // Links flagged with SYMBOLIC_LINK_ATTRIBUTE report the junction tag and the rest the
            // symlink tag. Allocation size is kept while FileSize is forced to 0.
            result.ReparseTag = ((info.FileAttributes & SYMBOLIC_LINK_ATTRIBUTE) != 0) ? (uint)ReparseTag.Junction : (uint)ReparseTag.Symlink;
            result.FileSize = 0;  // a reparse point should always have zero file size.
            return result;
        }

        static byte[] GetDefaultSecurityDescriptor()
        {
            // for simplicity, we will hard-code the most relevant data for securitydescriptor
            // since we never use windows security, it is of no relevance really
            // However, a fake descriptor needs to exist so the file is considered to have an owner
            // since this is not set by the filesystem driver anymore ( host.PersistentAcls = false; )
            // Otherwise the ownership flags too will be ignored
            // and the file will not be able to be moved, in windows explorer, for everyone, even administrator
            // "O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;FA;;;WD)" in its self-relative binary form,
            // written out because the SDDL conversion (RawSecurityDescriptor) is Windows-only.
            return new byte[]
            {
                0x01, 0x00, 0x04, 0x90, 0x14, 0x00, 0x00, 0x00, 0x24, 0x00, 0x00, 0x00, // header
                0x00, 0x00, 0x00, 0x00, 0x34, 0x00, 0x00, 0x00,
                0x01, 0x02, 0, 0, 0, 0, 0, 0x05, 0x20, 0, 0, 0, 0x20, 0x02, 0, 0,       // owner BA
                0x01, 0x02, 0, 0, 0, 0, 0, 0x05, 0x20, 0, 0, 0, 0x20, 0x02, 0, 0,       // group BA
                0x02, 0x00, 0x48, 0x00, 0x03, 0x00, 0x00, 0x00,                          // DACL, 3 ACEs
                0x00, 0x00, 0x14, 0x00, 0xFF, 0x01, 0x1F, 0x00,                          // allow FA SY
                0x01, 0x01, 0, 0, 0, 0, 0, 0x05, 0x12, 0, 0, 0,
                0x00, 0x00, 0x18, 0x00, 0xFF, 0x01, 0x1F, 0x00,                          // allow FA BA
                0x01, 0x02, 0, 0, 0, 0, 0, 0x05, 0x20, 0, 0, 0, 0x20, 0x02, 0, 0,
                0x00, 0x00, 0x14, 0x00, 0xFF, 0x01, 0x1F, 0x00,                          // allow FA WD
                0x01, 0x01, 0, 0, 0, 0, 0, 0x01, 0, 0, 0, 0,
            };
        }

        /// <summary>
        /// The root's stored name is empty, so its path is returned as given; otherwise the last
        /// component is replaced by the stored name.
        /// </summary>
        static string GetNormalizedPath(string filePath, string normalizedName)
        {
            if (normalizedName == "")
                return filePath;

            return CombineWinFspPath.Combine(
                GetParentWinFspPath.Get(filePath), normalizedName);
        }

        /// <summary>
        /// Controlled directories first go through CanDeleteControlledDir under the read lock,
        /// which can refuse the delete. After that, and for private directories, deletion is
        /// allowed only when the directory has no children.
        /// </summary>
        static bool CheckCanDeleteDir(
            Node node,
            String fileName,
            WorkspaceContent workspaceContent,
            WorkspaceLocalFiles localFiles,
            string wkName,
            ISolveWorkingBranch solveWorkingBranch,
            ChangesTreeOperations changesTreeOperations,
            XlinksPendingToDelete xlinksPendingToDelete,
            int workspaceLockPid,
            int operationProcessId,
            IShowNotification showNotification,
            out int statusCode)
        {
            Node.Controlled controlled = node.ControlledInfo;

            if (controlled != null)
            {
                if (!workspaceContent.ReaderWriterLock.TryEnterReadLock(60000))
                {
                    statusCode = STATUS_INTERNAL_ERROR;
                    return false;
                }

                try
                {
                    if (!ApplyNodeOperation.CanDeleteControlledDir(
                        workspaceContent.GetTree(),
                        node, fileName, localFiles, wkName,
                        solveWorkingBranch, changesTreeOperations,
                        xlinksPendingToDelete, workspaceLockPid, operationProcessId,
                        showNotification))
                    {
                        statusCode = STATUS_INTERNAL_ERROR;
                        return false;
                    }
                }
                finally
                {
                    workspaceContent.ReaderWriterLock.ExitReadLock();
                }
            }

            if (node.GetChildrenCount() > 0)
            {
                statusCode = STATUS_DIRECTORY_NOT_EMPTY;
                return false;
            }

            statusCode = STATUS_SUCCESS;
            return true;
        }

        /// <summary>
        /// Private files can always be deleted. For controlled files the decision is made by
        /// CanDeleteControlledFile while holding the write lock, not the read lock the directory
        /// check uses.
        /// </summary>
        static bool CheckCanDeleteFile(
            Node node,
            String fileName,
            WorkspaceContent workspaceContent,
            WorkspaceLocalFiles localFiles,
            WorkspaceInfo wkInfo,
            ISolveWorkingBranch solveWorkingBranch,
            SaveControlledContentAsPrivate saveControlledContentAsPrivate,
            ChangesTreeOperations changesTreeOperations,
            LastCreatedFiles lastCreatedFiles,
            XlinksPendingToDelete xlinksPendingToDelete,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IShowNotification showNotification)
        {
            if (!node.IsControlled())
                return true;

            if (!workspaceContent.ReaderWriterLock.TryEnterWriteLock(60000))
                return false;

            try
            {
                return ApplyNodeOperation.CanDeleteControlledFile(
                    workspaceContent.GetTree(), node, fileName,
                    localFiles, wkInfo,
                    solveWorkingBranch, saveControlledContentAsPrivate,
                    changesTreeOperations, lastCreatedFiles, xlinksPendingToDelete,
                    workspaceLockPid, operationProcessId, wkTree, wkChangesTree,
                    showNotification);
            }
            finally
            {
                workspaceContent.ReaderWriterLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Adds a private directory child under the workspace read lock, stamping it with local
        /// time. The version is bumped once the lock is taken, even though this path cannot fail
        /// after that.
        /// </summary>
        static bool TryCreateDirNode(
            ReadOnlySpan<char> name,
            Node parent,
            WorkspaceContent workspaceContent,
            out Node newDirNode)
        {
            if (!workspaceContent.ReaderWriterLock.TryEnterReadLock(60000))
            {
                newDirNode = null;
                return false;
            }

            try
            {
                newDirNode = parent.CreateChild(name);
                newDirNode.InitPrivate(DateTime.Now, FileAttributes.Directory);
                return true;
            }
            finally
            {
                workspaceContent.ReaderWriterLock.ExitReadLock();
                workspaceContent.IncreaseVersion();
            }
        }

        /// <summary>
        /// Creates a private file child. Under a controlled parent this happens under the write
        /// lock, followed by TryHandleReusedPathOnFileCreation, whose result is returned even
        /// though the child has already been added. Under a private parent only the read lock is
        /// taken.
        /// </summary>
        static bool TryCreateFileNode(
            string path,
            ReadOnlySpan<char> parentPath,
            ReadOnlySpan<char> name,
            Node parent,
            WorkspaceContent workspaceContent,
            WorkspaceLocalFiles localFiles,
            WorkspaceInfo wkInfo,
            ISolveWorkingBranch solveWorkingBranch,
            ILockItem lockItem,
            ISaveControlledContentAsPrivate saveControlledContentAsPrivate,
            ChangesTreeOperations changesTreeOperations,
            SpecialEditMovedCandidates lastControlledMoved,
            int workspaceLockPid,
            int operationProcessId,
            IVirtualFileLastEdit wkTree,
            IVirtualFileLastEdit wkChangesTree,
            IShowNotification showNotification,
            UInt64 allocationSize,
            out Node newFileNode)
        {
            if (parent.IsControlled())
            {
                if (!workspaceContent.ReaderWriterLock.TryEnterWriteLock(60000))
                {
                    newFileNode = null;
                    return false;
                }

                try
                {
                    newFileNode = parent.CreateChild(name);
                    newFileNode.InitPrivateWithAllocationSize(
                        DateTime.Now, FileAttributes.Normal, allocationSize);

                    return ApplyNodeOperation.TryHandleReusedPathOnFileCreation(
                        workspaceContent.GetTree(),
                        path, parentPath, name, parent, newFileNode,
                        localFiles, wkInfo,
                        solveWorkingBranch, lockItem,
                        saveControlledContentAsPrivate,
                        changesTreeOperations, lastControlledMoved,
                        workspaceLockPid, operationProcessId,
                        wkTree, wkChangesTree, showNotification);
                }
                finally
                {
                    workspaceContent.ReaderWriterLock.ExitWriteLock();
                    workspaceContent.IncreaseVersion();
                }
            }

            if (!workspaceContent.ReaderWriterLock.TryEnterReadLock(60000))
            {
                newFileNode = null;
                return false;
            }

            try
            {
                newFileNode = parent.CreateChild(name);
                newFileNode.InitPrivateWithAllocationSize(
                    DateTime.Now, FileAttributes.Normal, allocationSize);
                return true;
            }
            finally
            {
                workspaceContent.ReaderWriterLock.ExitReadLock();
                workspaceContent.IncreaseVersion();
            }
        }

        /// <summary>
        /// Per-open state handed back to WinFsp. Path and ProcessId are fixed at open, while the
        /// stream can be swapped. Read, Write, Overwrite and ResizeDescriptorFileStream replace it
        /// under Monitor on this object; Cleanup and Close read it without that lock.
        /// </summary>
        class FileDescriptor
        {
            internal readonly string Path;
            internal readonly int ProcessId;

            internal FileStream FileStream
            {
                get { return mStream; }
            }

            internal FileDescriptor(int processId, string path)
            {
                Path = path;
                ProcessId = processId;
            }

            internal static FileDescriptor BuildWithStream(
                int processId, string path, FileStream stream)
            {
                FileDescriptor result = new FileDescriptor(processId, path);
                result.mStream = stream;
                return result;
            }

            internal void UpdateStream(FileStream stream)
            {
                mStream = stream;
            }

            FileStream mStream;
        }

        readonly WorkspaceInfo mWkInfo;
        readonly WorkspaceContent mWorkspaceContent;
        readonly ChangesTreeOperations mChangesTreeOperations;
        readonly FileCache mFileCache;
        readonly FileCache.IFileDownloader mFileDownloader;
        readonly RecordItemAccess mRecordItemAccess;
        readonly PlasticAPI mPlasticApi;
        readonly WorkspaceLocalFiles mLocalFiles;
        readonly VirtualFiles mVirtualFiles;
        readonly PlasticWkTree mWkTree;
        readonly PlasticWkChangesTree mWkChangesTree;
        readonly PlasticSetSelectorProgress mSetSelectorProgress;
        readonly IFindFileSystem mFindFileSystem;
        readonly IShowNotification mShowNotification;
        readonly byte[] mDefaultSecurityDescriptor;
        readonly short mDownloadThreadsCount;
        readonly LastCreatedFiles mLastCreatedFiles;
        readonly int mUnityDebugPrintLevel;
        readonly SolveWorkingBranch mSolveWorkingBranch;
        readonly ILockItem mLockItem;
        readonly IUnlockItem mUnlockItem;
        readonly SaveControlledContentAsPrivate mSaveControlledContentAsPrivate;

        /// <summary>
        /// Assigned in Init and read from selector-change threads, hence volatile.
        /// </summary>
        private volatile NotifyEventsWinFsp mNotifyEventsWinFsp = null;
        private volatile MarkFilesAsDirty.IMarkFilesAsDirtyOperations mMarkFilesAsDirtyOperations = null;

        TransactionServer mTransactionServer;
        ServiceAPIBindings mBindings;
        CancellationTokenSource mBindingsToken;
        Thread mBindingsThread;
        CancellationTokenSource mPrefetchStrategyToken;
        /// <summary>
        /// Owned by this instance; DynamicFiles is set up in Mounted and emptied in Unmounted.
        /// </summary>
        readonly DynamicFiles mDynamicFiles = new DynamicFiles();
        readonly SpecialEditMovedCandidates mSpecialEditCandidates = new SpecialEditMovedCandidates();
        readonly XlinksPendingToDelete mXlinksPendingToDelete = new XlinksPendingToDelete();
        /// <summary>
        /// Process id of the lock file's creator, or 0 when there is none. Create sets it and
        /// Cleanup clears it on deletion.
        /// </summary>
        volatile int mWorkspaceLockPid = 0;

        /// <summary>
        /// Name reported to Windows as this volume's file system.
        /// </summary>
        const string FILE_SYSTEM_NAME = "NTFS";
        const string VOLUME_LABEL = "writable plasticdrive";
        const string UNITY_VIRTUAL_PATTERN = "UNITY_VIRTUAL";
        /// <summary>
        /// Compared with the Win32 error of a failed WriteFile to trigger the out-of-space
        /// notification.
        /// </summary>
        const int ERROR_DISK_FULL = 112;
        /// <summary>
        /// Internal attribute bit kept in node attributes. It marks links reported with the
        /// junction tag and is stripped by FromNode before reaching Windows.
        /// </summary>
        const uint SYMBOLIC_LINK_ATTRIBUTE = 0x00008000;

        /// <summary>
        /// Result of GetNodeStatus: Virtual for content not in the cache, Local for cached
        /// unmodified content, and Modified for private or checked-out nodes.
        /// </summary>
        internal enum FileStatus
        {
            Virtual = 0,
            Local = 1,
            Modified = 2
        }

        /// <summary>
        /// One file path with its status, as yielded by GetFileStatus.
        /// </summary>
        internal struct FileStatusEntry
        {
            public string Filename;
            public FileStatus Status;
        }

        /// <summary>
        /// Writes data to an I/O device.
        /// Use this function with caution.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool WriteFile(
            System.Runtime.InteropServices.SafeHandle hFile,
            IntPtr lpBuffer,
            Int32 NumberOfBytesToWrite,
            out Int32 lpNumberOfBytesWritten,
            IntPtr lpOverlapped);

        /// <summary>
        /// Declared with SetLastError so Read can fetch the failure code with
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        internal static extern bool ReadFile(
            System.Runtime.InteropServices.SafeHandle handle,
            IntPtr lpBuffer,
            Int32 numBytesToRead,
            out Int32 numBytesRead,
            IntPtr overlapped_MustBeZero);

        /// <summary>
        /// Shared logger for errors from the file-system callbacks.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("plasticfs");

        /// <summary>
        /// Adapts the transaction server's logger to ILog by mapping Debug, Information, Error and
        /// Warning to the matching calls; any other severity is dropped.
        /// </summary>
        class LogConverter : VcsTray.Vfs.AlnoVex.Logging.ILogger
        {
            private ILog m_Log;

            public LogConverter(ILog plasticLogger)
            {
                m_Log = plasticLogger;
            }

            public void Log(VcsTray.Vfs.AlnoVex.Logging.LogEntry entry)
            {
                if (entry.Severity == VcsTray.Vfs.AlnoVex.Logging.LoggingEventType.Debug)
                    m_Log.Debug(entry.Message);
                else if (entry.Severity == VcsTray.Vfs.AlnoVex.Logging.LoggingEventType.Information)
                    m_Log.Info(entry.Message);
                else if (entry.Severity == VcsTray.Vfs.AlnoVex.Logging.LoggingEventType.Error)
                    m_Log.Error(entry.Message);
                else if (entry.Severity == VcsTray.Vfs.AlnoVex.Logging.LoggingEventType.Warning)
                    m_Log.Warn(entry.Message);
            }
        }
    }
}
