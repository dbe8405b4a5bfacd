/*
 * Reads and writes the autostart entry of plasticfs.conf. IsEnabled reports false when the file is
 * missing and otherwise loads the full configuration with no command-line arguments.
 */
using System.IO;

using Codice.Utils;

namespace VcsTray.Vfs
{
    internal static class PlasticFsAutoStart
    {
        const string AUTO_START = "autostart";

        internal static bool IsEnabled()
        {
            string path = ConfigFileLocation.GetConfigFilePath(PlasticFsConfiguration.PLASTICFS_CONF_FILE);

            if (!File.Exists(path))
            {
                return false;
            }

            PlasticFsConfiguration config = PlasticFsConfiguration.Load(new string[] { }, path);

            return config.AutoStart;
        }

        internal static void SetEnabled(bool value)
        {
            string path = ConfigFileLocation.GetConfigFilePath(PlasticFsConfiguration.PLASTICFS_CONF_FILE);

            // Convert.ToString writes True or False, which bool.Parse reads back on load.
            ConfigurationManager.SetEntry(path, AUTO_START, System.Convert.ToString(value));
            ConfigurationManager.Save(path);
        }
    }
}
