/*
 * Finds the workspace of a path, caching results by workspace root path. The path is first
 * normalized by the path resolver, then matched against the cached roots. Only on a miss is the
 * workspace handler asked, and its answer is stored under its ClientPath.
 */
using Codice.Client.Commands;
using System.Collections.Generic;
using CmWorkspaceInfo = Codice.CM.Common.WorkspaceInfo;

namespace Codice.Client.Common
{
    public class WorkspaceResolver : IWorkspaceResolver
    {
        public WorkspaceResolver()
        {
            mPathResolver = new PathResolver();
            mWorkspaceHandler = CmConnection.Get().GetWorkspaceHandler();
        }

        public WorkspaceResolver(IPathResolver pathResolver)
        {
            mPathResolver = pathResolver;
            mWorkspaceHandler = CmConnection.Get().GetWorkspaceHandler();
        }

        public CmWorkspaceInfo GetWorkspaceFromPath(string path)
        {
            path = mPathResolver.GetPath(path);
            foreach (var cacheKey in mCache.Keys)
            {
                if (PathHelper.IsContainedOn(path, cacheKey))
                {
                    if (mCache.TryGetValue(cacheKey, out CmWorkspaceInfo wkInfo))
                        return wkInfo;
                }
            }

            CmWorkspaceInfo wkInformation = mWorkspaceHandler.GetWorkspaceFromPath(path);

            // Paths outside any workspace are not cached, so each such lookup reaches the handler
            // again.
            if (wkInformation == null)
                return null;

            mCache[wkInformation.ClientPath] = wkInformation;

            return wkInformation;
        }

        Dictionary<string, CmWorkspaceInfo> mCache = new Dictionary<string, CmWorkspaceInfo>();
        IPathResolver mPathResolver;
        IWorkspaceHandler mWorkspaceHandler;
    }
}
