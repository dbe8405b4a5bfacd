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
            : base(new CountingStream(stream), Encoding.UTF8)
        {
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
