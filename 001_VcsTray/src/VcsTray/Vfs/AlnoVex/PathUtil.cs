using System;
using System.IO;

namespace VcsTray.Vfs.AlnoVex
{
    class PathUtil
    {
        public static string NormalizePath(string path)
        {
            return path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        }

        public static string RelativePathToAbsolutePath(string inPath, string pathRoot)
        {
            if (Path.IsPathRooted(inPath))
                return inPath;

            return Path.Combine(pathRoot, inPath);
        }

        /// <summary>
        /// Strips the root with a case-insensitive match. A path equal to the root maps to the
        /// separator ("\" on Windows). The root is expected to have no trailing separator, so the
        /// result keeps its leading separator, as the file system's paths have it.
        /// </summary>
        public static bool AbsolutePathToWinFspPath(string absPath, string pathRoot, out string winFspPath)
        {
            if (!absPath.StartsWith(pathRoot, StringComparison.OrdinalIgnoreCase))
            {
                winFspPath = string.Empty;
                return false;
            }

            if (absPath.Length == pathRoot.Length)
            {
                winFspPath = Path.DirectorySeparatorChar.ToString();
                return true;
            }

            winFspPath = absPath.Substring(pathRoot.Length);
            return true;
        }
    }
}
