/*
 * Ignore filter bound to one workspace. The two factories pick the pattern file name and
 * initialize either from a workspace or from a repository spec plus workspace path. Both then add
 * a rule for the workspace configuration directory, so that directory is always ignored. IsIgnored
 * and HasRelevantExceptionsUnderPath work on that single filter.
 */
using Codice.Client.BaseCommands.Config;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class WkIgnoredFilesFilter : SingleWorkspacePathMatcher, IIgnoredFilter
    {
        WkIgnoredFilesFilter(
            IGlobalConfig globalConfig,
            string ignoreConfFileName,
            bool bAllowDownloadGlobalConfigFromServer)
            : base(globalConfig,
            ignoreConfFileName, bAllowDownloadGlobalConfigFromServer)
        {
        }

        bool IIgnoredFilter.HasRelevantExceptionsUnderPath(string path)
        {
            // Converts the path to a server path relative to mWkPath, using an empty root when
            // mWkPath is null.
            return mWkFilter.ContainsExceptionsUnder(GetServerPath(
                path, mWkPath != null ? mWkPath : string.Empty));
        }

        public static WkIgnoredFilesFilter CreateForWorkspace(
            IGlobalConfig globalConfig, WorkspaceInfo wkInfo, bool bAllowDownloadGlobalConfigFromServer)
        {
            CmAssert.AssertIsNotNull(wkInfo);

            // Cloud drive workspaces read driveignore.conf; others ignore.conf.
            WkIgnoredFilesFilter result = new WkIgnoredFilesFilter(
                globalConfig,
                wkInfo.IsCloudDrive ? "driveignore.conf" : "ignore.conf",
                bAllowDownloadGlobalConfigFromServer);

            result.Initialize(wkInfo);

            // The leading '/' ties the rule to the workspace root, unlike the "**\" pattern
            // IgnoredFilesFilter adds for any depth.
            result.mWkFilter.AddRule("/" + ClientConfig.Get().GetWkConfigDir());

            return result;
        }

        public static WkIgnoredFilesFilter CreateForWorkspaceFromRepSpec(
            IGlobalConfig globalConfig, RepositorySpec repSpec,
            string wkPath, string wkFilterFilePath, bool bAllowDownloadGlobalConfigFromServer)
        {
            CmAssert.AssertIsNotNull(wkPath);

            // Always ignore.conf, as there is no WorkspaceInfo here to tell a cloud drive apart.
            WkIgnoredFilesFilter result = new WkIgnoredFilesFilter(
                globalConfig,
                "ignore.conf",
                bAllowDownloadGlobalConfigFromServer);

            result.InitializeFromRepSpec(repSpec, wkPath, wkFilterFilePath);

            result.mWkFilter.AddRule("/" + ClientConfig.Get().GetWkConfigDir());

            return result;
        }

        public virtual bool IsIgnored(string fullPath)
        {
            return Match(fullPath);
        }
    }
}
