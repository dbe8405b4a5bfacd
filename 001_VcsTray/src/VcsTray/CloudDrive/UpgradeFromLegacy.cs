/*
 * Converts a single legacy cloud drive workspace into a folder that holds it as a "Personal"
 * workspace. The workspace is moved aside to a path with a GUID suffix, its old path is recreated
 * as a directory, and it is moved back inside that directory. Try returns true only when both
 * moves succeed; when there are several legacy workspaces or a move fails, the workspaces are
 * deleted and false is returned.
 */
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands;
using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace VcsTray.CloudDrive
{
    internal static class UpgradeFromLegacy
    {
        internal static bool Try(out string cloudDrivePath)
        {
            cloudDrivePath = null;

            ICloudDriveWorkspaceHandler cloudDriveWkHandler = CmConnection.Get().GetCloudDriveWorkspaceHandler();
            List<WorkspaceInfo> legacyWorkspaceList = cloudDriveWkHandler.GetCloudDriveWorkspaceList();
            if (legacyWorkspaceList == null || legacyWorkspaceList.Count == 0)
                return false;

            // Several legacy workspaces cannot be merged into one drive, so all of them are
            // deleted.
            if (legacyWorkspaceList.Count != 1)
            {
                mLog.Debug("Multiple workspaces. Upgrade is not possible. Existing workspaces are deleted");
                foreach (WorkspaceInfo wkInfo in legacyWorkspaceList)
                    cloudDriveWkHandler.DeleteCloudDriveWorkspace(wkInfo, false);

                return false;
            }

            WorkspaceInfo legacyWkInfo = legacyWorkspaceList[0];
            // Set before any move, so the old path is still returned even when a later step fails
            // and false is returned.
            cloudDrivePath = legacyWkInfo.ClientPath;

            if(!MoveWorkspace.Try(
                    legacyWkInfo,
                    legacyWkInfo.ClientPath + "_" + System.Guid.NewGuid().ToString(),
                    cloudDriveWkHandler,
                    out WorkspaceInfo oldWkInfo))
            {
                mLog.Debug("Existing workspace cannot be upgrade and it's deleted.");
                cloudDriveWkHandler.DeleteCloudDriveWorkspace(legacyWkInfo, false);
                return false;
            }

            // Cloud Drive cannot exist as a subdirectory, so the directory is created, in case the
            // move directory operation failed
            Directory.CreateDirectory(cloudDrivePath);

            if (MoveWorkspace.Try(
                    oldWkInfo,
                    Path.Combine(cloudDrivePath, "Personal"),
                    cloudDriveWkHandler,
                    out _))
            {
                return true;
            }

            mLog.Debug("Upgrade cannot be completed and the workspace is deleted.");
            cloudDriveWkHandler.DeleteCloudDriveWorkspace(oldWkInfo, false);
            // Also removes the folder the workspace was moved aside to.
            SafeDirectoryDeleteRecursive.Delete(oldWkInfo.ClientPath);

            return false;
        }

        static readonly ILog mLog = LogManager.GetLogger("CloudDrive");
    }
}
