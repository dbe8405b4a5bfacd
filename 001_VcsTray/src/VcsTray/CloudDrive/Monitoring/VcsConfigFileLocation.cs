/*
 * Finds a config file by name. A copy in the application directory wins, then one in the directory
 * given by PlasticHomeEnvironmentVariable; otherwise the path in the user config folder is
 * returned, whether or not the file exists there.
 */
using System.IO;

using Codice.Utils;

namespace VcsTray.CloudDrive.Monitoring
{
    internal static class VcsConfigFileLocation
    {
        internal static string Get(string configfileName)
        {
            string appPath = Path.Combine(ApplicationLocation.GetAppPath(), configfileName);

            //app dir has top priority
            if (File.Exists(appPath))
                return appPath;

            //then, PLASTICSCMDIR env variable if exists
            string plasticHomePath = PlasticHomeEnvironmentVariable.GetValue();

            if (!string.IsNullOrEmpty(plasticHomePath))
            {
                appPath = Path.Combine(plasticHomePath, configfileName);

                if (File.Exists(appPath))
                    return appPath;
            }

            return Path.Combine(UserConfigFolder.GetPlasticFolder(), configfileName);
        }
    }
}
