/*
 * Tracks the progress and outcome of an update: counters for bytes, files and operations, the file
 * being worked on, a cancel flag, and lists of errors and of added, changed, deleted and moved
 * paths. Totals read as zero while IsCalculating is true, until SetTotals stores them and clears
 * it. After that, AddDownloadedSize, AddDownloadedFile and AddAppliedOperation raise the completed
 * side, while AddMissingFilesToDownload and SetFileUneededToDownload adjust the planned side. The
 * getters and most counter mutators go through mLock.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Commands.WkTree;

namespace Codice.Client.BaseCommands
{
    public class UpdateProgress
    {
        /// <summary>
        /// Each getter reads under mLock, so it never sees a half-written value from one of the
        /// locked mutators.
        /// </summary>
        public long SizeToDownload { get { lock (mLock) { return mSizeToDownload; } } }
        public long DownloadedSize { get { lock (mLock) { return mDownloadedSize; } } }
        public long FilesToDownload { get { lock (mLock) { return mFilesToDownload; } } }
        public long DownloadedFiles { get { lock (mLock) { return mDownloadedFiles; } } }
        public long OperationsToApply { get { lock (mLock) { return mOperationsToApply; } } }
        public long AppliedOperations { get { lock (mLock) { return mAppliedOperations; } } }
        public string CurrentFile { get { lock (mLock) { return mCurrentFile; } } }
        public long CurrentSize { get { lock (mLock) { return mCurrentSize; } } }
        public bool IsCalculating { get { lock (mLock) { return mbIsCalculating; } } }
        public bool IsCanceled { get { lock (mLock) { return mbIsCanceled; } } }

        /// <summary>
        /// Only the list references are readonly. AddErrorMessage appends under mLock, while the
        /// Add*Path methods append directly.
        /// </summary>
        public readonly List<ErrorMessage> ErrorMessages = new List<ErrorMessage>();
        public readonly List<UpdatedItem> AddedItems = new List<UpdatedItem>();
        public readonly List<UpdatedItem> ChangedItems = new List<UpdatedItem>();
        public readonly List<UpdatedItem> DeletedItems = new List<UpdatedItem>();
        public readonly List<UpdatedMovedItem> MovedItems = new List<UpdatedMovedItem>();

        /// <summary>
        /// One path touched by the update and whether it is a directory.
        /// </summary>
        public struct UpdatedItem
        {
            public readonly string Path;
            public readonly bool IsDirectory;

            public UpdatedItem(string path, bool isDirectory)
            {
                Path = path;
                IsDirectory = isDirectory;
            }
        }

        /// <summary>
        /// A move, with the path before and the path after.
        /// </summary>
        public struct UpdatedMovedItem
        {
            public readonly string SrcPath;
            public readonly string DstPath;
            public readonly bool IsDirectory;

            public UpdatedMovedItem(string srcPath, string dstPath, bool isDirectory)
            {
                SrcPath = srcPath;
                DstPath = dstPath;
                IsDirectory = isDirectory;
            }
        }

        /// <summary>
        /// Only the exception's message text is kept.
        /// </summary>
        public void AddErrorMessage(string path, Exception ex)
        {
            AddErrorMessage(path, ex.Message);
        }

        public void AddErrorMessage(string path, string error)
        {
            lock (mLock)
            {
                ErrorMessages.Add(new ErrorMessage(path, error));
            }
        }

        public void AddDownloadedSize(long size)
        {
            lock (mLock)
            {
                mDownloadedSize += size;
            }
        }

        /// <summary>
        /// A downloaded file also counts as an applied operation, so AppliedOperations moves toward
        /// OperationsToApply as files arrive.
        /// </summary>
        public void AddDownloadedFile()
        {
            lock (mLock)
            {
                mDownloadedFiles++;
                mAppliedOperations++;
            }
        }

        public void AddAppliedOperation()
        {
            lock (mLock)
            {
                mAppliedOperations++;
            }
        }

        public void SetCurrentFile(string path)
        {
            lock (mLock)
            {
                mCurrentFile = path;
            }
        }

        public void SetCurrentSize(long size)
        {
            lock (mLock)
            {
                mCurrentSize = size;
            }
        }

        /// <summary>
        /// Only raises the flag; stopping is left to code that polls IsCanceled.
        /// </summary>
        public void Cancel()
        {
            lock (mLock)
            {
                mbIsCanceled = true;
            }
        }

        /// <summary>
        /// Example: after SetTotals(1000, 3, 5) and three AddDownloadedFile calls, DownloadedFiles
        /// is 3 of 3 and AppliedOperations is 3 of 5.
        /// </summary>
        public void SetTotals(long totalSizeToDownload, int totalFilesToDownload, int totalOpsToApply)
        {
            lock (mLock)
            {
                mSizeToDownload = totalSizeToDownload;
                mOperationsToApply = totalOpsToApply;
                mFilesToDownload = totalFilesToDownload;

                mbIsCalculating = false;
            }
        }

        /// <summary>
        /// Raises only the file total, leaving the size total unchanged.
        /// </summary>
        public void AddMissingFilesToDownload(int numMissingFilesToDownload)
        {
            lock (mLock)
            {
                mFilesToDownload += numMissingFilesToDownload;
            }
        }

        /// <summary>
        /// Removes a file from the download plan but counts it as applied. For example, totals of
        /// 1000 bytes and 3 files, with a 200-byte file skipped, become 800 bytes and 2 files, and
        /// AppliedOperations goes up by one.
        /// </summary>
        public void SetFileUneededToDownload(long fileSize)
        {
            mSizeToDownload -= fileSize;
            mFilesToDownload--;
            mAppliedOperations++;
        }

        public void AddAddedPath(string path, bool isDirectory)
        {
            AddedItems.Add(new UpdatedItem(path, isDirectory));
        }

        public void AddChangedPath(string path, bool isDirectory)
        {
            ChangedItems.Add(new UpdatedItem(path, isDirectory));
        }

        public void AddDeletedPath(string path, bool isDirectory)
        {
            DeletedItems.Add(new UpdatedItem(path, isDirectory));
        }

        public void AddMovedPath(string sourcePath, string destinationPath, bool isDirectory)
        {
            MovedItems.Add(new UpdatedMovedItem(sourcePath, destinationPath, isDirectory));
        }

        /// <summary>
        /// Nodes without RevInfo are skipped, because the directory test needs it; the node's Name
        /// is stored as the path.
        /// </summary>
        public void AddAddedPathsFromNodes(List<WorkspaceTreeNode> nodes)
        {
            foreach (WorkspaceTreeNode node in nodes)
            {
                if (node.RevInfo == null)
                    continue;

                AddAddedPath(node.Name, node.RevInfo.Type == EnumRevisionType.enDirectory);
            }
        }

        public void AddChangedPathsFromNodes(List<WorkspaceTreeNode> nodes)
        {
            foreach (WorkspaceTreeNode node in nodes)
            {
                if (node.RevInfo == null)
                    continue;

                AddChangedPath(node.Name, node.RevInfo.Type == EnumRevisionType.enDirectory);
            }
        }

        /// <summary>
        /// Starts true, so a new instance reports its totals as not yet calculated.
        /// </summary>
        bool mbIsCalculating = true;
        bool mbIsCanceled = false;

        long mSizeToDownload = 0;
        long mDownloadedSize = 0;
        long mFilesToDownload = 0;
        long mDownloadedFiles = 0;
        long mOperationsToApply = 0;
        long mAppliedOperations = 0;
        string mCurrentFile = string.Empty;
        long mCurrentSize = 0;

        /// <summary>
        /// The single lock behind the getters, the counter mutators and AddErrorMessage.
        /// </summary>
        object mLock = new System.Object();
    }
}
