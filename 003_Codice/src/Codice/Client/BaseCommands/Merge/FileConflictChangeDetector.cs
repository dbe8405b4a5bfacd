/*
 * Decides whether a workspace file in conflict has local changes. The first overload fetches the
 * file's workspace tree node and treats a missing node as unchanged. The second returns false when
 * the file does not exist on disk and otherwise asks ChangedFileChecker, passing the workspace's
 * dynamic flag as the VFS flag.
 */
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Merge
{
    internal static class FileConflictChangeDetector
    {
        internal static bool IsFileConflictOnChanged(
            WorkspaceInfo wkInfo, string wkPath, IWorkspaceTreeHandler wkTreeHandler)
        {
            WorkspaceTreeNode wkNode = wkTreeHandler.GetWorkspaceTree(wkInfo, wkPath, false);

            if (wkNode == null)
                return false;

            return IsFileConflictOnChanged(wkNode, wkPath, wkInfo.IsDynamic);
        }

        internal static bool IsFileConflictOnChanged(
            WorkspaceTreeNode wkNode, string wkPath, bool bIsVfs)
        {
            if (!BaseServices.FileExists(wkPath))
                return false;

            return ChangedFileChecker.IsChanged(wkNode.LocalInfo, wkPath, bIsVfs, true);
        }
    }
}
