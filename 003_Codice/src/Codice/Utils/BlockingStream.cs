/*
 * Reader and writer share one MemoryStream under mLock. Write appends and wakes waiting readers,
 * and Read copies from mReadPos. Once the reader catches up, the buffer is emptied and reused from
 * its start. SetEndOfStream also wakes readers, so a blocked Read returns 0.
 */
using System;
using System.IO;
using System.Threading;

namespace Codice.Utils
{
    /// <summary>
    /// In-memory pipe between one writer thread and one reader thread: Read blocks until bytes
    /// are written or SetEndOfStream is called, and then returns 0 once everything is read.
    /// </summary>
    public class BlockingStream : Stream
    {
        public void SetEndOfStream()
        {
            lock (mLock)
            {
                mbEndOfStream = true;
                Monitor.PulseAll(mLock);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (mLock)
            {
                // The loop rechecks after each wake-up, because a wake can come with nothing new
                // to read.
                while (mData.Length - mReadPos == 0 && !mbEndOfStream)
                    Monitor.Wait(mLock);

                // Example: with 10 unread bytes and count 4, Read copies 4; after end of stream
                // with nothing left, it returns 0.
                int read = (int)Math.Min(count, mData.Length - mReadPos);
                if (read == 0)
                    return 0;

                // GetBuffer gives the internal array without a copy; the bytes from 0 to Length
                // are the written data.
                Buffer.BlockCopy(mData.GetBuffer(), (int)mReadPos, buffer, offset, read);
                mReadPos += read;

                if (mReadPos == mData.Length)
                {
                    // SetLength(0) also moves the MemoryStream position back to 0, so the next
                    // Write starts at the beginning again.
                    mData.SetLength(0);
                    mReadPos = 0;
                }

                return read;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (mLock)
            {
                mData.Write(buffer, offset, count);
                Monitor.PulseAll(mLock);
            }
        }

        public override void Flush()
        {
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }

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

        readonly object mLock = new object();
        readonly MemoryStream mData = new MemoryStream();
        long mReadPos;
        bool mbEndOfStream;
    }
}
