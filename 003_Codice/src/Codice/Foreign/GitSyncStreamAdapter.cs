/*
 * Compresses header and content as one zlib stream. PrepareStreamForData casts back the wrapper
 * made by PrepareStreamForHeader, so it must receive that stream.
 */
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace Codice.Foreign
{
    public class GitSyncStreamAdapter : IObjectBuilderStreamAdapter
    {
        public System.IO.Stream PrepareStreamForHeader(System.IO.Stream stream)
        {
            return new DeflaterOutputStream(
                stream, new Deflater(Deflater.BEST_SPEED, false));
        }

        public DeflaterOutputStream PrepareStreamForData(System.IO.Stream stream)
        {
            return (DeflaterOutputStream)stream;
        }
    }
}
