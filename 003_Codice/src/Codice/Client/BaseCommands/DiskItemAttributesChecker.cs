/*
 * Answers questions about items on the local disk through System.IO: directory checks, symlink
 * detection, path joining and file names. Unix permission bits come from UnixBaseServices, either
 * read from the disk path or converted from the protection an FsNode already holds. Binary
 * detection is handed to the FileTypeChecker given at construction.
 */
using System.IO;

using Codice.Client.BaseCommands.Unix;
using Codice.Client.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Item attributes read from the disk, with the file types of the workspace configuration.
    /// </summary>
    internal class DiskItemAttributesChecker : ICheckItemAttributes
    {
        internal DiskItemAttributesChecker(FileTypeChecker fileTypeChecker)
        {
            mFileTypeChecker = fileTypeChecker;
        }

        public char GetDirectorySeparator()
        {
            return Path.DirectorySeparatorChar;
        }

        public bool IsDirectory(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// Goes by what is on disk now, so the answer can change between calls on the same path.
        /// </summary>
        public bool IsSymlink(string path)
        {
            // A path that exists as a directory is inspected as a DirectoryInfo and anything else
            // as a FileInfo. An item missing from disk fails the Exists test and is never reported
            // as a symlink; an existing item counts as one only when LinkTarget is not null.
            FileSystemInfo info = Directory.Exists(path) ?
                new DirectoryInfo(path) : new FileInfo(path);

            return info.Exists && info.LinkTarget != null;
        }

        /// <summary>
        /// Unlike the FsNode overload, this one has no Windows check and always asks
        /// UnixBaseServices, using the path and the directory flag.
        /// </summary>
        public int GetItemFSProtection(string path, bool bIsDir)
        {
            return UnixBaseServices.GetItemFSProtection(path, bIsDir);
        }

        /// <summary>
        /// Windows has no Unix permission bits, so -1 stands for no protection there.
        /// </summary>
        public int GetItemFSProtection(FsNode node)
        {
            if (PlatformIdentifier.IsWindows())
                return -1;

            return UnixBaseServices.GetItemFSProtection(node.Protection);
        }

        public string PathCombine(string path1, string path2)
        {
            return Path.Combine(path1, path2);
        }

        public string GetFileName(string path)
        {
            return Path.GetFileName(path);
        }

        /// <summary>
        /// The predictor flag is handed unchanged to the checker given at construction.
        /// </summary>
        public bool IsBinary(string path, bool bUseFileTypePredictor)
        {
            return mFileTypeChecker.IsBinary(path, bUseFileTypePredictor);
        }

        readonly FileTypeChecker mFileTypeChecker;
    }
}
