/*
 * Reads refill one pooled buffer from the inner stream and hand its bytes out in order. Writes
 * gather in a second pooled buffer and reach the inner stream when it would overflow, or on Flush,
 * release or Dispose. Buffers are taken lazily on first use or by EnsureBufferAllocated. mReadPos
 * and mReadLen bound the unread bytes, and mWriteLen counts the pending bytes.
 */
using System;
using System.IO;

using Codice.Utils.Buffers;

namespace PlasticPipe
{
    /// <summary>
    /// Buffers the reads and the writes of an inner (network) stream, with buffers taken from a
    /// FlexibleBufferPool; it always sits on top of a StreamStack. The buffers can be given back
    /// to the pool while the connection is idle, and read buffering can be stopped so that every
    /// read goes straight to the inner stream.
    /// </summary>
    public class PlasticBufferedStream : Stream
    {
        public static PlasticBufferedStream WithBufferPool(
            Stream inner, FlexibleBufferPool bufferPool, int bufferSize)
        {
            return new PlasticBufferedStream(inner, bufferPool, bufferSize);
        }

        PlasticBufferedStream(Stream inner, FlexibleBufferPool bufferPool, int bufferSize)
        {
            mInner = inner;
            mBufferPool = bufferPool;
            mBufferSize = bufferSize;
        }

        public void EnsureBufferAllocated()
        {
            // A buffer already held is kept, so calling this again takes nothing more from the
            // pool.
            if (mReadBuffer == null)
                mReadBuffer = mBufferPool.TakeBufferUsingConfiguredWaitTime(mBufferSize);

            if (mWriteBuffer == null)
                mWriteBuffer = mBufferPool.TakeBufferUsingConfiguredWaitTime(mBufferSize);
        }

        /// <summary>
        /// Writes out what is pending and gives the buffers back to the pool; a read buffer that
        /// still holds unread bytes is kept.
        /// </summary>
        public void EnsureBufferReleased()
        {
            // Flushing first matters: the write buffer goes back to the pool next, and pending
            // bytes still in it would be lost.
            FlushWriteBuffer();

            if (mWriteBuffer != null)
            {
                mBufferPool.ReturnBuffer(mWriteBuffer);
                mWriteBuffer = null;
            }

            // Those unread bytes were already taken from the inner stream, so returning the buffer
            // would drop them.
            if (mReadBuffer != null && GetBufferedBytesLeftToRead() == 0)
            {
                mBufferPool.ReturnBuffer(mReadBuffer);
                mReadBuffer = null;
                mReadPos = 0;
                mReadLen = 0;
            }
        }

        public int GetBufferedBytesLeftToRead()
        {
            // Example: the inner stream filled 100 bytes and the caller has taken 30, so mReadLen
            // 100 minus mReadPos 30 leaves 70.
            return mReadLen - mReadPos;
        }

        public void DiscardBufferedContent()
        {
            // The unread bytes are dropped for good, since the inner stream has already passed
            // them; the buffer itself is kept.
            mReadPos = 0;
            mReadLen = 0;
        }

        public void StopBuffering()
        {
            // This affects only refills: bytes already buffered are still returned first by Read.
            mbReadBufferingStopped = true;
        }

        public void StartBuffering()
        {
            mbReadBufferingStopped = false;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0)
                return 0;

            int left = GetBufferedBytesLeftToRead();

            if (left == 0)
            {
                // There is no refill when buffering is stopped or the request is at least a full
                // buffer. With a 64 KiB bufferSize, a 64 KiB read goes straight to the inner
                // stream.
                if (mbReadBufferingStopped || count >= mBufferSize)
                    return mInner.Read(buffer, offset, count);

                if (mReadBuffer == null)
                    mReadBuffer = mBufferPool.TakeBufferUsingConfiguredWaitTime(mBufferSize);

                mReadPos = 0;
                mReadLen = mInner.Read(mReadBuffer, 0, mReadBuffer.Length);
                left = mReadLen;

                // An empty inner read means end of stream and is passed up as 0.
                if (left == 0)
                    return 0;
            }

            // A call never mixes buffered and inner bytes, so it can return fewer than count: 70
            // left and a count of 100 gives 70.
            int read = Math.Min(left, count);
            Buffer.BlockCopy(mReadBuffer, mReadPos, buffer, offset, read);
            mReadPos += read;
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (mWriteBuffer == null)
                mWriteBuffer = mBufferPool.TakeBufferUsingConfiguredWaitTime(mBufferSize);

            // Flushing before either path keeps byte order. If an 8192-byte buffer holds 8000
            // bytes, a 500-byte write first sends the 8000, then buffers the 500; a write of a
            // full buffer or more then goes straight through.
            if (mWriteLen + count > mWriteBuffer.Length)
                FlushWriteBuffer();

            if (count >= mWriteBuffer.Length)
            {
                mInner.Write(buffer, offset, count);
                return;
            }

            Buffer.BlockCopy(buffer, offset, mWriteBuffer, mWriteLen, count);
            mWriteLen += count;
        }

        public override void Flush()
        {
            FlushWriteBuffer();
            mInner.Flush();
        }

        void FlushWriteBuffer()
        {
            if (mWriteLen == 0)
                return;

            mInner.Write(mWriteBuffer, 0, mWriteLen);
            mWriteLen = 0;
        }

        public override bool CanRead { get { return mInner.CanRead; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return mInner.CanWrite; } }

        public override long Length { get { throw new NotSupportedException(); } }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // finally returns both buffers and disposes the inner stream even when the last
                // flush throws, so the inner stream is closed with this one.
                try
                {
                    FlushWriteBuffer();
                }
                finally
                {
                    mBufferPool.ReturnBuffer(mReadBuffer);
                    mBufferPool.ReturnBuffer(mWriteBuffer);
                    mReadBuffer = null;
                    mWriteBuffer = null;
                    mInner.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        readonly Stream mInner;
        readonly FlexibleBufferPool mBufferPool;
        readonly int mBufferSize;

        byte[] mReadBuffer;
        int mReadPos;
        int mReadLen;
        bool mbReadBufferingStopped;

        byte[] mWriteBuffer;
        int mWriteLen;
    }
}
