/*
 * Relocates a cloud drive workspace directory to a new path, creating the parent folder when
 * needed. It then asks the workspace handler to update the workspace configuration for the new
 * location. Any exception is logged with its stack trace and reported as false with a null result.
 */
using System;
using System.IO;

using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace VcsTray.CloudDrive
{
    internal static class MoveWorkspace
    {
        internal static bool Try(
            WorkspaceInfo wkInfo,
            string newPath,
            ICloudDriveWorkspaceHandler workspaceHandler,
            out WorkspaceInfo newWkInfo)
        {
            try
            {
                // Move the directory
                string newWkParent = Path.GetDirectoryName(newPath);
                if (!Directory.Exists(newWkParent))
                    Directory.CreateDirectory(newWkParent);

                // The handler is called only after this move succeeds, so a failed move never
                // reaches the configuration update.
                Directory.Move(wkInfo.ClientPath, newPath);

                // Update the wkconfigs
                newWkInfo = workspaceHandler.ChangeCloudDriveWorkspaceLocation(wkInfo, newPath);
                return true;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Workspace cannot be moved from '{0}' to '{1}'. Error:{2}{3}{4}",
                    wkInfo.ClientPath, newPath, ex.Message, Environment.NewLine, ex.StackTrace);
                newWkInfo = null;
                return false;
            }
        }

        static ILog log = LogManager.GetLogger("CloudDrive");
    }
}
