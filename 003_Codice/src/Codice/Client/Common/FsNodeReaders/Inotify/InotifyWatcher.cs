/*
 * Watches a directory tree on Linux through inotify and turns the kernel's raw records into
 * watcher events, which are queued in a pending-events object that the consumer drains with
 * WaitForEvent and EndProcessEvent. Starting registers a watch on the root and on every directory
 * found under it, then a background thread reads the inotify descriptor, parses each buffer and
 * maps every record to a Created, Changed, Deleted or Moved event. A rename is matched by its
 * cookie: the MovedFrom half is parked among the candidates until the MovedTo half arrives, and a
 * timer turns stale unmatched halves into Deleted events. mSyncLock guards the stopped flag, the
 * descriptor, the root watch and the timer, and stopping removes the watches, closes the
 * descriptor and finishes the queue.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.Client.Common.FsNodeReaders.Inotify
{
    /// <summary>
    /// A new instance starts stopped, so nothing is watched until the IFsWatcher Start is called.
    /// </summary>
    internal class InotifyWatcher : WatcherFsNodeReader.IFsWatcher
    {
        /// <summary>
        /// Opens and closes a test inotify instance on the first call, then returns the cached
        /// answer from every later call; the lock keeps two first callers from both probing.
        /// </summary>
        public static bool IsInotifyAvailable()
        {
            lock (mIsAvailableLock)
            {
                if (mbIsAvailableInitialized)
                    return mbIsAvailable;

                mbIsAvailable = CheckIsAvailable();
                mbIsAvailableInitialized = true;

                return mbIsAvailable;
            }
        }

        /// <summary>
        /// Throws NotSupportedException when no inotify instance can be created, so a caller gets
        /// either a usable descriptor or no watcher at all.
        /// </summary>
        public static InotifyWatcher Build(string fullPath, string ignoredDirPath)
        {
            nint fd = GetInotifyInstance();

            if (fd == -1)
                throw new NotSupportedException("Inotify is not available.");

            return new InotifyWatcher(fd, fullPath, ignoredDirPath);
        }

        [DllImport("libc", EntryPoint = "close")]
        internal static extern int Close(nint fd);

        [DllImport("libc", EntryPoint = "read")]
        private static extern int ReadFromFD(nint fd, byte[] buffer, nint length);

        /// <summary>
        /// Parked MovedFrom halves count as pending because the timer can still turn them into
        /// Deleted events, so a consumer keeps waiting for them.
        /// </summary>
        bool WatcherFsNodeReader.IFsWatcher.HasPendingEvents()
        {
            if (mEvents.HasPendingEvents())
                return true;

            lock (mSyncLock)
            {
                return !mMvCandidates.IsEmpty();
            }
        }

        Watcher.WatcherEvent WatcherFsNodeReader.IFsWatcher.WaitForEvent()
        {
            return mEvents.WaitForEvent();
        }

        void WatcherFsNodeReader.IFsWatcher.EndProcessEvent()
        {
            mEvents.EndProcessEvent();
        }

        void WatcherFsNodeReader.IFsWatcher.Start()
        {
            StartDispatching();
        }

        void WatcherFsNodeReader.IFsWatcher.Stop()
        {
            StopDispatching();
        }

        bool WatcherFsNodeReader.IFsWatcher.IsWatchLimitReached()
        {
            lock (mSyncLock)
            {
                return mbIsWatchLimitReached;
            }
        }

        private InotifyWatcher(nint fd, string fullPath, string ignoredDirPath)
        {
            mFD = fd;
            mFullPath = fullPath;
            mIgnoredDirPath = ignoredDirPath;
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        private static extern nint GetInotifyInstance();

        [MethodImpl(MethodImplOptions.InternalCall)]
        private static extern int AddWatch(nint fd, string name, InotifyMask mask);

        [MethodImpl(MethodImplOptions.InternalCall)]
        private static extern nint RemoveWatch(nint fd, int wd);

        /// <summary>
        /// A second call while running returns at once. After a stop the descriptor is -1 and is
        /// reopened here, and a new reading thread is created only when the old one has exited and
        /// cleared mThread. The timer is built with no due time, so it stays idle until
        /// EventsMonitor arms it.
        /// </summary>
        private void StartDispatching()
        {
            lock (mSyncLock)
            {
                if (!mbIsStopped)
                    return;

                if (mFD == -1)
                    mFD = GetInotifyInstance();

                if (mThread == null)
                {
                    mThread = new Thread(EventsMonitor);
                    mThread.IsBackground = true;
                    mThread.Start();
                }

                if (mMvCandidateCleanerTimer == null)
                    mMvCandidateCleanerTimer = new Timer(ProcessOutOfDateMovedFromEvents);

                mbIsStopped = false;

                mEvents.Start();
            }

            // Registration runs outside the lock because it can walk a large tree. If it fails,
            // the watcher is stopped again before rethrowing, so a failed start leaves no thread
            // reading a half-registered tree; a watch-limit failure is first recorded for
            // IsWatchLimitReached.
            try
            {
                InotifyWatch rootWatch = StartMonitoringDirectory(mFullPath);
                lock (mSyncLock)
                {
                    mRootWatch = rootWatch;
                }
            }
            catch (Exception ex)
            {
                if (IsWatchLimitException(ex))
                {
                    lock (mSyncLock)
                    {
                        mbIsWatchLimitReached = true;
                    }
                }

                StopDispatching();
                throw;
            }
        }

        /// <summary>
        /// The stopped flag is set first, under the lock, so the reading loop ends and
        /// RegisterWatch refuses new watches while the existing ones are removed.
        /// </summary>
        private void StopDispatching()
        {
            lock (mSyncLock)
            {
                if (mbIsStopped)
                    return;

                mbIsStopped = true;
            }

            IList<InotifyWatch> watchesToUnregister = mWatches.GetAllWatches();
            try
            {
                // If any removal throws, the cache is emptied anyway, so the next start begins
                // with no stale descriptors.
                foreach (InotifyWatch watchToUnregister in watchesToUnregister)
                    UnregisterWatch(watchToUnregister);
            }
            catch
            {
                mWatches.Clear();
            }

            mMvCandidates.Clear();

            // The descriptor is closed and set to -1 under the lock, so UnregisterWatch and
            // RegisterWatch never use it half closed; finishing mEvents ends the consumer's queue
            // for this run.
            lock (mSyncLock)
            {
                nint fd = mFD;
                mFD = -1;

                Close(fd);

                mRootWatch = null;
                mbIsMvCandidateCleanerTimerRunnig = false;

                mMvCandidateCleanerTimer.Dispose();
                mMvCandidateCleanerTimer = null;

                mEvents.Finish();
            }
        }

        /// <summary>
        /// The root is registered first so that its watch is the one returned. The directory list
        /// can hold the root itself, which is skipped to avoid a second watch on it. RegisterWatch
        /// returns null for ignored or stopped cases, so the result can be null.
        /// </summary>
        private InotifyWatch StartMonitoringDirectory(string directory)
        {
            List<string> dirs = LinuxFsNodeReader.FindDirectoriesUnderPath(directory);

            InotifyWatch rootWatch = RegisterWatch(directory);

            foreach (string dir in dirs)
            {
                if (dir == directory)
                    continue;

                RegisterWatch(dir);
            }

            return rootWatch;
        }

        /// <summary>
        /// Runs on the background thread until the watcher is stopped. A read result of -1 is
        /// retried on the next pass. After each buffer, the timer is armed at 500 ms when MovedFrom
        /// halves are waiting and it is neither flagged as running nor already disposed.
        /// </summary>
        private void EventsMonitor()
        {
            const int evt_buff_size = 4096;
            byte[] buffer = new byte[evt_buff_size];

            try
            {
                while (!IsStopped())
                {
                    int length = ReadFromFD(mFD, buffer, evt_buff_size);

                    if (length == -1)
                        continue;

                    ProcessEvents(buffer, length);

                    lock (mSyncLock)
                    {
                        if (mbIsMvCandidateCleanerTimerRunnig || mMvCandidateCleanerTimer == null)
                            continue;

                        if (mMvCandidates.IsEmpty())
                            continue;

                        // Start the timer to process them later.

                        mMvCandidateCleanerTimer.Change(500, 500);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a queue overflow raised by ProcessEvents, replaces the
                // queued events with one Clean event for the root and stops the watcher, so the
                // consumer learns that tracking was lost.
                GenerateCleanAllEvent();

                if (IsWatchLimitException(ex))
                {
                    lock (mSyncLock)
                    {
                        mbIsWatchLimitReached = true;
                    }
                }

                StopDispatching();

                mLog.WarnFormat("Inotify monitor error {0}", ex.Message);
                mLog.DebugFormat("Inotify monitor error {0}{1}{2}", ex.StackTrace, Environment.NewLine, ex.StackTrace);
            }
            finally
            {
                // Clearing mThread lets a later StartDispatching create a fresh reading thread.
                mThread = null;
            }
        }

        private bool IsStopped()
        {
            lock (mSyncLock)
            {
                return mbIsStopped;
            }
        }

        /// <summary>
        /// Timer callback. Each MovedFrom half that has waited too long without a matching MovedTo
        /// becomes a Deleted event at its old path. A null list means nothing is stale yet.
        /// </summary>
        private void ProcessOutOfDateMovedFromEvents(object state)
        {
            IList<InotifyEvent> eventsToProcess = mMvCandidates.GetOutOfDateMovedFrom();

            if (eventsToProcess == null)
                return;

            foreach (InotifyEvent e in eventsToProcess)
            {
                if (!mWatches.TryGetWatch(e.WatchDescriptor, out InotifyWatch watch))
                {
                    mLog.InfoFormat(
                        "InotifyWatcher. Watch not found for movedFrom event {0} (name {1}). Event discarded.",
                        e.WatchDescriptor, e.Name);
                    continue;
                }

                string fullPath = e.Name == null ? watch.DirectoryPath : Path.Combine(watch.DirectoryPath, e.Name);

                // The event was not eaten and the element was possibly deleted.
                GenerateEvent(Watcher.WatcherEvent.EventType.Deleted, fullPath, IsSet(InotifyMask.Directory, e.Mask));
            }

            lock (mSyncLock)
            {
                //If the timer is not running it was stopped by eatmovedtoevents
                if (!mbIsMvCandidateCleanerTimerRunnig)
                    return;

                 //If the dictionary is empty, we need to stop the timer
                if (!mMvCandidates.IsEmpty())
                    return;

                mMvCandidateCleanerTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// StartReadEvents and EndReadEvents bracket one buffer, and the finally block ends the
        /// bracket even when an overflow throws. Records vary in length, so the position advances
        /// by what each read consumed: with length 80 and records of 32 and 48 bytes, the position
        /// goes 0, 32, 80 and the loop stops. A read of zero or less ends the buffer, so the loop
        /// cannot spin in place.
        /// </summary>
        private void ProcessEvents(byte[] buffer, int length)
        {
            mEvents.StartReadEvents();

            try
            {
                int currentPosition = 0;
                while (length > currentPosition)
                {
                    int bytesRead = InotifyEventReader.ReadEvent(buffer, currentPosition, length, out InotifyEvent evt);

                    if (bytesRead <= 0)
                        break;

                    currentPosition += bytesRead;

                    if (IsSet(InotifyMask.Overflow, evt.Mask))
                    {
                        mLog.Warn("InotifyWatcher: Too many events. Event queue overflown.");
                        throw new Exception("Too many events. Event queue overflown");
                    }

                    ProcessEvent(evt);
                }
            }
            finally
            {
                mEvents.EndReadEvents();
            }
        }

        /// <summary>
        /// Checks run in a fixed order, and the first matching bit decides the event. A record
        /// whose name is null is about the watched directory itself, so its path is the watch's
        /// directory path.
        /// </summary>
        private void ProcessEvent(InotifyEvent evt)
        {

            mLog.DebugFormat("InotifyWatcher. Event {0} name {1} mask {2}",
            evt.WatchDescriptor, evt.Name, evt.Mask);

            if (!IsSet(
                    InotifyMask.Modify |
                    InotifyMask.Attrib |
                    InotifyMask.MovedFrom |
                    InotifyMask.MovedTo |
                    InotifyMask.Create |
                    InotifyMask.Delete |
                    InotifyMask.DeleteSelf |
                    InotifyMask.MoveSelf,
                    evt.Mask))
                return;

            // Entries directly under the root that WkChecker.IsWkConfigDir accepts produce no
            // events.
            if (IsEventOnRootDirectoryWatch(evt) &&
                WkChecker.IsWkConfigDir(evt.Name))
                return;

            if (!mWatches.TryGetWatch(evt.WatchDescriptor, out InotifyWatch watch))
            {
                mLog.InfoFormat(
                    "InotifyWatcher. Watch not found for event {0} (mask {1}, name {2}). Discarded event.",
                    evt.WatchDescriptor, evt.Mask, evt.Name);
                return;
            }

            // Only a move of the root itself is reported, as a Deleted root followed by a stop. A
            // moved subdirectory is already reported through its parent's MovedFrom and MovedTo
            // records.
            if (IsSet(InotifyMask.MoveSelf, evt.Mask))
            {
                if (!IsEventOnRootDirectoryWatch(evt))
                    return;

                GenerateEvent(Watcher.WatcherEvent.EventType.Deleted, mFullPath, true);
                StopDispatching();
                return;
            }

            // Can't open file/dir when DeleteSelf event was fired
            //https://stackoverflow.com/questions/10972549/why-does-inotify-report-delete-self-and-ignored-events-for-deleted-files
            if (IsSet(InotifyMask.DeleteSelf, evt.Mask))
            {
                UnregisterWatch(watch);

                if (!IsEventOnRootDirectoryWatch(evt))
                    return;

                GenerateEvent(Watcher.WatcherEvent.EventType.Deleted, mFullPath, true);
                StopDispatching();
                return;
            }

            string path = evt.Name == null ? watch.DirectoryPath : Path.Combine(watch.DirectoryPath, evt.Name);
            bool bIsDir = IsSet(InotifyMask.Directory, evt.Mask);

            if (IsSet(InotifyMask.Modify | InotifyMask.Attrib, evt.Mask))
            {
                GenerateEvent(Watcher.WatcherEvent.EventType.Changed, path, bIsDir);
                return;
            }

            // When a new directory is created, its watch is added together with watches on any
            // subdirectories that already exist inside it when it is scanned.
            if (IsSet(InotifyMask.Create, evt.Mask))
            {
                GenerateEvent(Watcher.WatcherEvent.EventType.Created, path, bIsDir);

                if (bIsDir)
                {
                    StartMonitoringDirectory(path);
                    GenerateEvent(Watcher.WatcherEvent.EventType.Deleted, path, true);
                }
                return;
            }

            if (IsSet(InotifyMask.Delete, evt.Mask))
            {
                GenerateEvent(Watcher.WatcherEvent.EventType.Deleted, path, bIsDir);
                return;
            }

            // A MovedFrom record on the root with no name means the root itself was moved away.
            // Any other MovedFrom is parked until its MovedTo half arrives or the timer expires
            // it.
            if (IsSet(InotifyMask.MovedFrom, evt.Mask))
            {
                if (IsEventOnRootDirectoryWatch(evt) && evt.Name == null)
                {
                    GenerateEvent(Watcher.WatcherEvent.EventType.Deleted, mFullPath, true);
                    StopDispatching();
                    return;
                }

                mMvCandidates.AddMovedFrom(evt);
                return;
            }

            if (!IsSet(InotifyMask.MovedTo, evt.Mask))
                return;

            // With no parked half for this cookie, the item came from outside the tree, so it is
            // reported as Created.
            if (!mMvCandidates.TryGetMovedFrom(evt.Cookie, out InotifyEvent evtMovedFrom))
            {
                mLog.DebugFormat(
                    "InotifyWatcher. MovedFrom event not found for {0} (name {1}). An added event will be used",
                    evt.WatchDescriptor, evt.Name);
                GenerateEvent(Watcher.WatcherEvent.EventType.Created, path, bIsDir);
                return;
            }

            InotifyWatch watchMovedFrom = null;
            if (!mWatches.TryGetWatch(evtMovedFrom.WatchDescriptor, out watchMovedFrom))
            {
                mLog.InfoFormat(
                    "InotifyWatcher. Watch not found for movedFrom event {0} (name {1}), so event movedTo {2} (path:{3}) is converted on an added event.",
                    evtMovedFrom.WatchDescriptor, evtMovedFrom.Name, evt.WatchDescriptor, evt.Name);
                GenerateEvent(Watcher.WatcherEvent.EventType.Created, path, bIsDir);
                return;
            }

            // Check whether path may include "Name = null"
            // When EventTypes to monitor includes MoveSelf.
            // https://man7.org/linux/man-pages/man7/inotify.7.html
            string oldPath = evtMovedFrom.Name == null ?
                watchMovedFrom.DirectoryPath :
                Path.Combine(watchMovedFrom.DirectoryPath, evtMovedFrom.Name);

            // For a renamed directory, the cached watches are repointed from the old path to the
            // new one, so later records under it resolve to the new location. For example,
            // MovedFrom with cookie 7 and name a in /w, followed by MovedTo with cookie 7 and name
            // b in /w, gives a Moved event from /w/a to /w/b.
            if (bIsDir)
                mWatches.UpdatePaths(oldPath, path);

            GenerateMovedEvent(oldPath, path, bIsDir);
        }

        /// <summary>
        /// Returns false before the root watch exists and after a stop, because mRootWatch is null
        /// then.
        /// </summary>
        private bool IsEventOnRootDirectoryWatch(InotifyEvent evt)
        {
            lock (mSyncLock)
            {
                if (mRootWatch == null)
                    return false;

                return mRootWatch.WatchDescriptor == evt.WatchDescriptor;
            }
        }

        /// <summary>
        /// True when any bit of toCheck is present, so a combined mask means "any of". For example,
        /// toCheck Modify|Attrib against mask Create|Directory gives 0, so it returns false.
        /// </summary>
        private static bool IsSet(InotifyMask toCheck, InotifyMask mask)
        {
            return (mask & toCheck) != 0;
        }

        private void GenerateEvent(Watcher.WatcherEvent.EventType type, string path, bool bIsDir)
        {
            mEvents.AddEvent(
                new Watcher.WatcherEvent
                {
                    Path = path,
                    Type = type,
                    bIsDirectory = bIsDir
                });
        }

        private void GenerateMovedEvent(string oldPath, string newPath, bool bIsDir)
        {
            mEvents.AddEvent(
                new Watcher.WatcherMovedEvent
                {
                    OldPath = oldPath,
                    Path = newPath,
                    Type = Watcher.WatcherEvent.EventType.Moved,
                    bIsDirectory = bIsDir
                });
        }

        /// <summary>
        /// Queued events are dropped first, so the consumer sees only the single Clean event for
        /// the whole root.
        /// </summary>
        private void GenerateCleanAllEvent()
        {
            var e = new Watcher.WatcherEvent();
            e.bIsDirectory = true;
            e.Path = mFullPath;
            e.Type = Watcher.WatcherEvent.EventType.Clean;

            mEvents.Clean();
            mEvents.AddEvent(e);
        }

        /// <summary>
        /// The kernel removal runs under the lock so that StopDispatching cannot close the
        /// descriptor in between. The cache entry is removed afterwards in either case.
        /// </summary>
        private void UnregisterWatch(InotifyWatch dirWatch)
        {
            lock (mSyncLock)
            {
                // This case can happen when DeleteSelf event is fired and then
                // StopDispatching() is invoked (since UnRegisterWatch too tries to remove
                // the watch which in turn is already removed by kernel.)
                if (mbIsStopped && mFD == -1)
                    return;

                RemoveWatch(mFD, dirWatch.WatchDescriptor);
            }
            mWatches.RemoveWatch(dirWatch);
        }

        /// <summary>
        /// Returns null, without adding a watch, when PathHelper places the directory inside
        /// mIgnoredDirPath, or when the watcher is stopped. The lock keeps the descriptor open
        /// while the watch is added.
        /// </summary>
        private InotifyWatch RegisterWatch(string directory)
        {
            if (PathHelper.IsContainedOn(directory, mIgnoredDirPath))
                return null;

            int watchDescriptor;

            lock(mSyncLock)
            {
                if (mbIsStopped)
                    return null;

                watchDescriptor = AddDirectoryWatch(mFD, directory);
            }

            var watch = new InotifyWatch(watchDescriptor, directory);
            mWatches.AddWatch(watch);

            return watch;
        }

        /// <summary>
        /// A result of -1 is turned into a Win32Exception that carries the last error code, so
        /// IsWatchLimitException can later recognise the limit case by NativeErrorCode. Only the
        /// WATCHERS_LIMIT_ERROR_CODE case gets the longer message.
        /// </summary>
        private static int AddDirectoryWatch(nint fd, string directory)
        {
            int watchDescriptor = AddWatch(
                fd,
                directory,
                InotifyMask.Modify |
                InotifyMask.Attrib |
                InotifyMask.MovedFrom |
                InotifyMask.MovedTo |
                InotifyMask.Create |
                InotifyMask.Delete |
                InotifyMask.DeleteSelf |
                InotifyMask.MoveSelf |
                InotifyMask.OnlyDir |
                InotifyMask.DontFollow);

            if (watchDescriptor != -1)
                return watchDescriptor;

            int lastError = Marshal.GetLastWin32Error();

            if (lastError != WATCHERS_LIMIT_ERROR_CODE)
                throw new Win32Exception(lastError);

            // Report the max_user_watches before throwing the exception to ease the
            // investigation in case the user reports it.
            string maxWatches = GetMaxUserWatches();
            string message = string.Format(
                "The per-user inotify watches limit of {0} has been reached. " +
                "If you're experiencing problems with your application, increase that limit " +
                "in /proc/sys/fs/inotify/max_user_watches.",
                maxWatches);

            throw new Win32Exception(lastError, message);
        }

        /// <summary>
        /// Returns the first line of the proc file, or "(unknown)" when it cannot be read, so
        /// building the limit message never throws a different exception.
        /// </summary>
        private static string GetMaxUserWatches()
        {
            try
            {
                using (StreamReader sr = new StreamReader("/proc/sys/fs/inotify/max_user_watches"))
                {
                    return sr.ReadLine();
                }
            }
            catch
            {
                return "(unknown)";
            }
        }

        /// <summary>
        /// Any exception while probing, as well as a -1 descriptor, counts as unavailable and is
        /// logged as a warning.
        /// </summary>
        private static bool CheckIsAvailable()
        {
            try
            {
                nint fd = GetInotifyInstance();

                if (fd == -1)
                {
                    mLog.Warn("Watcher disabled. Inotify is not available.");
                    return false;
                }

                Close(fd);
                return true;
            }
            catch (Exception e)
            {
                mLog.WarnFormat("Watcher disabled. Inotify is not available. Error:{0}", e.Message);
                return false;
            }
        }

        private static bool IsWatchLimitException(Exception ex)
        {
            if (!(ex is Win32Exception win32Exception))
                return false;

            return win32Exception.NativeErrorCode == WATCHERS_LIMIT_ERROR_CODE;
        }

        internal const int WATCHERS_LIMIT_ERROR_CODE = 4;

        /// <summary>
        /// Guards the stopped flag, the descriptor, the root watch, the timer and its running flag,
        /// and the watch-limit flag. The fields are also volatile because some of them, such as mFD
        /// in the reading loop, are read without the lock.
        /// </summary>
        private readonly object mSyncLock = new object();

        /// <summary>
        /// Starts true, so StartDispatching's "already running" check lets the first start through.
        /// </summary>
        private volatile bool mbIsStopped = true;
        private volatile InotifyWatch mRootWatch;
        /// <summary>
        /// Holds -1 while stopped; StartDispatching reopens it.
        /// </summary>
        private volatile nint mFD;
        private volatile Thread mThread;
        private volatile Timer mMvCandidateCleanerTimer;
        private volatile bool mbIsMvCandidateCleanerTimerRunnig;
        private volatile bool mbIsWatchLimitReached;

        private readonly string mFullPath;
        private readonly string mIgnoredDirPath;

        private readonly InotifyWatcher_WatchesCache mWatches = new InotifyWatcher_WatchesCache();
        private readonly InotifyWatcher_MovedFromCandidates mMvCandidates = new InotifyWatcher_MovedFromCandidates();
        private readonly Watcher.PendingWatcherEvents mEvents = new Watcher.PendingWatcherEvents();

        private const InotifyMask DIRECTORY_WATCH_MASK =
            InotifyMask.Modify |
            InotifyMask.Attrib |
            InotifyMask.MovedFrom |
            InotifyMask.MovedTo |
            InotifyMask.Create |
            InotifyMask.Delete |
            InotifyMask.DeleteSelf |
            InotifyMask.MoveSelf |
            InotifyMask.OnlyDir |
            InotifyMask.DontFollow;


        private const InotifyMask INTERESTING_EVENTS =
            InotifyMask.Modify |
            InotifyMask.Attrib |
            InotifyMask.MovedFrom |
            InotifyMask.MovedTo |
            InotifyMask.Create |
            InotifyMask.Delete |
            InotifyMask.DeleteSelf |
            InotifyMask.MoveSelf;

        private static readonly ILog mLog = LogManager.GetLogger("WatcherFsNodeReader");

        /// <summary>
        /// The availability probe result, shared by all instances and guarded by mIsAvailableLock.
        /// </summary>
        private static bool mbIsAvailable = false;
        private static bool mbIsAvailableInitialized = false;
        private static object mIsAvailableLock = new object();
    }
}
