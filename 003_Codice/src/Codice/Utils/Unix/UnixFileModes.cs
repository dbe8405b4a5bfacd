/*
 * Holds the POSIX st_mode constants and tests an entry's file type by masking with S_IFMT.
 */
namespace Codice.Utils.Unix
{
    /// <summary>
    /// POSIX st_mode bits. The file-type constants below are identical on Linux and macOS;
    /// macOS only differs on which stat() symbol it exports (see UnixNativeMethods.LStat).
    /// </summary>
    public static class UnixFileModes
    {
        /// <summary>
        /// The file type is a 4-bit code, not independent flags: S_IFSOCK (0xC000) contains the
        /// S_IFDIR bit, so type tests must mask with S_IFMT and compare for equality.
        /// </summary>
        public const int S_IFMT = 0xF000;
        public const int S_IFSOCK = 0xC000;
        public const int S_IFLNK = 0xA000;
        public const int S_IFREG = 0x8000;
        public const int S_IFBLK = 0x6000;
        public const int S_IFDIR = 0x4000;
        public const int S_IFCHR = 0x2000;
        public const int S_IFIFO = 0x1000;
        public const int S_ISUID = 0x0800;
        public const int S_ISGID = 0x0400;
        public const int S_ISVTX = 0x0200;
        public const int S_IRUSR = 0x0100;
        public const int S_IWUSR = 0x0080;
        public const int S_IXUSR = 0x0040;
        public const int S_IRGRP = 0x0020;
        public const int S_IWGRP = 0x0010;
        public const int S_IXGRP = 0x0008;
        public const int S_IROTH = 0x0004;
        public const int S_IWOTH = 0x0002;
        public const int S_IXOTH = 0x0001;
        public const int ACCESSPERMS = 0x01FF;

        public static bool IsDirectory(int mode)
        {
            // For a 0755 directory, mode 0x41ED masks to 0x4000 and matches; a socket with mode
            // 0xC1ED masks to 0xC000 and does not.
            return (mode & S_IFMT) == S_IFDIR;
        }

        public static bool IsSymbolicLink(int mode)
        {
            return (mode & S_IFMT) == S_IFLNK;
        }
    }
}
