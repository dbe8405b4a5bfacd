/*
 * Decides whether an operation on a path may proceed, given the Xlinks above it. The root mount
 * always passes. Otherwise each parent Xlink node is checked in turn, and the first one that is
 * read-only, unresolved, or checked out with a changed target blocks the operation. In that case
 * the reason is logged and a localized error notification is shown.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.LogWrapper;
using System.Collections.Generic;
using VcsTray.Vfs.Writable;
using VcsTray.Vfs.Writable.Tree;
using VcsTray.Vfs.Writable.WkTree;

namespace VcsTray.Vfs.Writable
{
    internal static class IsUnderModifiableXlink
    {
        internal static bool Check(
            string cmPath,
            MountPointId mountId,
            string operation,
            List<WalkTree.NodeWithPath> parentXlinkNodes,
            ChangesTreeOperations changesTreeOperations,
            IShowNotification showNotification)
        {
            // Root mount: the item is not inside any Xlink, so there is nothing to check.
            if (mountId.IsRoot)
                return true;

            foreach (WalkTree.NodeWithPath node in parentXlinkNodes)
            {
                Node.Controlled controlledInfo = node.Node.ControlledInfo;
                ClientXlink xlink = controlledInfo.Xlink;

                if (!xlink.Writable)
                {
                    LogXlinkErrorAndShowNotification(
                        operation,
                        cmPath,
                        node.Path,
                        "under a read-only Xlink",
                        showNotification);
                    return false;
                }

                if (xlink.IsUnresolved)
                {
                    LogXlinkErrorAndShowNotification(
                        operation,
                        cmPath,
                        node.Path,
                        "under an unresolved Xlink",
                        showNotification);
                    return false;
                }

                // Only a checked-out Xlink is looked up in the pending changes.
                if (!controlledInfo.IsCheckedOut)
                    continue;

                TreeChangedNode changedNode = 
                    changesTreeOperations.FindChangedOnPath(node.Path);

                // This Xlink does not block when there is no pending change, the change is not an
                // Xlink change, or it is already marked as a checked-in Xlink.
                if (changedNode == null || !changedNode.Xlinked || changedNode.IsCheckedInXlink)
                    continue;

                // Blocks only when the pending Xlink target differs from the current one.
                if (!XlinkChangedChecker.IsTargetChanged(xlink, changedNode.Xlink))
                    continue;

                LogXlinkErrorAndShowNotification(
                    operation,
                    cmPath,
                    node.Path,
                    "under an unresolved Xlink",
                    showNotification);

                return false;
            }

            // Also reached when parentXlinkNodes is empty.
            return true;
        }

        /// <summary>
        /// Writes the failure to the log and shows the same details to the user, with a localized
        /// title and message built from the operation, path, cause and Xlink path.
        /// </summary>
        private static void LogXlinkErrorAndShowNotification(
            string operation,
            string cmPath,
            string xlinkPath,
            string cause,
            IShowNotification showNotification)
        {
            mLog.ErrorFormat(
                "Could not {0} '{1}' because it's {2} '{3}'",
                operation, cmPath, cause, xlinkPath);

            string notificationTitle =
                Localization.Get().GetString(
                    Localization.Name.CantOperateWithItemUnderXlinkNotificationTitle,
                    operation);

            string notificationMessage =
                Localization.Get().GetString(
                    Localization.Name.CantOperateWithItemUnderXlinkNotificationMessage,
                    operation, cmPath, cause, xlinkPath);

            showNotification.ShowError(notificationTitle, notificationMessage);
        }

        static readonly ILog mLog = LogManager.GetLogger("plasticfs");
    }
}
