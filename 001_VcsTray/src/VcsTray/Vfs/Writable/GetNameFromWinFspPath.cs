/*
 * Returns the part after the last separator, or the whole path when there is none, since an index
 * of -1 slices from 0.
 */
using System;
using System.IO;

namespace VcsTray.Vfs.Writable
{
    internal static class GetNameFromWinFspPath
    {
        internal static ReadOnlySpan<char> Get(ReadOnlySpan<char> path)
        {
            int index = path.LastIndexOf(Path.DirectorySeparatorChar);

            return path.Slice(index + 1, path.Length - (index + 1));
        }
    }
}
