/*
 * Mirrors zlib's one-shot calls: the version string, compress, compress at a chosen level, and
 * uncompress. The destination length is passed by ref; following zlib, it goes in as the buffer
 * capacity and comes back as the number of bytes written.
 */
namespace Codice.CM.Common.Zlib.Types
{
    public interface IZLibCompression
    {
        string ZlibVersion();
        ZLibError Compress(byte[] dest, ref int destLength, byte[] source, int sourceLength);
        ZLibError Compress2(byte[] dest, ref int destLength, byte[] source, int sourceLength, ZLibCompressionLevel level);
        ZLibError Uncompress(byte[] dest, ref int destLen, byte[] source, int sourceLen);
    }
}
