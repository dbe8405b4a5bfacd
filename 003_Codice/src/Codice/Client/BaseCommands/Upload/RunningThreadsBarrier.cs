/*
 * Counts worker threads as they finish, so a caller can block until all of them are done. Each
 * worker adds itself once from a finally block, and a barrier built for zero threads never waits.
 */
using System.Threading;

namespace Codice.Client.BaseCommands.Upload
{
    internal class RunningThreadsBarrier
    {
        internal RunningThreadsBarrier(int numThreads)
        {
            mNumThreads = numThreads;
        }

        internal void AddFinishedThread()
        {
            lock (mSyncLock)
            {
                mFinishedThreads++;

                Monitor.Pulse(mSyncLock);
            }
        }

        internal void WaitForThreadsFinish()
        {
            lock (mSyncLock)
            {
                while (mFinishedThreads < mNumThreads)
                    Monitor.Wait(mSyncLock);
            }
        }

        readonly int mNumThreads;
        int mFinishedThreads = 0;

        readonly object mSyncLock = new object();
    }
}
