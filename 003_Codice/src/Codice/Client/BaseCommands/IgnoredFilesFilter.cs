/*
 * Answers ignore questions for paths across many workspaces, loading each workspace's ignore.conf
 * rules on demand. A global pattern ignores the workspace configuration directory at any depth.
 * Workspace lookup can be switched from the workspace handler to a local list filled through
 * AddWk.
 */
using System.Collections.Generic;
using Codice.Client.BaseCommands.Config;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class IgnoredFilesFilter : MultipleWorkspacesPathMatcher, IIgnoredFilter
    {
        public IgnoredFilesFilter(
            IGlobalConfig globalConfig, bool bAllowDownloadGlobalConfigFromServer)
            : base(globalConfig, "ignore.conf", bAllowDownloadGlobalConfigFromServer)
        {
            AddGlobalPattern(@"**\" + ClientConfig.Get().GetWkConfigDir());
        }

        bool IIgnoredFilter.HasRelevantExceptionsUnderPath(string path)
        {
            // A path in no workspace has no exceptions; otherwise the path is converted to a
            // server path relative to its workspace root before asking the filter.
            Codice.CM.Common.Matcher.Filter patterns = GetPatternsForPath(path);

            if (patterns == null)
                return false;

            WorkspaceInfo wkInfo = GetWorkspaceInfo(path);

            return patterns.ContainsExceptionsUnder(GetServerPath(path,
                wkInfo != null ? wkInfo.ClientPath : string.Empty));
        }

        public virtual bool IsIgnored(string fullPath)
        {
            return Match(fullPath);
        }

        public bool UseCachedWorkspaces
        {
            get
            {
                return mbUseCachedWorkspaces;
            }
            set
            {
                mbUseCachedWorkspaces = value;
            }
        }

        public void AddWk(WorkspaceInfo wkInfo)
        {
            // Dictionary.Add throws for a ClientPath already added.
            mCachedWkPaths.Add(wkInfo.ClientPath, wkInfo);
        }

        protected override WorkspaceInfo GetWorkspaceInfo(string path)
        {
            if (!mbUseCachedWorkspaces)
                return base.GetWorkspaceInfo(path);

            // Returns the first cached workspace that equals or contains the path, in dictionary
            // enumeration order, so with nested workspaces it may be the outer one. No match gives
            // null, and Match then returns false.
            foreach (string key in mCachedWkPaths.Keys)
            {
                if (key.Equals(path))
                    return mCachedWkPaths[key];

                if (PathHelper.IsParentOf(key, path))
                    return mCachedWkPaths[key];
            }

            return null;
        }

        bool mbUseCachedWorkspaces = false;
        Dictionary<string, WorkspaceInfo> mCachedWkPaths = new Dictionary<string, WorkspaceInfo>();
    }
}
