/*
 * Turns a CM path into a Windows path by replacing each '/' with the platform separator.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace VcsTray.Vfs.Writable
{
    internal static class ConvertToWindowsPath
    {
        internal static string FromCmPath(string path)
        {
            return path.Replace('/', Path.DirectorySeparatorChar);
        }
    }
}
