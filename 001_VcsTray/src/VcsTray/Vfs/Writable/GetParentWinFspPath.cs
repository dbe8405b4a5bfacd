/*
 * Returns everything before the last separator; a path whose only separator is the leading one,
 * such as \a, gets the root separator, and a one-character path gets an empty span.
 */
using System;
using System.IO;

namespace VcsTray.Vfs.Writable
{
    internal static class GetParentWinFspPath
    {
        internal static ReadOnlySpan<char> Get(ReadOnlySpan<char> path)
        {
            int index = path.LastIndexOf(Path.DirectorySeparatorChar);

            if (index <= 0)
                return path.Length > 1 ? 
                    new ReadOnlySpan<char>(Path.DirectorySeparatorChar) 
                    : null;

            return path.Slice(0, index);
        }
    }
}
