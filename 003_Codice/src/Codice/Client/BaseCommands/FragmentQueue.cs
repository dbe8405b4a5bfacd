/*
 * Provides a blocking producer-consumer queue of upload fragments. A SizedSemaphore caps the total
 * bytes of buffers held in the queue. Enqueue reserves a fragment's buffer length before adding
 * it, and Dequeue or DequeueBlock release what they remove, so producers block while the queue is
 * full and consumers wait on a Monitor while it is empty. SetFinished lets consumers drain what is
 * left and then receive null. Disable drops every queued fragment, returns its buffer to the
 * shared pool and wakes every waiter. A plain counting Semaphore is declared alongside.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.Client.BaseCommands.Upload;
using Codice.Client.Commands;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    internal class FragmentQueue
    {
        /// <summary>
        /// size is the byte limit for the sum of the Data buffer lengths queued at once.
        /// </summary>
        internal FragmentQueue(string name, long size)
        {
            mEnqueueSem = new SizedSemaphore(name, size);
        }

        internal void Enqueue(UploadFragment fragment)
        {
            // A null fragment is ignored, with no reservation and no wake-up.
            if (fragment == null)
                return;

            // The reservation is made outside mSyncLock. Consumers release bytes only after
            // leaving that lock, so a producer blocked here while holding it would stall every
            // consumer. The reservation counts the whole buffer length, not DataInfo.Length.
            if (!mEnqueueSem.Enter(fragment.DataInfo.Data.Length))
            {
                // The queue has been marked as disabled
                Codice.Utils.Buffers.FlexibleBufferPool.Shared.ReturnBuffer(fragment.DataInfo.Data);
                fragment.DataInfo.Data = null;
                return;
            }

            lock (mSyncLock)
            {
                // Disable can run between the reservation and this lock, so the flag is checked
                // again and the fragment's buffer is returned to the pool instead of being queued.
                if (mbIsDisabled)
                {
                    Codice.Utils.Buffers.FlexibleBufferPool.Shared.ReturnBuffer(fragment.DataInfo.Data);
                    fragment.DataInfo.Data = null;
                }
                else
                {
                    mQueue.Enqueue(fragment);

                    // Wakes one waiting consumer, which is enough for the one fragment added.
                    Monitor.Pulse(mSyncLock);
                }
            }
        }

        /// <summary>
        /// Returns the next fragment. It returns null once the queue is disabled, or once it is
        /// finished and empty.
        /// </summary>
        internal UploadFragment Dequeue()
        {
            long size = 0;

            try
            {
                lock (mSyncLock)
                {
                    while (!mbIsDisabled)
                    {
                        if (mQueue.Count > 0)
                        {
                            // A message could be successfully received
                            UploadFragment msg = mQueue.Dequeue();

                            // The size is recorded inside the lock and released in the finally
                            // after the lock is left. Null returns release 0.
                            size = msg.DataInfo.Data.Length;

                            return msg;
                        }

                        if (mbIsFinished)
                            return null;

                        // If the queue is empty then block until somebody puts
                        // something in it
                        Monitor.Wait(mSyncLock);
                    }

                    // Queue is disabled...
                    return null;
                }
            }
            finally
            {
                mEnqueueSem.Release(size);
            }
        }

        /// <summary>
        /// Takes fragments in order until adding the next one would make the sum of DataInfo.Length
        /// exceed blockSize, and always takes at least one. For example, with blockSize 100 and
        /// queued lengths 40, 50 and 30, it returns 40 and 50 (sum 90), because adding 30 would
        /// give 120. A single fragment of 150 is returned alone.
        /// </summary>
        internal List<UploadFragment> DequeueBlock(long blockSize)
        {
            long releaseSize = 0;
            long dequeueSize = 0;
            try
            {
                lock (mSyncLock)
                {
                    // Waits until a fragment is queued and a block's worth of bytes is reserved, or
                    // the queue is finished.
                    // Queued bytes, which include reservations not yet added, stand in for the
                    // available data.
                    while (!mbIsFinished && (mQueue.Count == 0 || mEnqueueSem.GetCurrentSize() < blockSize))
                    {
                        // A queue disabled during the wait gives null.
                        if (mbIsDisabled)
                            return null;

                        // If the queue is empty then block until somebody puts
                        // something in it
                        Monitor.Wait(mSyncLock);
                    }

                    // Reached when finished. An empty queue gives null, and otherwise the
                    // remaining fragments are returned even if they total less than blockSize.
                    if (mQueue.Count == 0)
                        return null;

                    List<UploadFragment> fragmentsList = new List<UploadFragment>();
                    while (mQueue.Count > 0)
                    {
                        UploadFragment fragment = mQueue.Peek();
                        if (fragmentsList.Count > 0 && dequeueSize + fragment.DataInfo.Length > blockSize)
                            return fragmentsList;

                        dequeueSize += fragment.DataInfo.Length;
                        // Releases the full buffer lengths that Enqueue reserved, while the block
                        // limit is measured in DataInfo.Length.
                        releaseSize += fragment.DataInfo.Data.Length;

                        fragmentsList.Add(fragment);
                        mQueue.Dequeue();
                    }

                    return fragmentsList;
                }
            }
            finally
            {
                mEnqueueSem.Release(releaseSize);
            }
        }

        /// <summary>
        /// Clears both flags and zeroes the byte count so the queue can be used again.
        /// </summary>
        internal void Reset()
        {
            lock (mSyncLock)
            {
                mbIsDisabled = false;
                mbIsFinished = false;
            }

            mEnqueueSem.Reset();
        }

        internal void Disable()
        {
            // The semaphore is disabled first, so producers blocked in Enter return false without
            // needing mSyncLock.
            mEnqueueSem.Disable();

            lock (mSyncLock)
            {
                mbIsDisabled = true;

                while (mQueue.Count > 0)
                {
                    UploadFragment fragment = mQueue.Dequeue();
                    Codice.Utils.Buffers.FlexibleBufferPool.Shared.ReturnBuffer(fragment.DataInfo.Data);
                    fragment.DataInfo.Data = null;
                }

                // Wakes every waiting consumer so that each one sees the flag and returns null.
                Monitor.PulseAll(mSyncLock);
            }
        }

        internal void SetFinished()
        {
            lock (mSyncLock)
            {
                mbIsFinished = true;

                // PulseAll, because several consumers may be waiting and each must see the flag to
                // drain and exit.
                Monitor.PulseAll(mSyncLock);
            }
        }

        /// <summary>
        /// Counts the bytes of queued buffers plus reservations from producers that passed Enter
        /// but have not yet added their fragment.
        /// </summary>
        readonly SizedSemaphore mEnqueueSem;

        bool mbIsDisabled = false;
        bool mbIsFinished = false;
        readonly Queue<UploadFragment> mQueue = new Queue<UploadFragment>();
        readonly object mSyncLock = new object();
    }

    /// <summary>
    /// A counting semaphore. Enter(count) waits until count units are free and takes them all at
    /// once, and Release returns a single unit.
    /// </summary>
    internal class Semaphore
    {
        internal Semaphore(int initial)
        {
            mCount = initial;
        }

        internal void Enter(int count)
        {
            Monitor.Enter(mLock);
            try
            {
                // For example, with mCount 2, Enter(3) waits until releases raise the count to 3.
                while ((mCount - count) < 0)
                    Monitor.Wait(mLock);

                mCount -= count;
            }
            finally
            {
                Monitor.Exit(mLock);
            }
        }

        internal void Release()
        {
            Monitor.Enter(mLock);
            try
            {
                mCount++;
                Monitor.Pulse(mLock);
            }
            finally
            {
                Monitor.Exit(mLock);
            }
        }

        long mCount;
        object mLock = new object();
    }

    /// <summary>
    /// A byte budget. Enter blocks until the requested bytes fit under mMaxSize, and Release gives
    /// bytes back.
    /// </summary>
    internal class SizedSemaphore
    {
        internal SizedSemaphore(string name, long maxSize)
        {
            mName = name;
            mCurrentSize = 0;
            mMaxSize = maxSize;
        }

        internal long GetCurrentSize()
        {
            lock (mLock)
            {
                return mCurrentSize;
            }
        }

        /// <summary>
        /// Returns false only if the semaphore is disabled while the request does not fit. A
        /// request that fits succeeds even while disabled, and a request larger than mMaxSize can
        /// only end through Disable.
        /// </summary>
        internal bool Enter(long size)
        {
            bool bIsReal = false;
            long initialSize = 0;

            int startTime = Environment.TickCount;
            Monitor.Enter(mLock);

            try
            {
                while (mCurrentSize + size > mMaxSize)
                {
                    if (mbIsDisabled)
                        return false;

                    Monitor.Wait(mLock);
                    // Set after any wait, so the debug line with the elapsed milliseconds and the
                    // size seen at the last wake-up is only logged when the call actually blocked.
                    bIsReal = true;
                    initialSize = mCurrentSize;
                }
                mCurrentSize += size;
            }
            finally
            {
                Monitor.Exit(mLock);
            }

            if (bIsReal)
            {
                mLog.DebugFormat("{0} - Waiting {1} ms to enqueue {2} bytes ({3})",
                    mName, Environment.TickCount - startTime, size, initialSize);
            }
            return true;
        }

        internal void Release(long size)
        {
            Monitor.Enter(mLock);
            try
            {
                // Ignored while disabled, so the count is only cleared again by Reset.
                if (mbIsDisabled)
                    return;
                mCurrentSize -= size;
                // Pulse wakes a single waiter, which rechecks whether its request now fits.
                Monitor.Pulse(mLock);
            }
            finally
            {
                Monitor.Exit(mLock);
            }
        }

        internal void Disable()
        {
            Monitor.Enter(mLock);
            try
            {
                mbIsDisabled = true;
                // PulseAll makes every blocked Enter recheck and return false.
                Monitor.PulseAll(mLock);
            }
            finally
            {
                Monitor.Exit(mLock);
            }
        }

        internal void Reset()
        {
            Monitor.Enter(mLock);
            try
            {
                mCurrentSize = 0;
                mbIsDisabled = false;
            }
            finally
            {
                Monitor.Exit(mLock);
            }
        }

        long mCurrentSize;
        readonly long mMaxSize;
        readonly string mName;

        private static readonly ILog mLog = LogManager.GetLogger("FragmentQueue");

        bool mbIsDisabled = false;
        readonly object mLock = new object();
    }
}
