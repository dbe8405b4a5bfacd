/*
 * Base for filters whose patterns depend on which workspace a path lies in. Each query resolves
 * the path's workspace through the connection's workspace handler, then reuses or builds that
 * workspace's Filter, cached by ClientPath under a lock. Match then hands the path and workspace
 * root to the base matcher. Subclasses can replace the workspace lookup, and a static test
 * workspace, when set, overrides it for every instance.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.Config;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Matcher;

namespace Codice.Client.BaseCommands
{
    public abstract class MultipleWorkspacesPathMatcher : WorkspacePathMatcher
    {
        protected MultipleWorkspacesPathMatcher(
            IGlobalConfig globalConfig, string fileName, bool bAllowDownloadGlobalConfigFromServer)
            : base(globalConfig, fileName, bAllowDownloadGlobalConfigFromServer)
        {
            mWkHandler = CmConnection.Get().GetWorkspaceHandler();
            mWorkspaceFilters = new Dictionary<string, Filter>();
        }

        protected bool Match(string fullPath)
        {
            WorkspaceInfo wkInfo = GetWorkspaceInfo(fullPath);

            // Paths outside any workspace never match.
            if (wkInfo == null)
                return false;

            return Match(fullPath, wkInfo.ClientPath);
        }

        protected virtual WorkspaceInfo GetWorkspaceInfo(string path)
        {
            if (mUnitTestingWksInfo != null)
            {
                return mUnitTestingWksInfo;
            }

            try
            {
                // The path is made absolute first, so relative paths resolve against the current
                // directory; NotSupportedException is rethrown as CmClientException with the
                // original as inner exception.
                return mWkHandler.GetWorkspaceFromPath(
                    System.IO.Path.GetFullPath(path));
            }
            catch (System.NotSupportedException e)
            {
                string message = "The path '{0}' cannot be updated due to: {1}";
                throw new CmClientException(string.Format(message, path, e.Message), e);
            }
        }

        protected void AddGlobalPattern(string pattern)
        {
            // Rules go into the main filter of the base class rather than a per-workspace one.
            GetMainFilter().AddRule(pattern);
        }

        protected override Filter GetPatternsForPath(string path)
        {
            WorkspaceInfo wkInfo = GetWorkspaceInfo(path);

            if (wkInfo == null)
                return null;

            // The lock makes lookup and insertion one step, so two threads asking for the same
            // workspace build its Filter only once; entries are never removed here, so each
            // workspace's Filter is built once per instance.
            lock (mWorkspaceFilters)
            {
                Filter filter;
                if (mWorkspaceFilters.TryGetValue(wkInfo.ClientPath, out filter))
                    return filter;

                filter = GetWorkspaceFilter(wkInfo);
                mWorkspaceFilters.Add(wkInfo.ClientPath, filter);

                return filter;
            }
        }

        /// <summary>
        /// Static and public: when non-null it is returned for every path, in every instance.
        /// </summary>
        public static WorkspaceInfo mUnitTestingWksInfo;
        Dictionary<string, Filter> mWorkspaceFilters;
        IWorkspaceHandler mWkHandler;
    }
}
