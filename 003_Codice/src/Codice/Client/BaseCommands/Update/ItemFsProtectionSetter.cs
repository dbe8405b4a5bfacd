/*
 * Applies the revision's file-system protection to an updated item on non-Windows platforms.
 * Nothing is done when the revision has no positive protection value or when the on-disk value
 * already matches, and a missing item always gets it. Failures are logged as warnings and never
 * thrown, so protection problems do not fail the update.
 */
using Codice.CM.Common.Tree;
using Codice.Client.Common;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Update
{
    internal static class ItemFsProtectionSetter
    {
        internal static void SetItemFSProtectionIfNeeded(
            UpdateNode node, UpdateCommonData updData, bool bForceKeepWritable)
        {
            if (!NeedSetItemFsProtection(node.TreeNode, node.FsNode))
                return;

            try
            {
                // When bForceKeepWritable is true, ReadOnlySetter is not consulted. Otherwise its
                // KeepWritable answer for the path decides.
                bool bKeepWritable = bForceKeepWritable ||
                    HasToKeepWritable(node, updData);

                BaseServices.SetItemFSProtection(
                    node.Path,
                    node.FsNode.IsDir,
                    node.TreeNode.ItemFSProtection,
                    bKeepWritable);
            }
            catch
            {
                mLog.WarnFormat("Error setting the fsprot to the item '{0}'", node.Path);
            }
        }

        static bool NeedSetItemFsProtection(
            TreeNode treeNode, FsNode fsNode)
        {
            if (PlatformIdentifier.IsWindows())
                return false;

            if (treeNode.ItemFSProtection <= 0)
                return false;

            if (fsNode.IsMissing)
                return true;

            int wrongFSProtection = BaseServices.GetItemFSProtection(fsNode);

            return treeNode.ItemFSProtection != wrongFSProtection;
        }

        static bool HasToKeepWritable(UpdateNode node, UpdateCommonData updData)
        {
            return updData.ReadOnlySetter.KeepWritable(node.Path);
        }

        static readonly ILog mLog = LogManager.GetLogger("Update");
    }
}
