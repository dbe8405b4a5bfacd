/*
 * Converts between git tree-entry modes and the integer file-system protection values stored on
 * plastic nodes, in both directions for regular files.
 */
using Codice.Client.BaseCommands.Import;
using Codice.CM.Common;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    internal static class GitFsProtectionConverter
    {
        internal static int GetFsProtection(TreeForeignNode.Mode mode)
        {
            switch (mode)
            {
                case TreeForeignNode.Mode.Symlink:
                    return 40960;

                case TreeForeignNode.Mode.ExecutableFile:
                    return 33133;

                case TreeForeignNode.Mode.NonExecutableFile:
                    return 33060;

                case TreeForeignNode.Mode.NonExecutableGroupWritableFile:
                    return 33204;

                case TreeForeignNode.Mode.Link:
                    return 57344;

                // Any mode without a case, such as a directory, maps to -1.
                default:
                    return -1;
            }
        }

        internal static TreeForeignNode.Mode GetForeignModeForRegularFile(int itemFsProtection)
        {
            // Group-writable is tested before executable, so a protection that is both maps to
            // NonExecutableGroupWritableFile.
            if (FSProtectionConverter.IsGroupWritable(itemFsProtection))
                return TreeForeignNode.Mode.NonExecutableGroupWritableFile;

            if (FSProtectionConverter.IsExecutable(itemFsProtection))
                return TreeForeignNode.Mode.ExecutableFile;

            return TreeForeignNode.Mode.NonExecutableFile;
        }
    }
}
