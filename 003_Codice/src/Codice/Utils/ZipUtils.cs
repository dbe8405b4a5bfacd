/*
 * Compresses a folder's contents into a new zip file, with entries stored relative to the folder
 * and without the folder itself.
 */
using System.IO.Compression;

namespace Codice.Utils
{
    public static class ZipUtils
    {
        public static void Zip(string zipOutputFilePath, string folderToCompress)
        {
            ZipFile.CreateFromDirectory(
                folderToCompress,
                zipOutputFilePath,
                CompressionLevel.Optimal,
                false);
        }
    }
}
