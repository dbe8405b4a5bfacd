/*
 * Tests which optional data a FileInfoFlags value asks for. A flag counts as enabled only when all
 * its bits are set, so Locking|HeadChangeset enables both checks.
 */
namespace Codice.Client.BaseCommands.Fileinfo
{
    internal class FileInfoFlagsOperator
    {
        internal static bool IsLockInfoEnabled(FileInfoFlags mode)
        {
            return IsEnabled(mode, FileInfoFlags.Locking);
        }

        internal static bool IsHeadRevisionInfoEnabled(FileInfoFlags mode)
        {
            return IsEnabled(mode, FileInfoFlags.HeadChangeset);
        }

        static bool IsEnabled(FileInfoFlags total, FileInfoFlags mode)
        {
            return (total & mode) == mode;
        }
    }
}
