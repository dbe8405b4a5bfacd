/*
 * Turns a Windows path into a CM path by replacing each platform separator with '/'.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace VcsTray.Vfs.Writable
{
    internal static class ConvertToCmPath
    {
        internal static string FromWindows(string path)
        {
            return path.Replace(Path.DirectorySeparatorChar, '/');
        }
    }
}
