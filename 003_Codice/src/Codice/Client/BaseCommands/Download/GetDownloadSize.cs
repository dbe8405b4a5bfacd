/*
 * Adds up the Size of every file in the array: sizes 100 and 250 give 350, and an empty array
 * gives 0.
 */
namespace Codice.Client.BaseCommands.Download
{
    internal static class GetDownloadSize
    {
        internal static long FromFiles(DownloadFileInfo[] infos)
        {
            long size = 0;
            foreach (DownloadFileInfo info in infos)
                size += info.Size;
            return size;
        }
    }
}
