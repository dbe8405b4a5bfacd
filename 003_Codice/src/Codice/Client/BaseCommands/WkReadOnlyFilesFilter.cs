/*
 * Decides which workspace files should be made read-only, from rules in files named readonly.conf.
 * Instances come only from CreateForWorkspace, which initializes the filter from the workspace
 * before returning it, and SetAsReadOnly is true when a path matches a rule.
 */
using Codice.Client.BaseCommands.Config;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class WkReadOnlyFilesFilter : SingleWorkspacePathMatcher
    {
        /// <summary>
        /// The writable filter also reads this name, to keep the readonly rule file itself
        /// writable.
        /// </summary>
        public static string PATTERN_FILE_NAME = "readonly.conf";

        public static WkReadOnlyFilesFilter CreateForWorkspace(
            IGlobalConfig globalConfig, WorkspaceInfo wkInfo,
            bool bAllowDownloadGlobalConfigFromServer)
        {
            WkReadOnlyFilesFilter result =
                new WkReadOnlyFilesFilter(globalConfig, bAllowDownloadGlobalConfigFromServer);

            result.Initialize(wkInfo);

            return result;
        }

        public bool SetAsReadOnly(string fullPath)
        {
            return Match(fullPath);
        }

        WkReadOnlyFilesFilter(IGlobalConfig globalConfig, bool bAllowDownloadGlobalConfigFromServer) :
            base(globalConfig, PATTERN_FILE_NAME, bAllowDownloadGlobalConfigFromServer)
        {
        }
    }
}
