/*
 * Builds the paths of a workspace's metadata folder and of files inside it. Cloud drive workspaces
 * keep that folder under the user config folder, in wkspaces, named from the cloud drive config
 * dir plus the workspace Guid; other workspaces keep it inside the workspace root. Folder names
 * come from ClientConfig when it is configured, otherwise from built-in defaults. The Init methods
 * also create folders on disk, while the Get methods only compute paths.
 */
using System;
using System.IO;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.CM.WorkspaceServer
{
    public static class WorkspaceConfigFile
    {
        public const string CLOUD_DRIVE_WORKSPACES_METADATA_FOLDER_NAME = "wkspaces";

        public static string GetWkConfigPath(WorkspaceInfo wkInfo)
        {
            return GetWkConfigPath(wkInfo.ClientPath, wkInfo.Id, wkInfo.IsCloudDrive);
        }

        public static string GetInsideWkConfigPath(WorkspaceInfo wkInfo)
        {
            return GetInsideWkConfigPath(wkInfo.ClientPath);
        }

        public static string GetCloudDriveWkConfigPath(WorkspaceInfo wkInfo)
        {
            return GetCloudDriveWkConfigPath(wkInfo.Id);
        }


        public static string InitWkConfigFile(WorkspaceInfo wkInfo, string fileName)
        {
            string configPath = InitWkConfigPath(wkInfo);
            return Path.Combine(configPath, fileName);
        }

        public static string GetWkConfigFile(WorkspaceInfo wkInfo, string fileName)
        {
            string configPath = GetWkConfigPath(wkInfo);
            return Path.Combine(configPath, fileName);
        }

        /// <summary>
        /// Dynamic workspaces get the path without anything being created on disk. Otherwise the
        /// config folder is created, its attributes are replaced by Directory|Hidden, and the
        /// workspace root is created if it is missing.
        /// </summary>
        public static string InitWkConfigPath(WorkspaceInfo wkInfo)
        {
            string configPath = GetWkConfigPath(wkInfo);

            if (wkInfo.IsDynamic)
                return configPath;

            DirectoryInfo directoryInfo = Directory.CreateDirectory(configPath);
            directoryInfo.Attributes = FileAttributes.Directory | FileAttributes.Hidden;

            if (!Directory.Exists(wkInfo.ClientPath))
                Directory.CreateDirectory(wkInfo.ClientPath);

            return configPath;
        }

        public static string GetWkConfigFolderInsideWk(string wkPath)
        {
            // Unlike GetInsideWkConfigPath, this calls ClientConfig.Get() with no IsConfigured
            // check and no default folder name.
            return Path.Combine(
                wkPath,
                ClientConfig.Get().GetWkConfigDir());
        }

        public static string GetWkConfigPath(string clientPath, Guid id, bool bIsCloudDrive)
        {
            if (bIsCloudDrive)
                return GetCloudDriveWkConfigPath(id);

            return GetInsideWkConfigPath(clientPath);
        }

        static string GetInsideWkConfigPath(string clientPath)
        {
            string defaultWkConfigDir = ClientConfig.IsConfigured()
                ? ClientConfig.Get().GetWkConfigDir() : ".plastic";

            return Path.Combine(clientPath, defaultWkConfigDir);
        }

        static string GetCloudDriveWkConfigPath(Guid id)
        {
            string defaultCloudDriveConfigDir = ClientConfig.IsConfigured()
                ? ClientConfig.Get().GetCloudDriveWkConfigDir() : ".unityclouddrive";

            // The Guid is formatted with hyphens and appended after a dash, e.g.
            // ".unityclouddrive-" followed by the workspace id.
            string wkMetadataFolderName =
                string.Concat(defaultCloudDriveConfigDir, "-", id);

            return Path.Combine(
                UserConfigFolder.GetFolder(),
                CLOUD_DRIVE_WORKSPACES_METADATA_FOLDER_NAME,
                wkMetadataFolderName);
        }
    }
}
