/*
 * Serves the listed plastic.changes file, which mirrors the workspace changes tree on disk in both
 * directions. A TreeState records which side changed: IVirtualFileLastEdit.Update reports an
 * in-memory change, and ContentChanged reports a client write. A read setup serializes the tree
 * into the local file under the workspace read lock; a write-only setup creates an empty file when
 * the state needs reading from file. On close, in that state, CloseFile takes the workspace write
 * lock, parses the file back into the workspace content and increases its version. Both paths take
 * the workspace reader-writer lock before mSyncLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.WorkspaceServer;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;

using VcsTray.Vfs.Writable.Tree;
using WorkspaceContent = VcsTray.Vfs.Writable.Tree.WorkspaceContent;

using TreeNode = Codice.CM.Common.Tree.TreeNode;

namespace VcsTray.Vfs.Writable.Virtual
{
    // the plastic.changes virtual file: holds the tree of the
    // changes (changed, added, deleted) of the workspace

    internal class PlasticWkChangesTree : IVirtualFile, IVirtualFileLastEdit
    {
        internal PlasticWkChangesTree(
            Node node,
            WorkspaceInfo wkInfo,
            WorkspaceContent wkContent,
            WorkspaceLocalFiles localFiles,
            LocalItemIdSequencer localItemIdSequencer)
        {
            mNode = node;
            mWorkspaceInfo = wkInfo;
            mWkContent = wkContent;
            mLocalFiles = localFiles;
            mLocalItemIdSequencer = localItemIdSequencer;
        }

        internal LocalItemIdSequencer GetLocalItemIdSequencer()
        {
            return mLocalItemIdSequencer;
        }

        bool IVirtualFile.ShouldGetListed()
        {
            return true;
        }

        void IVirtualFileLastEdit.Update(DateTime utcNow)
        {
            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(mSyncLock, 60000, ref lockTaken);
                if (!lockTaken)
                    throw new Exception("Can't update plastic.changes because it's locked.");

                // Only the state changes here; the tree is serialized at the next read setup.
                mChangedTreeState.OnChangedInMemory();
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(mSyncLock);
            }
        }

        bool IVirtualFile.TrySetup(FileSystemRights fsRights)
        {
            string localPath = mLocalFiles.GetPathForFile(mNode.GetNodeId());

            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(mSyncLock, 60000, ref lockTaken);
                if (!lockTaken)
                    return false;

                // When up to date, any access passes without touching the file.
                if (mChangedTreeState.CurrentState == TreeState.State.UpToDate)
                    return true;

                if (!GrantedAccess.IsReadAccess(fsRights))
                {
                    // A write-only access in any other state leaves the file as it is.
                    if (mChangedTreeState.CurrentState != TreeState.State.NeedsReadingFromFile)
                        return true;

                    // A write-only open in this state gets an empty file, recorded with length 0
                    // and a write time one second in the past.
                    File.Create(localPath).Close();
                    mNode.UpdateWriteLocalInfo(DateTime.UtcNow.AddSeconds(-1), 0);

                    mChangedTreeState.OnFileCreated();
                    return true;
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(mSyncLock);
            }

            // otherwise it's a read  (or normal) access...

            if (!mWkContent.ReaderWriterLock.TryEnterReadLock(1 * 60 * 1000))
            {
                return false;
            }

            try
            {
                // mSyncLock was released above and is taken again only after the workspace read
                // lock, which keeps the workspace-then-mSyncLock order.
                lockTaken = false;
                try
                {
                    Monitor.TryEnter(mSyncLock, 60000, ref lockTaken);
                    if (!lockTaken)
                        return false;

                    // The state is checked again because it may have changed while no lock was
                    // held.
                    if (!mChangedTreeState.NeedsWritingToFile())
                        return true;

                    // The format version starts from the one mapped from the workspace tree
                    // version.
                    byte version = Codice.CM.WorkspaceServer.ChangedTreeVersion.MapWkTreeVersionToChgTreeVersion(
                        mWkContent.GetWkTreeVersion());

                    var changedTree = mWkContent.GetChangesTree();

                    // A tree holding XXH128 hashes is written with at least version 10; for
                    // example, a mapped version of 9 with one such node becomes 10.
                    if (version < 10
                        && ContainsXxHash128InTree(changedTree))
                    {
                        version = 10;
                    }

                    long length = WriteChangedTree(
                        localPath, changedTree, version);

                    // Records the real write time and the serialized length, so the node reports
                    // the new file size.
                    mNode.UpdateWriteLocalInfo(DateTime.UtcNow, length);
                    mChangedTreeState.OnFileWrittenByPlasticFs();

                    return true;
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(mSyncLock);
                }
            }
            finally
            {
                mWkContent.ReaderWriterLock.ExitReadLock();
            }
        }

        void IVirtualFile.ContentChanged()
        {
            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(mSyncLock, 60000, ref lockTaken);
                if (!lockTaken)
                    throw new Exception("Can't update plastic.changes because it's locked.");

                // Only the state changes here; the file is parsed back in CloseFile.
                mChangedTreeState.OnFileChangedByClient();
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(mSyncLock);
            }
        }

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

        void IVirtualFile.CloseFile(FileStream fileStream)
        {
            // Closed first so the parse below reads the complete file.
            fileStream.Close();
            bool lockTaken = false;

            try
            {
                Monitor.TryEnter(mSyncLock, 60000, ref lockTaken);
                if (!lockTaken)
                {
                    throw new Exception(
                        "Can't get last write time of plastic.changes because it is locked.");
                }

                // Only the state that needs reading from file triggers a parse; every other close
                // ends here.
                if (mChangedTreeState.CurrentState != TreeState.State.NeedsReadingFromFile)
                    return;
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(mSyncLock);
            }

            string localPath = mLocalFiles.GetPathForFile(mNode.GetNodeId());

            // Replacing the changes tree needs the exclusive workspace lock; it waits up to 120000
            // ms (two minutes) and throws on timeout.
            if (!mWkContent.ReaderWriterLock.TryEnterWriteLock(
                TIMEOUT_CLOSE_FILE_WRITE_LOCK))
            {
                throw new Exception(
                   "Can't save plastic.changes because the workspace is locked.");
            }

            try
            {
                lockTaken = false;
                try
                {
                    Monitor.TryEnter(mSyncLock, TIMEOUT_CLOSE_FILE_WRITE_LOCK, ref lockTaken);
                    if (!lockTaken)
                    {
                        throw new Exception(
                            "Can't save plastic.changes because it is locked.");
                    }

                    UpdateChangedTree(
                        mWorkspaceInfo,
                        mWkContent,
                        localPath,
                        mLocalItemIdSequencer);

                    mChangedTreeState.OnFileReadByPlasticFs();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(mSyncLock);
                }

                // The version is increased after mSyncLock is released but still under the
                // workspace write lock.
                mWkContent.IncreaseVersion();
            }
            finally
            {
                mWkContent.ReaderWriterLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Breadth-first search that stops at the first node using XXH128; a null tree gives false.
        /// </summary>
        private static bool ContainsXxHash128InTree(TreeChangedNode root)
        {
            if (root == null)
                return false;

            if (IsXxHash128InTreeNode(root))
                return true;

            if (!root.HasChildren)
                return false;

            Queue<TreeNode> toTraverse = new Queue<TreeNode>();
            toTraverse.Enqueue(root);

            while (toTraverse.Count > 0)
            {
                TreeNode curNode = toTraverse.Dequeue();

                foreach (TreeNode child in curNode.Children)
                {
                    if (IsXxHash128InTreeNode(child))
                        return true;

                    if (child.HasChildren)
                        toTraverse.Enqueue(child);
                }
            }

            return false;
        }

        internal static bool IsXxHash128InTreeNode(TreeNode node)
        {
            // A node counts when its own revision hash or, for a changed node, its replaced
            // revision hash uses XXH128.
            if (node.RevInfo != null
                && node.RevInfo.Hash.HashAlgorithm == Codice.Utils.HashAlgorithmType.XXH128_BITS)
                return true;

            TreeChangedNode changedNode = node as TreeChangedNode;

            return changedNode != null && changedNode.ReplacedRevInfo != null
                && changedNode.ReplacedRevInfo.Hash.HashAlgorithm == Codice.Utils.HashAlgorithmType.XXH128_BITS;
        }

        static FileStream OpenFile(Node node, WorkspaceLocalFiles localFiles)
        {
            return BuildFileStream.Build(
                localFiles.GetPathForFile(node.GetNodeId()),
                FileMode.Open, FileAccess.ReadWrite);
        }

        static long WriteChangedTree(
            string path, TreeChangedNode chgTree, byte version)
        {
            using (FileStream fs = new FileStream(
                path, FileMode.Create, FileAccess.Write, FileShare.Read, 80 * 1024))
            {
                // A null tree is written as an empty file; UpdateChangedTree turns an empty file
                // back into a null tree.
                if (chgTree == null)
                {
                    fs.SetLength(0);
                    return 0;
                }

                TreeChangedDataStore.SerializeChangedTreeUsingVersion(
                    new Codice.CM.Common.Serialization.PlasticBinaryWriter(fs),
                    chgTree,
                    version);

                return fs.Length;
            }
        }

        static long UpdateChangedTree(
            WorkspaceInfo wkInfo,
            WorkspaceContent wkContent,
            string chgTreePath,
            Codice.Client.Commands.WkTree.LocalItemIdSequencer localItemIdSequencer)
        {
            using (FileStream fs = new FileStream(
                chgTreePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 80 * 1024))
            {
                // An empty file clears the changes tree.
                if (fs.Length == 0)
                {
                    wkContent.InitializeChangesTree(null);
                    return 0;
                }

                Codice.CM.Common.Serialization.PlasticBinaryReader reader =
                    new Codice.CM.Common.Serialization.PlasticBinaryReader(fs);

                try
                {
                    wkContent.InitializeChangesTree(
                        TreeChangedDataStore.ReadChangedTree(
                            wkInfo, localItemIdSequencer, reader));

                    return fs.Length;
                }
                finally
                {
                    // The reader is closed here, and the stream is disposed by the enclosing
                    // using.
                    reader.Close();
                }
            }
        }

        readonly object mSyncLock = new object();

        /// <summary>
        /// Shared by every method under mSyncLock; it decides whether setup writes the file and
        /// whether close parses it.
        /// </summary>
        readonly TreeState mChangedTreeState = new TreeState();

        const int TIMEOUT_CLOSE_FILE_WRITE_LOCK = 120000;

        readonly WorkspaceInfo mWorkspaceInfo;
        readonly WorkspaceLocalFiles mLocalFiles;
        readonly LocalItemIdSequencer mLocalItemIdSequencer;
        readonly Node mNode;
        readonly WorkspaceContent mWkContent;
    }
}
