/*
 * Named integer protection values for files, symlinks and links.
 */
namespace Codice.Client.BaseCommands.Import
{
    public class FSProtection
    {
        public const int EXECUTABLE_FILE = 33133;
        public const int NON_EXECUTABLE_FILE = 33060;
        public const int NON_EXECUTABLE_GROUP_WRITABLE_FILE = 33204;
        public const int SYMLINK = 40960;
        public const int LINK = 57344;
    }
}
