/*
 * Serves directory listings for a workspace root from a cache that a file-system watcher keeps up
 * to date, and falls back to a default reader whenever the cache cannot be trusted. The first
 * listing or change query starts a background monitor thread. That thread starts the watcher,
 * consumes its events to invalidate cache entries and to record when the last relevant change
 * happened, and finally stops the watcher. State transitions go through mSyncLock, and a stop
 * requested while the start is still in progress is handed to the monitor thread through the
 * CancelStart state.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Client.Common.Fs;
using Codice.Client.Common.FsNodeReaders.Watcher;
using Codice.Client.Common.VfsCommunication;

namespace Codice.Client.Common.FsNodeReaders
{
    public class WatcherFsNodeReader : IWatcherFsReader, FsReader.IFsNodeReader, ITestingWatcherFsReader
    {
        /// <summary>
        /// The monitor calls WaitForEvent in a loop, treats a null event as the end of watching,
        /// and calls EndProcessEvent after each non-null event, even when processing throws.
        /// </summary>
        public interface IFsWatcher
        {
            bool HasPendingEvents();

            WatcherEvent WaitForEvent();
            void EndProcessEvent();

            void Start();
            void Stop();

            bool IsWatchLimitReached();
        }

        /// <summary>
        /// When set, StartWatching does nothing, so the state stays Stopped and every listing goes
        /// to the default reader.
        /// </summary>
        public static bool IsUnitTesting { get; set; }

        /// <summary>
        /// The normal flow is Stopped, Starting, Started, Stopping, then Stopped or Shutdown;
        /// CancelStart marks a stop requested during Starting. StartWatching only leaves Stopped,
        /// so NotAvailable and Shutdown are final and the watcher is never restarted from them.
        /// </summary>
        enum WatcherStatus {
            Starting, Started, Stopping, Stopped, NotAvailable, CancelStart, Shutdown }

        public WatcherFsNodeReader(
            string rootPath,
            bool bIsVfs,
            FsReader.IFsNodeReader defaultReader,
            IFsWatcher watcher,
            IIsRelevantNewChange isRelevantChange)
        {
            // The trailing separator is removed so that IsContainedDirectory and IsRootEvent
            // compare against the bare root, while the cache receives the path as given.
            mDirectorySeparator = PathHelper.GetDirectorySeparatorChar(rootPath);
            mRootPath = PathHelper.RemoveLastSlash(rootPath, mDirectorySeparator);
            mbIsVfs = bIsVfs;
            mFsReader = defaultReader;
            mFsWatcher = watcher;
            mIsRelevantChange = isRelevantChange;
            mCache = new WatcherFsNodesCache(rootPath, defaultReader);
        }

        /// <summary>
        /// Set once by Shutdown and never cleared, so a later Close or monitor exit ends in
        /// Shutdown instead of Stopped.
        /// </summary>
        volatile bool mIsShutdown;

        /// <summary>
        /// Volatile so that GetDirectoryChildren can read it without taking mSyncLock.
        /// </summary>
        volatile WatcherStatus mState = WatcherStatus.Stopped;
        volatile Thread mWatcherMonitorThread;

        /// <summary>
        /// Time of the last event judged relevant; read and written under mSyncLock.
        /// </summary>
        DateTime mLastRelevantEventUtc = DateTime.UtcNow;

        readonly object mSyncLock = new object();
        readonly string mRootPath;
        readonly bool mbIsVfs;
        readonly char mDirectorySeparator;
        readonly FsReader.IFsNodeReader mFsReader;
        readonly IFsWatcher mFsWatcher;
        readonly IIsRelevantNewChange mIsRelevantChange;
        readonly WatcherFsNodesCache mCache;

        static readonly ILog mLog =
            LogManager.GetLogger("WatcherFsNodeReader");

        /// <summary>
        /// Directories outside the root, for example /other when the root is /wk, go to the default
        /// reader. Inside the root, the first call while the watcher is stopped starts it and is
        /// answered by the default reader, since the cache cannot reflect changes yet; the cache is
        /// also bypassed while events are pending.
        /// </summary>
        IReadOnlyList<FsNode> FsReader.IFsNodeReader.GetDirectoryChildren(
            string directory)
        {
            if (string.IsNullOrEmpty(directory))
                return null;

            if (!IsContainedDirectory(directory, mRootPath, mDirectorySeparator))
            {
                return mFsReader.GetDirectoryChildren(directory);
            }

            bool bIsStarted = mState == WatcherStatus.Started;

            if (!bIsStarted)
            {
                // Lock to exclude start or stop operations
                lock (mSyncLock)
                {
                    // Checked again under the lock because another thread may have started or
                    // stopped the watcher since the unlocked read.
                    bIsStarted = mState == WatcherStatus.Started;
                    if (!bIsStarted)
                        StartWatching();
                }
            }

            // We just started watching, need to wait to see changes
            if (!bIsStarted || mFsWatcher.HasPendingEvents())
                return mFsReader.GetDirectoryChildren(directory);

            // We can use the cache
            return mCache.GetCachedDirectoryChildren(directory);
        }

        void IWatcherFsReader.Shutdown()
        {
            mIsShutdown = true;
            StopMonitor(WatcherStatus.Shutdown);
        }

        void IWatcherFsReader.Close()
        {
            StopMonitor(mIsShutdown ? WatcherStatus.Shutdown : WatcherStatus.Stopped);
        }

        bool IWatcherFsReader.IsWatchLimitReached()
        {
            return mFsWatcher.IsWatchLimitReached();
        }

        /// <summary>
        /// When the watcher is not started, this starts it and returns true, since changes made
        /// while nothing was watching cannot be ruled out.
        /// </summary>
        bool IWatcherFsReader.HasBeenChangesSince(DateTime utcDate)
        {
            lock (mSyncLock)
            {
                if (mState == WatcherStatus.Started)
                    return mLastRelevantEventUtc >= utcDate || mFsWatcher.HasPendingEvents();

                // Has not been initialized
                StartWatching();
                return true;
            }
        }

        void IWatcherFsReader.StartWatching()
        {
            lock (mSyncLock)
            {
                StartWatching();
            }
        }

        /// <summary>
        /// Polls every 100 ms until the monitor leaves Starting; any resulting state other than
        /// Started ends in an exception. With IsUnitTesting set, the state stays Stopped, so the
        /// first poll throws.
        /// </summary>
        void ITestingWatcherFsReader.Start()
        {
            StartWatching();

            while (true)
            {
                Thread.Sleep(100); // 0.1 seconds

                lock (mSyncLock)
                {
                    if (mState == WatcherStatus.Starting)
                        continue;

                    if (mState == WatcherStatus.Started)
                        return;
                }

                throw new Exception(
                    string.Format(
                        "Watcher '{0}' cannot be started. Status: {1}",
                        mRootPath, mState));
            }
        }

        /// <summary>
        /// Returns once no relevant event has arrived for 500 ms and the watcher has no pending
        /// events, or when the state is not Started, or after 60 seconds. For example, if waiting
        /// starts at t and the last relevant event came at t+1.2 s, the earliest return is about
        /// t+1.7 s.
        /// </summary>
        void ITestingWatcherFsReader.WaitForPendingEvents()
        {
            DateTime startWaitingUtc = DateTime.UtcNow;

            while (true)
            {
                if ((DateTime.UtcNow - startWaitingUtc).TotalSeconds > 60.0)
                {
                    // Timeout elapsed
                    return;
                }

                Thread.Sleep(100); // 0.1 seconds

                DateTime lastEventUtc;
                lock(mSyncLock)
                {
                    if (mState == WatcherStatus.Starting)
                        continue;

                    if (mState != WatcherStatus.Started)
                        return;

                    lastEventUtc = mLastRelevantEventUtc;
                }

                DateTime lastActionUtc = lastEventUtc < startWaitingUtc ?
                    startWaitingUtc : lastEventUtc;

                if ((DateTime.UtcNow - lastActionUtc).TotalMilliseconds < 500.0)
                {
                    // Still receiving events
                    continue;
                }

                if (!mFsWatcher.HasPendingEvents())
                    return;
            }
        }

        /// <summary>
        /// IWatcherFsReader.StartWatching, GetDirectoryChildren and HasBeenChangesSince call this
        /// while holding mSyncLock, so the Stopped check and the move to Starting cannot interleave
        /// with another start or a stop. The monitor is a background thread, so it does not keep
        /// the process alive.
        /// </summary>
        void StartWatching()
        {
            // If unit testing, we wouldn't want to actually watch.
            if (IsUnitTesting)
                return;

            // Watching is already started or starting (may be stopping)
            // or on a directory that is not watched
            if (mState != WatcherStatus.Stopped)
                return;

            mState = WatcherStatus.Starting;

            mWatcherMonitorThread = new Thread(WatcherMonitor);
            mWatcherMonitorThread.IsBackground = true;
            mWatcherMonitorThread.Name = "Plastic SCM Watcher Monitor thread";
            mWatcherMonitorThread.Start();
        }

        /// <summary>
        /// Body of the monitor thread: start the watcher, consume events until the state leaves
        /// Started or the watcher returns null, then stop. mWatcherMonitorThread is reset even if a
        /// step throws.
        /// </summary>
        void WatcherMonitor()
        {
            try
            {
                StartMonitor();
                ProcessEvents();
                StopMonitor(mIsShutdown ? WatcherStatus.Shutdown : WatcherStatus.Stopped);
            }
            finally
            {
                mWatcherMonitorThread = null;
            }
        }

        void ProcessEvents()
        {
            while (true)
            {
                lock (mSyncLock)
                {
                    // A Stopping state, set by a root deletion or by a concurrent stop, ends the
                    // loop before it waits for another event.
                    if (mState != WatcherStatus.Started)
                        return;
                }

                WatcherEvent evt = mFsWatcher.WaitForEvent();
                if (evt == null)
                    return;

                try
                {
                    ProcessEvent(evt);
                }
                finally
                {
                    mFsWatcher.EndProcessEvent();
                }
            }
        }

        void ProcessEvent(WatcherEvent evt)
        {
            mLog.DebugFormat("Watcher '{0}' - Processing change {1} for {2}",
                mRootPath, evt.Type, evt.Path);

            try
            {
                // Only relevant changes move mLastRelevantEventUtc, which HasBeenChangesSince and
                // the testing wait rely on; the cache is updated for every event.
                if (mIsRelevantChange.Check(evt.Path, evt.Type == WatcherEvent.EventType.Changed))
                {
                    lock (mSyncLock)
                    {
                        mLastRelevantEventUtc = DateTime.UtcNow;
                    }
                }

                if (IsRootEvent(evt, mRootPath, mDirectorySeparator))
                {
                    // Root modified
                    // Due to permissions changes, for instance
                    if (evt.Type == WatcherEvent.EventType.Changed)
                        return;

                    // Root removed or moved: clear the cache,
                    // and stop monitoring if it was removed
                    mCache.Clear();

                    // Setting Stopping makes ProcessEvents exit on its next check, after which the
                    // monitor thread calls StopMonitor.
                    if (evt.Type == WatcherEvent.EventType.Deleted ||
                        evt.Type == WatcherEvent.EventType.Clean)
                    {
                        lock (mSyncLock)
                        {
                            mState = WatcherStatus.Stopping;
                        }
                    }

                    return;
                }

                // Is a not loaded directory
                if (mCache.IsEmpty())
                    return;

                // The cached listing of the parent directory is dropped for every event type, so a
                // created, changed or deleted entry is reread from disk next time.
                mCache.CleanParentDirectoryContent(evt.Path);

                if (evt.Type == WatcherEvent.EventType.Deleted ||
                    evt.Type == WatcherEvent.EventType.Clean)
                {
                    if (!evt.bIsDirectory)
                    {
                        // A file deleted
                        return;
                    }

                    // A deleted directory also loses the cached listings of everything below it.
                    mCache.CleanContentUnderPath(evt.Path);
                    return;
                }

                if (evt.Type != WatcherEvent.EventType.Moved)
                    return;

                // A move changes both parents: the new one was cleaned above and the old one is
                // cleaned here; for a moved directory, both paths are then passed to
                // UpdateContentUnderMovedPath.
                var moved = (WatcherMovedEvent)evt;
                mCache.CleanParentDirectoryContent(moved.OldPath);
                if (!evt.bIsDirectory)
                {
                    // A file moved
                    return;
                }

                mCache.UpdateContentUnderMovedPath(moved.OldPath, moved.Path);
            }
            catch (Exception ex)
            {
                mLog.DebugFormat(
                    "Watcher '{0}' - The event {1} for {2} cannot be processed. "
                    +"Error: {3}{4}{5}",
                    mRootPath, evt.Type, evt.Path, ex.Message, Environment.NewLine, ex.StackTrace);

                // Any processing failure drops the whole cache, so later listings are rebuilt
                // instead of served from possibly stale entries.
                mCache.Clear();
            }
        }

        /// <summary>
        /// Returns early when a stop has already happened; a CancelStart becomes Stopping so that
        /// the StopMonitor call which follows on the monitor thread completes the stop.
        /// </summary>
        void StartMonitor()
        {
            lock (mSyncLock)
            {
                if (mState == WatcherStatus.NotAvailable ||
                    mState == WatcherStatus.Stopped ||
                    mState == WatcherStatus.Shutdown)
                    return;

                if (mState == WatcherStatus.CancelStart)
                {
                    mState = WatcherStatus.Stopping;
                    return;
                }
            }

            try
            {
                mIsRelevantChange.Enable();
                mFsWatcher.Start();

                lock (mSyncLock)
                {
                    if (mState == WatcherStatus.NotAvailable)
                        return;

                    // If the state left Starting while the watcher was starting, a stop was
                    // requested in the meantime, so the state goes to Stopping and the monitor
                    // stops right away.
                    if (mState != WatcherStatus.Starting)
                    {
                        mState = WatcherStatus.Stopping;
                        return;
                    }

                    // The cache is cleared on entering Started, so nothing read before watching
                    // began is served from it.
                    mLastRelevantEventUtc = DateTime.UtcNow;
                    mCache.Clear();
                    mState = WatcherStatus.Started;
                }

                mLog.DebugFormat("Watcher '{0}' started", mRootPath);

                if (!mbIsVfs)
                    return;

                // For a VFS workspace, the cache is then filled from the VFS, outside the lock.
                GetFsNodeTreeFromVfs.TryPopulateCache(mRootPath, mCache);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "Watcher '{0}' cannot be started. Disabled. Error: {1}",
                    mRootPath, ex.Message);

                mLog.DebugFormat(
                    "Watcher '{0}' cannot be started. Error: {1}{2}{3}",
                    mRootPath, ex.Message, Environment.NewLine, ex.StackTrace);

                lock (mSyncLock)
                {
                    // NotAvailable is final, so all later listings inside the root use the default
                    // reader.
                    mState = WatcherStatus.NotAvailable;
                }
            }
        }

        /// <summary>
        /// The cache is cleared on every call, even when nothing else is done. A stop during
        /// Starting only marks CancelStart and leaves the actual stop to the monitor thread, which
        /// reaches StopMonitor after StartMonitor.
        /// </summary>
        void StopMonitor(WatcherStatus stoppedStatus)
        {
            lock (mSyncLock)
            {
                mCache.Clear();

                if (mState == WatcherStatus.NotAvailable ||
                    mState == WatcherStatus.Stopped ||
                    mState == WatcherStatus.Shutdown)
                    return;

                if (mState == WatcherStatus.Starting)
                {
                    mState = WatcherStatus.CancelStart;
                    return;
                }

                mState = WatcherStatus.Stopping;
            }

            try
            {
                mIsRelevantChange.Disable();
                mFsWatcher.Stop();
                // The watch limit is not queried when shutting down; if the limit was reached, the
                // state becomes NotAvailable so the watcher is not started again.
                bool bIsWatchLimitReached = stoppedStatus != WatcherStatus.Shutdown &&
                    mFsWatcher.IsWatchLimitReached();

                lock (mSyncLock)
                {
                    mCache.Clear();

                    if (mState == WatcherStatus.NotAvailable)
                        return;

                    if (bIsWatchLimitReached)
                    {
                        mState = WatcherStatus.NotAvailable;
                        return;
                    }

                    mState = stoppedStatus;
                }

                mLog.DebugFormat("Watcher '{0}' stopped: '{1}'", mRootPath, mState);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "Watcher '{0}' cannot be stopped. Disabled. Error: {1}",
                    mRootPath, ex.Message);

                mLog.DebugFormat(
                    "Watcher '{0}' cannot be stopped. Error: {1}{2}{3}",
                    mRootPath, ex.Message, Environment.NewLine, ex.StackTrace);

                lock (mSyncLock)
                {
                    mState = WatcherStatus.NotAvailable;
                }
            }
        }

        /// <summary>
        /// With root /wk, both /wk and /wk/src are contained but /wkx is not, because the character
        /// after the root must be a separator; the prefix test uses PathHelper's path comparison.
        /// </summary>
        static bool IsContainedDirectory(
            string directory, string rootPath, char directorySeparator)
        {
            if (directory == null ||
                directory.Length < rootPath.Length ||
                !directory.StartsWith(
                    rootPath, PathHelper.GetPathComparison()))
                return false;

            return directory.Length == rootPath.Length ||
                directory[rootPath.Length] == directorySeparator;
        }

        static bool IsRootEvent(
            WatcherEvent evt, string rootPath, char directorySeparator)
        {
            // An event without a path is treated as a root event, which makes ProcessEvent clear
            // the cache.
            if (evt.Path == null)
                return true;

            return evt.bIsDirectory && PathHelper.IsSamePath(
                evt.Path, rootPath, directorySeparator);
        }
    }
}
