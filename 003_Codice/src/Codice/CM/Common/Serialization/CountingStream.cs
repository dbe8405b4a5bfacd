/*
 * The peek queue sits in front of the inner stream. PeekByte counts a byte when it first comes
 * from the inner stream, AddPeekByte queues bytes without counting them, and Read and ReadByte
 * drain the queue before touching the inner stream. Position, Length and Seek go straight to the
 * inner stream and ignore queued bytes. Disposing this stream disposes the inner one.
 */
using System.Collections.Generic;
using System.IO;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// Hands every call on to an inner stream and counts the bytes read from and written to it,
    /// for PlasticBinaryReader.GetReadBytes and PlasticBinaryWriter.GetWrittenBytes. Bytes pushed
    /// back with AddPeekByte are read again first (and not counted twice); a read that finds the
    /// inner stream ended throws PlasticBinaryReader.EofException.
    /// </summary>
    internal class CountingStream : Stream
    {
        internal CountingStream(Stream inner)
        {
            mInner = inner;
        }

        internal Stream Inner { get { return mInner; } }
        internal long ReadBytes { get { return mReadBytes; } }
        internal long WrittenBytes { get { return mWrittenBytes; } }

        public override bool CanRead { get { return mInner.CanRead; } }
        public override bool CanSeek { get { return mInner.CanSeek; } }
        public override bool CanWrite { get { return mInner.CanWrite; } }
        public override long Length { get { return mInner.Length; } }

        public override long Position
        {
            get { return mInner.Position; }
            set { mInner.Position = value; }
        }

        internal void AddPeekByte(byte b)
        {
            mPeekBytes.Enqueue(b);
        }

        /// <summary>
        /// The next byte without taking it off the stream, or -1 at its end.
        /// </summary>
        internal int PeekByte()
        {
            // While bytes are queued, repeated peeks return the front byte without reading the
            // inner stream.
            if (mPeekBytes.Count > 0)
                return mPeekBytes.Peek();

            int b = mInner.ReadByte();
            if (b == -1)
                return -1;

            // Counted now, because the later Read or ReadByte that takes it from the queue adds
            // nothing: on a fresh stream, PeekByte then ReadByte leaves ReadBytes at 1.
            mReadBytes++;
            mPeekBytes.Enqueue((byte)b);
            return b;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0)
                return 0;

            // Queued bytes are returned on their own, possibly fewer than count: with one peeked
            // byte, Read(buffer, 0, 4) returns 1, and callers that need every byte must call
            // again.
            if (mPeekBytes.Count > 0)
            {
                int peeked = 0;
                while (peeked < count && mPeekBytes.Count > 0)
                    buffer[offset + peeked++] = mPeekBytes.Dequeue();
                return peeked;
            }

            int read = mInner.Read(buffer, offset, count);
            // Zero from the inner stream when count is above zero means its end, and that becomes
            // EofException instead of the usual return of 0.
            if (read == 0)
                throw new PlasticBinaryReader.EofException();

            mReadBytes += read;
            return read;
        }

        public override int ReadByte()
        {
            if (mPeekBytes.Count > 0)
                return mPeekBytes.Dequeue();

            int b = mInner.ReadByte();
            // Throws at the end instead of returning -1; PeekByte is the call that reports the end
            // as -1.
            if (b == -1)
                throw new PlasticBinaryReader.EofException();

            mReadBytes++;
            return b;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            mInner.Write(buffer, offset, count);
            // Adds count as requested, since Write on the inner stream returns no byte total.
            mWrittenBytes += count;
        }

        public override void WriteByte(byte value)
        {
            mInner.WriteByte(value);
            mWrittenBytes++;
        }

        public override void Flush()
        {
            mInner.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return mInner.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            mInner.SetLength(value);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                mInner.Dispose();
            base.Dispose(disposing);
        }

        readonly Stream mInner;
        readonly Queue<byte> mPeekBytes = new Queue<byte>();
        long mReadBytes;
        long mWrittenBytes;
    }
}
