using System.IO;
using System.Text;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// BinaryReader (UTF-8 strings) that keeps its inner stream at hand and counts the bytes read.
    /// </summary>
    public class PlasticBinaryReader : BinaryReader
    {
        public PlasticBinaryReader(Stream stream)
            : this(stream, Encoding.UTF8)
        {
        }

        public PlasticBinaryReader(Stream stream, Encoding encoding)
            : base(new CountingStream(stream), encoding)
        {
        }

        /// <summary>
        /// Thrown when the stream ends before the bytes being read.
        /// </summary>
        public class EofException : EndOfStreamException
        {
        }

        /// <summary>
        /// Pushes back a byte already taken off the stream, so that the next read returns it.
        /// </summary>
        public void AddPeekByte(byte b)
        {
            ((CountingStream)BaseStream).AddPeekByte(b);
        }

        public int PeekByte()
        {
            return ((CountingStream)BaseStream).PeekByte();
        }

        public Stream GetInnerStream()
        {
            return ((CountingStream)BaseStream).Inner;
        }

        public int GetReadBytes()
        {
            return (int)((CountingStream)BaseStream).ReadBytes;
        }
    }
}
