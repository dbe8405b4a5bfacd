/*
 * Answers whether a full path is cloaked by matching it against the patterns of "cloaked.conf",
 * which the base matcher classes load. CloakedFilesFilter uses the multiple-workspace matcher, and
 * WkCloakedFilesFilter uses the single-workspace one. Both implement ICloakedFilter by forwarding
 * to Match.
 */
using Codice.CM.Common;
using Codice.Client.BaseCommands.Config;

namespace Codice.Client.BaseCommands
{
    public class CloakedFilesFilter : MultipleWorkspacesPathMatcher, ICloakedFilter
    {
        public CloakedFilesFilter(IGlobalConfig globalConfig, bool bAllowDownloadGlobalConfigFromServer) :
            base(globalConfig, "cloaked.conf", bAllowDownloadGlobalConfigFromServer)
        {
        }

        public virtual bool IsCloaked(string fullPath)
        {
            return Match(fullPath);
        }
    }

    public class WkCloakedFilesFilter : SingleWorkspacePathMatcher, ICloakedFilter
    {
        /// <summary>
        /// Private, so every instance is created by CreateForWorkspace and is initialized before
        /// the caller gets it.
        /// </summary>
        WkCloakedFilesFilter(
            IGlobalConfig globalConfig,
            bool bAllowDownloadGlobalConfigFromServer) :
            base(globalConfig, "cloaked.conf", bAllowDownloadGlobalConfigFromServer)
        {
        }

        public static WkCloakedFilesFilter CreateForWorkspace(
            IGlobalConfig globalConfig,
            WorkspaceInfo wkInfo,
            bool bAllowDownloadGlobalConfigFromServer)
        {
            CmAssert.AssertIsNotNull(wkInfo);

            WkCloakedFilesFilter result = new WkCloakedFilesFilter(
                globalConfig, bAllowDownloadGlobalConfigFromServer);
            // Initialize binds the filter to this workspace before the filter is returned.
            result.Initialize(wkInfo);
            return result;
        }

        public virtual bool IsCloaked(string fullPath)
        {
            return Match(fullPath);
        }
    }
}
