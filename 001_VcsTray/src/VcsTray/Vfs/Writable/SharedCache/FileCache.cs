/*
 * Manages an on-disk cache of revision content keyed by server, repository and revision id,
 * indexed by a least-recently-used table. Build creates the directory and loads the table from
 * "proxy-lru.dat". It then starts three background tasks: periodic saving, cleanup by size limit
 * and low disk space, and periodic rebuilding of the table from disk. Dispose stops all three and
 * waits for them. GetFile records the use, then either returns the existing file or downloads into
 * a temporary path and renames it into place, retrying the rename on failure.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Codice;
using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.PlasticCacheServer;
using Codice.CM.Server;

namespace VcsTray.Vfs.Writable.SharedCache
{
    internal class FileCache
    {
        internal string BasePath { get { return mBasePath; } }

        private FileCache(
            string cachePath,
            int maxSizeInGb,
            ProxyLeastRecentlyUsed lru,
            AutoSaveStoreProxyLeastRecentlyUsed autoSaveLru,
            AutoCleanCacheContent autoCleanCache,
            AutoRefreshProxyLeastRecentlyUsedFromDisk autoRefreshLru)
        {
            mBasePath = cachePath;
            mMaxSizeInGb = maxSizeInGb;
            mLru = lru;
            mAutoSaveLru = autoSaveLru;
            mAutoCleanCache = autoCleanCache;
            mAutoRefreshLru = autoRefreshLru;
        }

        /// <summary>
        /// Builds a cache with an empty table, a maximum size of 0 and no background save, cleanup
        /// or refresh tasks.
        /// </summary>
        internal static FileCache BuildEmptyWithoutAutomatizationsForTesting(
            string cachePath)
        {
            return new FileCache(
                cachePath,
                0,
                new ProxyLeastRecentlyUsed(),
                null,
                null,
                null);
        }

        internal static bool TryBuild(
            string sharedCachePath,
            int maxSizeInGb,
            int cacheFreePercentageIfTooBig,
            TimeSpan autoSavePeriod,
            TimeSpan sizeLimitCleanPeriod,
            TimeSpan outOfDiskCleanPeriod,
            TimeSpan rebuildFromDiskPeriod,
            IShowNotification showNotification,
            out FileCache fileCache)
        {
            // Any failure while building is logged together with its inner exception message and
            // turned into false with a null cache.
            try
            {
                fileCache = Build(
                    sharedCachePath,
                    maxSizeInGb,
                    cacheFreePercentageIfTooBig,
                    autoSavePeriod,
                    sizeLimitCleanPeriod,
                    outOfDiskCleanPeriod,
                    rebuildFromDiskPeriod,
                    showNotification);
                return true;
            }
            catch (Exception ex)
            {
                string errorMessage = ex.Message;
                if (ex.InnerException != null)
                    errorMessage += " " + ex.InnerException.Message;

                mLog.ErrorFormat("Could not build the shared cache: {0}", errorMessage);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }

            fileCache = null;
            return false;
        }

        private static FileCache Build(
            string sharedCachePath,
            int maxSizeInGb,
            int cacheFreePercentageIfTooBig,
            TimeSpan autoSavePeriod,
            TimeSpan sizeLimitCleanPeriod,
            TimeSpan outOfDiskCleanPeriod,
            TimeSpan rebuildFromDiskPeriod,
            IShowNotification showNotification)
        {
            Directory.CreateDirectory(sharedCachePath);

            ProxyLeastRecentlyUsed lru = new ProxyLeastRecentlyUsed();
            string lruFilePath = Path.Combine(sharedCachePath, "proxy-lru.dat");
            // The table is filled from the saved file before the auto-save task starts writing to
            // that same path.
            LoadLruCacheFromDisk.Run(lruFilePath, lru);

            AutoSaveStoreProxyLeastRecentlyUsed autoSaveLru = AutoSaveStoreProxyLeastRecentlyUsed.StartNew(
                lruFilePath,
                lru,
                autoSavePeriod,
                new StandardMemoryLock(),
                null);

            // The long literal makes the product 64-bit. Example: 20 gives 21474836480 bytes,
            // which would overflow an int.
            long maxCacheSizeInBytes = maxSizeInGb * 1073741824L;
            AutoCleanCacheContent autoCleanCache = AutoCleanCacheContent.StartNewNotifyEvents(
                sharedCachePath,
                maxCacheSizeInBytes,
                10,
                cacheFreePercentageIfTooBig,
                lruFilePath,
                lru,
                sizeLimitCleanPeriod,
                outOfDiskCleanPeriod,
                TimeSpan.FromHours(10),
                TimeSpan.FromHours(8),
                new NotifyCacheEvents(showNotification),
                new StandardMemoryLock(),
                null);

            AutoRefreshProxyLeastRecentlyUsedFromDisk autoRefreshLru =
                AutoRefreshProxyLeastRecentlyUsedFromDisk.StartNew(
                    sharedCachePath,
                    lru,
                    rebuildFromDiskPeriod);

            return new FileCache(
                sharedCachePath,
                maxSizeInGb,
                lru,
                autoSaveLru,
                autoCleanCache,
                autoRefreshLru);
        }

        internal long GetTotalSizeInBytes()
        {
            return mLru.GetTotalSizeInBytes();
        }

        internal bool Contains(string server, RepId repId, long revId)
        {
            return this.mLru.Contains(server, repId, revId, NO_SEGMENT);
        }

        internal string GetFile(
            string server,
            RepId repId,
            long revId,
            long size,
            HashInfo hashInfo,
            EnumRevisionType dataType,
            long itemId,
            string path,
            IFileDownloader fileDownloader,
            RecordItemAccess recordItemAccess,
            IShowNotification showNotification)
        {
            // One timestamp is used for both the table and the access record, so the two agree.
            DateTime lastUse = DateTime.UtcNow;

            string filePath = GetFilePath(server, repId, revId);
            // Use is recorded before the existence check, so cache hits also refresh the
            // revision's recency.
            MarkRevisionAsUsed(server, repId, revId, size, lastUse);
            if (recordItemAccess != null)
                recordItemAccess.RecordAccess(server, repId, itemId, lastUse);

            if (File.Exists(filePath))
                return filePath;

            string directoryName = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(directoryName))
                Directory.CreateDirectory(directoryName);

            // to avoid System.IO.Exception "Cross-device link"
            // we cannot use File.Move from a temp file, since we are using different cache paths
            // so first we write the file to the cache path as a temp path, and then we rename the file
            // to make sure the move is completed in a single transaction

            if (size == 0)
            {
                // Zero-size revisions are never downloaded. An empty file is created directly.
                File.Create(filePath).Dispose();
                return filePath;
            }

            // Used only for the elapsed time in the debug log.
            int before = Environment.TickCount;

            // The temporary path is derived from the final path, so the last step is a rename
            // within the cache location.
            string tmpPath = CacheTmpFilePath.GetForRevision(filePath);

            try
            {
                fileDownloader.Download(
                    server,
                    repId,
                    revId,
                    size,
                    hashInfo,
                    dataType,
                    itemId,
                    tmpPath);

                MoveWithRetries(tmpPath, filePath, 5);
            }
            catch (Exception ex)
            {
                // On a download or move failure, the temporary file is removed, an error is shown
                // and the exception is rethrown. Nothing is written at filePath itself.
                TryDeleteFile(tmpPath);

                showNotification.ShowError(
                    Localization.Get().GetString(Localization.Name.CantOpenFileNotificationTitle),
                    ex.Message);
                throw;
            }

            if (mLog.IsDebugEnabled())
                mLog.DebugFormat("{0} ms download {1}",
                    Environment.TickCount - before,
                    path);

            return filePath;
        }

        internal long MaxSizeInGb { get { return mMaxSizeInGb; } }

        internal void MarkRevisionAsUsed(
            string server,
            RepId repId,
            long revId,
            long revSize,
            DateTime lastUse)
        {
            // The shared constant NO_SEGMENT is passed here, so each revision is tracked as one
            // whole file.
            mLru.Use(server, repId, revId, NO_SEGMENT, lastUse, revSize);
        }

        internal string GetFilePath(
            string server,
            RepId repId,
            long revId)
        {
            string repPath = CacheRepositoryPath.Get(server, repId, mBasePath);
            return CacheRevisionPath.GetFullPathToRead(repPath,
                revId, NO_SEGMENT);
        }

        internal string GetRepositoryPath(
            string server,
            RepId repId)
        {
            return CacheRepositoryPath.Get(server, repId, mBasePath);
        }

        internal string GetRevisionFileNameAndFolderName(
            long revId,
            out string revFolderName)
        {
            // The revision's hex id sets both the folder name and the file name.
            string hexId = CacheRevisionPath.GetRevisionHexId(revId);

            revFolderName = CacheRevisionPath.GetFolderName(hexId);

            return CacheRevisionPath.GetFileName(hexId, NO_SEGMENT);
        }

        internal void Dispose()
        {
            // All three tasks are stopped together, and the call blocks until all have finished.
            Task[] stopTasks = new[]
            {
                mAutoCleanCache.StopAsync(),
                mAutoRefreshLru.StopAsync(),
                mAutoSaveLru.StopAsync(),
            };
            Task.WhenAll(stopTasks).GetAwaiter().GetResult();
        }

        private static void TryDeleteFile(string path)
        {
            // A failed delete is logged at debug level only and never thrown.
            try { File.Delete(path); }
            catch (Exception ex)
            {
                mLog.DebugFormat("File '{0}' cannot be deleted. Error:{1}",
                    path, ex.Message);
            }
        }

        private static void MoveWithRetries(string srcPath, string dstPath, int maxRetries)
        {
            int currentRetry = 0;

            // The loop ends once the destination exists, whether the move succeeded or another
            // writer placed the file first.
            while (!File.Exists(dstPath))
            {
                currentRetry++;
                try
                {
                    File.Move(srcPath, dstPath);
                    return;
                }
                catch (Exception ex)
                {
                    // hit a transient error such as an async process
                    // polling our target revision concurrently

                    if (File.Exists(dstPath))
                    {
                        // the target file has been placed by another process
                        // trying to download the same revision - a very rare case
                        break;
                    }

                    // A missing source can't be retried, so the exception is rethrown at once.
                    if (!File.Exists(srcPath))
                    {
                        // this shouldn't happen because we are the only process
                        // that "owns" specific temporary paths
                        mLog.DebugFormat(
                            "File '{0}' cannot be moved to '{1}', because it no longer exist." +
                            "Error: {2}",
                            srcPath, dstPath, ex.Message);
                        throw;
                    }

                    //the files exist, but the write operation couldn't complete
                    if (currentRetry == maxRetries)
                    {
                        mLog.ErrorFormat(
                            "File '{0}' cannot be moved to '{1}' after {2} retries. Error: {3}",
                            srcPath, dstPath, maxRetries, ex.Message);
                        throw;
                    }

                    // delay increasing quadratically on each iteration
                    // 20ms, 80ms, 180ms, 320ms
                    int sleepTime = currentRetry * currentRetry * 20;

                    mLog.DebugFormat(
                        "Attemp {0} to move file '{1}' to '{2}' fails. We will retry after {3}ms."
                        + " Error: {4}",
                        currentRetry, srcPath, dstPath, sleepTime, ex.Message);

                    Thread.Sleep(sleepTime);
                }
            }

            // We are running this code with multithreaded downloads, so retry the move after 
            // some delay, as we might be failing because the file has been downloaded 
            // by another thread. If that's our case, then don't fail.
            mLog.DebugFormat("File '{0}' is not moved to '{1}', because '{1}' already exist.",
                srcPath, dstPath);

            // The destination already holds the content, so the temporary copy is no longer
            // needed.
            TryDeleteFile(srcPath);
        }

        /// <summary>
        /// Implementations write the requested revision to outputFile. GetFile calls only Download;
        /// Start and Stop are not called here.
        /// </summary>
        internal interface IFileDownloader
        {
            void Download(
                string server,
                RepId repId,
                long revId,
                long size,
                HashInfo hashInfo,
                EnumRevisionType dataType,
                long itemId,
                string outputFile);

            void Start();

            void Stop();
        }

        /// <summary>
        /// Turns the cleanup task's size and disk-space events into user notifications.
        /// </summary>
        class NotifyCacheEvents : AutoCleanCacheContent.INotifyCacheEvents
        {
            internal NotifyCacheEvents(IShowNotification showNotification)
            {
                mShowNotification = showNotification;
            }

            void AutoCleanCacheContent.INotifyCacheEvents.CacheTooBigCleanupTriggered(
                ulong maxCacheSizeInBytes, ulong bytesToBeEvicted)
            {
                mShowNotification.ShowCacheCleanupTooBigNotification(maxCacheSizeInBytes, bytesToBeEvicted);
            }

            void AutoCleanCacheContent.INotifyCacheEvents.DiskSpaceTooLowCleanupTriggered(
                ulong freeDiskSpaceInBytes, ulong bytesToBeEvicted)
            {
                mShowNotification.ShowCacheCleanupLowDiskSpaceNotification(freeDiskSpaceInBytes, bytesToBeEvicted);
            }

            readonly IShowNotification mShowNotification;
        }

        readonly string mBasePath;
        readonly long mMaxSizeInGb;
        readonly ProxyLeastRecentlyUsed mLru;
        readonly AutoSaveStoreProxyLeastRecentlyUsed mAutoSaveLru;
        readonly AutoCleanCacheContent mAutoCleanCache;
        readonly AutoRefreshProxyLeastRecentlyUsedFromDisk mAutoRefreshLru;

        /// <summary>
        /// Passed to every table and path call, so each revision maps to a single file with no
        /// segments.
        /// </summary>
        private const long NO_SEGMENT = -1;

        static ILog mLog = LogManager.GetLogger("FileCache");
    }
}
