/*
 * Keeps an on-disk read cache within limits with three background loops that share one
 * cancellation token. One loop deletes temporary files. One trims the cache when the size recorded
 * in the shared LRU exceeds the maximum. One trims it when free disk space, less a reserve, runs
 * low. Both trimming paths follow the same steps under an optional cross-instance lock: merge the
 * saved LRU if another instance signalled a reset, delete the files of the entries the LRU gives
 * up, save the LRU and signal a reset. RunCacheCleanupOnBackground runs both checks once on the
 * thread pool, outside the loops.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

using Codice.LogWrapper;
using Codice.CM.Server;

namespace Codice.CM.PlasticCacheServer
{
    /// <summary>
    /// The constructor is private, so instances come only from StartNew or StartNewNotifyEvents.
    /// Each instance owns three running loop tasks and the token source that stops them.
    /// </summary>
    internal class AutoCleanCacheContent
    {
        /// <summary>
        /// Cancels the shared token and waits for all three loops before disposing the token
        /// source. A second call returns at once because the token is already cancelled. Every loop
        /// catches cancellation and any other exception, so the awaited tasks end without faulting.
        /// Runs queued through RunCacheCleanupOnBackground pass CancellationToken.None, so this
        /// does not stop them.
        /// </summary>
        internal async Task StopAsync()
        {
            if (mCancellationTokenSource.IsCancellationRequested)
                return;

            mCancellationTokenSource.Cancel();

            await Task.WhenAll(
                mAutoCleanTmpFilesTask,
                mAutoCleanCacheTask,
                mAutoFreeSpaceOnDiskTask).ConfigureAwait(false);

            // The source is disposed only after the loops have finished, since until then they
            // still read its token.
            mCancellationTokenSource.Dispose();
        }

        /// <summary>
        /// Same as StartNewNotifyEvents with no listener; every notification in this class is
        /// skipped when the listener is null.
        /// </summary>
        internal static AutoCleanCacheContent StartNew(
            string cachePath,
            long maxCacheSizeInBytes,
            int minFreeDiskPercentage,
            int cacheFreePercentageIfTooBig,
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            TimeSpan cacheLimitCleanPeriod,
            TimeSpan outOfDiskCleanPeriod,
            TimeSpan tmpFilesCleanPeriod,
            TimeSpan tmpFilesGracePeriod,
            ILock multiInstanceSyncLock,
            MultiInstanceResetControlFile multiInstanceControlFile)
        {
            return StartNewNotifyEvents(cachePath, maxCacheSizeInBytes, minFreeDiskPercentage, cacheFreePercentageIfTooBig, lruPath, lru, cacheLimitCleanPeriod, outOfDiskCleanPeriod, tmpFilesCleanPeriod, tmpFilesGracePeriod, null, multiInstanceSyncLock, multiInstanceControlFile);
        }

        /// <summary>
        /// Derives the size to trim down to, starts the three loops on the thread pool and builds
        /// the on-demand runner with the same settings and the same lru object. Each loop waits out
        /// its own startup delay before its first pass, so this returns right away.
        /// </summary>
        internal static AutoCleanCacheContent StartNewNotifyEvents(
            string cachePath,
            long maxCacheSizeInBytes,
            int minFreeDiskPercentage,
            int cacheFreePercentageIfTooBig,
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            TimeSpan cacheLimitCleanPeriod,
            TimeSpan outOfDiskCleanPeriod,
            TimeSpan tmpFilesCleanPeriod,
            TimeSpan tmpFilesGracePeriod,
            INotifyCacheEvents cleanCacheEvents,
            ILock multiInstanceSyncLock,
            MultiInstanceResetControlFile multiInstanceControlFile)
        {
            // Target size after trimming a cache that is too big. Example: a 10 GiB maximum with
            // cacheFreePercentageIfTooBig 20 gives (1 - 0.2) * 10 GiB = 8 GiB. The product is
            // computed in float, so it is rounded before the cast to long.
            long bytesToKeepIfTooBigCache =
                    (long)((1 - (cacheFreePercentageIfTooBig / 100f)) * maxCacheSizeInBytes);

            // All three loops share this one source, so a single Cancel ends them together.
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

            // Task.Run given an async lambda returns a task that completes only when the whole
            // loop ends, and that is the task StopAsync awaits.
            Task autoCleanTmpFilesTask = Task.Run(() => AutoCleanTmpFilesAsync(
                cachePath,
                tmpFilesGracePeriod,
                tmpFilesCleanPeriod,
                cancellationTokenSource.Token));

            Task autoCleanCacheTask = Task.Run(() => AutoCleanCacheAsync(
                cachePath,
                maxCacheSizeInBytes,
                bytesToKeepIfTooBigCache,
                lruPath,
                lru,
                cleanCacheEvents,
                multiInstanceSyncLock,
                multiInstanceControlFile,
                cacheLimitCleanPeriod,
                cancellationTokenSource.Token));

            Task autoFreeSpaceOnDiskTask = Task.Run(() => AutoFreeSpaceOnDiskAsync(
                cachePath,
                maxCacheSizeInBytes,
                minFreeDiskPercentage,
                lruPath,
                lru,
                cleanCacheEvents,
                multiInstanceSyncLock,
                multiInstanceControlFile,
                outOfDiskCleanPeriod,
                cancellationTokenSource.Token));

            RunCacheCleanup runCacheCleanup = new RunCacheCleanup(
                cachePath,
                maxCacheSizeInBytes,
                minFreeDiskPercentage,
                bytesToKeepIfTooBigCache,
                lruPath,
                lru,
                cleanCacheEvents,
                multiInstanceSyncLock,
                multiInstanceControlFile);

            return new AutoCleanCacheContent(
                runCacheCleanup,
                autoCleanTmpFilesTask,
                autoCleanCacheTask,
                autoFreeSpaceOnDiskTask,
                cancellationTokenSource);
        }

        /// <summary>
        /// Returns at once; if a background cleanup is already running, the request is dropped
        /// rather than queued.
        /// </summary>
        internal void RunCacheCleanupOnBackground()
        {
            mRunCacheCleanup.Run();
        }

        AutoCleanCacheContent(
            RunCacheCleanup runCacheCleanup,
            Task autoCleanTmpFilesTask,
            Task autoCleanCacheTask,
            Task autoFreeSpaceOnDiskTask,
            CancellationTokenSource cancellationTokenSource)
        {
            mRunCacheCleanup = runCacheCleanup;
            mAutoCleanTmpFilesTask = autoCleanTmpFilesTask;
            mAutoCleanCacheTask = autoCleanCacheTask;
            mAutoFreeSpaceOnDiskTask = autoFreeSpaceOnDiskTask;
            mCancellationTokenSource = cancellationTokenSource;
        }

        /// <summary>
        /// Waits one minute, then passes the grace period to DeleteCacheTmpFiles once every
        /// tmpFilesCleanPeriod until cancelled. Cancellation during either delay ends the loop
        /// quietly. Errors from a pass are handled inside CleanTmpFilesFromCache, so only an
        /// unexpected error reaches the outer catch and ends the loop.
        /// </summary>
        static async Task AutoCleanTmpFilesAsync(
            string cachePath,
            TimeSpan tmpFileGracePeriod,
            TimeSpan tmpFilesCleanPeriod,
            CancellationToken cancellationToken)
        {
            try
            {
                int startupDelayInMinutes = 1;

                try
                {
                    await Task.Delay(TimeSpan.FromMinutes(startupDelayInMinutes), cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    return;
                }

                // The token is checked before each pass as well as during the delay.
                while (!cancellationToken.IsCancellationRequested)
                {
                    CleanTmpFilesFromCache(
                        cachePath,
                        tmpFileGracePeriod,
                        cancellationToken);

                    try
                    {
                        await Task.Delay(tmpFilesCleanPeriod, cancellationToken);
                    }
                    catch (TaskCanceledException)
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Auto cleanup tmp files from cache stopped due to error: {0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Same loop shape as AutoCleanTmpFilesAsync, with a 30 second start delay and CleanCache
        /// as the pass, repeated every cacheLimitCleanPeriod.
        /// </summary>
        static async Task AutoCleanCacheAsync(
            string cachePath,
            long maxCacheSizeInBytes,
            long bytesToKeepIfTooBigCache,
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            INotifyCacheEvents notifyCacheEvents,
            ILock multiInstanceSyncLock,
            MultiInstanceResetControlFile multiInstanceControlFile,
            TimeSpan cacheLimitCleanPeriod,
            CancellationToken cancellationToken)
        {
            try
            {
                // Start the cache cleanup thread with a pause (30 seconds) to avoid launching
                // when starting the proxy
                double startupDelayInMinutes = 0.5;

                try
                {
                    await Task.Delay(TimeSpan.FromMinutes(startupDelayInMinutes), cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    return;
                }

                while (!cancellationToken.IsCancellationRequested)
                {
                    CleanCache(
                        cachePath,
                        maxCacheSizeInBytes,
                        bytesToKeepIfTooBigCache,
                        lruPath,
                        lru,
                        notifyCacheEvents,
                        multiInstanceSyncLock,
                        multiInstanceControlFile,
                        cancellationToken);

                    try
                    {
                        await Task.Delay(cacheLimitCleanPeriod, cancellationToken);
                    }
                    catch (TaskCanceledException)
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Auto clean cache stopped due to error: {0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Same loop shape, with a 0.2 minute (12 second) start delay, so this is the first of the
        /// three loops to run after start-up. Its pass is FreeSpaceOnDisk, repeated every
        /// outOfDiskCleanPeriod.
        /// </summary>
        static async Task AutoFreeSpaceOnDiskAsync(
            string cachePath,
            long maxCacheSizeInBytes,
            int minFreeDiskPercentage,
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            INotifyCacheEvents notifyCacheEvents,
            ILock multiInstanceSyncLock,
            MultiInstanceResetControlFile multiInstanceControlFile,
            TimeSpan outOfDiskCleanPeriod,
            CancellationToken cancellationToken)
        {
            try
            {
                double startupDelayInMinutes = 0.2;

                try
                {
                    await Task.Delay(TimeSpan.FromMinutes(startupDelayInMinutes), cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    return;
                }

                while (!cancellationToken.IsCancellationRequested)
                {
                    FreeSpaceOnDisk(
                        cachePath,
                        maxCacheSizeInBytes,
                        minFreeDiskPercentage,
                        lruPath,
                        lru,
                        notifyCacheEvents,
                        multiInstanceSyncLock,
                        multiInstanceControlFile,
                        cancellationToken);

                    try
                    {
                        await Task.Delay(outOfDiskCleanPeriod, cancellationToken);
                    }
                    catch (TaskCanceledException)
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Auto free space on disk stopped due to error: {0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Logs how many files were deleted and how long it took. Errors are logged as warnings, so
        /// the calling loop goes on to its next period.
        /// </summary>
        static void CleanTmpFilesFromCache(
            string cachePath,
            TimeSpan tmpFileGracePeriod,
            CancellationToken cancellationToken)
        {
            try
            {
                int beforeCleanTmpFilesTicks = Environment.TickCount;

                int numDeletedFiles = DeleteCacheTmpFiles.Delete(
                    cachePath,
                    tmpFileGracePeriod,
                    cancellationToken);

                mLog.InfoFormat("Deleted {0} tmp files from read-cache in {1}ms.",
                    numDeletedFiles, Environment.TickCount - beforeCleanTmpFilesTicks);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Error deleting tmp files from cache: {0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Trims the cache when the LRU total exceeds maxCacheSizeInBytes; a maximum of zero or
        /// less turns the size limit off. Under the lock it first merges the saved LRU if a reset
        /// was signalled, so the size check uses the merged content. After trimming it saves the
        /// LRU and signals a reset so other instances reload it. Any error, including one from the
        /// lock, is logged with its message only and swallowed.
        /// </summary>
        static void CleanCache(string cachePath,
            long maxCacheSizeInBytes,
            long bytesToKeepIfTooBigCache,
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            INotifyCacheEvents notifyCacheEvents,
            ILock multiInstanceSyncLock,
            MultiInstanceResetControlFile multiInstanceControlFile,
            CancellationToken cancellationToken)
        {
            try
            {
                if (maxCacheSizeInBytes <= 0)
                    return;

                // The lock is taken before the try, so the finally releases only a lock that was
                // actually acquired.
                if (multiInstanceSyncLock != null)
                    multiInstanceSyncLock.Acquire();

                try
                {
                    if (multiInstanceControlFile != null && multiInstanceControlFile.IsResetNeeded())
                    {
                        UpdateLruCache(lruPath, lru, multiInstanceControlFile);
                    }

                    // Returning here still runs the finally, so the lock is released.
                    if (lru.GetTotalSizeInBytes() <= maxCacheSizeInBytes)
                        return;

                    // The last check before the costly deletion.
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    CleanTooBigCache(
                        notifyCacheEvents,
                        cachePath,
                        maxCacheSizeInBytes,
                        bytesToKeepIfTooBigCache,
                        lru,
                        cancellationToken);

                    // Saved after deletion, so the file matches the trimmed LRU before other
                    // instances are told to reload it.
                    StoreProxyLeastRecentlyUsed.ToDisk(lruPath, lru);

                    if (multiInstanceControlFile == null)
                        return;

                    // Sets this instance's reset time and the shared timestamp to the same moment.
                    // Other instances then see IsResetNeeded as true while this one sees it as
                    // false.
                    multiInstanceControlFile.NotifyReset();
                }
                finally
                {
                    if (multiInstanceSyncLock != null)
                        multiInstanceSyncLock.Release();
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error cleaning cache to enforce size limit: {0}",
                    ex.Message);
            }
        }

        /// <summary>
        /// Trims the cache when the drive holding cachePath is low on space. If the space above the
        /// reserve is at least maxCacheSizeInBytes, it returns before taking the lock, which keeps
        /// the common case cheap. Otherwise it merges any newer saved LRU under the lock, asks
        /// IsFreeSpaceOnDiskNeeded and, if trimming is needed, deletes a third of the cache, saves
        /// the LRU and signals a reset. Errors are logged and swallowed.
        /// </summary>
        static void FreeSpaceOnDisk(
            string cachePath,
            long maxCacheSizeInBytes,
            int minFreeDiskPercentage,
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            INotifyCacheEvents notifyCacheEvents,
            ILock multiInstanceSyncLock,
            MultiInstanceResetControlFile multiInstanceControlFile,
            CancellationToken cancellationToken)
        {
            try
            {
                DriveInfo driveInfo = new DriveInfo(cachePath);

                long availableFreeDiskSpace = GetAvailableFreeDiskSpace(
                    driveInfo,
                    minFreeDiskPercentage);

                // Example: with 80 GiB available above the reserve and a 50 GiB limit, even a full
                // cache fits, so no further check is made.
                if (availableFreeDiskSpace >= maxCacheSizeInBytes)
                    return;

                if (multiInstanceSyncLock != null)
                    multiInstanceSyncLock.Acquire();

                try
                {
                    if (multiInstanceControlFile != null && multiInstanceControlFile.IsResetNeeded())
                    {
                        UpdateLruCache(lruPath, lru, multiInstanceControlFile);
                    }

                    // The cache size used here is read after the merge, but the free space was
                    // measured before the lock was taken.
                    if (!IsFreeSpaceOnDiskNeeded(
                        availableFreeDiskSpace,
                        maxCacheSizeInBytes,
                        lru.GetTotalSizeInBytes()))
                    {
                        return;
                    }

                    if (cancellationToken.IsCancellationRequested)
                        return;

                    // This passes the drive's raw AvailableFreeSpace, not the reserve-adjusted
                    // value; it is used only for the log and the event.
                    CleanCacheOnFullDisk(
                        notifyCacheEvents,
                        cachePath,
                        driveInfo.AvailableFreeSpace,
                        maxCacheSizeInBytes,
                        lru,
                        cancellationToken);

                    StoreProxyLeastRecentlyUsed.ToDisk(lruPath, lru);

                    if (multiInstanceControlFile == null)
                        return;

                    multiInstanceControlFile.NotifyReset();
                }
                finally
                {
                    if (multiInstanceSyncLock != null)
                        multiInstanceSyncLock.Release();
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error cleaning cache to avoid running out of disk: {0}",
                    ex.Message);
            }
        }

        /// <summary>
        /// Returns true when nothing is left above the reserve. Otherwise it takes the room the
        /// cache could still grow into (the maximum minus the current size, or 0 at or over the
        /// maximum). It reports a need only when a tenth of that room exceeds the available space.
        /// Example: a 100 GiB limit and a 40 GiB cache leave 60 GiB of room. With 5 GiB available,
        /// 6 GiB &gt; 5 GiB, so it returns true. With 10 GiB available it returns false. With a
        /// full cache the room is 0, so it returns false.
        /// </summary>
        static bool IsFreeSpaceOnDiskNeeded(
            long availableFreeDiskSpace,
            long maxCacheSizeInBytes,
            long cacheTotalSizeInBytes)
        {
            if (availableFreeDiskSpace <= 0)
                return true;

            long sizeToBeCleaned = cacheTotalSizeInBytes < maxCacheSizeInBytes ?
                maxCacheSizeInBytes - cacheTotalSizeInBytes : 0;

            if (sizeToBeCleaned <= availableFreeDiskSpace)
                return false;

            // Will only start cleaning the cache when 10% of the size to be cleaned is greater than
            // the available free disk space
            return (sizeToBeCleaned * 0.1) > availableFreeDiskSpace;
        }

        /// <summary>
        /// Loads the LRU saved by other instances into a fresh object and merges it into lru,
        /// giving CombineContent the local reset time. If CombineContent returns false, nothing is
        /// written and the local reset time is left as it is, so the next pass merges again.
        /// Otherwise the merged LRU is saved and NotifyReset advances the local time to match the
        /// file. Both callers hold the multi-instance lock while calling it.
        /// </summary>
        static void UpdateLruCache(
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            MultiInstanceResetControlFile multiInstanceControlFile)
        {
            ProxyLeastRecentlyUsed lruFromFile = new ProxyLeastRecentlyUsed();
            StoreProxyLeastRecentlyUsed.FromDisk(
                 lruPath,
                 lruFromFile);

            if (!lru.CombineContent(lruFromFile, multiInstanceControlFile.GetLocalResetTime()))
                return;

            StoreProxyLeastRecentlyUsed.ToDisk(
                lruPath,
                lru);

            multiInstanceControlFile.NotifyReset();
        }

        /// <summary>
        /// Trims from the current size down to bytesToKeep, not just to maxBytes. Example: 12 GiB
        /// cached with 8 GiB to keep deletes 4 GiB. The listener, if any, is told before deletion
        /// starts.
        /// </summary>
        static void CleanTooBigCache(
            INotifyCacheEvents notifyCacheEvents,
            string cachePath,
            long maxBytes,
            long bytesToKeep,
            ProxyLeastRecentlyUsed lru,
            CancellationToken cancellationToken)
        {
            long cacheCurrentSizeInBytes = lru.GetTotalSizeInBytes();

            if (cacheCurrentSizeInBytes <= bytesToKeep)
                return;

            // Clean to the specified % to avoid doing it too often
            long sizeInBytesToCleanUp = cacheCurrentSizeInBytes - bytesToKeep;

            mLog.InfoFormat("Cleaning up {0:f2} Gb of cached data to enforce the {1:f2} Gb limit",
                sizeInBytesToCleanUp / 1024f / 1024f / 1024f,
                maxBytes / 1024f / 1024f / 1024f);

            if (notifyCacheEvents != null)
                notifyCacheEvents.CacheTooBigCleanupTriggered((ulong)maxBytes, (ulong)sizeInBytesToCleanUp);

            DeleteFromCache(sizeInBytesToCleanUp, cachePath, lru, cancellationToken);
        }

        /// <summary>
        /// Frees a third of the current cache size, however much disk space is short. Example: 30
        /// GiB cached gives 10 GiB to delete; integer division turns 10 bytes into 3.
        /// </summary>
        static void CleanCacheOnFullDisk(
            INotifyCacheEvents notifyCacheEvents,
            string cachePath,
            long diskFreeSpace,
            long maxCacheSizeInBytes,
            ProxyLeastRecentlyUsed lru,
            CancellationToken cancellationToken)
        {
            long cacheCurrentSizeInBytes = lru.GetTotalSizeInBytes();
            long sizeInBytesToCleanUp = cacheCurrentSizeInBytes / 3;

            mLog.InfoFormat("Disk is running out of space. {0:f2} Gb available. " +
                "Cache size: {1:f2} / {2:f2} Gb. Will delete {3:f2} Gb from cache",
                diskFreeSpace / 1024f / 1024f / 1024f,
                cacheCurrentSizeInBytes / 1024f / 1024f / 1024f,
                maxCacheSizeInBytes / 1024f / 1024f / 1024f,
                sizeInBytesToCleanUp / 1024f / 1024f / 1024f);

            if (notifyCacheEvents != null)
            {
                notifyCacheEvents.DiskSpaceTooLowCleanupTriggered(
                    (ulong)diskFreeSpace,
                    (ulong)sizeInBytesToCleanUp);
            }

            DeleteFromCache(sizeInBytesToCleanUp, cachePath, lru, cancellationToken);
        }

        /// <summary>
        /// Returns the free space above a reserve, never below zero. The reserve is the larger of
        /// 20 GiB and minFreeDiskPercentage of the drive's total size. Example: a 500 GiB drive at
        /// 10% reserves 50 GiB; with 60 GiB free the result is 10 GiB, and with 40 GiB free it is
        /// 0. It uses TotalFreeSpace, which, unlike AvailableFreeSpace, does not account for
        /// per-user quotas.
        /// </summary>
        static long GetAvailableFreeDiskSpace(DriveInfo cacheDrive, int minFreeDiskPercentage)
        {
            long minFreeDiskRequired = Math.Max(MIN_FREE_DISK_SPACE_REQUIRED,
                cacheDrive.TotalSize * minFreeDiskPercentage / 100);

            long totalFreeSpace = cacheDrive.TotalFreeSpace;

            return totalFreeSpace > minFreeDiskRequired ?
                totalFreeSpace - minFreeDiskRequired : 0;
        }

        /// <summary>
        /// Asks the LRU which entries to give up for bytesToDelete and deletes each entry's file.
        /// The path is built from the entry's server, repository id, revision id and segment under
        /// cachePath. A file that cannot be deleted is logged and skipped. Cancellation stops the
        /// loop early and leaves the remaining selected files on disk. The closing log repeats the
        /// requested bytes and the entry count, not what was actually removed.
        /// </summary>
        static void DeleteFromCache(long bytesToDelete, string cachePath,
            ProxyLeastRecentlyUsed lru, CancellationToken cancellationToken)
        {
            int cleanupStartTicks = Environment.TickCount;

            List<ProxyLeastRecentlyUsed.Entry> entriesToDelete = lru.Free(bytesToDelete);

            mLog.InfoFormat("Cleaning up {0:f2} Gb ({1} entries)",
                bytesToDelete / 1024f / 1024f / 1024f, entriesToDelete.Count);

            foreach (ProxyLeastRecentlyUsed.Entry entry in entriesToDelete)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                string repositoryCachePath = CacheRepositoryPath.Get(
                    entry.Server,
                    entry.RepId,
                    cachePath);

                string entryToDeleteFilePath = CacheRevisionPath.GetFullPathToRead(
                    repositoryCachePath,
                    entry.RevId,
                    entry.Segment);

                try
                {
                    File.Delete(entryToDeleteFilePath);
                }
                catch (Exception ex)
                {
                    mLog.WarnFormat("Can't delete {0}. {1}", entryToDeleteFilePath, ex.Message);
                    mLog.Debug(ex.Message);
                }
            }

            mLog.InfoFormat("Cleaned up {0:f2} Gb ({1} entries) in {2} ms",
                bytesToDelete / 1024f / 1024f / 1024f,
                entriesToDelete.Count,
                Environment.TickCount - cleanupStartTicks);
        }

        /// <summary>
        /// Runs one CleanCache pass and one FreeSpaceOnDisk pass on the thread pool, using settings
        /// captured at construction. At most one run per instance is active at a time.
        /// </summary>
        class RunCacheCleanup
        {
            internal RunCacheCleanup(
                string cachePath,
                long maxCacheSizeInBytes,
                int minFreeDiskPercentage,
                long bytesToKeepIfTooBigCache,
                string lruPath,
                ProxyLeastRecentlyUsed lru,
                INotifyCacheEvents notifyCacheEvents,
                ILock multiInstanceSyncLock,
                MultiInstanceResetControlFile multiInstanceControlFile)
            {
                mCachePath = cachePath;
                mMaxCacheSizeInBytes = maxCacheSizeInBytes;
                mMinFreeDiskPercentage = minFreeDiskPercentage;
                mBytesToKeepIfTooBigCache = bytesToKeepIfTooBigCache;
                mLruPath = lruPath;
                mLru = lru;
                mNotifyCacheEvents = notifyCacheEvents;
                mMultiInstanceSyncLock = multiInstanceSyncLock;
                mMultiInstanceControlFile = multiInstanceControlFile;
            }

            /// <summary>
            /// The flag is tested and set inside one lock, so two callers cannot both start a run.
            /// </summary>
            internal void Run()
            {
                lock (mCleanupRunningSyncLock)
                {
                    if (mIsCacheCleanupRunning)
                        return;

                    mIsCacheCleanupRunning = true;
                }

                System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(CacheCleanup));
            }

            /// <summary>
            /// Runs the size pass before the disk pass, both with CancellationToken.None. The flag
            /// is cleared in the finally, so a later Run can start even if an exception escapes.
            /// </summary>
            void CacheCleanup(object state)
            {
                try
                {
                    AutoCleanCacheContent.CleanCache(
                        mCachePath,
                       mMaxCacheSizeInBytes,
                       mBytesToKeepIfTooBigCache,
                       mLruPath,
                       mLru,
                       mNotifyCacheEvents,
                       mMultiInstanceSyncLock,
                       mMultiInstanceControlFile,
                       CancellationToken.None);

                    AutoCleanCacheContent.FreeSpaceOnDisk(
                        mCachePath,
                        mMaxCacheSizeInBytes,
                        mMinFreeDiskPercentage,
                        mLruPath,
                        mLru,
                        mNotifyCacheEvents,
                        mMultiInstanceSyncLock,
                        mMultiInstanceControlFile,
                        CancellationToken.None);
                }
                finally
                {
                    lock (mCleanupRunningSyncLock)
                    {
                        mIsCacheCleanupRunning = false;
                    }
                }
            }

            /// <summary>
            /// True from Run until CacheCleanup finishes; it is written only while holding
            /// mCleanupRunningSyncLock.
            /// </summary>
            volatile bool mIsCacheCleanupRunning;
            readonly object mCleanupRunningSyncLock = new object();

            readonly string mCachePath;
            readonly long mMaxCacheSizeInBytes;
            readonly int mMinFreeDiskPercentage;
            readonly long mBytesToKeepIfTooBigCache;
            readonly string mLruPath;
            readonly ProxyLeastRecentlyUsed mLru;
            readonly INotifyCacheEvents mNotifyCacheEvents;
            readonly ILock mMultiInstanceSyncLock;
            readonly MultiInstanceResetControlFile mMultiInstanceControlFile;
        }

        /// <summary>
        /// Optional listener, called before deletion starts, with the byte counts cast to ulong.
        /// </summary>
        public interface INotifyCacheEvents
        {
            void CacheTooBigCleanupTriggered(
                ulong maxCacheSizeInBytes,
                ulong bytesToBeEvicted);

            void DiskSpaceTooLowCleanupTriggered(
                ulong freeDiskSpaceInBytes,
                ulong bytesToBeEvicted);
        }

        /// <summary>
        /// The 20 GiB floor for the disk reserve in GetAvailableFreeDiskSpace.
        /// </summary>
        const long MIN_FREE_DISK_SPACE_REQUIRED = 20L * 1024 * 1024 * 1024;

        readonly RunCacheCleanup mRunCacheCleanup;

        readonly Task mAutoCleanTmpFilesTask;
        readonly Task mAutoCleanCacheTask;
        readonly Task mAutoFreeSpaceOnDiskTask;
        readonly CancellationTokenSource mCancellationTokenSource;

        static readonly ILog mLog = LogManager.GetLogger("Proxy");
    }
}
