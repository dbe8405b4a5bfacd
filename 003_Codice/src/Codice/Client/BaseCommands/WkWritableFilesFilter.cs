/*
 * Decides which workspace files stay writable, from writable.conf rules. When it is created, it
 * adds rules for the workspace's own configuration files at the root, so those files always match
 * and stay writable.
 */
using Codice.Client.BaseCommands.Config;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class WkWritableFilesFilter : SingleWorkspacePathMatcher
    {
        public static string PATTERN_FILE_NAME = "writable.conf";

        public static WkWritableFilesFilter CreateForWorkspace(
            IGlobalConfig globalConfig, WorkspaceInfo wkInfo,
            bool bAllowDownloadGlobalConfigFromServer)
        {
            WkWritableFilesFilter result =
                new WkWritableFilesFilter(globalConfig, bAllowDownloadGlobalConfigFromServer);

            result.Initialize(wkInfo);

            // This runs after Initialize, so the merged filter already exists and is never null.
            // Cloud drive workspaces use driveignore.conf in place of ignore.conf.
            result.mWkFilter.AddRule(GetRootFile(wkInfo.IsCloudDrive ?
                "driveignore.conf" :
                "ignore.conf"));
            result.mWkFilter.AddRule(GetRootFile("cloaked.conf"));
            result.mWkFilter.AddRule(GetRootFile(PATTERN_FILE_NAME));
            result.mWkFilter.AddRule(GetRootFile(WkReadOnlyFilesFilter.PATTERN_FILE_NAME));

            return result;
        }

        public bool KeepWritable(string fullPath)
        {
            return Match(fullPath);
        }

        WkWritableFilesFilter(IGlobalConfig globalConfig, bool bAllowDownloadGlobalConfigFromServer) :
            base(globalConfig, PATTERN_FILE_NAME, bAllowDownloadGlobalConfigFromServer)
        {
        }

        static string GetRootFile(string fileName)
        {
            // For example, cloaked.conf becomes /cloaked.conf, a root-relative path in the same
            // form that GetServerPath produces for files inside the workspace.
            return string.Format("/{0}", fileName);
        }
    }
}
