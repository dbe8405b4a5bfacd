/*
 * Thin wrappers that ask UnixFileSystem whether a path is a symbolic link and what it points to,
 * used on non-Windows platforms.
 */
using Codice.Utils;
using Codice.Utils.Unix;

namespace Codice.Client.Common
{
    public static class LinuxPlatform
    {
        public static bool IsSymlink(string path)
        {
            return UnixFileSystem.IsSymbolicLink(path);
        }

        internal static string GetUnixSymlinkTarget(string path)
        {
            return UnixFileSystem.GetSymbolicLinkTarget(path);
        }
    }
}
