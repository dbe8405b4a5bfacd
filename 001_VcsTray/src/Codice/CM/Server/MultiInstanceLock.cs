/*
 * Implements ILock as a reentrant lock that holds both an in-process Monitor and a FileMutex,
 * excluding other threads and other processes that use the same file. A nesting count keeps the
 * file locked until the outermost Release. Each Acquire or successful TryAcquire needs one Release
 * on the same thread.
 */
using System;
using System.Threading;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public class MultiInstanceLock : ILock
    {
        public MultiInstanceLock(string fileLockPath)
        {
            mFilePath = fileLockPath;
            mFileLock = new FileMutex(fileLockPath);
        }

        void ILock.Acquire()
        {
            int ticksBeforeLock = Environment.TickCount;

            TryAcquire(Timeout.Infinite);

            int ticksForLock = Environment.TickCount - ticksBeforeLock;

            // Only waits of 100 ms or more are logged.
            if (ticksForLock < WARNING_THRESHOLD_MS)
                return;

            mLog.WarnFormat("Too slow acquiring the multi-instance lock '{0}': " +
                "{1} ms.", mFilePath, ticksForLock);
        }

        bool ILock.TryAcquire(int timeoutMilliseconds)
        {
            return TryAcquire(timeoutMilliseconds);
        }

        void ILock.Release()
        {
            try
            {
                // Every acquire entered the Monitor once, so every Release exits it once. The file
                // lock is freed only when the count drops back to zero.
                mNumLocks--;

                if (mNumLocks > 0)
                    return;

                mFileLock.Release();
            }
            finally
            {
                Monitor.Exit(mMemLock);
            }
        }

        bool TryAcquire(int timeoutMilliseconds)
        {
            int ticksBeforeLock = Environment.TickCount;

            if (!Monitor.TryEnter(mMemLock, timeoutMilliseconds))
                return false;

            try
            {
                // Only the thread already holding the Monitor gets here with a nonzero count,
                // because Monitor is reentrant; it just adds one level of nesting.
                if (mNumLocks > 0)
                {
                    mNumLocks += 1;
                    return true;
                }

                // Time spent waiting for the Monitor is taken off the file wait. Example: a 500 ms
                // timeout with 120 ms spent leaves 380 ms; if 600 ms were spent, 0 remains.
                if (timeoutMilliseconds != Timeout.Infinite)
                {
                    int ticksForLock = Environment.TickCount - ticksBeforeLock;
                    timeoutMilliseconds = ticksForLock > timeoutMilliseconds ? 0 :
                        timeoutMilliseconds - ticksForLock;
                }

                if (mFileLock.TryWaitOne(timeoutMilliseconds))
                {
                    mNumLocks += 1;
                    return true;
                }

                // On a failed wait or an error, the Monitor entered above is released, so the
                // caller holds nothing.
                Monitor.Exit(mMemLock);
                return false;
            }
            catch
            {
                Monitor.Exit(mMemLock);
                throw;
            }
        }

        const int WARNING_THRESHOLD_MS = 100;

        readonly object mMemLock = new object();
        volatile int mNumLocks = 0;

        readonly FileMutex mFileLock;
        readonly string mFilePath;

        static readonly ILog mLog = LogManager.GetLogger("lock");
    }
}
