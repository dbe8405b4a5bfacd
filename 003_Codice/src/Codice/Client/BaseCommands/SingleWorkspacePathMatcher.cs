/*
 * Base for matchers that apply one filter to a whole workspace. A subclass must call Initialize or
 * InitializeFromRepSpec before matching. These store the workspace root and a merged filter, and
 * GetPatternsForPath then returns that same filter for every path.
 */
using Codice.CM.Common;
using Codice.CM.Common.Matcher;
using Codice.Client.BaseCommands.Config;

namespace Codice.Client.BaseCommands
{
    public abstract class SingleWorkspacePathMatcher : WorkspacePathMatcher
    {
        protected SingleWorkspacePathMatcher(
            IGlobalConfig globalConfig, string fileName,
            bool bAllowDownloadGlobalConfigFromServer):
            base(globalConfig, fileName, bAllowDownloadGlobalConfigFromServer)
        {
        }

        /// <summary>
        /// Uses the stored workspace root to turn the path into its server form; before
        /// initialization the root is null, and the base treats it as empty.
        /// </summary>
        protected bool Match(string fullPath)
        {
            return Match(fullPath, mWkPath);
        }

        public bool AreRulesDefined()
        {
            // Returns false before initialization, and also when every rule source was empty.
            return mWkFilter != null && !mWkFilter.IsEmpty;
        }

        protected void Initialize(WorkspaceInfo wkInfo)
        {
            mWkPath = wkInfo.ClientPath;

            mWkFilter = GetWorkspaceFilter(wkInfo);
        }

        protected void InitializeFromRepSpec(
            RepositorySpec repSpec, string wkPath, string wkFilterFilePath)
        {
            mWkPath = wkPath;

            mWkFilter = GetWorkspaceFilterFromRepSpec(repSpec, wkFilterFilePath);
        }

        protected override Filter GetPatternsForPath(string path)
        {
            return mWkFilter;
        }

        protected Filter mWkFilter;
        protected string mWkPath;
    }
}
