/*
 * A blocking queue of files waiting to be read, shared by the reader threads. Dequeue waits until
 * a file is available. It returns null once SetFinished was called and the queue is empty, or at
 * once after Disable, which also drops pending files. Reset makes the queue reusable.
 */
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Upload
{
    internal class UploadReaderQueue
    {
        internal void Enqueue(UploadFileInfo file)
        {
            lock (mSyncLock)
            {
                if (mbIsDisabled)
                    return;

                mQueue.Enqueue(file);

                // Each added file wakes one waiting reader.
                Monitor.Pulse(mSyncLock);
            }
        }

        internal UploadFileInfo Dequeue()
        {
            lock (mSyncLock)
            {
                // Disable takes precedence over pending items, so cancelled readers stop without
                // draining the queue.
                while (!mbIsDisabled)
                {
                    if (mQueue.Count > 0)
                        return mQueue.Dequeue();

                    if (mbIsFinished)
                        return null;

                    Monitor.Wait(mSyncLock);
                }

                return null;
            }
        }

        internal void Disable()
        {
            lock (mSyncLock)
            {
                mbIsDisabled = true;
                mQueue.Clear();

                Monitor.PulseAll(mSyncLock);
            }
        }

        /// <summary>
        /// Files still queued are handed out before readers get null. PulseAll wakes every waiter
        /// to recheck.
        /// </summary>
        internal void SetFinished()
        {
            lock (mSyncLock)
            {
                mbIsFinished = true;

                Monitor.PulseAll(mSyncLock);
            }
        }

        /// <summary>
        /// Clears both flags, so a queue disabled by a previous upload accepts files again.
        /// </summary>
        internal void Reset()
        {
            lock (mSyncLock)
            {
                mQueue.Clear();

                mbIsDisabled = false;
                mbIsFinished = false;
            }
        }

        Queue<UploadFileInfo> mQueue = new Queue<UploadFileInfo>();
        object mSyncLock = new object();

        bool mbIsDisabled = false;
        bool mbIsFinished = false;
    }

    /// <summary>
    /// An immutable description of one file to upload. Its revision id tags every fragment and its
    /// hash entry.
    /// </summary>
    internal class UploadFileInfo
    {
        internal readonly string Path;
        internal readonly long FileSize;
        internal readonly long NewRevId;
        internal readonly EnumRevisionType RevType;
        internal readonly bool bCalculateHash;

        public UploadFileInfo(
            string path,
            long fileSize,
            long newRevId,
            EnumRevisionType revType,
            bool bCalculateHash)
        {
            Path = path;
            FileSize = fileSize;
            NewRevId = newRevId;
            RevType = revType;
            this.bCalculateHash = bCalculateHash;
        }
    }
}
