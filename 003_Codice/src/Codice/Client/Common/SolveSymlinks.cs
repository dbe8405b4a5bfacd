/*
 * Resolves symbolic links inside paths through an ISolveSymlinks chosen for the platform. FullPath
 * rewrites a path whenever one of its prefixes is a link, while TryGetTargetAndSolveFinalPath
 * follows one link through a chain of further links to its end.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Common
{
    public static class SolveSymlinks
    {
        public static string FullPath(
            ISolveSymlinks solveSymlinks,
            string path,
            bool solveLastElement)
        {
            // Paths no longer than their root, such as "/" or "C:\", have nothing to resolve.
            if (path.Length <= GetRootPathLength(path))
                return path;

            string result = path;

            // We need to store already visited paths to not generate an infinite loop. 
            HashSet<string> visited = new HashSet<string>(PathHelper.GetPathComparer());

            while (true)
            {
                // Each prefix ending before a separator is tried as a link. With "/a/b/c" and /a
                // linking to /x, the prefix "/a" resolves, the result becomes "/x/b/c", and
                // scanning restarts near the root, since the new prefix may contain links.
                for (int i = GetRootPathLength(result); i < result.Length; i++)
                {
                    if (result[i] != Path.DirectorySeparatorChar)
                        continue;

                    string term = result.Substring(0, i);

                    if (!TrySolveFinalPath(solveSymlinks, ref term))
                        continue;

                    result = Path.Combine(term, result.Substring(i + 1));

                    // A repeated rewritten result means a cycle, so the original input is returned
                    // unchanged.
                    if (!visited.Add(result))
                        return path;

                    i = GetRootPathLength(result);
                }

                // When the last element must be resolved and the whole path is a link, the outer
                // loop rescans, because the target may contain further links.
                if (solveLastElement && TrySolveFinalPath(solveSymlinks, ref result))
                {
                    if (!visited.Add(result))
                        return path;

                    continue;
                }

                break;
            }

            return result;
        }

        internal static bool TrySolveFinalPath(
            ISolveSymlinks solveSymlinks,
            ref string path)
        {
            string _, finalPath;
            if (!TryGetTargetAndSolveFinalPath(solveSymlinks, path, out _, out finalPath))
            {
                return false;
            }

            path = finalPath;
            return true;
        }

        public static bool TryGetTargetAndSolveFinalPath(
            ISolveSymlinks solveSymlinks, 
            string path,
            out string target,
            out string finalPath)
        {
            // A null target means the path is not a link; this is reported as false with finalPath
            // null.
            target = solveSymlinks.GetSymlinkTarget(path);
            if (target == null)
            {
                finalPath = null;
                return false;
            }

            // Relative targets are taken from the link's own directory, while Path.Combine returns
            // an absolute target as it is. The result is then normalised and loses its trailing
            // separator.
            finalPath = Path.Combine(Path.GetDirectoryName(path), target);
            finalPath = CanonizePath(finalPath);

            if (!solveSymlinks.IsSymlink(finalPath) || PathHelper.IsSamePath(path, finalPath))
                return true;

            // We need to store already visited paths to not generate an infinite loop. 
            HashSet<string> visitedPaths = new HashSet<string>(PathHelper.GetPathComparer());

            visitedPaths.Add(path);
            visitedPaths.Add(finalPath);

            // Follows the chain until a path that is not a link or one already seen. After this
            // loop, target holds the last value read, which is null when the chain ended at a
            // non-link.
            while ((target = solveSymlinks.GetSymlinkTarget(finalPath)) != null)
            {
                finalPath = Path.Combine(Path.GetDirectoryName(finalPath), target);
                finalPath = CanonizePath(finalPath);

                if (!visitedPaths.Add(finalPath))
                {
                    break;
                }
            }

            return true;
        }

        internal static ISolveSymlinks BuildPlatformSolveSymlinks()
        {
            if (PlatformIdentifier.IsWindows())
                return new SolveWindowsSymlink();

            return new SolveUnixSymlink();
        }

        static string CanonizePath(string path)
        {
            path = Path.GetFullPath(path);
            path = PathHelper.RemoveLastSlash(path, Path.DirectorySeparatorChar);

            return path;
        }

        static int GetRootPathLength(string path)
        {
            // "C:\..." has a three-char root; anything else is treated as having the one-char root
            // "/".
            return IsWindowsPath(path) ? 3 : 1;
        }

        static bool IsWindowsPath(string path)
        {
            return path.Length > 2 && path[1] == ':';
        }

        class SolveWindowsSymlink : ISolveSymlinks
        {
            bool ISolveSymlinks.IsSymlink(string path)
            {
                return WindowsPlatform.IsMountPointOrWindowsSymlink(path);
            }

            string ISolveSymlinks.GetSymlinkTarget(string path)
            {
                return WindowsPlatform.GetSubstitutionName(path);
            }
        }

        class SolveUnixSymlink : ISolveSymlinks
        {
            bool ISolveSymlinks.IsSymlink(string path)
            {
                return LinuxPlatform.IsSymlink(path);
            }

            string ISolveSymlinks.GetSymlinkTarget(string path)
            {
                return LinuxPlatform.GetUnixSymlinkTarget(path);
            }
        }
    }
}
