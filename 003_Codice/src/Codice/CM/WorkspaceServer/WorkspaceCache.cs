/*
 * Keeps an in-memory list of workspaces loaded from a workspaces file and writes every change back
 * to that file. Each public operation first calls UpdateWorkspaces, which reloads the list through
 * IGetWorkspaces only when the file stamp differs from the one recorded at the last load, so edits
 * made to the file elsewhere are picked up. Lookups by path, name or id check the entry they find:
 * a non-dynamic entry whose workspace file is gone is dropped from the list and from
 * WorkspaceTreeCache, and null is returned. Mutations save the whole list through
 * WorkspaceDataStore, and some also save per-workspace info.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using Codice.Client.Common;
using Codice.CM.WorkspaceServer.Tree;

namespace Codice.CM.WorkspaceServer
{
    internal partial class WorkspaceCache
    {
        /// <summary>
        /// Supplies the workspace list read from a given workspaces file; the cache calls it on
        /// first load and whenever the file stamp changes.
        /// </summary>
        internal interface IGetWorkspaces
        {
            List<WorkspaceInfo> Get(string filePath);
        }

        private string mWorkspacesFilePath;
        private IGetWorkspaces mGetWorkspaces;

        private WorkspaceInfo.WorkspaceType mDefaultWorkspaceType;

        /// <summary>
        /// Null until the first UpdateWorkspaces call; Build performs that call, so methods that
        /// don't refresh first, such as RegisterWorkspace, still find a loaded list.
        /// </summary>
        private List<WorkspaceInfo> mCache = null;
        /// <summary>
        /// Stamp of the workspaces file taken at the last load; a different current stamp triggers
        /// a reload.
        /// </summary>
        private FileStamp mLastStamp = new FileStamp();

        WorkspaceCache(
            string workspacesFilePath,
            IGetWorkspaces getWorkspaces,
            WorkspaceInfo.WorkspaceType defaultWorkspaceType)
        {
            mWorkspacesFilePath = workspacesFilePath;
            mGetWorkspaces = getWorkspaces;
            mDefaultWorkspaceType = defaultWorkspaceType;
        }

        /// <summary>
        /// The constructor is private, so instances come from here, already loaded from the file.
        /// </summary>
        internal static WorkspaceCache Build(
            string workspacesFilePath,
            IGetWorkspaces getWorkspaces,
            WorkspaceInfo.WorkspaceType defaultWorkspaceType)
        {
            var cache = new WorkspaceCache(
                workspacesFilePath,
                getWorkspaces,
                defaultWorkspaceType);
            cache.UpdateWorkspaces(false);
            return cache;
        }

        internal void UpdateWorkspaceName(WorkspaceInfo wkInfo, string newName)
        {
            CmAssert.CheckForNullParams(wkInfo);
            UpdateWorkspace(wkInfo, newName, wkInfo.ClientPath);
        }

        internal void UpdateWorkspacePath(WorkspaceInfo wkInfo, string newPath)
        {
            CmAssert.CheckForNullParams(wkInfo);
            UpdateWorkspace(wkInfo, wkInfo.Name, newPath);
        }

        /// <summary>
        /// The entry is looked up by Id, so a changed name or path doesn't lose it. A non-dynamic
        /// workspace missing from the list is left untouched, both in memory and on disk.
        /// </summary>
        void UpdateWorkspace(WorkspaceInfo wkInfo, string newName, string newPath)
        {
            UpdateWorkspaces(false);

            // Dynamic workspaces have no per-workspace file saved at the end; their list entry,
            // when present, is updated along with the passed object.
            WorkspaceInfo inCacheWk = FindById(wkInfo.Id, mCache);
            if (inCacheWk == null && !wkInfo.IsDynamic)
                return;

            if (inCacheWk != null)
            {
                inCacheWk.Name = newName;
                inCacheWk.ClientPath = newPath;
            }

            wkInfo.Name = newName;
            wkInfo.ClientPath = newPath;

            // mLastStamp is not refreshed after this save, so if saving changes the file stamp,
            // the next UpdateWorkspaces reloads the list through IGetWorkspaces.
            WorkspaceDataStore.Get().SaveWorkspaces(mCache, mWorkspacesFilePath, mDefaultWorkspaceType);

            if (!wkInfo.IsDynamic)
                WorkspaceDataStore.Get().SaveWorkspaceInfo(wkInfo);
        }

        /// <summary>
        /// An empty Guid is rejected before any state changes. RegisterWorkspace does not list a
        /// temporary workspace, but its per-workspace info is still saved.
        /// </summary>
        internal void CreateWorkspace(WorkspaceInfo wkInfo)
        {
            if (wkInfo.Id == System.Guid.Empty)
                throw new System.ArgumentException("Workspace ID cannot be empty", "wkInfo");

            UpdateWorkspaces(false);
            RegisterWorkspace(wkInfo);
            WorkspaceDataStore.Get().SaveWorkspaceInfo(wkInfo);
        }

        /// <summary>
        /// Does not refresh or check for duplicates; callers either refresh first or rely on the
        /// list loaded by Build. Temporary workspaces are never listed and trigger no save here.
        /// </summary>
        internal void RegisterWorkspace(WorkspaceInfo wkInfo)
        {
            if (wkInfo.IsTemporary)
                return;

            mCache.Add(wkInfo);

            WorkspaceDataStore.Get().SaveWorkspaces(mCache, mWorkspacesFilePath, mDefaultWorkspaceType);
        }

        /// <summary>
        /// Unlike CreateWorkspace, this adds to the list without the temporary check and saves no
        /// per-workspace info. The initial tree spec is stored under the workspaces file path and
        /// the workspace id after the list is saved.
        /// </summary>
        internal void CreateDynamicWorkspace(WorkspaceInfo wkInfo, string initialTreeSpec)
        {
            if (wkInfo.Id == System.Guid.Empty)
                throw new System.ArgumentException("Workspace ID cannot be empty", "wkInfo");

            UpdateWorkspaces(false);

            mCache.Add(wkInfo);

            WorkspaceDataStore.Get().SaveWorkspaces(mCache, mWorkspacesFilePath, mDefaultWorkspaceType);

            AvailableWorkspacesDataStore.SetInitialTreeSpec(
                mWorkspacesFilePath, wkInfo.Id, initialTreeSpec);
        }

        /// <summary>
        /// Returns the first entry, in list order, whose ClientPath contains path, so a file inside
        /// a workspace resolves to that workspace. With no match, WorkspaceExists(null) is false
        /// and RemoveInvalidWorkspace(null) does nothing, so null is returned.
        /// </summary>
        internal WorkspaceInfo FindWorkspaceForPathOnCache(string path)
        {
            UpdateWorkspaces(false);

            WorkspaceInfo fromPathWk = null;

            foreach (WorkspaceInfo wkInfo in mCache)
            {
                if (PathHelper.IsContainedOn(path, wkInfo.ClientPath))
                {
                    fromPathWk = wkInfo;
                    break;
                }
            }

            if (WorkspaceExists(fromPathWk))
                return fromPathWk;

            // Reached when the matched workspace's file no longer exists; the stale entry is
            // dropped so later lookups don't hit it.
            RemoveInvalidWorkspace(fromPathWk);
            return null;
        }

        /// <summary>
        /// Falls back to the disk when the cache has no live match. A disk hit is added to the list
        /// through RegisterWorkspace, unless it is temporary, and then returned.
        /// </summary>
        internal WorkspaceInfo ResolveWorkspaceForPath(string path)
        {
            WorkspaceInfo wkFound = FindWorkspaceForPathOnCache(path);
            if (wkFound != null)
                return wkFound;

            WorkspaceInfo fromPathWkOnDisk =
                WorkspaceDataStore.Get().FindWorkspaceFromPath(path);

            if (fromPathWkOnDisk == null)
                return null;

            RegisterWorkspace(fromPathWkOnDisk);
            return fromPathWkOnDisk;
        }

        internal WorkspaceInfo FindWorkspaceByName(string name)
        {
            UpdateWorkspaces(false);

            WorkspaceInfo foundInCacheWorkspace = null;

            foreach (WorkspaceInfo wkInfo in mCache)
            {
                // string.Equals is case-sensitive here, so a name that differs only in letter case
                // is not found.
                if (wkInfo.Name.Equals(name))
                {
                    foundInCacheWorkspace = wkInfo;
                    break;
                }
            }

            if (foundInCacheWorkspace == null)
                return null;

            if (WorkspaceExists(foundInCacheWorkspace))
                return foundInCacheWorkspace;

            RemoveInvalidWorkspace(foundInCacheWorkspace);
            return null;
        }

        /// <summary>
        /// The containment test is the reverse of FindWorkspaceForPathOnCache: this finds a listed
        /// workspace lying within path as PathHelper.IsContainedOn judges it. It does no existence
        /// check.
        /// </summary>
        internal WorkspaceInfo FindWorkspaceInsidePath(string path)
        {
            UpdateWorkspaces(false);

            foreach (WorkspaceInfo wkInfo in mCache)
            {
                if (PathHelper.IsContainedOn(wkInfo.ClientPath, path))
                {
                    return wkInfo;
                }
            }
            return null;
        }

        internal bool RemoveWorkspaceForPath(string path)
        {
            UpdateWorkspaces(false);

            bool bFound = false;
            // Scanning from the end and stopping at the first match removes only the last entry
            // with this path. The list is saved only when something was removed.
            for (int i = mCache.Count - 1; i >= 0; i--)
            {
                if (PathHelper.IsSamePath(mCache[i].ClientPath, path))
                {
                    mCache.RemoveAt(i);
                    bFound = true;
                    break;
                }
            }

            if (!bFound)
                return false;

            WorkspaceDataStore.Get().SaveWorkspaces(
                mCache, mWorkspacesFilePath, mDefaultWorkspaceType);

            return true;
        }

        internal bool RemoveWorkspaceForId(System.Guid wkId)
        {
            UpdateWorkspaces(false);

            bool bFound = false;
            // Same scan as RemoveWorkspaceForPath, but matching on Id.
            for (int i = mCache.Count - 1; i >= 0; i--)
            {
                if (mCache[i].Id == wkId)
                {
                    mCache.RemoveAt(i);
                    bFound = true;
                    break;
                }
            }

            if (!bFound)
                return false;

            WorkspaceDataStore.Get().SaveWorkspaces(
                mCache, mWorkspacesFilePath, mDefaultWorkspaceType);

            return true;
        }

        internal WorkspaceInfo FindWorkspaceById(System.Guid wkId)
        {
            UpdateWorkspaces(false);

            WorkspaceInfo foundInCacheWorkspace = FindById(wkId, mCache);
            if (foundInCacheWorkspace == null)
                return null;

            if (WorkspaceExists(foundInCacheWorkspace))
                return foundInCacheWorkspace;

            RemoveInvalidWorkspace(foundInCacheWorkspace);
            return null;
        }

        bool WorkspaceExists(WorkspaceInfo wkInfo)
        {
            if (wkInfo == null)
                return false;

            // Dynamic workspaces count as existing without a disk check, so lookups never drop
            // them as invalid.
            if (wkInfo.IsDynamic)
                return true;

            return WorkspaceDataStore.Get().ExistWorkspaceFile(wkInfo);
        }

        void RemoveInvalidWorkspace(WorkspaceInfo wkInfo)
        {
            if (wkInfo == null)
                return;

            // Removal is by ClientPath, so it removes the last list entry at that path, which may
            // be a different object from wkInfo when two entries share a path.
            RemoveWorkspaceForPath(wkInfo.ClientPath);
            WorkspaceTreeCache.RemoveWorkspaceTree(wkInfo);
        }

        static WorkspaceInfo FindById(System.Guid wkId, List<WorkspaceInfo> workspaces)
        {
            foreach (WorkspaceInfo wkInfo in workspaces)
            {
                if (wkInfo.Id == wkId)
                    return wkInfo;
            }

            return null;
        }

        /// <summary>
        /// Every call in this class passes false, so the list is reloaded only on first use or when
        /// the file stamp no longer equals mLastStamp.
        /// </summary>
        void UpdateWorkspaces(bool bForced)
        {
            if (mCache == null || bForced)
            {
                mCache = mGetWorkspaces.Get(mWorkspacesFilePath);
                mLastStamp = WorkspaceDataStore.Get().GetWorkspacesStamp(mWorkspacesFilePath);
            }
            else
            {
                FileStamp workspacesStamp = WorkspaceDataStore.Get().
                    GetWorkspacesStamp(mWorkspacesFilePath);

                if (mLastStamp.Equals(workspacesStamp))
                    return;

                mCache = mGetWorkspaces.Get(mWorkspacesFilePath);
                mLastStamp = workspacesStamp;
            }
        }
    }
}
