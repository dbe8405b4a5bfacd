/*
 * Wraps a stream in a framing layer in which each Write becomes one frame: a 1-, 2- or 5-byte
 * header holding a compressed flag and a length, followed by either LZ4-compressed bytes or the
 * raw input when compression does not shrink it. Read pulls one frame at a time from the target,
 * decompresses it if flagged and hands out its bytes over as many Read calls as needed, keeping
 * the partly read frame in mCurrentReadChunk. All frame and scratch buffers come from the shared
 * FlexibleBufferPool and go back to it, and only the current read frame's buffer is held between
 * calls. Two stopwatches add up the time spent in native compression and decompression.
 */
using System.Diagnostics;
using System.IO;

using Codice.Utils.Buffers;

namespace PlasticPipe.PlasticProtocol.Lz4
{
    public sealed class PlasticLz4Stream : Stream
    {
        /// <summary>
        /// The time accumulates over every Write since construction, because the stopwatch is only
        /// started and stopped, never reset.
        /// </summary>
        internal long GetCompressTimeMsec()
        {
            return mCompressStopwatch.ElapsedMilliseconds;
        }

        internal long GetUncompressTimeMsec()
        {
            return mUncompressStopwatch.ElapsedMilliseconds;
        }

        /// <summary>
        /// Disposing this stream flushes and closes target, so target is owned by it from here on.
        /// </summary>
        public PlasticLz4Stream(
            Stream target,
            FlexibleBufferPool lz4BufferPool)
        {
            mTarget = target;
            mBufferPool = lz4BufferPool;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override void Flush() { mTarget.Flush(); }
        public override long Length { get { throw new System.NotImplementedException(); } }
        public override long Position
        {
            get { throw new System.NotImplementedException(); }
            set { throw new System.NotImplementedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Bytes are served from the current frame while it has any left, and a call may return
            // fewer than count bytes, as Stream.Read allows.
            if (mCurrentReadChunk != null && mCurrentReadChunk.Read < mCurrentReadChunk.Total)
            {
                int bytesToRead = System.Math.Min(count, mCurrentReadChunk.Total - mCurrentReadChunk.Read);
                System.Buffer.BlockCopy(mCurrentReadChunk.Buffer, mCurrentReadChunk.Read, buffer, offset, bytesToRead);
                mCurrentReadChunk.Read += bytesToRead;
                // Once the frame is drained, its buffer goes back to the pool and is nulled so
                // that FreeBuffers cannot return it a second time.
                if (mCurrentReadChunk.Read == mCurrentReadChunk.Total)
                {
                    mBufferPool.ReturnBuffer(mCurrentReadChunk.Buffer);
                    mCurrentReadChunk.Buffer = null;
                }
                return bytesToRead;
            }

            // The first header byte tells how many more header bytes follow: none for Tiny, one
            // for Small, four for Int.
            byte[] sizeHeader = new byte[5];
            SafeRead(sizeHeader, 0, 1, mTarget);

            bool bCompressed;
            SizeType sizeType;
            FromHeader(sizeHeader, out bCompressed, out sizeType);
            if (sizeType == SizeType.Small)
            {
                SafeRead(sizeHeader, 1, 1, mTarget);
            }
            else if (sizeType == SizeType.Int)
            {
                SafeRead(sizeHeader, 1, 4, mTarget);
            }

            int size = SizeFromHeader(sizeType, sizeHeader);
            // A nonempty Write never produces a zero length, and an unknown size type (bits value
            // 3) yields 0, so both are rejected here.
            if (size <= 0)
            {
                throw new System.Exception("LZ4 error calculating size from header");
            }

            mCurrentReadChunk = ReadChunk(
                size, bCompressed, mTarget, mBufferPool, mUncompressStopwatch);

            // The new frame always holds at least one byte, so this recursive call is served by
            // the first branch and goes no deeper.
            return Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new System.NotImplementedException();
        }

        public override void SetLength(long value)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Each call produces exactly one frame, so frame boundaries follow the writer's Write
        /// calls, not the reader's Read sizes.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            // The pool may hand back a buffer longer than count, so compressed.Length, not count,
            // is passed as the native output limit.
            byte[] compressed = mBufferPool.TakeBuffer(count, BUFFER_POOL_THRESHOLD_KB);
            try
            {
                mCompressStopwatch.Start();

                int compressedSize = Compress(buffer, compressed, offset, count, compressed.Length);

                mCompressStopwatch.Stop();

                // A failed compression (0 or less) or output larger than the input sends the raw
                // bytes with the flag clear; for example count 10 and compressedSize 12 go raw,
                // while equal sizes still go compressed.
                if (compressedSize <= 0 || compressedSize > count)
                {
                    byte[] header = CreateHeader(false, count);
                    WriteToStream(mTarget, header, buffer, offset, count, mBufferPool);
                }
                else
                {
                    byte[] header = CreateHeader(true, compressedSize);
                    WriteToStream(mTarget, header, compressed, 0, compressedSize, mBufferPool);
                }
            }
            finally
            {
                // The scratch buffer goes back to the pool even if compression or the write to
                // target throws.
                mBufferPool.ReturnBuffer(compressed);
            }
        }

        static void WriteToStream(
            Stream target,
            byte[] header,
            byte[] buffer,
            int bufferOffset,
            int bufferCount,
            FlexibleBufferPool bufferPool)
        {
            // This is done to prevent using WriteAsync with two buffers
            // The second buffer (compressed/chunk) is returned to the pool
            // before the write is actually done causing left overs of such
            // buffer to be written...

            byte[] chunkAndHeader = bufferPool.TakeBuffer(
                header.Length + bufferCount, BUFFER_POOL_THRESHOLD_KB);
            try
            {
                System.Buffer.BlockCopy(header, 0, chunkAndHeader, 0, header.Length);
                System.Buffer.BlockCopy(
                    buffer, bufferOffset, chunkAndHeader, header.Length, bufferCount);

                target.Write(chunkAndHeader, 0, header.Length + bufferCount);
            }
            finally
            {
                bufferPool.ReturnBuffer(chunkAndHeader);
            }
        }

        /// <summary>
        /// The finally frees buffers and runs the base dispose even when flushing or closing target
        /// throws, and also on the finalizer path where disposing is false.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!disposing)
                    return;

                if (mTarget == null)
                    return;

                mTarget.Flush();
                mTarget.Close();
            }
            finally
            {
                FreeBuffers();
                base.Dispose(disposing);
            }
        }

        unsafe static int Compress(
            byte[] input, byte[] output, int inputOffset, int inputSize, int outputSize)
        {
            int writtenSize;
            // Both arrays are pinned for the native call so the garbage collector cannot move them
            // while native code holds their addresses.
            fixed (byte* inputPtr = &input[inputOffset],
                         outputPtr = &output[0])
            {
                writtenSize = Lz4Api.LZ4_compress(
                    inputPtr, outputPtr, inputSize, outputSize);
            }

            return writtenSize;
        }

        unsafe static int Uncompress(
            byte[] input, byte[] output, int inputOffset, int inputSize, int outputSize)
        {
            int writtenSize;
            fixed (byte* inputPtr = &input[inputOffset],
                         outputPtr = &output[0])
            {
                writtenSize = Lz4Api.LZ4_uncompress(
                    inputPtr, outputPtr, inputSize, outputSize);
            }
            return writtenSize;
        }

        /// <summary>
        /// Bit 7 is the compressed flag and bits 6-5 are the size type; for example, 0xA1 is
        /// compressed, and (0x21 &gt;&gt; 5) = 1 gives Small.
        /// </summary>
        static void FromHeader(byte[] header, out bool bCompressed, out SizeType sizeType)
        {
            byte initByte = header[0];
            bCompressed = (initByte & 0x80) == 0x80;
            sizeType = (SizeType)((initByte & 0x7F) >> 5);
        }

        /// <summary>
        /// Tiny keeps the length in the low 5 bits (0-31), Small uses those bits as the high part
        /// above the next byte (up to 8191), and Int reads four big-endian bytes; for example,
        /// Small bytes 0x21 0x2C give (1 &lt;&lt; 8) + 44 = 300.
        /// </summary>
        static int SizeFromHeader(SizeType sizeType, byte[] header)
        {
            switch (sizeType)
            {
                case SizeType.Tiny:
                    return (header[0] & 0x1F);
                case SizeType.Small:
                    return ((header[0] & 0x1F) << 8) + header[1];
                case SizeType.Int:
                    return (header[1] << 24) + (header[2] << 16) + (header[3] << 8) + header[4];
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Picks the shortest header that fits, mirroring SizeFromHeader: below 32 one byte, below
        /// 8192 two bytes with 32 (size type 1) added to the first byte, otherwise five bytes with
        /// 64 (size type 2); for example, compressed size 300 gives 0x80 + 32 + 1 = 0xA1, then 44.
        /// </summary>
        static byte[] CreateHeader(bool bCompressed, int size)
        {
            byte[] header;
            if (size < (2 << 4))
            {
                header = new byte[1];

                if (bCompressed)
                    header[0] = 0x80;

                header[0] += (byte)size;
                return header;
            }

            if (size < (2 << 12))
            {
                header = new byte[2];

                if (bCompressed)
                    header[0] = 0x80;

                header[0] += (2 << 4);
                header[0] += (byte)(size >> 8);
                header[1] = (byte)(size & 0xFF);
                return header;
            }

            header = new byte[5];

            if (bCompressed)
                header[0] = 0x80;

            header[0] += (2 << 5);
            header[1] = (byte)((size & 0xFF000000) >> 24);
            header[2] = (byte)((size & 0x00FF0000) >> 16);
            header[3] = (byte)((size & 0x0000FF00) >> 8);
            header[4] = (byte)((size & 0x000000FF) >> 0);
            return header;
        }

        /// <summary>
        /// Pooled buffers change owner explicitly: the buffer placed in the result is kept out of
        /// the cleanup, and whatever is left is returned by the catch or the finally.
        /// </summary>
        static CurrentReadChunk ReadChunk(
            int size, bool bCompressed, Stream target, FlexibleBufferPool bufferPool, Stopwatch stopWatch)
        {
            CurrentReadChunk result = new CurrentReadChunk();
            result.Read = 0;
            byte[] chunk = bufferPool.TakeBuffer(size, BUFFER_POOL_THRESHOLD_KB);
            byte[] uncompressed = null;
            try
            {
                SafeRead(chunk, 0, size, target);

                // Raw frames are passed through unchanged, and nulling chunk keeps the finally
                // from returning the buffer the result now owns.
                if (!bCompressed)
                {
                    result.Buffer = chunk;
                    result.Total = size;
                    chunk = null;
                    return result;
                }

                stopWatch.Start();

                // The output limit is the length of this pooled buffer, which is requested at 5
                // MB, and a nonpositive result is treated as failure below.
                uncompressed = bufferPool.TakeBuffer(
                    WRITE_BUFFER_SIZE, BUFFER_POOL_THRESHOLD_KB);
                int uncompressedLength = 0;
                uncompressedLength = Uncompress(
                    chunk, uncompressed, 0, size, uncompressed.Length);

                stopWatch.Stop();

                if (uncompressedLength <= 0)
                    throw new System.Exception("Error in lz4 uncompress. Can't uncompress before the buffer is not big enough. Uncompressed size = " + uncompressedLength);

                result.Buffer = uncompressed;
                result.Total = uncompressedLength;
                return result;
            }
            catch (System.Exception)
            {
                // On failure the decompression buffer is returned here; on success the result owns
                // it, and chunk is returned by the finally in both cases.
                bufferPool.ReturnBuffer(uncompressed);
                throw;
            }
            finally
            {
                bufferPool.ReturnBuffer(chunk);
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until size bytes have
        /// arrived; a read of 0 means the stream ended partway through a frame and raises an
        /// IOException.
        /// </summary>
        static void SafeRead(byte[] buffer, int offset, int size, Stream st)
        {
            int totalRead = 0;
            while (totalRead < size)
            {
                int read = st.Read(buffer, offset + totalRead, size - totalRead);
                if (read == 0)
                    throw new System.IO.IOException("Can't continue reading. The socket was closed");

                totalRead += read;
            }
        }

        /// <summary>
        /// Returns the partly read frame's buffer, if there is one, when the stream is disposed.
        /// </summary>
        void FreeBuffers()
        {
            if (mCurrentReadChunk == null)
                return;
            if (mCurrentReadChunk.Buffer == null)
                return;

            mBufferPool.ReturnBuffer(mCurrentReadChunk.Buffer);
            mCurrentReadChunk.Buffer = null;
        }

        /// <summary>
        /// Total is the valid length of Buffer and Read is how much of it has been handed out;
        /// Buffer becomes null once it is back in the pool.
        /// </summary>
        class CurrentReadChunk
        {
            internal int Total;
            internal byte[] Buffer;
            internal int Read;
        }

        enum SizeType
        {
            Tiny = 0,
            Small = 1,
            Int = 2
        }

        Stream mTarget;
        CurrentReadChunk mCurrentReadChunk;
        FlexibleBufferPool mBufferPool;
        const int MB = 1024 * 1024;
        /// <summary>
        /// The size requested for the decompression buffer in ReadChunk.
        /// </summary>
        const int WRITE_BUFFER_SIZE = 5 * MB;
        const int BUFFER_POOL_THRESHOLD_KB = 100;

        private Stopwatch mCompressStopwatch = new Stopwatch();
        private Stopwatch mUncompressStopwatch = new Stopwatch();
    }
}
