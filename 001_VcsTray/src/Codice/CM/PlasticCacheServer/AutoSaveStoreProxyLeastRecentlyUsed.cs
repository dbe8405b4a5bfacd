/*
 * Periodically writes the in-memory least-recently-used index to a file, optionally coordinating
 * with other processes that share that file. StartNew runs the save loop on the thread pool and
 * returns an object holding the task and its cancellation source. StopAsync cancels and waits for
 * the loop, which saves one last time before it exits. A save happens only if the index recorded a
 * use after the previous save. When a lock and a reset control file are supplied, the loop first
 * merges in what another instance wrote, then signals that it has written.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Server;

namespace Codice.CM.PlasticCacheServer
{
    internal class AutoSaveStoreProxyLeastRecentlyUsed
    {
        static readonly LogWrapper.ILog mLog = LogWrapper.LogManager.GetLogger("Proxy");

        internal async Task StopAsync()
        {
            // A repeated call returns here without waiting or disposing a second time.
            if (mCancellationTokenSource.IsCancellationRequested)
                return;

            mCancellationTokenSource.Cancel();
            await mAutoSaveTask.ConfigureAwait(false);

            mCancellationTokenSource.Dispose();
        }

        internal static AutoSaveStoreProxyLeastRecentlyUsed StartNew(
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            TimeSpan period,
            ILock multiInstanceSyncLock,
            MultiInstanceResetControlFile multiInstanceControlFile)
        {
            var cancellationTokenSource = new CancellationTokenSource();

            Task autoSaveTask = Task.Run(
                () => AutoSaveAsync(
                    lruPath,
                    lru,
                    period,
                    multiInstanceSyncLock,
                    multiInstanceControlFile,
                    cancellationTokenSource.Token));

            return new AutoSaveStoreProxyLeastRecentlyUsed(
                autoSaveTask, cancellationTokenSource);
        }

        static async Task AutoSaveAsync(
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            TimeSpan autoSavePeriod,
            ILock multiInstanceSyncLock,
            MultiInstanceResetControlFile multiInstanceControlFile,
            CancellationToken cancellationToken)
        {
            // Starting from the current time means an index whose last use is older than this loop
            // is not written until something new is used.
            DateTime lastSaveUtcTime = DateTime.UtcNow;

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(autoSavePeriod, cancellationToken);
                    }
                    catch (TaskCanceledException) { }

                    lastSaveUtcTime = SaveLruToDiskIfChanged(
                        lruPath, lru, lastSaveUtcTime,
                        multiInstanceSyncLock, multiInstanceControlFile);
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Autosave for LRU cache stopped due to an error. Error: {0}{1}{2}",
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);
            }
        }

        static DateTime SaveLruToDiskIfChanged(
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            DateTime lastSaveUtcTime,
            ILock multiInstanceSyncLock,
            MultiInstanceResetControlFile multiInstanceControlFile)
        {
            try
            {
                // Either argument may be null, which skips the cross-process steps and just saves
                // locally.
                if (multiInstanceSyncLock != null)
                    multiInstanceSyncLock.Acquire();

                try
                {
                    // When another instance has rewritten the file since this one last reset, its
                    // content is read into a separate index and merged. Entries it evicted are
                    // dropped and its newer uses are kept before this instance overwrites the
                    // file.
                    if (multiInstanceControlFile != null &&
                        multiInstanceControlFile.IsResetNeeded())
                    {
                        var diskLru = new ProxyLeastRecentlyUsed();

                        StoreProxyLeastRecentlyUsed.FromDisk(
                            lruPath, diskLru);

                        lru.CombineContent(
                            diskLru, multiInstanceControlFile.GetLocalResetTime());
                    }

                    // Nothing was used since the last save, so the returned time stays the same.
                    // For example, a save at 10:00 and a last use at 09:58 skip the write.
                    if (lastSaveUtcTime >= lru.LastUtcUse)
                        return lastSaveUtcTime;

                    // This time is taken before writing. A use that lands while the file is being
                    // written is therefore newer than the returned time and triggers another save
                    // on the next round.
                    DateTime now = DateTime.UtcNow;

                    StoreProxyLeastRecentlyUsed.ToDisk(lruPath, lru);

                    if (multiInstanceControlFile != null)
                        multiInstanceControlFile.NotifyReset();

                    return now;
                }
                finally
                {
                    // Release runs only after Acquire succeeded, because Acquire sits outside this
                    // try.
                    if (multiInstanceSyncLock != null)
                        multiInstanceSyncLock.Release();
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error storing Lru to disk: {0}{1}{2}",
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                // Keeping the old time makes the next round try the same save again.
                return lastSaveUtcTime;
            }
        }

        AutoSaveStoreProxyLeastRecentlyUsed(
            Task autoSaveTask,
            CancellationTokenSource cancellationTokenSource)
        {
            mAutoSaveTask = autoSaveTask;
            mCancellationTokenSource = cancellationTokenSource;
        }

        readonly Task mAutoSaveTask;
        readonly CancellationTokenSource mCancellationTokenSource;
    }
}
