using System.IO;

using Codice.Utils;

namespace VcsTray.CloudDrive
{
    /// <summary>
    /// Whether the cloud drive starts with the tray, as the cloud-drive configuration file says.
    /// </summary>
    internal static class CloudDriveAutoStart
    {
        internal static bool IsEnabled()
        {
            string path = ConfigFileLocation.GetConfigFilePath(
                UnityCloudDriveConfig.CLOUD_DRIVE_CONFIG_FILE_NAME);

            if (!File.Exists(path))
                return false;

            return ParseUnityCloudDriveConfig.FromFile(path).AutoStart;
        }

        internal static void SetEnabled(
            UnityCloudDriveConfig config, string configFilePath, bool value)
        {
            config.AutoStart = value;
            ParseUnityCloudDriveConfig.ToFile(config, configFilePath);
        }
    }
}
