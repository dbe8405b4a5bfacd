/*
 * Wraps another stream and passes every call through, while Read and Write also total the bytes
 * moved and accumulate the time spent inside them on two stopwatches. Writes of WRITE_CHUNK_SIZE
 * bytes or more are split into chunks of at most that size before they reach the inner stream. The
 * internal getters report running totals; Seek, Position, SetLength and Flush pass through without
 * touching the counters or timers.
 */
using System.IO;
using System.Diagnostics;

namespace PlasticPipe
{
    public class TrafficControlStream : System.IO.Stream
    {
        System.IO.Stream mInnerStream;

        long mRead = 0;
        long mWritten = 0;

        /// <summary>
        /// Start and Stop resume rather than reset, so elapsed time sums over all calls.
        /// </summary>
        readonly Stopwatch mReadStopwatch = new Stopwatch();
        readonly Stopwatch mWriteStopwatch = new Stopwatch();

        const int WRITE_CHUNK_SIZE = 512000;

        public TrafficControlStream(System.IO.Stream inner)
        {
            mInnerStream = inner;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            mReadStopwatch.Start();
            int result = mInnerStream.Read(buffer, offset, count);
            // Adds the bytes actually returned, which may be fewer than count and are 0 at end of
            // stream.
            mRead += result;
            mReadStopwatch.Stop();
            return result;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            mWriteStopwatch.Start();

            int writeChunkSize = WRITE_CHUNK_SIZE;
            // Counts below 512000 go to the inner stream in a single write.
            if (count < writeChunkSize)
            {
                //optimized for the most common case (push small files)

                mInnerStream.Write(buffer, offset, count);
                mWritten += count;
            }
            else
            {
                //if the desired count is greater than our chunks size we have to
                //perform multiple writes.

                int chunksWritten = 0;
                // chunksWritten counts bytes, not chunks. For count 1,200,000 the writes are
                // 512000, 512000 and then 176000 as the last chunk shrinks to the remainder; a
                // count of exactly 512000 takes one pass.
                while (chunksWritten < count)
                {
                    if (chunksWritten + writeChunkSize >= count)
                        writeChunkSize = count - chunksWritten; //change chunk size to write the remaining bytes

                    mInnerStream.Write(buffer, chunksWritten + offset, writeChunkSize);
                    // The total is updated after each inner Write returns, so if one throws,
                    // mWritten includes only the chunks already written.
                    mWritten += writeChunkSize;

                    chunksWritten += writeChunkSize;
                }
            }

            mWriteStopwatch.Stop();
        }

        internal long GetWrittenBytes()
        {
            return mWritten;
        }

        internal long GetReadBytes()
        {
            return mRead;
        }

        internal long GetWriteTime()
        {
            // Cumulative milliseconds spent inside Write since construction; GetReadTime below
            // does the same for Read.
            return mWriteStopwatch.ElapsedMilliseconds;
        }

        internal long GetReadTime()
        {
            return mReadStopwatch.ElapsedMilliseconds;
        }

        // --------------------- Pass-through methods ------------------------ //

        public override bool CanRead
        {
            get { return mInnerStream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return mInnerStream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return mInnerStream.CanWrite; }
        }

        public override void Flush()
        {
            mInnerStream.Flush();
        }

        public override long Length
        {
            get { return mInnerStream.Length; }
        }

        public override long Position
        {
            get
            {
                return mInnerStream.Position;
            }
            set
            {
                mInnerStream.Position = value;
            }
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            return mInnerStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            mInnerStream.SetLength(value);
        }
    }
}
