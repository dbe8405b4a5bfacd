/*
 * Gives BinaryWriter's overloaded Write methods explicit names, one per type, each a direct
 * forward, so the bytes are exactly BinaryWriter's format. The given stream is wrapped in a
 * CountingStream. GetInnerStream and GetWrittenBytes cast BaseStream back to that CountingStream
 * to reach the wrapped stream and the byte count.
 */
using System.IO;
using System.Text;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// BinaryWriter (UTF-8 strings) with the Write... names the protocol messages call; it keeps
    /// its inner stream at hand and counts the bytes written.
    /// </summary>
    public class PlasticBinaryWriter : BinaryWriter
    {
        /// <summary>
        /// Size in bytes of a UInt64 as WriteUInt64 writes it: 8.
        /// </summary>
        public const int LENGTH_UINT64 = sizeof(ulong);

        public PlasticBinaryWriter(Stream stream)
            : this(stream, Encoding.UTF8)
        {
        }

        public PlasticBinaryWriter(Stream stream, Encoding encoding)
            : base(new CountingStream(stream), encoding)
        {
        }

        public void CloseFile()
        {
            Close();
        }

        public Stream GetInnerStream()
        {
            return ((CountingStream)BaseStream).Inner;
        }

        public int GetWrittenBytes()
        {
            return (int)((CountingStream)BaseStream).WrittenBytes;
        }

        public void WriteString(string value)
        {
            // Writes the string prefixed by its byte length as a 7-bit encoded integer, using the
            // constructor's encoding (UTF-8 unless another is given).
            Write(value);
        }

        public void WriteBool(bool value)
        {
            Write(value);
        }

        public void WriteByte(byte value)
        {
            Write(value);
        }

        public void WriteBytes(byte[] buffer)
        {
            // Writes the bytes with no length prefix, so the reader has to know the count from
            // elsewhere.
            Write(buffer);
        }

        public void WriteBytes(System.ReadOnlySpan<byte> buffer)
        {
            Write(buffer);
        }

        public void WriteBytes(byte[] buffer, int index, int count)
        {
            Write(buffer, index, count);
        }

        public void WriteInt16(short value)
        {
            // Integers are written little-endian, as BinaryWriter always writes them; a short
            // takes 2 bytes.
            Write(value);
        }

        public void WriteUInt16(ushort value)
        {
            Write(value);
        }

        public void WriteInt32(int value)
        {
            // An int takes 4 bytes, for example 1 is written as 01 00 00 00.
            Write(value);
        }

        public void WriteUInt32(uint value)
        {
            Write(value);
        }

        public void WriteInt64(long value)
        {
            Write(value);
        }

        public void WriteUInt64(ulong value)
        {
            Write(value);
        }
    }
}
