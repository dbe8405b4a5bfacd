/*
 * Runs a background loop that periodically rebuilds the least-recently-used index from the files
 * in the cache folder, and lets the owner stop it. StartNew launches the loop on the thread pool
 * and returns an object holding that task and its cancellation source. StopAsync cancels the
 * source, waits for the loop to end and only then disposes the source. Each round walks the disk
 * first and then waits one period, so the first walk starts as soon as the object is created.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Codice.CM.PlasticCacheServer
{
    internal class AutoRefreshProxyLeastRecentlyUsedFromDisk
    {
        static readonly LogWrapper.ILog mLog = LogWrapper.LogManager.GetLogger("Proxy");

        internal async Task StopAsync()
        {
            // A repeated call returns here without waiting or disposing a second time.
            if (mCancellationTokenSource.IsCancellationRequested)
                return;

            mCancellationTokenSource.Cancel();
            // Waiting for the loop before Dispose keeps the token usable while the delay and the
            // walk may still be checking it.
            await mAutoRefreshTask.ConfigureAwait(false);

            mCancellationTokenSource.Dispose();
        }

        internal static AutoRefreshProxyLeastRecentlyUsedFromDisk StartNew(
            string cachePath,
            ProxyLeastRecentlyUsed lru,
            TimeSpan period)
        {
            var cancellationTokenSource = new CancellationTokenSource();

            Task autoSaveTask = Task.Run(
                () => AutoRefreshAsync(cachePath, lru, period, cancellationTokenSource.Token));

            return new AutoRefreshProxyLeastRecentlyUsedFromDisk(
                autoSaveTask,
                cancellationTokenSource);
        }

        static async Task AutoRefreshAsync(
            string cachePath,
            ProxyLeastRecentlyUsed lru,
            TimeSpan autoRefreshPeriod,
            CancellationToken cancellationToken)
        {
            try
            {
                // A walk is skipped when the last one recorded on disk is less than 90% of a
                // period old, which leaves room for timer drift. With a 60-minute period the
                // threshold is 54 minutes, so a walk recorded 58 minutes ago still lets this round
                // run. Because the time is read from a file, the spacing also holds across
                // restarts.
                TimeSpan minElapsedTimeSincePreviousRebuild = TimeSpan.FromMilliseconds(autoRefreshPeriod.TotalMilliseconds * 0.9);

                while (!cancellationToken.IsCancellationRequested)
                {
                    BuildFromDisk(
                        cachePath,
                        lru,
                        minElapsedTimeSincePreviousRebuild,
                        cancellationToken);

                    try
                    {
                        // Cancelling during the wait leaves the loop without doing another walk.
                        await Task.Delay(autoRefreshPeriod, cancellationToken);
                    }
                    catch (TaskCanceledException) { break; }
                }
            }
            catch (Exception ex)
            {
                // Only exceptions raised outside BuildFromDisk get here, because BuildFromDisk
                // catches its own. Once here the loop has ended, and no further refresh runs until
                // a new instance is started.
                mLog.ErrorFormat(
                    "Auto-refresh for LRU cache stopped due to an error. Error: {0}{1}{2}",
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);
            }
        }

        static void BuildFromDisk(
            string lruPath,
            ProxyLeastRecentlyUsed lru,
            TimeSpan minElapsedTimeSincePreviousRebuild,
            CancellationToken cancellationToken)
        {
            try
            {
                BuildLeastRecentlyUsedFromDisk.Build(
                    lru,
                    lruPath,
                    minElapsedTimeSincePreviousRebuild,
                    cancellationToken);
            }
            catch (Exception ex)
            {
                // Logging and swallowing the error keeps one failed walk from ending the periodic
                // loop.
                mLog.ErrorFormat(
                    "Error building LRU from disk: {0}", ex.Message);
            }
        }

        AutoRefreshProxyLeastRecentlyUsedFromDisk(
            Task autoSaveTask,
            CancellationTokenSource cancellationTokenSource)
        {
            mAutoRefreshTask = autoSaveTask;
            mCancellationTokenSource = cancellationTokenSource;
        }

        readonly Task mAutoRefreshTask;
        readonly CancellationTokenSource mCancellationTokenSource;
    }
}
