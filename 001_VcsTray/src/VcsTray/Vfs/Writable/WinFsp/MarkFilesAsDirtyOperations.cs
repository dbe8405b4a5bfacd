/*
 * Collects change records from the Mark* calls into a shared list guarded by mNotifyDataLock.
 * Flush hands the batch gathered so far to NotifyEventsWinFsp. Records keep the order in which
 * they were marked, and nothing reaches the host until Flush is called.
 */
using System.Collections.Generic;
using VcsTray.Vfs.Writable;

namespace VcsTray.Vfs.Writable.WinFsp
{
    internal class MarkFilesAsDirtyOperations : MarkFilesAsDirty.IMarkFilesAsDirtyOperations
    {
        internal MarkFilesAsDirtyOperations(NotifyEventsWinFsp notifyEventsWinFsp)
        {
            mNotifyEventsWinFsp = notifyEventsWinFsp;
        }

        void MarkFilesAsDirty.IMarkFilesAsDirtyOperations.MarkAsCreatedPath(
            string relativePath, bool isDir)
        {
            lock (mNotifyDataLock)
            {
                mNotifyData.Add(new NotifyData(
                    relativePath, NotifyType.Created, isDir));
            }
        }

        void MarkFilesAsDirty.IMarkFilesAsDirtyOperations.MarkAsDeletedPath(
            string relativePath, bool isDir)
        {
            lock (mNotifyDataLock)
            {
                mNotifyData.Add(new NotifyData(
                    relativePath, NotifyType.Deleted, isDir));
            }
        }

        void MarkFilesAsDirty.IMarkFilesAsDirtyOperations.MarkAsUpdatedPath(
            string relativePath, bool isDir)
        {
            lock (mNotifyDataLock)
            {
                mNotifyData.Add(new NotifyData(
                    relativePath, NotifyType.Changed, isDir));
            }
        }

        void MarkFilesAsDirty.IMarkFilesAsDirtyOperations.MarkAsRenamedPath(
            string relativeOldPath, string relativeNewPath, bool isDir)
        {
            // Both halves of a rename are added under one lock, so no other record can land
            // between the old-name and new-name entries.
            lock (mNotifyDataLock)
            {
                mNotifyData.Add(new NotifyData(
                    relativeOldPath, NotifyType.RenamedOldPath, isDir));
                mNotifyData.Add(new NotifyData(
                    relativeNewPath, NotifyType.RenamedNewPath, isDir));
            }
        }

        void MarkFilesAsDirty.IMarkFilesAsDirtyOperations.Flush()
        {
            List<NotifyData> notifyData;
            // Swapping in a fresh list lets the host be notified outside the lock, so Mark*
            // callers are not blocked meanwhile. After the swap, the taken list is used only by
            // this call.
            lock (mNotifyDataLock)
            {
                // An empty batch returns without calling the host.
                if (mNotifyData.Count == 0)
                    return;

                notifyData = mNotifyData;
                mNotifyData = new List<NotifyData>();
            }

            mNotifyEventsWinFsp.Notify(notifyData);
        }

        readonly NotifyEventsWinFsp mNotifyEventsWinFsp;
        /// <summary>
        /// Flush replaces this reference with a new list on every non-empty flush.
        /// </summary>
        volatile List<NotifyData> mNotifyData = new List<NotifyData>();
        readonly object mNotifyDataLock = new object();
    }
}
