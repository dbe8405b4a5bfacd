/*
 * Implements a hidden, write-only request file. A client writes a serialized list of paths and
 * closes it. CreateFile clears mbDownloadComplete and truncates the local file. CloseFile
 * deserializes the paths under mSyncLock, then, under a read lock on the workspace content,
 * resolves them to controlled file nodes that are not checked out, and queues DownloadAll on the
 * thread pool. DownloadAll copies each revision from the file cache when present, otherwise hands
 * it to an UpdateFileDownloader, and finally sets mbDownloadComplete, which TrySetup reports as
 * the file size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Threading;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.LogWrapper;

using VcsTray.Vfs.Writable.SharedCache;
using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable.Virtual
{
    // Virtual file used to request the download of the controlled
    // files under the written paths.

    internal class PlasticVfsDownloadFiles : IVirtualFile
    {
        internal PlasticVfsDownloadFiles(
            Node node,
            WorkspaceContent wkContent,
            FileCache fileCache,
            WorkspaceLocalFiles localFiles)
        {
            mNode = node;
            mWkContent = wkContent;
            mFileCache = fileCache;
            mLocalFiles = localFiles;
        }

        bool IVirtualFile.ShouldGetListed()
        {
            // this file is hidden to users
            return false;
        }

        bool IVirtualFile.TrySetup(FileSystemRights fsRights)
        {
            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(mSyncLock, ONE_MIN_TIMEOUT, ref lockTaken);
                if (!lockTaken)
                    return false;

                // The size encodes progress: 1 while mbDownloadComplete is false (from CreateFile
                // until DownloadAll ends), 0 once it is true.
                mNode.UpdateWriteLocalInfo(DateTime.UtcNow, mbDownloadComplete ? 0 : 1);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(mSyncLock);
            }

            return true;
        }

        void IVirtualFile.ContentChanged()
        {
        }

        FileStream IVirtualFile.OpenForReading()
        {
            // deny, it's for writing only
            return null;
        }

        FileStream IVirtualFile.OpenForWriting()
        {
            return CreateFile();
        }

        FileStream IVirtualFile.OpenForReset()
        {
            return CreateFile();
        }

        void IVirtualFile.CloseFile(FileStream fileStream)
        {
            List<string> cmPaths;
            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(mSyncLock, ONE_MIN_TIMEOUT, ref lockTaken);
                // On lock timeout the request is dropped but marked complete, so the size does not
                // stay at 1.
                if (!lockTaken)
                {
                    mbDownloadComplete = true;
                    return;
                }

                // The client's writes left the position at the end, so it is rewound before
                // deserializing.
                fileStream.Position = 0;
                cmPaths = DeserializeDownloadFilesRequest.Deserialize(fileStream);
                fileStream.Close();
            }
            catch
            {
                // Any failure marks the request complete before rethrowing, so the reported size
                // returns to 0.
                mbDownloadComplete = true;
                throw;
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(mSyncLock);
            }

            List<Node> fileNodes = new List<Node>();

            // The read lock keeps the workspace tree from changing while the paths are resolved.
            if (!mWkContent.ReaderWriterLock.TryEnterReadLock(ONE_MIN_TIMEOUT))
            {
                mLog.ErrorFormat(
                    "The wkcontent lock cannot be acquired to prepare the deletion without deleting from disk");

                mbDownloadComplete = true;
                return;
            }

            try
            {
                // Every resolved node is appended to one shared list, so the whole batch is
                // downloaded in one DownloadAll call.
                for (int i = 0; i < cmPaths.Count; i++)
                    FillNodesToDownload(cmPaths[i], mWkContent.GetTree(), fileNodes);
            }
            catch
            {
                mbDownloadComplete = true;
                throw;
            }
            finally
            {
                mWkContent.ReaderWriterLock.ExitReadLock();
            }

            // The download runs off the close path: CloseFile returns before the files arrive, and
            // completion is visible only through mbDownloadComplete.
            ThreadPool.QueueUserWorkItem(DownloadAll, fileNodes);
        }

        FileStream CreateFile()
        {
            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(mSyncLock, ONE_MIN_TIMEOUT, ref lockTaken);
                if (!lockTaken)
                    return null;

                // A new request is reported as pending from the moment the file is opened.
                mbDownloadComplete = false;

                string localPath = mLocalFiles.GetPathForFile(mNode.GetNodeId());

                // The size is 0 while the request is being written.
                mNode.UpdateWriteLocalInfo(DateTime.UtcNow, 0);

                return BuildFileStream.Build(
                    localPath, FileMode.Create, FileAccess.ReadWrite);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(mSyncLock);
            }
        }

        static void FillNodesToDownload(
            string cmPath, Node tree, List<Node> result)
        {
            // A path that is not in the tree is logged and skipped; the remaining paths are still
            // processed.
            Node node = WalkTree.FindByCmPath(tree, cmPath);
            if (node == null)
            {
                mLog.ErrorFormat(
                    "The path '{0}' was not found. Cannot download the controlled items under it",
                    cmPath);

                return;
            }

            // Items that are not controlled are ignored.
            if (!node.IsControlled())
                return;

            if (!node.IsDirectory())
            {
                // A single checked-out file is skipped, so its local content is left alone.
                if (!node.ControlledInfo.IsCheckedOut)
                    result.Add(node);
                return;
            }

            // Walks breadth-first. Only directories are queued, and controlled files that are not
            // checked out are collected directly from each directory's children.
            Queue<Node> toDownloadNodes = new Queue<Node>();
            toDownloadNodes.Enqueue(node);

            while (toDownloadNodes.Count > 0)
            {
                node = toDownloadNodes.Dequeue();

                if (!node.IsDirectory())
                {
                    result.Add(node);
                    continue;
                }

                if (node.GetChildrenCount() == 0)
                    continue;

                bool isLockAcquired = false;

                try
                {
                    // Waits up to 300000 ms (five minutes); a directory whose children stay locked
                    // is skipped together with everything under it.
                    node.AcquireLockForGetChildrenUnsafe(
                        300000,
                        ref isLockAcquired);

                    if (!isLockAcquired)
                    {
                        mLog.ErrorFormat(
                            "Skip directory '{0}' downloading controlled under '{1}' because its children are locked.",
                            node.Name, cmPath);
                        continue;
                    }

                    foreach (Node childNode in node.GetChildrenUnsafe())
                    {
                        if (!childNode.IsControlled())
                        {
                            continue;
                        }

                        if (!childNode.IsDirectory())
                        {
                            if (!childNode.ControlledInfo.IsCheckedOut)
                                result.Add(childNode);
                            continue;
                        }

                        toDownloadNodes.Enqueue(childNode);
                    }
                }
                finally
                {
                    // The finally also runs after the continue above.
                    node.ReleaseLockForGetChildrenUnsafe(ref isLockAcquired);
                }
            }
        }

        void DownloadAll(object info)
        {
            try
            {
                IUpdateFileDownloader fileDownloader = new UpdateFileDownloader(
                    mFileCache,
                    ClientConfig.Get().GetDownloadPoolSize(),
                    CancellationToken.None);

                List<Node> fileNodes = (List<Node>)info;

                foreach (Node fileNode in fileNodes)
                {
                    Node.Controlled controlledInfo = fileNode.ControlledInfo;

                    // Checked again on the pool thread because the read lock was released in
                    // CloseFile and the node may have been checked out since.
                    if (controlledInfo.RevInfo.CheckedOut)
                        continue;

                    string cachePath = mFileCache.GetFilePath(
                        controlledInfo.RepSpec.Server,
                        controlledInfo.RevInfo.RepId,
                        controlledInfo.RevInfo.Id);

                    string localPath = mLocalFiles.GetPathForFile(fileNode.GetNodeId());

                    // A cached revision is copied over the local file, replacing it, and needs no
                    // download.
                    if (File.Exists(cachePath))
                    {
                        File.Copy(cachePath, localPath, overwrite: true);
                        continue;
                    }

                    // Cache misses are passed to the downloader with the revision's size, hash and
                    // type; DownloadAll after the loop is called once for the whole batch.
                    fileDownloader.Download(
                        controlledInfo.RepSpec.Server,
                        controlledInfo.RevInfo.RepId,
                        controlledInfo.RevInfo.Id,
                        controlledInfo.RevInfo.Size,
                        controlledInfo.RevInfo.Hash,
                        controlledInfo.RevInfo.Type,
                        localPath);
                }
                fileDownloader.DownloadAll();
            }
            catch (Exception ex)
            {
                // Errors are only logged; the finally still marks the request complete, so failure
                // and success both end with size 0.
                mLog.ErrorFormat(
                    "Error downloading the controlled files: {0}", ex.Message);
            }
            finally
            {
                mbDownloadComplete = true;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("plasticfs");

        readonly object mSyncLock = new object();

        readonly Node mNode;
        readonly FileCache mFileCache;
        readonly WorkspaceLocalFiles mLocalFiles;
        readonly WorkspaceContent mWkContent;

        const int ONE_MIN_TIMEOUT = 60000;

        /// <summary>
        /// DownloadAll writes this from a pool thread without mSyncLock, so volatile makes the
        /// write visible to TrySetup.
        /// </summary>
        volatile bool mbDownloadComplete = false;
    }
}
