using System;
using System.Threading;

using Codice.LogWrapper;

namespace Codice.Client.Common.Threading
{
    /// <summary>
    /// Runs an operation on a background thread; the after-operation runs on a tick of the timer
    /// once the thread ends (with no timer builder: on the calling thread, after the operation);
    /// the UI operation, if given, runs on each tick while the thread still works.
    /// </summary>
    internal class PlasticThreadWaiter : IThreadWaiter
    {
        internal PlasticThreadWaiter(IPlasticTimerBuilder timerBuilder, bool bModalMode)
            : this(timerBuilder, bModalMode, DEFAULT_TIMER_INTERVAL)
        {
        }

        internal PlasticThreadWaiter(
            IPlasticTimerBuilder timerBuilder, bool bModalMode, int timerIntervalMilliseconds)
        {
            mTimerBuilder = timerBuilder;
            mbModalMode = bModalMode;
            mTimerIntervalMilliseconds = timerIntervalMilliseconds;
        }

        public Exception Exception
        {
            get { return mException; }
        }

        public void Execute(Action threadOperationDelegate, Action afterOperationDelegate)
        {
            Execute(threadOperationDelegate, afterOperationDelegate, null);
        }

        public void Execute(
            Action threadOperationDelegate,
            Action afterOperationDelegate,
            Action uiOperationDelegate)
        {
            if (mTimerBuilder == null)
            {
                Run(threadOperationDelegate);
                afterOperationDelegate();
                return;
            }

            mAfterOperationDelegate = afterOperationDelegate;
            mUiOperationDelegate = uiOperationDelegate;
            mThread = new Thread(() => Run(threadOperationDelegate));
            mThread.IsBackground = true;
            mTimer = mTimerBuilder.Get(mbModalMode, mTimerIntervalMilliseconds, OnTimerTick);

            mThread.Start();
            mTimer.Start();
        }

        void Run(Action threadOperationDelegate)
        {
            try
            {
                threadOperationDelegate();
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("Thread operation failed: {0}", ex.Message);
                mException = ex;
            }
        }

        void OnTimerTick()
        {
            if (mThread.IsAlive)
            {
                if (mUiOperationDelegate != null)
                    mUiOperationDelegate();
                return;
            }

            if (Interlocked.Exchange(ref mFinished, 1) == 1)
                return;

            mTimer.Stop();
            mAfterOperationDelegate();
        }

        Thread mThread;
        IPlasticTimer mTimer;
        Action mAfterOperationDelegate;
        Action mUiOperationDelegate;
        volatile Exception mException;
        int mFinished;

        readonly IPlasticTimerBuilder mTimerBuilder;
        readonly bool mbModalMode;
        readonly int mTimerIntervalMilliseconds;

        const int DEFAULT_TIMER_INTERVAL = 100;

        static readonly ILog mLog = LogManager.GetLogger("PlasticThreadWaiter");
    }
}
