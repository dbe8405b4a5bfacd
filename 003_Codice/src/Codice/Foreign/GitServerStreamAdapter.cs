/*
 * Leaves the header uncompressed and wraps only the object content in a zlib deflater at its
 * fastest level.
 */
using System.IO;

using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace Codice.Foreign
{
    public class GitServerStreamAdapter : IObjectBuilderStreamAdapter
    {
        public Stream PrepareStreamForHeader(Stream stream)
        {
            return stream;
        }

        public DeflaterOutputStream PrepareStreamForData(Stream stream)
        {
            return new DeflaterOutputStream(
                stream, new Deflater(Deflater.BEST_SPEED, false));
        }
    }
}
