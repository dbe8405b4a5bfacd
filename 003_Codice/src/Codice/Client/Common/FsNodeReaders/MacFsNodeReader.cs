/*
 * Reads directory contents through UnixFileSystem and turns them into FsNode objects, skipping
 * workspace metadata directories; MacFsNodeReader exposes this as its IFsNodeReader
 * implementation. UnixFsNodeReader also collects every directory under a path with an explicit
 * stack instead of recursion.
 */
using System;
using System.Collections.Generic;

using Codice.Utils.Unix;
using Codice.LogWrapper;

namespace Codice.Client.Common.FsNodeReaders
{
    public class MacFsNodeReader : FsReader.IFsNodeReader
    {
        IReadOnlyList<FsNode> FsReader.IFsNodeReader.GetDirectoryChildren(string directory)
        {
            return UnixFsNodeReader.GetDirectoryChildren(directory);
        }
    }

    public static class UnixFsNodeReader
    {
        /// <summary>
        /// Returns null when the directory does not exist, so callers can tell a missing directory
        /// from an empty one, which yields an empty list.
        /// </summary>
        internal static List<FsNode> GetDirectoryChildren(string directory)
        {
            List<UnixEntry> children = GetFileSystemEntries(directory);

            if (children == null)
                return null;

            List<FsNode> result = new List<FsNode>();
            foreach (UnixEntry child in children)
            {
                if (child.IsDirectory && WkChecker.IsWkConfigDir(child.Name))
                    continue;

                // Read-only when the owner-write (UW) bit is clear, as in the Linux fts reader.
                bool bIsVisible = (child.Mode & (int)Mode.UW) != (int)Mode.UW;

                // Names are converted to Unicode normalization form D, so a precomposed é becomes
                // an e followed by a combining accent.
                FsNode node = new FsNode(
                    bIsVisible,
                    child.IsDirectory,
                    child.LastWriteTimeUtc,
                    child.Name.Normalize(System.Text.NormalizationForm.FormD),
                    child.Size,
                    child.Mode,
                    child.IsSymbolicLink);

                result.Add(node);
            }

            return result;
        }

        /// <summary>
        /// Depth-first walk: the full root path is added first, then the subdirectories of each
        /// popped directory are pushed, so siblings listed later are visited first. A path that is
        /// not an existing directory yields an empty list.
        /// </summary>
        internal static List<string> FindAllDirectoriesUnderPath(string path)
        {
            List<string> result = new List<string>();

            if (!System.IO.Directory.Exists(path))
                return result;

            Stack<string> checkoutPaths = new Stack<string>();
            checkoutPaths.Push(System.IO.Path.GetFullPath(path));

            while (checkoutPaths.Count > 0)
            {
                string checkoutPath = checkoutPaths.Pop();
                result.Add(checkoutPath);

                foreach (UnixEntry folder in UnixFileSystem.GetDirectoryEntries(checkoutPath))
                {
                    if (!folder.IsDirectory)
                        continue;

                    checkoutPaths.Push(folder.FullPath);
                }
            }
            return result;
        }

        /// <summary>
        /// A listing failure is rethrown with the directory appended to the message, and the
        /// original exception is kept as the inner one.
        /// </summary>
        static List<UnixEntry> GetFileSystemEntries(string directory)
        {
            if (!UnixFileSystem.Exists(directory))
                return null;

            try
            {
                return UnixFileSystem.GetDirectoryEntries(directory);
            }
            catch (Exception ex)
            {
                throw new Exception(
                    string.Format("{0} ({1})", ex.Message, directory), ex);
            }
        }
    }
}
