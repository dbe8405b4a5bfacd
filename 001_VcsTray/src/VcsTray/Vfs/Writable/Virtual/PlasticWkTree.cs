/*
 * Presents the workspace tree file as a virtual file kept in step with the in-memory
 * WorkspaceContent. On setup, the current tree is serialized to a local backing file when
 * TreeState says memory holds changes or the file was never created. When a client changes the
 * file, ContentChanged marks it for reading, and CloseFile parses it back into WorkspaceContent
 * and hands the affected nodes to an optional dirty-marker. TreeState transitions happen under
 * mSyncLock. Whenever WorkspaceContent is also involved, its ReaderWriterLock is taken first and
 * mSyncLock second, which keeps a single lock order. Waits time out after LOCK_TIMEOUT.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Threading;

using Codice;
using Codice.CM.Common;
using Codice.CM.WorkspaceServer;
using Codice.Utils;
using Codice.Utils.Buffers;

using VcsTray.Vfs.Writable.Tree;
using WorkspaceContent = VcsTray.Vfs.Writable.Tree.WorkspaceContent;
using VcsTray.Vfs.Writable.WkTree;

namespace VcsTray.Vfs.Writable.Virtual
{
    internal class PlasticWkTree : IVirtualFile, IVirtualFileLastEdit
    {
        internal PlasticWkTree(
            Node node,
            WorkspaceInfo wkInfo,
            WorkspaceContent wkContent,
            WorkspaceLocalFiles localFiles,
            FlexibleBufferPool bufferPool)
        {
            mNode = node;
            mWorkspaceInfo = wkInfo;
            mWkContent = wkContent;
            mLocalFiles = localFiles;
            mBufferPool = bufferPool;

            mDeleteLocalFile = new DeleteLocalFile(localFiles);
        }

        bool IVirtualFile.ShouldGetListed()
        {
            return true;
        }

        /// <summary>
        /// The timestamp argument is not used; the call only records that memory changed. It throws
        /// if mSyncLock cannot be taken within LOCK_TIMEOUT.
        /// </summary>
        void IVirtualFileLastEdit.Update(DateTime utcNow)
        {
            bool bLocked = false;
            try
            {
                Monitor.TryEnter(mSyncLock, LOCK_TIMEOUT, ref bLocked);
                if (!bLocked)
                    throw new Exception(
                        "Can't update plastic.wktree because it is locked.");
                mWkTreeState.OnChangedInMemory();
            }
            finally
            {
                if (bLocked)
                    Monitor.Exit(mSyncLock);
            }
        }

        /// <summary>
        /// Optional. If this is never set, CloseFile parses the file but notifies no one about
        /// updated nodes.
        /// </summary>
        internal void AddMarkUpdatedNodesAsDirty(
            IMarkUpdatedNodesAsDirty markUpdatedNodesAsDirty)
        {
            mMarkUpdatedNodesAsDirty = markUpdatedNodesAsDirty;
        }

        /// <summary>
        /// Works in two phases. The first phase holds only mSyncLock and handles the up-to-date and
        /// non-read cases. For a non-read request on a file that was never created, it creates an
        /// empty file with size 0 and a write time one second in the past, and moves the state to
        /// PendingChangesInMemory without serializing. For a read request, the lock is released,
        /// the workspace read lock is taken, then mSyncLock again, and the tree is written if still
        /// needed.
        /// </summary>
        bool IVirtualFile.TrySetup(FileSystemRights fsRights)
        {
            string wkTreePath = mLocalFiles.GetPathForFile(mNode.GetNodeId());

            bool bLocked = false;

            try
            {
                Monitor.TryEnter(mSyncLock, LOCK_TIMEOUT, ref bLocked);
                if (!bLocked)
                    return false;

                if (mWkTreeState.CurrentState == TreeState.State.UpToDate)
                    return true;

                if (!GrantedAccess.IsReadAccess(fsRights))
                {
                    if (mWkTreeState.CurrentState != TreeState.State.FileNotCreated)
                        return true;

                    File.Create(wkTreePath).Close();
                    mNode.UpdateWriteLocalInfo(DateTime.UtcNow.AddSeconds(-1), 0);
                    mWkTreeState.OnFileCreated();
                    return true;
                }
            }
            finally
            {
                if (bLocked)
                    Monitor.Exit(mSyncLock);
            }

            // The workspace read lock is taken before mSyncLock, the same order CloseFile uses
            // with the write lock, so the two paths cannot each hold one lock while waiting for
            // the other.
            if (!mWkContent.ReaderWriterLock.TryEnterReadLock(LOCK_TIMEOUT))
                return false;

            try
            {
                bool bWkLocked = false;

                try
                {
                    Monitor.TryEnter(mSyncLock, LOCK_TIMEOUT, ref bWkLocked);
                    if (!bWkLocked)
                        return false;

                    // The state is checked again because it may have changed while mSyncLock was
                    // released between the two phases.
                    if (!mWkTreeState.NeedsWritingToFile())
                        return true;

                    long fileSize = WriteWorkspaceTree(
                        mWkContent, wkTreePath,
                        mWkContent.GetTree(), mWkContent.GetChangesetId(),
                        mBufferPool);

                    // The node's size and write time are refreshed from what was actually written,
                    // so listings match the new file.
                    mNode.UpdateWriteLocalInfo(DateTime.UtcNow, fileSize);

                    mWkTreeState.OnFileWrittenByPlasticFs();

                    return true;
                }
                finally
                {
                    if (bWkLocked)
                        Monitor.Exit(mSyncLock);
                }
            }
            finally
            {
                mWkContent.ReaderWriterLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Moving to NeedsReadingFromFile also makes TreeState ignore later in-memory change
        /// events, so TrySetup will not overwrite the client's edits before CloseFile reads them
        /// back.
        /// </summary>
        void IVirtualFile.ContentChanged()
        {
            bool bLocked = false;
            try
            {
                Monitor.TryEnter(mSyncLock, LOCK_TIMEOUT, ref bLocked);
                if (!bLocked)
                    throw new Exception(
                        "Can't update plastic.wktree because it is locked.");
                mWkTreeState.OnFileChangedByClient();
            }
            finally
            {
                if (bLocked)
                    Monitor.Exit(mSyncLock);
            }
        }

        /// <summary>
        /// Reading, writing and reset all open the same backing file with read-write access.
        /// </summary>
        FileStream IVirtualFile.OpenForReading()
        {
            return OpenFile(mNode, mLocalFiles);
        }

        FileStream IVirtualFile.OpenForWriting()
        {
            return OpenFile(mNode, mLocalFiles);
        }

        FileStream IVirtualFile.OpenForReset()
        {
            return OpenFile(mNode, mLocalFiles);
        }

        /// <summary>
        /// The stream is closed before any parsing, so the reader below sees the complete file.
        /// Nothing is parsed unless the client changed the file. mSyncLock is released before the
        /// workspace write lock is requested, to keep the lock order.
        /// </summary>
        void IVirtualFile.CloseFile(FileStream fileStream)
        {
            fileStream.Close();

            bool bLocked = false;
            try
            {
                Monitor.TryEnter(mSyncLock, LOCK_TIMEOUT, ref bLocked);
                if (!bLocked)
                {
                    throw new Exception(
                        "Can't get last write time of plastic.wktree because it is locked.");
                }

                if (mWkTreeState.CurrentState != TreeState.State.NeedsReadingFromFile)
                    return;
            }
            finally
            {
                if (bLocked)
                    Monitor.Exit(mSyncLock);
            }

            string wkTreePath = mLocalFiles.GetPathForFile(mNode.GetNodeId());

            // These collections are filled while parsing and handed to the dirty-marker
            // afterwards.
            List<Node> nodesToUpdate = new List<Node>();
            List<Node> nodesToCleanup = new List<Node>();
            Dictionary<Node, Node> parentsCache = new Dictionary<Node, Node>();

            // The wait here is twice LOCK_TIMEOUT, 120000 ms, for both this lock and the mSyncLock
            // below.
            if (!mWkContent.ReaderWriterLock.TryEnterWriteLock(LOCK_TIMEOUT * 2))
                throw new Exception(
                   "Can't save plastic.wktree because the workspace is locked.");

            try
            {
                bool bWkLocked = false;

                try
                {
                    Monitor.TryEnter(mSyncLock, LOCK_TIMEOUT * 2, ref bWkLocked);
                    if (!bWkLocked)
                        throw new Exception(
                            "Can't save plastic.wktree because it is locked.");

                    UpdateWorkspaceContent(
                        mWorkspaceInfo,
                        mWkContent,
                        nodesToUpdate,
                        nodesToCleanup,
                        parentsCache,
                        mDeleteLocalFile,
                        FlexibleBufferPool.Shared,
                        wkTreePath);

                    mWkTreeState.OnFileReadByPlasticFs();
                }
                finally
                {
                    if (bWkLocked)
                        Monitor.Exit(mSyncLock);
                }

                // The content version is bumped only if parsing succeeded, because an exception
                // skips this line.
                mWkContent.IncreaseVersion();
            }
            finally
            {
                mWkContent.ReaderWriterLock.ExitWriteLock();

                // This runs in finally after the write lock is released, so the marker is called
                // even when parsing failed, with whatever nodes were collected up to that point.
                if (mMarkUpdatedNodesAsDirty != null)
                    mMarkUpdatedNodesAsDirty.Update(
                        nodesToUpdate, nodesToCleanup, parentsCache);
            }
        }

        static FileStream OpenFile(Node node, WorkspaceLocalFiles localFiles)
        {
            return BuildFileStream.Build(
                localFiles.GetPathForFile(node.GetNodeId()),
                FileMode.Open,
                FileAccess.ReadWrite);
        }

        /// <summary>
        /// The file is opened read-only, sharing Read and Delete. The buffer requested is min(file
        /// length, pool maximum), and it is always returned to the pool in finally, even when
        /// parsing throws.
        /// </summary>
        static void UpdateWorkspaceContent(
            WorkspaceInfo wkInfo,
            WorkspaceContent wkContent,
            List<Node> nodesToUpdate,
            List<Node> nodesToCleanup,
            Dictionary<Node, Node> parentsCache,
            DeleteLocalFile deleteLocalFile,
            FlexibleBufferPool bufferPool,
            string wkTreePath)
        {
            using (FileStream wkTreeStream = new FileStream(
                wkTreePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete))
            {
                // Cast down is safe, a workspace tree file should fit 32 bits
                int fileLength = (int)wkTreeStream.Length;

                byte[] buffer = bufferPool.TakeBuffer(
                    Math.Min(fileLength, bufferPool.MaxBufferSize), 0);
                try
                {
                    UpdateWorkspaceContentFromWorkspaceTree.Update(
                        wkInfo, wkContent, fileLength, wkTreeStream, buffer,
                        nodesToUpdate, nodesToCleanup, parentsCache, deleteLocalFile);
                }
                finally
                {
                    bufferPool.ReturnBuffer(buffer);
                }
            }
        }

        /// <summary>
        /// FileMode.Create truncates any previous content, so a null tree leaves an empty file of
        /// length 0. The format version starts from the target for the stored version. Below 11,
        /// the tree is scanned and the version can rise. Example: target 9 with a hash algorithm
        /// value of 3 or more gives 10, and a Sha256 hash gives 11. A changed version is stored and
        /// bumps the content version. Version 8 uses the legacy serializer and takes no pooled
        /// buffer.
        /// </summary>
        static long WriteWorkspaceTree(
            WorkspaceContent wkContent,
            string path,
            Node tree,
            long csetId,
            FlexibleBufferPool bufferPool)
        {
            using (FileStream fileStream = new FileStream(
                path, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                if (tree == null)
                    return fileStream.Length;

                byte oldVersion = wkContent.GetWkTreeVersion();
                byte newVersion = WorkspaceTreeVersion.GetTargetVersionForExistingWorkspace(oldVersion);

                if (newVersion < 11)
                {
                    byte version = CalculateVersionFromTree(tree, newVersion);

                    if (version > newVersion)
                    {
                        newVersion = version;
                    }
                }

                if (oldVersion != newVersion)
                {
                    wkContent.UpdateWkTreeVersion(newVersion);
                    wkContent.IncreaseVersion();
                }

                if (newVersion == 8)
                {
                    SerializeWorkspaceContentAsWorkspaceTree.Legacy.Serialize(
                        tree, csetId, fileStream);
                    return fileStream.Length;
                }

                byte[] buffer = bufferPool.TakeBuffer(bufferPool.MaxBufferSize, 0);
                try
                {
                    SerializeWorkspaceContentAsWorkspaceTree.Serialize(
                        tree, csetId, fileStream, buffer, newVersion);
                }
                finally
                {
                    bufferPool.ReturnBuffer(buffer);
                }

                return fileStream.Length;
            }
        }

        /// <summary>
        /// Breadth-first scan that checks the root first, then each child as it is dequeued. It
        /// stops at the first Sha256 hash, because 11 cannot be raised further. Each node's child
        /// list is read under that node's own lock, which is released in finally even on an early
        /// return. Failing to get the lock throws TimeoutException.
        /// </summary>
        static byte CalculateVersionFromTree(
            Node root,
            byte targetVersion)
        {
            if (root == null)
                return targetVersion;

            if (UpdateVersionFromNode(root, ref targetVersion))
                return targetVersion;

            // calculated the versions from the leafs
            Queue<Node> nodesToLookAt = new Queue<Node>();
            nodesToLookAt.Enqueue(root);

            while (nodesToLookAt.Count > 0)
            {
                Node node = nodesToLookAt.Dequeue();

                bool bAcquired = false;
                try
                {
                    node.AcquireLockForGetChildrenUnsafe(LOCK_TIMEOUT, ref bAcquired);

                    if (!bAcquired)
                    {
                        throw new TimeoutException(
                            "Timeout acquiring '" + node.Name + "' lock for HashInfo examination");
                    }

                    List<Node> children = node.GetChildrenUnsafe();
                    if (children == null)
                    {
                        // here we know that children can't be enqueued because all directory nodes have children
                        // the important case is a xlink node, which being a directory is never enqueued
                        continue;
                    }

                    foreach (Node child in children)
                    {
                        if (UpdateVersionFromNode(child, ref targetVersion))
                            return targetVersion;

                        if (child.IsDirectory())
                        {
                            nodesToLookAt.Enqueue(child);
                        }
                    }
                }
                finally
                {
                    node.ReleaseLockForGetChildrenUnsafe(ref bAcquired);
                }
            }

            return targetVersion;
        }

        /// <summary>
        /// Returns true only for Sha256. For an algorithm value of 3 or more, it sets 10 but
        /// returns false, so the scan continues in case a later node needs 11. Nodes without
        /// controlled or revision info leave the version unchanged.
        /// </summary>
        static bool UpdateVersionFromNode(
            Node node, ref byte currentVersion)
        {
            if (node.ControlledInfo == null)
                return false;

            if (node.ControlledInfo.RevInfo == null)
                return false;

            if (node.ControlledInfo.RevInfo.Hash.HashAlgorithm == HashAlgorithmType.Sha256)
            {
                // no higher version needed, can return now
                currentVersion = 11;
                return true;
            }

            if ((byte)node.ControlledInfo.RevInfo.Hash.HashAlgorithm >= 3)
            {
                currentVersion = 10;
            }

            return false;
        }

        /// <summary>
        /// Adapts WorkspaceLocalFiles to IDeleteCheckoutLocalData by forwarding node ids to its
        /// Delete method.
        /// </summary>
        class DeleteLocalFile : IDeleteCheckoutLocalData
        {
            internal DeleteLocalFile(WorkspaceLocalFiles localFiles)
            {
                mLocalFiles = localFiles;
            }

            void IDeleteCheckoutLocalData.Delete(ulong nodeId)
            {
                mLocalFiles.Delete(nodeId);
            }

            readonly WorkspaceLocalFiles mLocalFiles;
        }

        readonly WorkspaceInfo mWorkspaceInfo;
        readonly Node mNode;
        readonly WorkspaceLocalFiles mLocalFiles;
        readonly WorkspaceContent mWkContent;
        readonly DeleteLocalFile mDeleteLocalFile;
        /// <summary>
        /// Guards mWkTreeState and the writes to the backing file. It is always taken after the
        /// workspace ReaderWriterLock when both are needed.
        /// </summary>
        readonly object mSyncLock = new object();
        /// <summary>
        /// Starts in FileNotCreated, so the first read-access setup serializes the whole tree.
        /// </summary>
        readonly TreeState mWkTreeState = new TreeState();
        readonly FlexibleBufferPool mBufferPool;

        IMarkUpdatedNodesAsDirty mMarkUpdatedNodesAsDirty;

        const int LOCK_TIMEOUT = 60000;
    }
}
