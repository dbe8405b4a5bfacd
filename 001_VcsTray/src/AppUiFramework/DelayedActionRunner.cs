using System;

using Avalonia.Threading;

namespace AppUiFramework
{
    /// <summary>
    /// Runs an action on the UI thread once the calls to Run stop coming: each Run puts the action
    /// off until delayMilliseconds have gone by without another, checking every
    /// checkIntervalMilliseconds.
    /// </summary>
    public class DelayedActionRunner
    {
        public DelayedActionRunner(int delayMilliseconds, int checkIntervalMilliseconds, Action action)
        {
            mDelay = TimeSpan.FromMilliseconds(delayMilliseconds);
            mAction = action;

            mTimer = new DispatcherTimer();
            mTimer.Interval = TimeSpan.FromMilliseconds(checkIntervalMilliseconds);
            mTimer.Tick += Timer_Tick;
        }

        public void Run()
        {
            mLastRunTime = DateTime.UtcNow;

            if (!mTimer.IsEnabled)
                mTimer.Start();
        }

        void Timer_Tick(object sender, EventArgs e)
        {
            if (DateTime.UtcNow - mLastRunTime < mDelay)
                return;

            mTimer.Stop();
            mAction();
        }

        DateTime mLastRunTime;

        readonly TimeSpan mDelay;
        readonly Action mAction;
        readonly DispatcherTimer mTimer;
    }
}
