using System.IO;
using System.Threading;

using Codice.Client.Common;
using Codice.Client.Common.Connection;
using Codice.Utils;

namespace VcsTray.CloudDrive
{
    internal class MigrateCloudDriveConfig
    {
        /// <summary>
        /// Runs only while the legacy folder exists; the folder is deleted at the end, so a
        /// completed migration never repeats.
        /// </summary>
        internal static void FromLegacyLocation()
        {       
            string legacyCloudDriveConfigFolder = UserConfigFolder.GetUserFolder("unityclouddrive");

            if (!Directory.Exists(legacyCloudDriveConfigFolder))
                return;

            string unifiedConfigFolder = UserConfigFolder.GetFolder();
            if (!Directory.Exists(unifiedConfigFolder))
                Directory.CreateDirectory(unifiedConfigFolder);

            // Drive-specific files are copied before the common ones are merged.
            MigrateCloudDriveSpecificConfig(
                legacyCloudDriveConfigFolder, unifiedConfigFolder);

            MigrateCommonConfig(
                legacyCloudDriveConfigFolder, unifiedConfigFolder);

            // Recursive delete; an exception in any earlier step leaves the legacy folder in
            // place, so the migration runs again next time.
            Directory.Delete(legacyCloudDriveConfigFolder, true);
        }

        internal static void MigrateCloudDriveSpecificConfig(
            string legacyCloudDriveConfigFolder,
            string unifiedConfigFolder)
        {
            // WARNING: DON'T UPDATE driveignore.conf if it already exists, because it contains cache information
            //          that matches with the existing tokens.conf. IF WE OVERRIDE THE FILE WHILE USING
            //          THE PAST TOKENS, WE WILL CAUSE A CORRUPTION IN THE CACHE WHEN WE UPDATE ITS CONTENT!
            //          If driveignore.conf doesn't exist, it's created with the content of ignore.conf.
            string srcCloudDriveConfig = Path.Combine(legacyCloudDriveConfigFolder, "unityclouddrive.conf");
            string dstCloudDriveConfig = Path.Combine(unifiedConfigFolder, "unityclouddrive.conf");
            TryCopyConfigFile(srcCloudDriveConfig, dstCloudDriveConfig);

            string srcIgnoreConfig = Path.Combine(legacyCloudDriveConfigFolder, "ignore.conf");
            // The legacy ignore.conf becomes driveignore.conf under the new name.
            string dstIgnoreConfig = Path.Combine(unifiedConfigFolder, "driveignore.conf");
            TryCopyConfigFile(srcIgnoreConfig, dstIgnoreConfig);

            string srcCloudDriveWorkspaces = Path.Combine(legacyCloudDriveConfigFolder, "clouddrive.workspaces");
            string dstCloudDriveWorkspaces = Path.Combine(unifiedConfigFolder, "clouddrive.workspaces");
            TryCopyConfigFile(srcCloudDriveWorkspaces, dstCloudDriveWorkspaces);

            // Copy each clouddrive workspace file. One per workspace.
            string srcWkspaces = Path.Combine(legacyCloudDriveConfigFolder, "wkspaces");
            if (!Directory.Exists(srcWkspaces))
                return;
            
            string dstWkspaces = Path.Combine(unifiedConfigFolder, "wkspaces");
            // A fresh CancellationToken can never be cancelled, so the copy always runs to the
            // end.
            CopyDirectoryRecurse.Copy(srcWkspaces, dstWkspaces, new CancellationToken());
        }

        internal static void MigrateCommonConfig(
            string legacyCloudDriveConfigFolder,
            string unifiedConfigFolder)
        {
            // Each merge copies the file when the destination is missing and otherwise combines it
            // into the existing destination.
            MigrateClientConfig(legacyCloudDriveConfigFolder, unifiedConfigFolder);
            MigrateTokensConfig(legacyCloudDriveConfigFolder, unifiedConfigFolder);
            MigrateProfilesConfig(legacyCloudDriveConfigFolder, unifiedConfigFolder);

            string srcEvents = Path.Combine(legacyCloudDriveConfigFolder, "events");
            if (Directory.Exists(srcEvents))
            {
                string dstEvents = Path.Combine(unifiedConfigFolder, "events");
                CopyDirectoryRecurse.Copy(srcEvents, dstEvents, new CancellationToken());
            }

            string srcLogs = Path.Combine(legacyCloudDriveConfigFolder, "logs");
            if (Directory.Exists(srcLogs))
            {
                string dstLogs = Path.Combine(unifiedConfigFolder, "logs");
                CopyDirectoryRecurse.Copy(srcLogs, dstLogs, new CancellationToken());
            }
        }

        internal static void MigrateClientConfig(
            string legacyCloudDriveConfigFolder,
            string unifiedConfigFolder)
        {
            string srcClientConfig = Path.Combine(legacyCloudDriveConfigFolder, "client.conf");
            if (!File.Exists(srcClientConfig))
                return;

            string dstClientConfig = Path.Combine(unifiedConfigFolder, "client.conf");
            if (!File.Exists(dstClientConfig))
            {
                // With no destination yet, the whole legacy file, username included, is taken as
                // is.
                File.Copy(srcClientConfig, dstClientConfig);
                return;
            }

            // IMPORTANT: we only replace a few properties as these are the only ones the 
            // cloud drive client config uses, and they may have been updated by the cloud 
            // drive service.
            //   WARNING: we DON'T MIGRATE the username. There's locked code that depends
            // of having the right lock based on the username. We can't change the 
            // username without causing a corruption to the client.conf file and the 
            // local cache!
            ClientConfigData newConfig = ClientConfig.Get().GetClientConfigData();
            // Only security, working mode and workspace server are taken from the legacy file;
            // everything else, the username included, keeps the current values.
            ClientConfigData oldConfig = ClientConfigData.Load(srcClientConfig);
            newConfig.SecurityConfig = oldConfig.SecurityConfig;
            newConfig.WorkingMode = oldConfig.WorkingMode;
            newConfig.WorkspaceServer = oldConfig.WorkspaceServer;
            ClientConfig.Get().Save(newConfig);
        }

        internal static void MigrateTokensConfig(
            string legacyCloudDriveConfigFolder,
            string unifiedConfigFolder)
        {
            string srcTokensConfig = Path.Combine(legacyCloudDriveConfigFolder, "tokens.conf");
            if (!File.Exists(srcTokensConfig))
                return;

            string dstTokensConfig = Path.Combine(unifiedConfigFolder, "tokens.conf");
            if (!File.Exists(dstTokensConfig))
            {
                File.Copy(srcTokensConfig, dstTokensConfig);
                return;
            }

            // The destination is also the output, so the merged tokens overwrite the existing
            // tokens.conf.
            AuthTokenCache.CombineTokenFiles(
                srcTokensConfig, dstTokensConfig, dstTokensConfig);
        }

        internal static void MigrateProfilesConfig(
            string legacyCloudDriveConfigFolder,
            string unifiedConfigFolder)
        {
            string srcProfilesConfig = Path.Combine(
                legacyCloudDriveConfigFolder, "profiles.conf");

            if (!File.Exists(srcProfilesConfig))
                return;

            string dstProfilesConfig = Path.Combine(unifiedConfigFolder, "profiles.conf");
            if (!File.Exists(dstProfilesConfig))
            {
                File.Copy(srcProfilesConfig, dstProfilesConfig);
                return;
            }

            // Adds the legacy profiles to the existing destination file instead of replacing it.
            ProfileManager.AddSourceProfilesToDestination(
                srcProfilesConfig, dstProfilesConfig);
        }

        /// <summary>
        /// Does nothing when the source is missing or the destination already exists.
        /// </summary>
        static void TryCopyConfigFile(string srcConfigFile, string dstConfigFile)
        {
            if (!File.Exists(srcConfigFile))
                return;

            // Don't copy over existing config files so we don't override newer versions
            // with the old ones 
            if (File.Exists(dstConfigFile))
                return;

            File.Copy(srcConfigFile, dstConfigFile);
        }
    }
}
