/*
 * Reports whether a git regular file's mode differs from the mode implied by the plastic node's
 * protection; directories, symlinks and links always report false because only regular-file modes
 * are compared.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    internal static class GitFsProtectionChangedChecker
    {
        internal static bool IsFsProtectionChanged(
            TreeForeignNode gitNode, TreeNode plasticNode)
        {
            if (gitNode.IsDirectory
                || gitNode.IsSymlink
                || gitNode.IsLink)
                return false;

            TreeForeignNode.Mode plasticForeignMode =
                GitFsProtectionConverter.GetForeignModeForRegularFile(
                    plasticNode.ItemFSProtection);

            return plasticForeignMode != gitNode.Type;
        }
    }
}
