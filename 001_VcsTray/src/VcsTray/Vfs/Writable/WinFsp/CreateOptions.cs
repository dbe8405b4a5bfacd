/*
 * Tells directory creation from file creation by testing bit 0x1, FILE_DIRECTORY_FILE, in the
 * create options.
 */
using System.Runtime.CompilerServices;

namespace VcsTray.Vfs.Writable.WinFsp
{

    internal static class CreateOptions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsDirectoryCreateSet(uint createOptions)
        {
            return (createOptions & FILE_DIRECTORY_FILE) != 0;
        }

        const uint FILE_DIRECTORY_FILE = 0x00000001;
    }
}
