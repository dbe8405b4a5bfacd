/*
 * Tells whether a file name is the workspace lock file name, compared ordinally and ignoring case.
 */
using System;
using System.Runtime.CompilerServices;

namespace VcsTray.Vfs.Writable
{
    internal static class IsWorkspaceLockFile
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool Check(
            ReadOnlySpan<char> name)
        {
            return name.Equals("plastic.lck", StringComparison.OrdinalIgnoreCase);
        }
    }
}
