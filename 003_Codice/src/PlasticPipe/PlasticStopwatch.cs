/*
 * Wraps Stopwatch so it can only be created running, through StartNew. Stop returns the elapsed
 * milliseconds and marks the wrapper as stopped.
 */
using System.Diagnostics;

namespace PlasticPipe
{
    public class PlasticStopwatch
    {
        bool mIsRunning = true;

        Stopwatch mStopWatch;

        PlasticStopwatch() {}

        public static PlasticStopwatch StartNew()
        {
            PlasticStopwatch st = new PlasticStopwatch();
            st.mStopWatch = new Stopwatch();
            st.mStopWatch.Start();
            st.mIsRunning = true;
            return st;
        }

        public long Stop()
        {
            mIsRunning = false;
            mStopWatch.Stop();
            return mStopWatch.ElapsedMilliseconds;
        }

        /// <summary>
        /// A running watch is left untouched. A stopped one is reset to zero and started again, so
        /// the next Stop measures only from this point.
        /// </summary>
        public void RestartIfNotRunning()
        {
            if (mIsRunning) return;

            Restart();
        }

        internal void Restart()
        {
            mIsRunning = true;
            mStopWatch.Reset();
            mStopWatch.Start();
        }
    }
}
