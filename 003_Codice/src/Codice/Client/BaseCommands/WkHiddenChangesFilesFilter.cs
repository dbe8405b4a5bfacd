/*
 * Hidden changes filter bound to one workspace, reading hidden_changes.conf. The constructor is
 * private, so every instance comes from CreateForWorkspace, which asserts a workspace was given
 * and calls Initialize before returning. IsHiddenChanged then matches paths against that
 * workspace's patterns.
 */
using Codice.Client.BaseCommands.Config;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class WkHiddenChangesFilesFilter : SingleWorkspacePathMatcher, IHiddenChangesFilter
    {
        private WkHiddenChangesFilesFilter(
           IGlobalConfig globalConfig, bool bAllowDownloadGlobalConfigFromServer)
            : base(globalConfig, HiddenChangesFilesFilter.PATTERNS_FILE_NAME,
                   bAllowDownloadGlobalConfigFromServer)
        {
        }

        public static WkHiddenChangesFilesFilter CreateForWorkspace(
            IGlobalConfig globalConfig, WorkspaceInfo wkInfo, bool bAllowDownloadGlobalConfigFromServer)
        {
            CmAssert.AssertIsNotNull(wkInfo);

            WkHiddenChangesFilesFilter result = new WkHiddenChangesFilesFilter(
                globalConfig, bAllowDownloadGlobalConfigFromServer);

            result.Initialize(wkInfo);
            return result;
        }

        public virtual bool IsHiddenChanged(string fullPath)
        {
            return Match(fullPath);
        }
    }
}
