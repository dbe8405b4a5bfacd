using System;
using System.IO;

namespace Codice.Utils.Buffers
{
    /// <summary>
    /// Provides a class that can serve as a wrapper around a byte[] Buffer.
    /// The byte[] Buffer that is wrapped by this BufferedMemoryStream can be accessed via the GetInternalBuffer method.
    /// GetInternalBuffer returns the unsigned byte array that is wrapped by the BufferedMemoryStream.
    /// The BufferedMemoryStream is a nonresizable stream. The size of doesn't automatically changed
    /// </summary>
    public class BufferPoolMemoryStream : Stream
    {
        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="bufferPool">The shared buffer pool</param>
        /// <param name="initialSize">Use 0 for default or initial buffer size</param>
        public BufferPoolMemoryStream(FlexibleBufferPool bufferPool, int initialSize)
        {
            // A zero or negative size falls back to 16 bytes, and the pool rounds that up to its
            // minimum buffer size, so the buffer can be longer than asked.
            if (initialSize <= 0)
                initialSize = DEFAULT_INITIAL_SIZE;

            mBufferPool = bufferPool;
            // The buffer is always taken from the pool here, so Dispose will return it unless
            // GetInternalBuffer turned that off.
            mBuffer = mBufferPool.TakeBufferUsingConfiguredWaitTime(initialSize);
        }

        #endregion

        #region Stream methods and properties

        /// <summary>
        /// Returns true if the stream supports reading - basically if the object wasn't closed.
        /// </summary>
        public override bool CanRead
        {
            get { return mBuffer != null; }
        }

        /// <summary>
        /// Returns true if the stream supports seeking - basically if the object wasn't closed.
        /// </summary>
        public override bool CanSeek
        {
            get { return mBuffer != null; }
        }

        /// <summary>
        /// Returns true if the stream supports writing - basically if the object wasn't closed.
        /// </summary>
        public override bool CanWrite
        {
            get { return mBuffer != null; }
        }

        /// <summary>
        /// Returns the length of the buffer before it has been closed.
        /// It throws ObjectDisposedException if already disposed.
        /// </summary>
        public override long Length
        {
            get
            {
                if (mBuffer == null)
                    throw BuildClosedStreamError();

                // Length is the count of written bytes, not mBuffer.Length; a pool buffer is
                // rounded up to a power of two and is usually larger.
                return mLength;
            }
        }

        /// <summary>
        /// Returns or sets the current position from the stream.
        /// </summary>
        public override long Position
        {
            // The getter has no closed check, so it keeps working after Dispose and reads 0 then.
            get { return mPosition; }

            set
            {
                if (value < 0)
                    throw BuilNeedNotNegativeError("value");

                if (mBuffer == null)
                    throw BuildClosedStreamError();

                // The setter may move past Length; Read then returns 0, and the next write
                // zero-fills the gap first.
                if (value >= int.MaxValue)
                    throw BuildPositionTooBigError(value, "value");

                mPosition = (int)value;
            }
        }

        /// <summary>
        /// It does nothing since this class doesn't do any internal buffering.
        /// </summary>
        public override void Flush()
        {
        }

        /// <summary>
        /// Reads a block of bytes from the stream and writes the data to a given buffer.
        /// </summary>
        /// <param name="buffer">When this method returns, contains the specified byte array with the values between offset and (offset + count - 1) replaced by the characters read from the current source.</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin storing the data read from the current stream.</param>
        /// <param name="count">The maximum number of bytes to be read from the current stream.</param>
        /// <returns>The total number of bytes written into the buffer. This can be less than the number of bytes requested if that number of bytes are not currently available, or zero if the end of the stream is reached before any bytes are read.</returns>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (mBuffer == null)
                throw BuildClosedStreamError();

            if (buffer == null)
                throw new ArgumentNullException("buffer");

            if (offset < 0)
                throw BuilNeedNotNegativeError("offset");

            if (count < 0)
                throw BuilNeedNotNegativeError("count");

            if (buffer.Length - offset < count)
                throw BuildInvalidBufferOffsetLengthError();

            // bytesToRead is how many bytes are left after the position, and it is negative once
            // the position has moved past Length.
            int bytesToRead = mLength - mPosition;

            if (bytesToRead > count)
                bytesToRead = count;

            // A position at or beyond the end, or a count of zero, reads nothing and leaves the
            // position where it is.
            if (bytesToRead <= 0)
                return 0;

            // Here a call to System.Buffer.BlockCopy or Array.Copy method is expensive
            if (bytesToRead > 32)
                Buffer.BlockCopy(mBuffer, mPosition, buffer, offset, bytesToRead);
            else
                CustomCopy(mBuffer, mPosition, buffer, offset, bytesToRead);

            // The position only moves by the number of bytes actually copied, so a short read at
            // the end of the stream leaves it exactly at Length.
            mPosition += bytesToRead;

            return bytesToRead;
        }

        /// <summary>
        /// Reads a byte from the stream and advances the position within the stream by one byte, or returns -1 if at the end of the stream.
        /// </summary>
        /// <returns>The unsigned byte cast to an Int32, or -1 if at the end of the stream.</returns>
        public override int ReadByte()
        {
            if (mBuffer == null)
                throw BuildClosedStreamError();

            if (mPosition >= mLength)
                return -1;

            return mBuffer[mPosition++];
        }

        /// <summary>
        /// Sets the position within the current stream to a specified value.
        /// </summary>
        /// <param name="offset">The new position within the stream.</param>
        /// <param name="origin">A value of type SeekOrigin indicating the reference point used to obtain the new position.</param>
        /// <returns>The new position within the stream.</returns>
        public override long Seek(long offset, SeekOrigin origin)
        {
            if (mBuffer == null)
                throw BuildClosedStreamError();

            // Only the upper bound is checked here; each origin checks for a negative result on
            // its own.
            if (offset > int.MaxValue)
                throw BuildPositionTooBigError(offset, "offset");

            switch (origin)
            {
                case SeekOrigin.Begin:
                    if (offset < 0L)
                        throw BuildIoSeekBeforeBeginError();

                    // Seeking past Length is allowed and does not grow the stream; a later write
                    // fills the gap with zeros.
                    mPosition = (int)offset;
                    return mPosition;

                case SeekOrigin.Current:
                    // offset is cast to int, so for example Position 10 with offset -4 gives 6;
                    // results below zero throw before anything changes.
                    int positionFromCurrent = mPosition + (int)offset;

                    if (positionFromCurrent < 0)
                        throw BuildIoSeekBeforeBeginError();

                    mPosition = positionFromCurrent;
                    return mPosition;

                case SeekOrigin.End:
                    int positionFromEnd = mLength + (int)offset;

                    if (positionFromEnd < 0)
                        throw BuildIoSeekBeforeBeginError();

                    mPosition = positionFromEnd;
                    return mPosition;

                default:
                    throw new ArgumentException("Invalid seek origin.", "origin");
            }
        }

        /// <summary>
        /// Sets the length of the stream, extending the underlying buffer when needed.
        /// </summary>
        /// <param name="value">New length for this stream</param>
        public override void SetLength(long value)
        {
            if (mBuffer == null)
                throw BuildClosedStreamError();

            if (value < 0L || value > int.MaxValue)
            {
                throw new ArgumentOutOfRangeException(
                    "value", "BufferedMemoryStream length must be non-negative and less than 2^31 - 1");
            }

            int newLength = (int)value;

            // Growing takes a larger pool buffer and copies the old contents over, so any array
            // handed out earlier by GetInternalBuffer stops being the live buffer.
            if (value > mBuffer.Length)
                ExtendBuffer(newLength);

            // Pool buffers come back dirty, so bytes between the old and new length must be
            // zeroed; otherwise growing the length would expose stale data.
            if (newLength > mLength)
                Array.Clear(mBuffer, mLength, newLength - mLength);

            // The position is pulled back only when the stream shrinks below it, so it never lies
            // past the new end because of a truncation.
            if (mPosition > newLength)
                mPosition = newLength;

            mLength = newLength;
        }

        /// <summary>
        /// Writes a block of bytes to the current stream using data read from a buffer.
        /// </summary>
        /// <param name="buffer">The buffer to write data from.</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin copying bytes to the current stream.</param>
        /// <param name="count">The number of bytes to be written to the current stream.</param>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (mBuffer == null)
                throw BuildClosedStreamError();

            if (buffer == null)
                throw new ArgumentNullException("buffer");

            if (offset < 0)
                throw BuilNeedNotNegativeError("offset");

            if (count < 0)
                throw BuilNeedNotNegativeError("count");

            if (buffer.Length - offset < count)
                throw BuildInvalidBufferOffsetLengthError();

            // An int overflow here makes newPosition negative, and that is reported as a stream
            // that is too long.
            int newPosition = mPosition + count;

            if (newPosition < 0)
                throw BuildStreamTooLongError();

            if (newPosition > mLength)
            {
                if (newPosition > mBuffer.Length)
                    ExtendBuffer(newPosition);

                // When the position was moved past Length, the gap is zeroed first so the bytes
                // skipped over read as zeros and not as stale pool data.
                if (mLength < mPosition)
                    Array.Clear(mBuffer, mLength, mPosition - mLength);

                mLength = newPosition;
            }

            // Here a call to System.Buffer.BlockCopy or Array.Copy method is expensive
            if (count > 32)
                Buffer.BlockCopy(buffer, offset, mBuffer, mPosition, count);
            else
                CustomCopy(buffer, offset, mBuffer, mPosition, count);

            // The position moves only after the copy, so an exception thrown by the grow step
            // leaves both length and position unchanged.
            mPosition = newPosition;
        }

        /// <summary>
        /// Writes a byte to the current position in the underlying buffer
        /// </summary>
        /// <param name="value">Byte value to write</param>
        public override void WriteByte(byte value)
        {
            if (mBuffer == null)
                throw BuildClosedStreamError();

            if (mPosition >= mLength)
            {
                // Same growth rule as Write for a single byte: grow the buffer, zero any gap, and
                // only then store the byte.
                int newLength = mPosition + 1;
                if (newLength < 0)
                    throw BuildStreamTooLongError();

                if (newLength > mBuffer.Length)
                    ExtendBuffer(newLength);

                if (mLength < mPosition)
                    Array.Clear(mBuffer, mLength, mPosition - mLength);

                mLength = newLength;
            }

            mBuffer[mPosition++] = value;
        }

        #endregion

        #region Extended functionality

        /// <summary>
        /// Returns the current underlying buffer.
        /// After calling this method the buffer won't be returned when closing the stream.
        /// </summary>
        /// <param name="bReleaseBufferOnClose"></param>
        /// <returns>Current underlying buffer</returns>
        public byte[] GetInternalBuffer(bool bReleaseBufferOnClose)
        {
            if (mBuffer == null)
                throw BuildClosedStreamError();

            // Passing false keeps the array with the caller; Dispose then skips ReturnBuffer, so
            // the pool cannot hand the same array to someone else.
            mbReleaseBuffer = bReleaseBufferOnClose;

            return mBuffer;
        }

        /// <summary>
        /// Returns a length bytes array that stores a copy from the underlying buffer.
        /// </summary>
        /// <returns>Internal buffer copy</returns>
        public byte[] GetContentCopy()
        {
            if (mBuffer == null)
                throw BuildClosedStreamError();

            // Only the first mLength bytes are copied, so the caller gets an exact-size array and
            // never the padding of the pool buffer.
            byte[] bytesCopy = new byte[mLength];
            Buffer.BlockCopy(mBuffer, 0, bytesCopy, 0, mLength);

            return bytesCopy;
        }
        #endregion

        #region Protected methods

        /// <summary>
        /// Releases the unmanaged resources used by the BufferedMemoryStream and optionally releases
        /// the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (mBuffer == null)
                    return;

                // Returning the buffer to the pool before clearing the field means a second
                // Dispose finds mBuffer null and returns at once, never a double return.
                if (mbReleaseBuffer)
                    mBufferPool.ReturnBuffer(mBuffer);

                mBuffer = null;

                mLength = 0;
                mPosition = 0;
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
        #endregion

        #region Private methods

        void ExtendBuffer(int newMinSize)
        {
            // Capacity at least doubles: with a 16 byte buffer, asking for 20 takes a 32 byte
            // buffer. This keeps the number of regrows logarithmic.
            newMinSize = Math.Max(newMinSize, mBuffer.Length * 2);

            byte[] auxCollabBuffer = mBufferPool.TakeBufferUsingConfiguredWaitTime(newMinSize);

            try
            {
                Buffer.BlockCopy(mBuffer, 0, auxCollabBuffer, 0, mBuffer.Length);

                // A buffer handed out by GetInternalBuffer(false) is left to its holder, but the
                // new buffer belongs to the stream, so releasing turns back on.
                if (mbReleaseBuffer)
                    mBufferPool.ReturnBuffer(mBuffer);

                mbReleaseBuffer = true;

                mBuffer = auxCollabBuffer;
            }
            catch
            {
                // If the copy fails, the new buffer goes back to the pool, and the stream keeps
                // its old buffer and flags unchanged.
                mBufferPool.ReturnBuffer(auxCollabBuffer);
                throw;
            }
        }

        // This custom copy is faster than calling the .NET methods because it avoids internal checkings and .NET versions
        static void CustomCopy(
            byte[] srcBuffer,
            int srcOffset,
            byte[] dstBuffer,
            int dstOffset,
            int count)
        {
            // Copies from the last byte back to the first; with count 0 the loop does not run at
            // all.
            while (--count >= 0)
                dstBuffer[dstOffset + count] = srcBuffer[srcOffset + count];
        }
        #endregion

        #region Internal methods

        static Exception BuilNeedNotNegativeError(string paramName)
        {
            // This one throws right away instead of returning; callers that write throw on its
            // result never reach their own throw.
            throw new ArgumentException("Non-negative number required.", paramName);
        }

        static ArgumentException BuildPositionTooBigError(long position, string paramName)
        {
            return new ArgumentException(
                string.Format("Position ({0}) must be less than 2^31 - 1.", position), paramName);
        }

        static ArgumentException BuildInvalidBufferOffsetLengthError()
        {
            return new ArgumentException(
                "Offset and length were out of bounds for the array or count is greater than the number of elements from index to the end of the source collection.");
        }

        static IOException BuildIoSeekBeforeBeginError()
        {
            return new IOException("An attempt was made to move the position before the beginning of the stream.");
        }

        static IOException BuildStreamTooLongError()
        {
            return new IOException("Stream was too long");
        }

        static Exception BuildClosedStreamError()
        {
            return new ObjectDisposedException("Cannot access a closed stream");
        }
        #endregion

        #region Private Data
        const int DEFAULT_INITIAL_SIZE = 16;

        FlexibleBufferPool mBufferPool;

        // Major data holders

        byte[] mBuffer;
        // set to false when we get the internal buffer
        // to avoid leaking out outside of the stream class the buffer
        // values
        bool mbReleaseBuffer = true;

        // Class status
        int mLength = 0;
        int mPosition = 0;
        #endregion
    }
}
