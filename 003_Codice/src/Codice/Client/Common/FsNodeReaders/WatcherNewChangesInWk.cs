/*
 * Reports whether a workspace changed since the previous check by combining a metadata detector
 * with the file system watcher. Build starts the watcher before creating the instance, so the
 * first check window opens after watching begins.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.Common.FsNodeReaders
{
    public class WatcherNewChangesInWk : INewChangesInWk
    {
        private WatcherNewChangesInWk(
            IWatcherFsReader watcher,
            NewChangesInWkMetadata metadata)
        {
            mWatcher = watcher;
            mLastCheckDate = DateTime.UtcNow;
            mMetadata = metadata;
        }

        public static INewChangesInWk Build(
            IWatcherFsReader watcher,
            NewChangesInWkMetadata metadata)
        {
            watcher.StartWatching();
            return new WatcherNewChangesInWk(watcher, metadata);
        }

        bool INewChangesInWk.Detected()
        {
            // Executing .Detect() first, because we don't want
            // to skip the execution if the other one is already true.
            bool isMetadataChange = mMetadata.Detect();
            bool isWorkspaceContentChange = IsWorkspaceContentChanged();
            return isMetadataChange || isWorkspaceContentChange;
        }

        /// <summary>
        /// Swapping the stored time under the lock gives each call its own window: with calls at T1
        /// and T2, the second asks about changes since T1, and no two windows overlap.
        /// </summary>
        private bool IsWorkspaceContentChanged()
        {
            lock (mSyncLock)
            {
                DateTime prevLastCheckDate = mLastCheckDate;
                mLastCheckDate = DateTime.UtcNow;
                return mWatcher.HasBeenChangesSince(prevLastCheckDate);
            }
        }

        private readonly IWatcherFsReader mWatcher;
        private readonly NewChangesInWkMetadata mMetadata;
        private readonly object mSyncLock = new object();

        private DateTime mLastCheckDate;
    }
}
