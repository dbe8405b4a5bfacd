/*
 * Tracks the progress of applying changes during a fast update. It counts completed operations
 * against a total, and downloaded bytes against a total download size, all under one lock. Callers
 * grow the totals with IncrementTotal and AddSizeToDownload, and advance the counters with
 * AddToCompleted, AddDownloadedSize and AddDownloadedFile. Each change to a total recomputes how
 * far the matching counter must move before the next raw progress message goes to the notifier, so
 * messages come about every tenth of the total, with a fixed floor. A shared UpdateOperationStatus
 * mirrors files and sizes and is passed to the notifier's DisplayObject after each
 * download-related update.
 */
using Codice.Utils;
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands
{
    internal class FastUpdateApplierProgress : IFastUpdateProgress
    {
        /// <summary>
        /// Pairs the byte total to download with the bytes downloaded so far; both start at zero
        /// and are read and written only under mSyncLock.
        /// </summary>
        class DownloadProgress
        {
            internal long Total = 0;
            internal long Completed = 0;
        }

        internal FastUpdateApplierProgress(ICmdNotifier notifier)
        {
            // Field initializers run before this body, so mSyncLock already exists when
            // SetDescription locks it.
            SetDescription(FastUpdateStageLocalizer.GetLocalizedStage(FastUpdateStage.ApplyingChanges));

            mDownloadDataProgress = new DownloadProgress();

            mNotifier = notifier;

            mStatus = new UpdateOperationStatus();
            // IsCalculating stays true until the first IncrementTotal call reports a total.
            mStatus.IsCalculating = true;
        }

        public string GetDescription()
        {
            lock (mSyncLock)
            {
                return mDescription;
            }
        }

        public void SetDescription(string description)
        {
            lock (mSyncLock)
            {
                mDescription = description;
            }
        }

        internal long GetTotal()
        {
            lock (mSyncLock)
            {
                return mTotal;
            }
        }

        internal void IncrementTotal(long amount)
        {
            lock (mSyncLock)
            {
                mTotal += amount;

                // The status keeps its own file total next to mTotal, and both grow by the same
                // amount.
                mStatus.TotalFiles += amount;
                mStatus.IsCalculating = false;
                // Recomputing the step keeps notifications proportional to the grown total: after
                // totals of 300 and 700 are added (1000), the step is 100 operations.
                UpdateCompletedIncrementToNotify();
            }
        }

        internal long GetCompleted()
        {
            lock (mSyncLock)
            {
                return mCompleted;
            }
        }

        internal void AddToCompleted(long amount)
        {
            lock (mSyncLock)
            {
                mCompleted += amount;

                // A message goes out only when completed reaches the total, or once the count
                // passes the last notified value by more than the step, so most calls return
                // without one.
                if (!NeedToNotifyProcessedOperations())
                    return;

                NotifyProcessedOperations();
            }
        }

        internal long GetTotalDownloadSize()
        {
            lock (mSyncLock)
            {
                return mDownloadDataProgress.Total;
            }
        }

        internal void AddSizeToDownload(long size)
        {
            lock (mSyncLock)
            {
                mDownloadDataProgress.Total += size;
                // Each added size resets the byte step: a 100 MB total gives a 10 MB step, while a
                // 20 MB total gives the 4 MB floor.
                UpdateDownloadedIncrementToNotify();
                mStatus.TotalSize += size;
            }

            // DisplayObject runs after the lock is released and is handed the shared mStatus
            // object.
            DisplayObject(mStatus);
        }

        internal long GetDownloadedSize()
        {
            lock (mSyncLock)
            {
                return mDownloadDataProgress.Completed;
            }
        }

        internal void AddDownloadedSize(long size)
        {
            lock (mSyncLock)
            {
                // UpdatedSize in the status and Completed in mDownloadDataProgress grow by the
                // same amount; one is for display and the other is for the threshold checks.
                mStatus.UpdatedSize += size;

                mDownloadDataProgress.Completed += size;

                if (NeedToNotifyDownloadedSize())
                    NotifyDownloadedSize();
            }

            DisplayObject(mStatus);
        }

        internal void AddDownloadedFile()
        {
            lock (mSyncLock)
            {
                mStatus.UpdatedFiles++;
            }

            DisplayObject(mStatus);
        }

        internal double GetDownloadedPerunit()
        {
            lock (mSyncLock)
            {
                // Returns the downloaded fraction, which stays between 0 and 1 while downloads
                // stay within the total.
                return GetCompletedPerUnit(mDownloadDataProgress.Total, mDownloadDataProgress.Completed);
            }
        }

        /// <summary>
        /// Called with mSyncLock already held; C# lock is re-entrant, so the nested lock in
        /// GetTotalDownloadSize does not block the same thread.
        /// </summary>
        void UpdateDownloadedIncrementToNotify()
        {
            long total = GetTotalDownloadSize();

            mDownloadedIncrementToNotify = GetIncrementToNotify(
                total, MIN_DOWNLOADED_INCREMENT_TO_NOTIFY);
        }

        void UpdateCompletedIncrementToNotify()
        {
            long total = GetTotal();

            mCompletedIncrementToNotify = GetIncrementToNotify(
                total, MIN_COMPLETED_INCREMENT_TO_NOTIFY);
        }

        /// <summary>
        /// Returns a tenth of total, but never less than min, unless total itself is below min, in
        /// which case the whole total is the step. For operations, a total of 1000 gives 100, 200
        /// gives the floor of 50, and 30 gives 30.
        /// </summary>
        long GetIncrementToNotify(
            long total, 
            long min)
        {
            if (total < min)
                return total;

            long increment = (long)(total * NOTIFY_BASE_PER_UNIT_INCREMENT);

            return increment < min ? min : increment;
        }

        /// <summary>
        /// Reaching or passing the total always notifies, so the final size is shown; otherwise the
        /// downloaded bytes must exceed the last notified value plus the step, strictly.
        /// </summary>
        bool NeedToNotifyDownloadedSize()
        {
            if (mNotifier == null)
                return false;

            if (GetDownloadedSize() >= GetTotalDownloadSize())
                return true;

            return (GetDownloadedSize() > mLastDonwloadedSizeNotified + mDownloadedIncrementToNotify);
        }

        /// <summary>
        /// Same rule as NeedToNotifyDownloadedSize, applied to operation counts.
        /// </summary>
        bool NeedToNotifyProcessedOperations()
        {
            if (mNotifier == null)
                return false;

            if (GetCompleted() >= GetTotal())
                return true;

            return GetCompleted() > mLastCompletedOperationsNotified + mCompletedIncrementToNotify;
        }

        void NotifyDownloadedSize()
        {
            if (mNotifier == null)
                return;

            long downloadedSize = GetDownloadedSize();
            long totalDownloadSize = GetTotalDownloadSize();
            // The rate is a fraction, not a percentage, and the message format receives it as its
            // third argument.
            double downloadedRate = GetDownloadedPerunit();

            string downloadedSizeStr = BaseServices.GetFileSizeStr(downloadedSize);
            string totalDownloadSizeStr = BaseServices.GetFileSizeStr(totalDownloadSize);

            // Sends the localized text together with an argument array: a UP_DOWN_PROGRESS tag,
            // then raw and formatted sizes and the rate.
            mNotifier.NotifyRawMessage(
                GetDownloadedMessage(
                    downloadedSizeStr,
                    totalDownloadSizeStr,
                    downloadedRate), 
                new object[] {
                    "UP_DOWN_PROGRESS",
                    downloadedSize,
                    totalDownloadSize,
                    downloadedRate,
                    downloadedSizeStr,
                    totalDownloadSizeStr});

            // Recording the notified value makes the next step count from here rather than from
            // zero.
            mLastDonwloadedSizeNotified = downloadedSize;
        }

        string GetDownloadedMessage(
            string downloadedSize,
            string totalSize,
            double downloadedRate)
        {
            // The localized format is fetched once and cached for later messages.
            if (mDownloadedMsgFormat == null)
                mDownloadedMsgFormat = BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.FastUpdDownloadProgress);

            return string.Format(mDownloadedMsgFormat,
                downloadedSize, totalSize, downloadedRate);
        }

        void NotifyProcessedOperations()
        {
            if (mNotifier == null)
                return;

            long completed = GetCompleted();
            long total = GetTotal();

            // Reads the fields directly; the only caller, AddToCompleted, already holds mSyncLock.
            double completedRate = GetCompletedPerUnit(mTotal, mCompleted);

            mNotifier.NotifyRawMessage(
                GetProcessedMessage(completed, total, completedRate),
                new object[] {
                    "UP_PROC_PROGRESS",
                    completed,
                    total,
                    completedRate});

            mLastCompletedOperationsNotified = completed;
        }

        void DisplayObject(UpdateOperationStatus status)
        {
            if (mNotifier == null)
                return;

            mNotifier.DisplayObject(status);
        }

        string GetProcessedMessage(
            long completed,
            long total,
            double completedRate)
        {
            if (mProcessedMsgFormat == null)
                mProcessedMsgFormat = BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.FastUpdProcessProgress);

            return string.Format(mProcessedMsgFormat,
                completed, total, completedRate);
        }

        double GetCompletedPerUnit(long total, long completed)
        {
            // A zero total with nothing completed counts as fully done (1), so an empty update
            // reports a complete rate instead of dividing by zero.
            if (total == 0)
                return completed == 0 ? 1 : 0;

            return (double)completed / (double)total;
        }

        DownloadProgress mDownloadDataProgress;

        long mTotal = 0;
        long mCompleted = 0;

        string mDescription;

        object mSyncLock = new object();

        long mLastDonwloadedSizeNotified = 0;
        long mLastCompletedOperationsNotified = 0;

        /// <summary>
        /// The steps start at their floors until the first total is added.
        /// </summary>
        long mDownloadedIncrementToNotify = MIN_DOWNLOADED_INCREMENT_TO_NOTIFY;
        long mCompletedIncrementToNotify = MIN_COMPLETED_INCREMENT_TO_NOTIFY;

        string mDownloadedMsgFormat = null;
        string mProcessedMsgFormat = null;

        UpdateOperationStatus mStatus;

        /// <summary>
        /// Floors for the notify step: 4 MiB of downloaded data and 50 completed operations.
        /// </summary>
        const long MIN_DOWNLOADED_INCREMENT_TO_NOTIFY = 4 * 1024 * 1024;
        const long MIN_COMPLETED_INCREMENT_TO_NOTIFY = 50;

        /// <summary>
        /// The nominal notify step as a fraction of the total: one message per tenth.
        /// </summary>
        const double NOTIFY_BASE_PER_UNIT_INCREMENT = 0.10;

        ICmdNotifier mNotifier;
    }
}
