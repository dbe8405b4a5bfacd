/*
 * On Windows, turns a bare drive specifier such as "C:" into the root "C:\"; other paths, and all
 * paths on other platforms, pass through unchanged.
 */
using System.IO;
using Codice.Utils;

namespace Codice.Client.Common
{
    public static class FixWindowsRootVolumePath
    {
        public static string Fix(string path)
        {
            if (!PlatformIdentifier.IsWindows())
                return path;

            if (path.Length == 2 && path[1] == ':')
                return path + Path.DirectorySeparatorChar;

            return path;
        }
    }
}
