/*
 * Implements ILock with one Monitor, so it excludes only threads of this process. It is reentrant
 * for the owning thread, and Release must run on the thread that acquired it.
 */
using System.Threading;

namespace Codice.CM.Server
{
    public class StandardMemoryLock : ILock
    {
        void ILock.Acquire()
        {
            TryAcquire(Timeout.Infinite);
        }

        bool ILock.TryAcquire(int millisecondsTimeout)
        {
            return TryAcquire(millisecondsTimeout);
        }

        void ILock.Release()
        {
            Monitor.Exit(mSyncLock);
        }

        bool TryAcquire(int millisecondsTimeout)
        {
            return Monitor.TryEnter(mSyncLock, millisecondsTimeout);
        }

        readonly object mSyncLock = new object();
    }
}
