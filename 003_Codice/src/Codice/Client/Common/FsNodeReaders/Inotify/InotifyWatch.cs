/*
 * Immutable pairing of an inotify watch descriptor with the directory path it watches; path
 * changes replace the instance.
 */
namespace Codice.Client.Common.FsNodeReaders.Inotify
{
    internal class InotifyWatch
    {
        internal InotifyWatch(int wd, string dirPath)
        {
            WatchDescriptor = wd;
            DirectoryPath   = dirPath;
        }

        internal readonly string DirectoryPath;
        internal readonly int WatchDescriptor;
    }
}
