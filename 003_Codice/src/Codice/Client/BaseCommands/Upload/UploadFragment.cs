/*
 * Holds one piece of file data moving through the upload pipeline: its revision id, its segment
 * index, the data buffer and its info, a hash provider, the source path and the total file size.
 */
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Upload
{
    internal class UploadFragment
    {
        internal long NewRevId;
        internal ObjectDataInfoWithSize DataInfo;
        internal ulong Segment;
        internal HashProvider HashProvider;
        internal long UncompressedSize;
        internal string Path;
        internal long TotalFileSize;

        internal UploadFragment(
            long newRevId,
            string path,
            long totalFileSize,
            ObjectDataInfoWithSize dataInfo,
            HashProvider hashProvider,
            ulong segment)
        {
            Path = path;
            TotalFileSize = totalFileSize;
            NewRevId = newRevId;
            DataInfo = dataInfo;
            Segment = segment;
            HashProvider = hashProvider;

            // UncompressedSize is taken from DataInfo.Length only when a buffer exists, and
            // otherwise stays 0.
            if (dataInfo != null && dataInfo.Data != null)
                UncompressedSize = dataInfo.Length;
        }
    }
}
