using System;

using Codice.Client.Commands;

namespace Codice.Client.BaseCommands.CheckIn
{
    /// <summary>
    /// Sizes of a check-in upload that may span several repositories (xlinks): the total to
    /// upload, what the finished repositories uploaded, and the uploader now running. Read by
    /// the progress while the upload runs on another thread.
    /// </summary>
    public class UploadInfo
    {
        public long TotalSize
        {
            get { lock (mLock) { return mTotalSize; } }
        }

        public void StartUploadTimer()
        {
            lock (mLock)
            {
                mUploadStartTime = DateTime.Now;
            }
        }

        public void StopUploadTimer()
        {
            lock (mLock)
            {
                mUploadTime = DateTime.Now - mUploadStartTime;
            }
        }

        public void SetCurrentRepositoryUploader(FileUploader uploader)
        {
            lock (mLock)
            {
                mCurrentUploader = uploader;
            }
        }

        public void AddTotalSize(long size)
        {
            lock (mLock)
            {
                mTotalSize += size;
            }
        }

        /// <summary>
        /// Counts the repository's size as uploaded and drops its uploader.
        /// </summary>
        public void CompleteRepositoryUploaded(long size)
        {
            lock (mLock)
            {
                mUploadedSize += size;
                mCurrentUploader = null;
            }
        }

        public long GetTransferredSize()
        {
            lock (mLock)
            {
                if (mCurrentUploader == null)
                    return mUploadedSize;

                return mUploadedSize + mCurrentUploader.GetUploadedSize();
            }
        }

        public CurrentUploadBlock GetCurrentUploadBlock()
        {
            lock (mLock)
            {
                if (mCurrentUploader == null)
                    return new CurrentUploadBlock();

                return mCurrentUploader.GetCurrentUploadBlock();
            }
        }

        long mTotalSize;
        long mUploadedSize;
        DateTime mUploadStartTime;
        TimeSpan mUploadTime;
        FileUploader mCurrentUploader;
        readonly object mLock = new object();
    }
}
