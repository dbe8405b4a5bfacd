using System;
using System.IO;

namespace VcsTray.Vfs
{
    internal static class DiskFreeSpace
    {
        /// <summary>
        /// The bytes the user may still write on the drive that holds the path.
        /// </summary>
        internal static UInt64 Get(string path)
        {
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
            return (UInt64)drive.AvailableFreeSpace;
        }
    }
}
