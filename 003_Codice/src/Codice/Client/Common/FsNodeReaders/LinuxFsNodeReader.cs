/*
 * Lists a directory's children and finds all directories under a path on Linux, trying the native
 * fts-based reader first in 64-bit processes and falling back to the managed Unix reader when that
 * is skipped or reports failure.
 */
using Codice.Utils;
using System;
using System.Collections.Generic;
using System.IO;

namespace Codice.Client.Common.FsNodeReaders
{
    public class LinuxFsNodeReader : FsReader.IFsNodeReader
    {
        public IReadOnlyList<FsNode> GetDirectoryChildren(string directory)
        {
            List<FsNode> childNodes = null;

            // A missing directory yields null, not an empty list, so callers must check for null.
            if (!Directory.Exists(directory))
                return childNodes;

            if (Is64BitOperatingSystem() && LinuxFtsNativeNodeReader.TryGetDirectoryChildren(directory, out childNodes))
            {
                return childNodes;
            }

            return UnixFsNodeReader.GetDirectoryChildren(directory);
        }

        internal static List<string> FindDirectoriesUnderPath(string path)
        {
            List<string> result = new List<string>();

            // Unlike GetDirectoryChildren, a missing path here yields an empty list.
            if (!Directory.Exists(path))
                return result;

            if (Is64BitOperatingSystem() && LinuxFtsNativeNodeReader.TryFindAllDirectoriesUnderPath(path, out result))
            {
                return result;
            }

            return UnixFsNodeReader.FindAllDirectoriesUnderPath(path);
        }

        static bool Is64BitOperatingSystem()
        {
            // IntPtr is eight bytes only in a 64-bit process, so this tests process bitness rather
            // than the operating system itself.
            return IntPtr.Size == 8;
        }
    }
}
