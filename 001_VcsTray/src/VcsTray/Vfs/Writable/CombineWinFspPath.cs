/*
 * Joins a WinFsp directory path and a child name with a separator, except when the directory path
 * is a single character such as the root: \ plus a gives \a.
 */
using System;
using System.IO;

namespace VcsTray.Vfs.Writable
{
    internal static class CombineWinFspPath
    {
        internal static string Combine(ReadOnlySpan<char> dirPath, ReadOnlySpan<char> name)
        {
            if (dirPath.Length == 1)
                return string.Concat(dirPath, name);

            return string.Concat(
                dirPath,
                new ReadOnlySpan<char>(in Path.DirectorySeparatorChar),
                name);
        }
    }
}
