using System;
using System.Collections.Generic;
using System.Threading;

using Codice.LogWrapper;

namespace Codice.Utils.Buffers
{
    /// <summary>
    /// A pool of same-size buffers. At least MinBuffersBeforeWait buffers are made without waiting;
    /// after that a taker waits for a returned buffer and then makes a new one anyway.
    /// </summary>
    public class SizeBufferPool
    {
        public SizeBufferPool(int size, int waitTimeToCreateNewBuffer, int minBuffersBeforeWait)
        {
            mSize = size;
            // A negative setting, including the -1 for an unconfigured size, becomes 10 ms, so an
            // unset size never waits forever.
            mWaitTimeToCreateNewBuffer =
                waitTimeToCreateNewBuffer < 0 ?
                DEFAULT_WAIT_TIME : waitTimeToCreateNewBuffer;
            mMinBuffersBeforeWait = minBuffersBeforeWait < 0 ?
                DEFAULT_MIN_BUFFERS_BEFORE_WAIT : minBuffersBeforeWait;
        }

        public int Size
        {
            get { return mSize; }
        }

        public int MinBuffersBeforeWait
        {
            get { return mMinBuffersBeforeWait; }
        }

        public int WaitTimeToCreateANewBuffer
        {
            get { return mWaitTimeToCreateNewBuffer; }
        }

        public void ReturnBuffer(byte[] buffer)
        {
            lock (mSyncLock)
            {
                // The 8-byte mark alone can be a coincidence in caller data, so a second return is
                // only rejected if the array really is in the queue.
                if (IsAlreadyReturned(buffer) &&
                    mPool.Contains(buffer))
                {
                    // This SHOULD NOT happend. QT specific test will throw too
                    mLog.ErrorFormat("Buffer size {0} is returned twice.", mSize);
                    return;
                }

                MarkAsReturned(buffer);

                mPool.Enqueue(buffer);
                // Wakes one thread waiting in GetBuffer.
                Monitor.Pulse(mSyncLock);
            }
        }

        public byte[] GetBuffer(int waitTime)
        {
            lock (mSyncLock)
            {
                // The mark is cleared when a buffer is taken, but the rest of the buffer keeps the
                // old data, so callers must not rely on zeros.
                if (mPool.Count > 0)
                    return CleanMark(mPool.Dequeue());

                // We have created less buffers than the minimum allowed
                if (mNumCreatedBuffers < mMinBuffersBeforeWait || waitTime == 0)
                {
                    mNumCreatedBuffers++;
                    return new byte[mSize];
                }

                // Wait returns false on timeout. On true another taker may still have won the
                // buffer, so in both cases a new buffer is made; there is no upper limit on the
                // number of buffers.
                if (Monitor.Wait(mSyncLock, waitTime)
                    && mPool.Count > 0)
                    return CleanMark(mPool.Dequeue());

                // we waited, but not enough, so let's allow to create a new one
                mNumCreatedBuffers++;
                return new byte[mSize];
            }
        }

        public StatusInfo GetStatusInfo()
        {
            lock (mSyncLock)
            {
                StatusInfo info;
                info.NumCreatedBuffers = mNumCreatedBuffers;
                info.NumAvailableBuffers = mPool.Count;
                return info;
            }
        }

        public bool TryIncrementMinBuffersBeforeWait(int numBuffersBeforeWait)
        {
            // MinBuffersBeforeWait can only be incremented, not decremented. Otherwise it might 
            // crash the client execution
            if (numBuffersBeforeWait < mMinBuffersBeforeWait)
                return false;

            mMinBuffersBeforeWait = numBuffersBeforeWait;
            return true;
        }

        public struct StatusInfo
        {
            public int NumCreatedBuffers;
            public int NumAvailableBuffers;
        }

        internal void FillBuffersWithZerosForTesting()
        {
            lock (mSyncLock)
            {
                // Fill with zeros, since buffers in this pool are dirty
                foreach (byte[] buffer in mPool)
                {
                    Array.Clear(buffer, 0, buffer.Length);
                }
            }
        }

        /// <summary>
        /// Buffers are at least 8 bytes (the minimum size), so the eight indexes are always valid.
        /// </summary>
        static bool IsAlreadyReturned(byte[] buffer)
        {
            // We use this mark to double check if a buffer is returned twice in the pool
            return buffer[buffer.Length - 1] == MARK_VALUE_8 &&
                   buffer[buffer.Length - 2] == MARK_VALUE_7 &&
                   buffer[buffer.Length - 3] == MARK_VALUE_6 &&
                   buffer[buffer.Length - 4] == MARK_VALUE_5 &&
                   buffer[buffer.Length - 5] == MARK_VALUE_4 &&
                   buffer[buffer.Length - 6] == MARK_VALUE_3 &&
                   buffer[buffer.Length - 7] == MARK_VALUE_2 &&
                   buffer[buffer.Length - 8] == MARK_VALUE_1;
        }

        static void MarkAsReturned(byte[] buffer)
        {
            // We use this mark to double check if a buffer is returned twice
            // We don't set just one byte because a client could override the last byte
            buffer[buffer.Length - 1] = MARK_VALUE_8;
            buffer[buffer.Length - 2] = MARK_VALUE_7;
            buffer[buffer.Length - 3] = MARK_VALUE_6;
            buffer[buffer.Length - 4] = MARK_VALUE_5;
            buffer[buffer.Length - 5] = MARK_VALUE_4;
            buffer[buffer.Length - 6] = MARK_VALUE_3;
            buffer[buffer.Length - 7] = MARK_VALUE_2;
            buffer[buffer.Length - 8] = MARK_VALUE_1;
        }

        static byte[] CleanMark(byte[] buffer)
        {
            // We use this mark to double check if a buffer is returned twice
            // We don't set just one byte because a client could override the last byte
            buffer[buffer.Length - 1] = 0;
            buffer[buffer.Length - 2] = 0;
            buffer[buffer.Length - 3] = 0;
            buffer[buffer.Length - 4] = 0;
            buffer[buffer.Length - 5] = 0;
            buffer[buffer.Length - 6] = 0;
            buffer[buffer.Length - 7] = 0;
            buffer[buffer.Length - 8] = 0;
            return buffer;
        }

        public static void MarkAsReturnerForTesting(byte[] buffer)
        {
            MarkAsReturned(buffer);
        }

        public const int DEFAULT_WAIT_TIME = 10;
        public const int DEFAULT_MIN_BUFFERS_BEFORE_WAIT = 1;

        const byte MARK_VALUE_1 = 255;
        const byte MARK_VALUE_2 = 1;
        const byte MARK_VALUE_3 = 50;
        const byte MARK_VALUE_4 = 100;
        const byte MARK_VALUE_5 = 150;
        const byte MARK_VALUE_6 = 200;
        const byte MARK_VALUE_7 = 250;
        const byte MARK_VALUE_8 = 255;

        Queue<byte[]> mPool = new Queue<byte[]>();
        int mNumCreatedBuffers;

        readonly int mSize;
        readonly int mWaitTimeToCreateNewBuffer;

        volatile int mMinBuffersBeforeWait;

        object mSyncLock = new object();

        static readonly ILog mLog = LogManager.GetLogger("BufferPool");
    }
}
