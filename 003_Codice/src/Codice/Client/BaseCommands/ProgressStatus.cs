/*
 * Tracks a job's work done, total work and status message behind one lock, so a worker thread can
 * report progress while another thread reads it. A reader takes a ProgressInfo snapshot once with
 * GetProgressInfo, then calls UpdateProgressInfo. That call copies the current values into the
 * snapshot only when something changed and reports whether it did, so a display can skip unchanged
 * frames. Cancellation is forwarded to the public CancelToken.
 */
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class ProgressStatus
    {
        object mSyncLock = new object();
        int mTotalWork = 0;
        int mWorkDone = 0;
        string mMessage = string.Empty;
        public CancelToken CancelToken = new CancelToken();

        public void SetTotalWork(int total)
        {
            lock (mSyncLock)
            {
                mTotalWork = total;
            }
        }

        /// <summary>
        /// The count is not capped at the total, so more increments than SetTotalWork announced
        /// make GetRateDonePerunit return more than 1.
        /// </summary>
        public void IncremetWorkDone()
        {
            lock (mSyncLock)
            {
                mWorkDone++;
            }
        }

        public void SetStatusMessage(string message)
        {
            lock (mSyncLock)
            {
                mMessage = message;
            }
        }

        public void IncremetWorkDoneWithMessage(string message)
        {
            lock (mSyncLock)
            {
                mWorkDone++;
                mMessage = message;
            }
        }

        public void CompleteWork(string message)
        {
            lock (mSyncLock)
            {
                // A job whose total was never set still finishes at 1 of 1, so its rate reads 1
                // rather than 0.
                if (mTotalWork == 0)
                {
                    mTotalWork = 1;
                }
                mWorkDone = mTotalWork;
                mMessage = message;
            }
        }

        public ProgressInfo GetProgressInfo()
        {
            lock (mSyncLock)
            {
                return new ProgressInfo(mWorkDone, mTotalWork, mMessage);
            }
        }

        public bool IsProgressInfoUpToDate(ProgressInfo info)
        {
            lock (mSyncLock)
            {
                return IsUpToDate(info);
            }
        }

        public bool UpdateProgressInfo(ProgressInfo info)
        {
            lock (mSyncLock)
            {
                if (IsUpToDate(info))
                    return false;

                info.Update(mWorkDone, mTotalWork, mMessage);
                return true;
            }
        }

        public void Cancel()
        {
            lock (mSyncLock)
            {
                CancelToken.Cancel();
            }
        }

        public bool IsCancelled()
        {
            lock (mSyncLock)
            {
                return CancelToken.IsCancelled();
            }
        }

        /// <summary>
        /// Compares the snapshot field by field with the live values. Callers must already hold
        /// mSyncLock, as both public callers do.
        /// </summary>
        bool IsUpToDate(ProgressInfo info)
        {
            if (info.WorkDone != mWorkDone)
                return false;

            if (info.Message != mMessage)
                return false;

            if (info.TotalWork != mTotalWork)
                return false;

            return true;
        }

        /// <summary>
        /// Snapshot of progress values. Its constructor and Update are internal, so code outside
        /// this assembly can only read it.
        /// </summary>
        public class ProgressInfo
        {
            int mTotalWork;
            int mWorkDone;
            string mMessage;

            internal ProgressInfo(int workDone, int totalWork, string message)
            {
                mWorkDone = workDone;
                mTotalWork = totalWork;
                mMessage = message;
            }

            internal void Update(int workDone, int totalWork, string message)
            {
                mWorkDone = workDone;
                mTotalWork = totalWork;
                mMessage = message;
            }

            public int TotalWork { get { return mTotalWork; } }
            public int WorkDone { get { return mWorkDone; } }
            public string Message { get { return mMessage; } }

            public double GetRateDonePerunit()
            {
                // Returns work done over total work, so 3 of 4 gives 0.75; it returns 0 when no
                // total is set, avoiding a division by zero.
                if (mTotalWork == 0)
                    return 0;

                return (double)mWorkDone / (double)mTotalWork;
            }
        }
    }
}
