/*
 * Lists cloud drive workspaces from the data store, reading the "clouddrive.workspaces" file in
 * the config location and using the cloud drive per-workspace config path resolver.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.WorkspaceServer;

namespace VcsTray.CloudDrive
{
    internal static class GetCloudDriveWorkspaces
    {
        internal static List<WorkspaceInfo> FromDataStore()
        {
            return WorkspaceDataStore.Get().GetCloudDriveWorkspaces(
                    Codice.Utils.ConfigFileLocation.GetConfigFilePath(
                        "clouddrive.workspaces"),
                    WorkspaceConfigFile.GetCloudDriveWkConfigPath);
        }
    }
}
