/*
 * Writes a WorkspaceContent to a file in the background whenever its version number changes, and
 * once more on disposal. Build starts a task that polls the version every autoSavePeriod. The
 * version read when the task starts counts as already saved, so nothing is written until the
 * content changes. Each save holds the content's read lock, which blocks writers but not other
 * readers, while the file is written. Dispose cancels the task, waits for it, and then saves one
 * last time without checking the version.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Codice.LogWrapper;

using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable
{
    internal class FrequentlySaveWorkspaceContent : IDisposable
    {
        readonly WorkspaceContent mWorkspaceContent;
        readonly string mWorkspaceContentFilePath;
        readonly Task mFrequentlySaveTask;
        readonly CancellationTokenSource mCancellationTokenSource;

        FrequentlySaveWorkspaceContent(
            WorkspaceContent workspaceContent,
            string workspaceContentFilePath,
            Task frequentlySaveTask,
            CancellationTokenSource cancellationTokenSource)
        {
            mWorkspaceContent = workspaceContent;
            mWorkspaceContentFilePath = workspaceContentFilePath;
            mFrequentlySaveTask = frequentlySaveTask;
            mCancellationTokenSource = cancellationTokenSource;
        }

        internal static FrequentlySaveWorkspaceContent Build(
            WorkspaceContent workspaceContent,
            string workspaceContentFilePath,
            TimeSpan autoSavePeriod)
        {
            var cancellationTokenSource = new CancellationTokenSource();

            // GetVersion is evaluated inside the lambda, so the baseline is the version when the
            // task begins running, not when Build is called.
            Task frequentlySaveTask = Task.Run(() => FrequentlySaveAsync(
                workspaceContent,
                workspaceContentFilePath,
                workspaceContent.GetVersion(),
                autoSavePeriod,
                cancellationTokenSource.Token));

            return new FrequentlySaveWorkspaceContent(
                workspaceContent,
                workspaceContentFilePath,
                frequentlySaveTask,
                cancellationTokenSource);
        }

        /// <summary>
        /// A second call returns here because cancellation was already requested.
        /// </summary>
        public void Dispose()
        {
            if (mCancellationTokenSource.IsCancellationRequested)
                return;

            mCancellationTokenSource.Cancel();
            // The loop catches cancellation and its own errors, so the task completes normally and
            // Wait does not throw for them.
            mFrequentlySaveTask.Wait();
            mCancellationTokenSource.Dispose();

            // The final save waits up to 300000 ms (five minutes) for the read lock and throws if
            // it can't get it.
            if (!mWorkspaceContent.ReaderWriterLock.TryEnterReadLock(
                300000))
            {
                throw new Exception("Workspace is locked so it cannot be saved.");
            }

            try
            {
                SaveWorkspaceContent.Save(
                    mWorkspaceContent,
                    mWorkspaceContentFilePath);
            }
            finally
            {
                mWorkspaceContent.ReaderWriterLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Saves back-to-back while the version keeps changing and sleeps for autoSavePeriod only
        /// after a pass that saved nothing; cancellation during the delay ends the loop through
        /// OperationCanceledException.
        /// </summary>
        static async Task FrequentlySaveAsync(
            WorkspaceContent workspaceContent,
            string workspaceContentFilePath,
            int savedVersion,
            TimeSpan autoSavePeriod,
            CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    int version;
                    if (TrySaveIfChanged(
                        workspaceContent,
                        workspaceContentFilePath,
                        savedVersion,
                        out version))
                    {
                        // Advances the baseline to the version just saved and checks again at
                        // once, because the content may have changed during the save.
                        savedVersion = version;
                        continue;
                    }

                    await Task.Delay(autoSavePeriod, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // expected on dispose
            }
            catch (Exception ex)
            {
                mLog.Error(
                    "Frequently save stopped for '" +
                    workspaceContentFilePath +
                    "'. Error: " + ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns true only when a save happened; version holds the value last read, or 0 if
        /// reading it failed.
        /// </summary>
        static bool TrySaveIfChanged(
            WorkspaceContent workspaceContent,
            string workspaceContentFilePath,
            int savedVersion,
            out int version)
        {
            version = 0;

            try
            {
                // A check without the lock, so writers are not blocked when nothing changed.
                version = workspaceContent.GetVersion();
                if (version == savedVersion)
                    return false;

                // Waits at most 10000 ms for the read lock; a busy workspace only postpones the
                // save until the next period.
                if (!workspaceContent.ReaderWriterLock.TryEnterReadLock(
                    10000))
                {
                    mLog.Debug("Skip frequently save for '" +
                        workspaceContentFilePath +
                        "' because the workspace is busy.");
                    return false;
                }

                try
                {
                    // Re-read under the lock because the version may have moved since the unlocked
                    // check; this value becomes the new baseline when the save succeeds.
                    version = workspaceContent.GetVersion();
                    if (version == savedVersion)
                        return false;

                    SaveWorkspaceContent.Save(
                        workspaceContent,
                        workspaceContentFilePath);
                    return true;
                }
                finally
                {
                    workspaceContent.ReaderWriterLock.ExitReadLock();
                }
            }
            catch (Exception ex)
            {
                mLog.Info("Frequently save failed for '" +
                    workspaceContentFilePath +
                    "'. Error: " + ex.Message + Environment.NewLine + ex.StackTrace);
                return false;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("plasticfs");
    }
}
