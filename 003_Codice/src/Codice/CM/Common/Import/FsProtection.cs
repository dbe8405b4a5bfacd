/*
 * Named integer filesystem protection values for imported items: executable and non-executable
 * files, a group-writable file, symlinks and links.
 */
namespace Codice.CM.Common.Import
{
    public static class FsProtection
    {
        public const int EXECUTABLE_FILE = 33133;
        public const int NON_EXECUTABLE_FILE = 33060;
        public const int NON_EXECUTABLE_GROUP_WRITABLE_FILE = 33204;
        public const int SYMLINK = 40960;
        public const int LINK = 57344;
    }
}
