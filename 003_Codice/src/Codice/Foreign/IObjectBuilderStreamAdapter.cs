/*
 * Wraps a stream once for a header and once as a SharpZipLib deflating stream for data.
 */
using System.IO;

using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace Codice.Foreign
{
    public interface IObjectBuilderStreamAdapter
    {
        Stream PrepareStreamForHeader(Stream stream);
        DeflaterOutputStream PrepareStreamForData(Stream stream);
    }
}
