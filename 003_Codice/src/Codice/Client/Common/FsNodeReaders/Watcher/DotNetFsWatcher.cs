/*
 * Watches a working tree for file system changes and turns them into WatcherEvent items queued in
 * a PendingWatcherEvents, which a consumer drains through HasPendingEvents, WaitForEvent and
 * EndProcessEvent. Start builds a wrapper around either the .NET FileSystemWatcher or a Mono
 * watcher and hooks its events. It then blocks, creating a beacon file every 100 ms, until the
 * first event or error shows that the watcher is live. Each callback filters out changes under the
 * dot-plastic folder and queues ordinary changes. Watcher errors, handler exceptions, deletion of
 * that folder and bursts above a configured per-second rate all replace the queue with a Clean
 * event for the root. Stop unhooks and disposes the watcher and resets the state, so a later Start
 * builds a fresh one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;

using Codice.Utils;
using Codice.LogWrapper;

using IFsWatcher = Codice.Client.Common.FsNodeReaders.WatcherFsNodeReader.IFsWatcher;

namespace Codice.Client.Common.FsNodeReaders.Watcher
{
    /// <summary>
    /// Start and Stop are serialized on mWatcherLock; callbacks take that lock only to signal that
    /// watching has begun.
    /// </summary>
    public class DotNetFsWatcher : IFsWatcher
    {
        /// <summary>
        /// Only stores the paths; no watcher exists until Start is called.
        /// </summary>
        public DotNetFsWatcher(string rootPath, string dotPlasticFolderPath)
        {
            mRootPath = rootPath;
            mDotPlasticFolderPath = dotPlasticFolderPath;
        }

        bool IFsWatcher.HasPendingEvents()
        {
            return mEvents.HasPendingEvents();
        }

        WatcherEvent IFsWatcher.WaitForEvent()
        {
            return mEvents.WaitForEvent();
        }

        void IFsWatcher.EndProcessEvent()
        {
            mEvents.EndProcessEvent();
        }

        void IFsWatcher.Start()
        {
            lock (mWatcherLock)
            {
                // A second Start without a Stop only re-enables the existing watcher, so mEvents
                // is not restarted and handlers are not attached twice.
                if (mWatcher != null)
                {
                    if (!mWatcher.EnableRaisingEvents)
                        mWatcher.EnableRaisingEvents = true;
                    return;
                }

                // The queue is started before any handler is attached, so the first callback finds
                // it started.
                mEvents.Start();

                mWatcher = new FileSystemWatcherWrapper(mRootPath);
                mWatcher.IncludeSubdirectories = true;

                // Attribute and size changes are not in the filter, so they alone raise no Changed
                // events.
                mWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName;

                mWatcher.Renamed += OnEvent;
                mWatcher.Changed += OnEvent;
                mWatcher.Deleted += OnEvent;
                mWatcher.Created += OnEvent;
                mWatcher.Error += OnError;
                mWatcher.EnableRaisingEvents = true;

                // Called while holding the lock; Monitor.Wait inside releases it, which lets
                // SetIsAlreadyWatching in a callback take the lock and pulse. Start returns only
                // after a callback has set mIsAlreadyWatching or pulsed the lock.
                EnsureWatching(mWatcherLock);
            }
        }

        void IFsWatcher.Stop()
        {
            lock (mWatcherLock)
            {
                if (mWatcher == null)
                    return;

                // Raising is switched off before the handlers are detached and the watcher
                // disposed.
                mWatcher.EnableRaisingEvents = false;

                mWatcher.Renamed -= OnEvent;
                mWatcher.Changed -= OnEvent;
                mWatcher.Created -= OnEvent;
                mWatcher.Deleted -= OnEvent;
                mWatcher.Error -= OnError;
                mWatcher.Dispose();
                mWatcher = null;
                // Resetting the flag makes the next Start wait for a fresh beacon event again.
                mIsAlreadyWatching = false;
                mEvents.Finish();
            }
        }

        /// <summary>
        /// This implementation never reports a watch limit.
        /// </summary>
        bool IFsWatcher.IsWatchLimitReached()
        {
            return false;
        }

        /// <summary>
        /// Once the flag is set, callbacks skip the lock entirely; volatile makes this unlocked
        /// read see the write made under the lock. The Pulse wakes EnsureWatching out of its
        /// Monitor.Wait.
        /// </summary>
        void SetIsAlreadyWatching()
        {
            if (mIsAlreadyWatching)
                return;

            lock (mWatcherLock)
            {
                mIsAlreadyWatching = true;
                Monitor.Pulse(mWatcherLock);
            }
        }

        /// <summary>
        /// StartReadEvents and EndReadEvents bracket the handling; EndReadEvents sits in finally,
        /// so it runs after every early return and after an exception.
        /// </summary>
        void OnEvent(object sender, FileSystemEventArgs e)
        {
            SetIsAlreadyWatching();
            mEvents.StartReadEvents();

            try
            {
                mLog.DebugFormat("FsWatcher. Event path:'{0}' type:{1}",
                    e.FullPath, e.ChangeType);

                // Nothing under the dot-plastic folder is queued. Only a Created or Deleted of the
                // folder itself matters: a Changed on a file inside it returns at the next check,
                // while a Deleted of the folder path leads to a Clean.
                if (PathHelper.IsContainedOn(e.FullPath, mDotPlasticFolderPath))
                {
                    if ((e.ChangeType != WatcherChangeTypes.Deleted) &&
                        (e.ChangeType != WatcherChangeTypes.Created))
                        return;

                    if (!PathHelper.IsSamePath(e.FullPath, mDotPlasticFolderPath))
                        return;

                    if (e.ChangeType == WatcherChangeTypes.Deleted)
                    {
                        AddCleanAllEvent(mRootPath, mEvents);
                        mLog.DebugFormat("The {0} folder was deleted. Cleaning the fswatcher", mDotPlasticFolderPath);
                        return;
                    }

                    // A re-created folder causes a Clean only on macOS; elsewhere its Created
                    // event is dropped.
                    if (!PlatformIdentifier.IsMac())
                        return;

                    AddCleanAllEvent(mRootPath, mEvents);
                    mLog.DebugFormat("The {0} folder was re-created. Cleaning the fswatcher", mDotPlasticFolderPath);
                    return;
                }

                // The event is queued before the rate is checked, so when the limit is exceeded
                // this event is discarded along with the rest by the Clean.
                mEvents.AddEvent(BuildWatcherEvent(e));

                // Queue<T> is not thread-safe, so the rate window is only touched under its own
                // lock.
                lock (mLastSecondEvents)
                {
                    if (!IsEventsSpeedLimitExceeded(mRootPath, mLastSecondEvents))
                        return;

                    // Emptying the window restarts the count, so another Clean needs a new burst
                    // that again exceeds the limit.
                    mLastSecondEvents.Clear();
                }

                AddCleanAllEvent(mRootPath, mEvents);

                mLog.ErrorFormat("Too many events are raised on the last second for '{0}'.", mRootPath);
            }
            catch (Exception ex)
            {
                // On any handler failure the queue is left with a Clean event for the root instead
                // of a possibly incomplete list of changes.
                AddCleanAllEvent(mRootPath, mEvents);

                mLog.ErrorFormat(
                    "Error handling event for '{0}'. Error:{1}",
                    e.FullPath,
                    ex.Message);

                mLog.DebugFormat("Stacktrace: {0}", ex.StackTrace);
            }
            finally
            {
                mEvents.EndReadEvents();
            }
        }

        /// <summary>
        /// An error also counts as proof of watching, so an error during startup lets Start return
        /// too.
        /// </summary>
        void OnError(object sender, ErrorEventArgs e)
        {
            SetIsAlreadyWatching();
            AddCleanAllEvent(mRootPath, mEvents);

            Exception exc = e.GetException();

            // GetException may return null, in which case an empty message is logged.
            mLog.WarnFormat("FsWatcher '{0}' - Error: {1}",
                mRootPath, (exc == null) ? string.Empty : exc.Message);
        }

        /// <summary>
        /// The beacon goes inside the dot-plastic folder when it exists, otherwise in the root.
        /// OnEvent calls SetIsAlreadyWatching before its folder filter, so a beacon inside that
        /// folder confirms watching without queueing anything.
        /// </summary>
        void EnsureWatching(object watcherLock)
        {
            while (true)
            {
                // Stops looping once a callback has confirmed watching, or when the watcher is
                // gone.
                if (mWatcher == null || mIsAlreadyWatching)
                    return;

                try
                {
                    string beaconPath = Directory.Exists(mDotPlasticFolderPath) ?
                        Path.Combine(mDotPlasticFolderPath, BEACON_FILE) :
                        Path.Combine(mRootPath, BEACON_FILE);

                    // DeleteOnClose removes the file as the using block disposes the stream, so
                    // one pass can produce both a create and a delete notification.
                    using (File.Create(beaconPath, 4096, FileOptions.DeleteOnClose))
                    {
                    }
                }
                catch
                {
                    // if beacon fails, we don't care
                }

                // Returns true when pulsed within 100 ms. On a timeout the loop checks the flag
                // again and writes another beacon.
                if (Monitor.Wait(watcherLock, TIME_TO_WAIT_BEACON_MS))
                    return;
            }
        }

        /// <summary>
        /// Checks run in the order Renamed, Deleted, Created, and anything else becomes Changed.
        /// Every event is marked as a directory whatever the path is. The Renamed branch also
        /// requires RenamedEventArgs so the cast to read OldFullPath is valid.
        /// </summary>
        static WatcherEvent BuildWatcherEvent(FileSystemEventArgs e)
        {
            if (IsTypeSet(e.ChangeType, WatcherChangeTypes.Renamed) &&
                (e is RenamedEventArgs))
            {
                return new WatcherMovedEvent()
                {
                    Path = e.FullPath,
                    bIsDirectory = true,
                    OldPath = ((RenamedEventArgs)e).OldFullPath,
                    Type = WatcherEvent.EventType.Moved
                };
            }

            if (IsTypeSet(e.ChangeType, WatcherChangeTypes.Deleted))
            {
                return new WatcherEvent()
                {
                    Path = e.FullPath,
                    bIsDirectory = true,
                    Type = WatcherEvent.EventType.Deleted
                };
            }

            if (IsTypeSet(e.ChangeType, WatcherChangeTypes.Created))
            {
                return new WatcherEvent()
                {
                    Path = e.FullPath,
                    bIsDirectory = true,
                    Type = WatcherEvent.EventType.Created
                };
            }

            return new WatcherEvent() {
                Path = e.FullPath,
                bIsDirectory = true,
                Type = WatcherEvent.EventType.Changed
            };
        }

        /// <summary>
        /// True only when every bit of type is present; for example Created|Changed tested for
        /// Created gives true.
        /// </summary>
        static bool IsTypeSet(WatcherChangeTypes types, WatcherChangeTypes type)
        {
            return (types & type) == type;
        }

        /// <summary>
        /// The queue is cleaned first and the Clean event added after, so the new event is not
        /// removed by the cleanup.
        /// </summary>
        static void AddCleanAllEvent(string rootPath, PendingWatcherEvents events)
        {
            WatcherEvent cleanEvent = new WatcherEvent()
            {
                Path = rootPath,
                bIsDirectory = true,
                Type = WatcherEvent.EventType.Clean
            };

            events.Clean();
            events.AddEvent(cleanEvent);
        }


        /// <summary>
        /// The count includes the current event. Example: the window holds 1000, 1500 and 1900 and
        /// the new tick is 2200; the cutoff is 1200, so 1000 is dropped and 2200 added, giving a
        /// count of 3. That exceeds the limit only if the configured maximum is below 3.
        /// </summary>
        static bool IsEventsSpeedLimitExceeded(
            string rootPath, Queue<int> lastSecondEvents)
        {
            int currentTicks = Environment.TickCount;

            CleanTooOldEvents(currentTicks, lastSecondEvents);

            lastSecondEvents.Enqueue(currentTicks);

            mLog.DebugFormat("FsWatcher '{0}'. Speed: {1} events/s",
                rootPath, lastSecondEvents.Count);

            return lastSecondEvents.Count > ClientConfig.Get().GetWatcherMaxAllowedEventsPerSecond();
        }

        /// <summary>
        /// Ticks are enqueued in arrival order, so the loop stops at the first entry inside the
        /// window. An entry exactly one second old (eventDate equal to the cutoff) is kept.
        /// </summary>
        static void CleanTooOldEvents(int currentTicks, Queue<int> lastSecondEvents)
        {
            int oneSecondAgoTicks = currentTicks - TICKS_PER_SECOND;

            while (lastSecondEvents.Count > 0)
            {
                int eventDate = lastSecondEvents.Peek();
                if (eventDate >= oneSecondAgoTicks)
                    break;

                lastSecondEvents.Dequeue();
            }
        }

        readonly PendingWatcherEvents mEvents = new PendingWatcherEvents();

        /// <summary>
        /// Both are read outside the lock, in SetIsAlreadyWatching and in the EnsureWatching loop.
        /// </summary>
        volatile bool mIsAlreadyWatching;
        volatile FileSystemWatcherWrapper mWatcher;
        readonly string mRootPath;
        readonly string mDotPlasticFolderPath;

        /// <summary>
        /// Holds the Environment.TickCount value, in milliseconds, of each queued event within the
        /// last second.
        /// </summary>
        readonly Queue<int> mLastSecondEvents = new Queue<int>(); // ticks in millisecond
        const int TICKS_PER_SECOND = 1000;

        const string BEACON_FILE = "fs_beacon";
        const int TIME_TO_WAIT_BEACON_MS = 100;

        static readonly ILog mLog = LogManager.GetLogger("WatcherFsNodeReader");
        readonly object mWatcherLock = new object();
    }

    /// <summary>
    /// Exactly one of the two watchers is created, chosen by whether the process runs under Mono.
    /// Every member forwards to the .NET watcher when it is non-null and otherwise to the Mono one.
    /// </summary>
    internal class FileSystemWatcherWrapper
    {
        internal FileSystemWatcherWrapper(string rootPath)
        {
            if (PlatformIdentifier.IsRunningUnderMono())
                mMonoFsWatcher = new MonoFileSystemWatcher(rootPath);
            else
                mDotNetNetWatcher = new FileSystemWatcher(rootPath);
        }

        internal bool EnableRaisingEvents
        {
            get
            {
                return mDotNetNetWatcher != null ?
                    mDotNetNetWatcher.EnableRaisingEvents :
                    mMonoFsWatcher.EnableRaisingEvents;
            }

            set
            {
                if (mDotNetNetWatcher != null)
                {
                    mDotNetNetWatcher.EnableRaisingEvents = value;
                    return;
                }

                mMonoFsWatcher.EnableRaisingEvents = value;
            }
        }

        internal bool IncludeSubdirectories
        {
            get
            {
                return mDotNetNetWatcher != null ?
                    mDotNetNetWatcher.IncludeSubdirectories :
                    mMonoFsWatcher.IncludeSubdirectories;
            }

            set
            {
                if (mDotNetNetWatcher != null)
                {
                    mDotNetNetWatcher.IncludeSubdirectories = value;
                    return;
                }

                mMonoFsWatcher.IncludeSubdirectories = value;
            }
        }

        internal NotifyFilters NotifyFilter
        {
            get
            {
                return mDotNetNetWatcher != null ?
                    mDotNetNetWatcher.NotifyFilter :
                    mMonoFsWatcher.NotifyFilter;
            }

            set
            {
                if (mDotNetNetWatcher != null)
                {
                    mDotNetNetWatcher.NotifyFilter = value;
                    return;
                }

                mMonoFsWatcher.NotifyFilter = value;
            }
        }

        internal event RenamedEventHandler Renamed
        {
            add
            {
                if (mDotNetNetWatcher != null)
                {
                    mDotNetNetWatcher.Renamed += value;
                    return;
                }

                mMonoFsWatcher.Renamed += value;
            }

            remove
            {
                if (mDotNetNetWatcher != null)
                {
                    mDotNetNetWatcher.Renamed -= value;
                    return;
                }

                mMonoFsWatcher.Renamed -= value;
            }
        }

        internal event FileSystemEventHandler Changed
        {
            add
            {
                if (mDotNetNetWatcher != null)
                {
                    mDotNetNetWatcher.Changed += value;
                    return;
                }

                mMonoFsWatcher.Changed += value;
            }

            remove
            {
                if (mDotNetNetWatcher != null)
                {
                    mDotNetNetWatcher.Changed -= value;
                    return;
                }

                mMonoFsWatcher.Changed -= value;
            }
        }

        internal event FileSystemEventHandler Deleted
        {
            add
            {
                if (mDotNetNetWatcher != null)
                {
                    mDotNetNetWatcher.Deleted += value;
                    return;
                }

                mMonoFsWatcher.Deleted += value;
            }

            remove
            {
                if (mDotNetNetWatcher != null)
                {
                    mDotNetNetWatcher.Deleted -= value;
                    return;
                }

                mMonoFsWatcher.Deleted -= value;
            }
        }

        internal event FileSystemEventHandler Created
        {
            add
            {
                if (mDotNetNetWatcher != null)
                {
                    mDotNetNetWatcher.Created += value;
                    return;
                }

                mMonoFsWatcher.Created += value;
            }

            remove
            {
                if (mDotNetNetWatcher != null)
                {
                    mDotNetNetWatcher.Created -= value;
                    return;
                }

                mMonoFsWatcher.Created -= value;
            }
        }

        internal event ErrorEventHandler Error
        {
            add
            {
                if (mDotNetNetWatcher != null)
                {
                    mDotNetNetWatcher.Error += value;
                    return;
                }

                mMonoFsWatcher.Error += value;
            }

            remove
            {
                if (mDotNetNetWatcher != null)
                {
                    mDotNetNetWatcher.Error -= value;
                    return;
                }

                mMonoFsWatcher.Error -= value;
            }
        }

        /// <summary>
        /// Not an IDisposable implementation; Stop calls it explicitly before dropping the wrapper.
        /// </summary>
        internal void Dispose()
        {
            if (mDotNetNetWatcher != null)
            {
                mDotNetNetWatcher.Dispose();
                return;
            }

            mMonoFsWatcher.Dispose();
        }

        FileSystemWatcher mDotNetNetWatcher;
        MonoFileSystemWatcher mMonoFsWatcher;
    }
}
