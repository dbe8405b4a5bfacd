/*
 * Coordinates two kinds of readers on one monitor: any number of directory-children readers may
 * share access, while a tree reader needs sole access and waits until shared readers drain. Shared
 * readers never block; they try once and give up while a tree read runs or is waiting, which gives
 * tree readers priority. Each successful acquire must be paired with its matching release.
 */
using System.Threading;

namespace Codice.Client.Common.FsNodeReaders
{
    internal class FtsModeLock
    {
        internal bool TryAcquireReadChildrenLock()
        {
            lock (mSyncLock)
            {
                // Refusing while a tree reader waits stops a steady flow of shared readers from
                // starving it.
                if (mbIsExclusiveReaderRunning || mWaitingExclusiveReaders > 0)
                    return false;

                mSharedReaders++;
            }

            return true;
        }

        internal void AcquireReadTreeLock()
        {
            lock (mSyncLock)
            {
                // The condition is re-checked after every wake because Pulse wakes only one waiter
                // and state may have changed meanwhile.
                while (mSharedReaders > 0 || mbIsExclusiveReaderRunning)
                {
                    // Counting itself as waiting makes new shared readers back off while this one
                    // sleeps.
                    mWaitingExclusiveReaders++;
                    Monitor.Wait(mSyncLock);
                    mWaitingExclusiveReaders--;
                }

                mbIsExclusiveReaderRunning = true;
            }
        }

        internal void ReleaseReadChildrenLock()
        {
            lock (mSyncLock)
            {
                mSharedReaders--;
                // Wakes one waiting tree reader, which re-checks whether the shared count has
                // reached zero.
                Monitor.Pulse(mSyncLock);
            }
        }

        internal void ReleaseReadTreeLock()
        {
            lock (mSyncLock)
            {
                mbIsExclusiveReaderRunning = false;
                Monitor.Pulse(mSyncLock);
            }
        }

        readonly object mSyncLock = new object();

        int mSharedReaders = 0;
        int mWaitingExclusiveReaders = 0;
        bool mbIsExclusiveReaderRunning = false;
    }
}
