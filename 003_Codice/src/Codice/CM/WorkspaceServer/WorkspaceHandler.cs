/*
 * Exposes workspace creation, lookup, rename, relocation and deletion through one process-wide
 * instance that shares a single WorkspaceCache over the workspaces config file. Most operations
 * delegate to WorkspaceOperations or to the cache with findOnlyInCache false, so lookups may also
 * search the disk; GetWorkspaceList reads the file directly instead. A dynamic workspace counts as
 * mounted once its workspace file exists, and two helpers poll for that state until a timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Codice.Client.Commands;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Client.Common;
using Codice.Client.Common.FsNodeReaders;
using Codice.Utils;

namespace Codice.CM.WorkspaceServer
{
    public class WorkspaceHandler : IWorkspaceHandler
    {
        /// <summary>
        /// Loads the list from the given file, resolving each workspace's config path with
        /// WorkspaceConfigFile.GetInsideWkConfigPath and using Standard as the default type.
        /// </summary>
        class GetWorkspaces : WorkspaceCache.IGetWorkspaces
        {
            public List<WorkspaceInfo> Get(string filePath)
            {
                return WorkspaceDataStore.Get().GetWorkspaces(
                    filePath,
                    WorkspaceConfigFile.GetInsideWkConfigPath,
                    WorkspaceInfo.WorkspaceType.Standard);
            }
        }

        /// <summary>
        /// Created on the first Get call and reused afterwards, together with its cache.
        /// </summary>
        static WorkspaceHandler mInstance;

        string mWorkspacesFilePath;
        WorkspaceCache mWorkspacesCache;

        WorkspaceHandler(string workspacesFilePath, WorkspaceCache workspacesCache)
        {
            mWorkspacesFilePath = workspacesFilePath;
            mWorkspacesCache = workspacesCache;
        }

        public static WorkspaceHandler Get()
        {
            if (mInstance == null)
            {
                // The cache is built, and so loaded, from the file located for
                // "plastic.workspaces" at the time of the first call.
                string wkFilePath = ConfigFileLocation.GetConfigFilePath(
                    "plastic.workspaces");

                mInstance = new WorkspaceHandler(
                    wkFilePath,
                    WorkspaceCache.Build(
                        wkFilePath, new GetWorkspaces(), WorkspaceInfo.WorkspaceType.Standard));
            }
            return mInstance;
        }

        /// <summary>
        /// When a workspace already exists on disk at that path, nothing is created and null is
        /// returned. Otherwise the checked wkInfo is listed and its initial tree spec is recorded.
        /// </summary>
        public WorkspaceInfo CreateDynamicWorkspace(WorkspaceInfo wkInfo, string initialTreeSpec)
        {
            bool bExisting;
            bool bCanSetSelector;

            wkInfo = WorkspaceOperations.
                CheckNewWorkspaceCorrectness(
                    wkInfo, mWorkspacesCache,
                    false, out bExisting, out bCanSetSelector);

            if (bExisting)
                return null;

            mWorkspacesCache.CreateDynamicWorkspace(wkInfo, initialTreeSpec);
            return wkInfo;
        }

        public WorkspaceInfo CreateWorkspace(
            WorkspaceInfo wkInfo, bool shouldSetDefaultSelector, out bool wasExistingWorkspace)
        {
            return WorkspaceOperations.CreateWorkspace(
                wkInfo, shouldSetDefaultSelector,
                mWorkspacesCache, false,
                out wasExistingWorkspace);
        }

        /// <summary>
        /// Mounting is judged only by whether the workspace file for wkInfo exists.
        /// </summary>
        public bool IsDynamicWorkspaceMounted(WorkspaceInfo wkInfo)
        {
            return WorkspaceDataStore.Get().ExistWorkspaceFile(wkInfo);
        }

        /// <summary>
        /// Polls every 100 ms and checks before sleeping, so an already mounted workspace returns
        /// at once. The timeout is tested only after a failed check; with a maxWaitTime of 5
        /// seconds, the exception carries the workspace name and 5.
        /// </summary>
        public void WaitUntilDynamicWorkspaceIsMounted(WorkspaceInfo wkInfo, TimeSpan maxWaitTime)
        {
            DateTime starTime = DateTime.Now;

            while (!IsDynamicWorkspaceMounted(wkInfo))
            {
                if (DateTime.Now - starTime > maxWaitTime)
                    throw new CmClientException(
                        "WK_DYNAMIC_SINGLE_NOT_MOUNTED_YET",
                        wkInfo.Name, (int)maxWaitTime.TotalSeconds);

                Thread.Sleep(100);
            }
        }

        public void WaitUntilAllDynamicWorkspacesAreMounted(
            List<WorkspaceInfo> wks, TimeSpan maxWaitTime)
        {
            // The list is copied so the caller's list stays unchanged while mounted entries are
            // removed.
            List<WorkspaceInfo> wksToCheck = new List<WorkspaceInfo>(wks);

            DateTime starTime = DateTime.Now;
            do
            {
                // Walking backwards keeps the remaining indices valid while RemoveAt shrinks the
                // list.
                for (int i = wksToCheck.Count - 1; i >= 0; i--)
                {
                    if (IsDynamicWorkspaceMounted(wksToCheck[i]))
                        wksToCheck.RemoveAt(i);
                }

                if (wksToCheck.Count == 0)
                    return;

                Thread.Sleep(100);
            } while (DateTime.Now - starTime <= maxWaitTime);

            throw new CmClientException(
                "WK_DYNAMIC_MULTIPLE_NOT_MOUNTED_YET",
                (int)maxWaitTime.TotalSeconds,
                string.Join(", ", wksToCheck.Select(wk => wk.Name).ToArray()));
        }

        public void DeleteWorkspace(WorkspaceInfo wkInfo, bool bKeepMetadata)
        {
            WorkspaceOperations.DeleteWorkspace(wkInfo, bKeepMetadata, mWorkspacesCache);
        }

        public void RenameWorkspace(WorkspaceInfo wkInfo, string newName)
        {
            WorkspaceOperations.RenameWorkspace(wkInfo, newName, mWorkspacesCache);
        }

        /// <summary>
        /// Bypasses the cache and reads the file on every call. An empty or null list yields null
        /// rather than an empty array.
        /// </summary>
        public WorkspaceInfo[] GetWorkspaceList()
        {
            List<WorkspaceInfo> wkList = WorkspaceDataStore.Get().GetWorkspaces(
                mWorkspacesFilePath,
                WorkspaceConfigFile.GetInsideWkConfigPath,
                WorkspaceInfo.WorkspaceType.Standard);

            if (wkList == null || wkList.Count == 0)
                return null;

            return wkList.ToArray();
        }

        /// <summary>
        /// A cache hit is returned directly. Otherwise ResolveWorkspaceForPath checks the cache
        /// again, then the disk, and registers a disk hit.
        /// </summary>
        public WorkspaceInfo AddExistingWorkspace(string path)
        {
            CmAssert.CheckForEmptyStringParam(path);

            WorkspaceInfo wkFromPath = mWorkspacesCache.FindWorkspaceForPathOnCache(path);
            if (wkFromPath != null)
            {
                return wkFromPath;
            }

            return mWorkspacesCache.ResolveWorkspaceForPath(path);
        }

        public WorkspaceInfo GetWorkspaceInfo(string workspacename)
        {
            return mWorkspacesCache.FindWorkspaceByName(workspacename);
        }

        public WorkspaceInfo GetWorkspaceInfo(Guid wkId)
        {
            return mWorkspacesCache.FindWorkspaceById(wkId);
        }

        public WorkspaceInfo GetWorkspaceFromPath(string path)
        {
            CmAssert.CheckForEmptyStringParam(path);

            return mWorkspacesCache.ResolveWorkspaceForPath(path);
        }

        public WorkspaceInfo GetWorkspaceFromPath(string path, bool bFetchOnDisk)
        {
            CmAssert.CheckForEmptyStringParam(path);

            // With bFetchOnDisk false, only the cached list is searched and nothing new is
            // registered.
            return bFetchOnDisk ?
                mWorkspacesCache.ResolveWorkspaceForPath(path) :
                mWorkspacesCache.FindWorkspaceForPathOnCache(path);
        }

        public WorkspaceInfo ChangeWorkspaceLocation(WorkspaceInfo wkInfo, string newPath)
        {
            return WorkspaceOperations.ChangeWorkspaceLocation(
                wkInfo, newPath, mWorkspacesCache, false);
        }
    }
}
