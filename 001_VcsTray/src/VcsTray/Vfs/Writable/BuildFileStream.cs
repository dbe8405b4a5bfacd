/*
 * Opens a FileStream on a content path with the given mode and access, a 4096-byte buffer, no
 * special options, and sharing that lets other handles read, write or delete at the same time.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace VcsTray.Vfs.Writable
{
    internal static class BuildFileStream
    {
        internal const FileShare FULL_FILE_SHARE = (FileShare)0x7; // Delete | Read | Write

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static FileStream Build(
            string contentPath,
            FileMode mode,
            FileAccess access)
        {
            return new FileStream(
                contentPath,
                mode,
                access,
                FULL_FILE_SHARE,
                4096,
                FileOptions.None);
        }
    }
}
