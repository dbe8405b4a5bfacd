/*
 * Rewrites a UNC path onto the mapped drive letter that points at the same share, using WMI's
 * Win32_MappedLogicalDisk list. Paths that are not network share paths, or that no mapping covers,
 * come back unchanged.
 */
using System;
using System.Management;

using Codice.Client.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public static class ConvertNetworkPathToLocalPath
    {
        public static string ConvertIfNeeded(string path)
        {
            if (!PlasticNetworkShare.IsNetworkSharePath(path))
                return path;

            return Convert(path);
        }

        static string Convert(string uncPath)
        {
            try
            {
                var searcher = new ManagementObjectSearcher(
                    @"root\CIMV2", "SELECT * FROM Win32_MappedLogicalDisk");

                foreach (ManagementObject share in searcher.Get())
                {
                    string remotePath = share["ProviderName"] as string;
                    if (!PathHelper.IsContainedOn(uncPath, remotePath))
                        continue;

                    string sharePath = uncPath.Substring(remotePath.Length);
                    string drivePath = share["DeviceID"] as string;
                    return drivePath + sharePath;
                }

                return uncPath;
            }
            catch (Exception ex)
            {
                // Any WMI failure is only logged at info level, and the original path is returned,
                // so callers still get a path string.
                mLog.InfoFormat(
                    "There was an error calculating the local path from the " +
                    "UNC path. Error: {0}",
                    ex.Message
                );
                return uncPath;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("ConvertNetworkPathToLocalPath");
    }
}
