using System;
using System.IO;

using VcsTray.Vfs.Writable.WinFsp;

namespace VcsTray.Vfs
{
    /// <summary>
    /// Resolves the symbolic links along a path of a virtual drive, as WinFsp asks a file system
    /// to: each link found from the reparse point on is replaced by its target (a relative target
    /// is taken from the link's directory), going on in the drive the target falls in, until no
    /// link is left or the path leaves the virtual drives.
    /// </summary>
    internal static class SolveSymlinks
    {
        /// <summary>
        /// fileName is rooted at the drive mounted at wkPath ("\dir\link\file");
        /// reparsePointIndex is the position in it where the first link starts. False when the
        /// links loop or go on for too long.
        /// </summary>
        internal static bool TrySolve(
            string wkPath,
            string fileName,
            int reparsePointIndex,
            bool resolveLastPathComponent,
            IFindFileSystem findFileSystem,
            out string resolvedName)
        {
            resolvedName = null;

            string currentPath = wkPath.TrimEnd(Path.DirectorySeparatorChar) + fileName;
            int firstComponentIndex = wkPath.TrimEnd(Path.DirectorySeparatorChar).Length +
                Math.Max(reparsePointIndex, 0);

            for (int solvedLinks = 0; solvedLinks < MAX_LINKS; solvedLinks++)
            {
                PlasticFileSystem fileSystem;
                string fsRootedPath;

                if (!findFileSystem.TryFromPath(currentPath, out fileSystem, out fsRootedPath))
                {
                    resolvedName = currentPath;
                    return true;
                }

                string drivePath = currentPath.Substring(0, currentPath.Length - fsRootedPath.Length);

                string nextPath;
                if (!TrySolveFirstLink(
                        fileSystem,
                        drivePath,
                        fsRootedPath,
                        firstComponentIndex - drivePath.Length,
                        resolveLastPathComponent,
                        out nextPath))
                {
                    resolvedName = currentPath;
                    return true;
                }

                currentPath = nextPath;
                firstComponentIndex = 0;
            }

            return false;
        }

        static bool TrySolveFirstLink(
            ISymlinkFileSystem fileSystem,
            string drivePath,
            string fsRootedPath,
            int firstComponentIndex,
            bool resolveLastPathComponent,
            out string solvedPath)
        {
            solvedPath = null;

            int end = 0;
            while (end < fsRootedPath.Length)
            {
                int start = end + 1;
                end = fsRootedPath.IndexOf(Path.DirectorySeparatorChar, start);
                if (end < 0)
                    end = fsRootedPath.Length;

                bool isLastComponent = end == fsRootedPath.Length;

                if (end < firstComponentIndex || (isLastComponent && !resolveLastPathComponent))
                    continue;

                string linkPath = fsRootedPath.Substring(0, end);
                if (!fileSystem.IsSymlink(linkPath))
                    continue;

                string target = fileSystem.GetSymlinkTargetPath(linkPath);
                if (string.IsNullOrEmpty(target))
                    return false;

                if (!Path.IsPathRooted(target))
                {
                    string linkDirectory = drivePath + fsRootedPath.Substring(
                        0, fsRootedPath.LastIndexOf(Path.DirectorySeparatorChar, end - 1));
                    target = Path.GetFullPath(Path.Combine(linkDirectory, target));
                }

                solvedPath = target.TrimEnd(Path.DirectorySeparatorChar) +
                    fsRootedPath.Substring(end);
                return true;
            }

            return false;
        }

        const int MAX_LINKS = 63;
    }
}
