/*
 * Builds empty Filter objects that use the platform's path comparison, and resolves where a named
 * configuration file lives: in a workspace or in the install configuration location.
 */
using System.IO;

using Codice.Utils;
using Codice.Client.Common;
using Codice.CM.Common.Matcher;

namespace Codice.Client.BaseCommands
{
    public static class WorkspaceFilter
    {
        public static Filter GetNewFilter()
        {
            return new Filter(
                PathHelper.GetPathComparer(),
                PathHelper.GetPathComparison(),
                PlatformIdentifier.IsWindows());
        }

        internal static string GetWorkspaceConfigurationFile(
            string wkPath, string fileName)
        {
            // With no workspace path there is no workspace-level file, and the null tells callers
            // to skip that source.
            if (string.IsNullOrEmpty(wkPath))
                return null;

            return Path.Combine(wkPath, fileName);
        }

        internal static string GetInstallConfigurationFile(string fileName)
        {
            return ConfigFileLocation.GetConfigFilePath(fileName);
        }
    }
}
