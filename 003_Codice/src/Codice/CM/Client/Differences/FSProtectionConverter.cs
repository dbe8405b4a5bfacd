/*
 * Turns an integer file mode into a ten-character Unix-style permission string, or into a
 * localized "not defined" text when the mode is -1. The public entry handles that case first.
 * Otherwise it writes one file-type character, then three read/write/execute triplets for owner,
 * group and others, each taken from a single bit of the mode.
 */
using System.Text;

using Codice.Utils;

namespace Codice.CM.Client.Differences
{
    public class FSProtectionConverter
    {
        /// <summary>
        /// One file-type character plus nine permission characters.
        /// </summary>
        public const int DEFINED_FS_PROTECTIONS_STRING_SIZE = 10;

        const int DEFAULT_MODE = -1;

        /// <summary>
        /// The nine permission bits in decimal; for example, 256 is octal 0400 (owner read).
        /// </summary>
        const int S_IRUSR = 256;
        const int S_IWUSR = 128;
        const int S_IXUSR = 64;
        const int S_IRGRP = 32;
        const int S_IWGRP = 16;
        const int S_IXGRP = 8;
        const int S_IROTH = 4;
        const int S_IWOTH = 2;
        const int S_IXOTH = 1;

        /// <summary>
        /// Several type masks share bits: 24576 contains both the 16384 and 8192 bits, and 49152
        /// contains the 16384 bit. For that reason the order of the checks in GetFileType matters.
        /// </summary>
        const int S_IFBLK = 24576;
        const int S_IFLNK = 40960;
        const int S_IFCHR = 8192;
        const int S_IFIFO = 4096;
        const int S_IFSOCK = 49152;
        const int S_IFDIR = 16384;

        public static string GetUnixPermissionsString(int fsProtection)
        {
            if (fsProtection == DEFAULT_MODE)
                return DifferencesLocalization.GetString(DifferencesLocalization.Name.NotDefinedFSProtection);

            return BuildUnixPermissionsString(fsProtection);
        }

        static string BuildUnixPermissionsString(int permissions)
        {
            StringBuilder builder = new StringBuilder();

            builder.Append(GetFileType(permissions));
            builder.Append(GetPermissionCharIfFlagEnabled(S_IRUSR,permissions, 'r'));
            builder.Append(GetPermissionCharIfFlagEnabled(S_IWUSR,permissions,'w'));
            builder.Append(GetPermissionCharIfFlagEnabled(S_IXUSR,permissions,'x'));

            builder.Append(GetPermissionCharIfFlagEnabled(S_IRGRP, permissions,'r'));
            builder.Append(GetPermissionCharIfFlagEnabled(S_IWGRP, permissions,'w'));
            builder.Append(GetPermissionCharIfFlagEnabled(S_IXGRP, permissions,'x'));

            builder.Append(GetPermissionCharIfFlagEnabled(S_IROTH, permissions,'r'));
            builder.Append(GetPermissionCharIfFlagEnabled(S_IWOTH, permissions, 'w'));
            builder.Append(GetPermissionCharIfFlagEnabled(S_IXOTH, permissions, 'x'));

            return builder.ToString();
        }

        /// <summary>
        /// The masks with more bits set are tested before the masks they contain. Block devices
        /// come before directories and character devices, links before character devices, and
        /// sockets before directories. This keeps a socket from being shown as 'd'.
        /// </summary>
        static char GetFileType(int permissions)
        {
            // bit field
            if ((permissions & S_IFBLK) == S_IFBLK)
                return 'b';

            // bit field
            if ((permissions & S_IFLNK) == S_IFLNK)
                return 'l';

            // bit field
            if ((permissions & S_IFCHR) == S_IFCHR)
                return 'c';

            // bit field
            if ((permissions & S_IFIFO) == S_IFIFO)
                return 'p';

            // bit field
            if ((permissions & S_IFSOCK) == S_IFSOCK)
                return 's';

            // bit field
            if ((permissions & S_IFDIR) == S_IFDIR)
                return 'd';

            return '-';
        }

        /// <summary>
        /// Example: mode 16877 gives 'd' and then "rwxr-xr-x", because 493 = 256+128+64+32+8+4+1.
        /// </summary>
        static char GetPermissionCharIfFlagEnabled(
            int flag, int permissions, char permissionChar)
        {
            // bit field
            if ((flag & permissions) == flag)
                return permissionChar;

            return '-';
        }
    }
}
