/*
 * Computes a cheap identity hash for a local file from its path, last write time in ticks and
 * length, without reading the contents. Any edit that changes the write time or the size gives a
 * new hash.
 */
using System.IO;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Utils;

namespace ImagesGui.ItemPreview.Descriptors
{
    public static class DiskHash
    {
        public static HashInfo GetDiskHash(
            string path, HashAlgorithmType hashAlgorithmType)
        {
            FileInfo fileInfo = new FileInfo(path);

            // FileInfo.Length throws for a path that does not exist, so callers check that the
            // file exists before calling this.
            return BaseServices.CalcHashInfoForString(
                path + fileInfo.LastWriteTime.Ticks.ToString() + fileInfo.Length.ToString(),
                hashAlgorithmType);
        }
    }
}
