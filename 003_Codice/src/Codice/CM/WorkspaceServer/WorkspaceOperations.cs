/*
 * Applies the workspace lifecycle rules on top of WorkspaceCache and WorkspaceDataStore. New
 * workspaces pass CheckNewWorkspaceCorrectness, which rejects name or path clashes and detects a
 * workspace already on disk at the same path, which is then reused instead of created. Creation
 * can then set a selector for the preferred repository and main branch on the default server, and
 * the registration is undone if that step fails. Delete, rename and relocation each clear related
 * caches, such as the fs node reader, the tree cache and CheckoutBranchSolver, around the change.
 */
using System;
using System.Collections;

using Codice.Client.Common;
using Codice.Client.Common.FsNodeReaders;

using Codice.CM.Common;
using Codice.CM.WorkspaceServer.Tree;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.WorkspaceServer
{
    internal static class WorkspaceOperations
    {
        /// <summary>
        /// Returns either the given wkInfo or, when a matching workspace was found on disk, that
        /// disk workspace. A reused workspace is only listed; a new one is listed and its
        /// per-workspace info is saved.
        /// </summary>
        internal static WorkspaceInfo CreateWorkspace(
            WorkspaceInfo wkInfo, bool shouldSetDefaultSelector,
            WorkspaceCache workspacesCache, bool findOnlyInCache, out bool wasExistingWorkspace)
        {
            bool canSetSelector;
            wkInfo = CheckNewWorkspaceCorrectness(
                wkInfo, workspacesCache, findOnlyInCache,
                out wasExistingWorkspace, out canSetSelector);

            // A selector is set only when the caller asks for one and the reused workspace has
            // none yet; a new workspace always allows it.
            shouldSetDefaultSelector &= canSetSelector;

            if (wasExistingWorkspace)
                workspacesCache.RegisterWorkspace(wkInfo);
            else
                workspacesCache.CreateWorkspace(wkInfo);

            if (!shouldSetDefaultSelector)
                return wkInfo;

            // If setting the selector fails the new registration is rolled back, including
            // metadata unless the workspace was reused from disk, and the original error is rethrown.
            try
            {
                string txtSel = GetDefaultOrFirstSelector();
                // With no default server, no VCS repository or no main branch, the text is null
                // and the workspace is returned without a selector.
                if (!string.IsNullOrEmpty(txtSel))
                    SelectorHandler.Get().SetSelector(wkInfo, txtSel);

                return wkInfo;
            }
            catch
            {
                TryDeleteWorkspace(wkInfo, wasExistingWorkspace, workspacesCache);
                throw;
            }
        }

        internal static void DeleteWorkspace(
            WorkspaceInfo wkInfo, bool bKeepMetadata, WorkspaceCache workspacesCache)
        {
            WorkspaceFsNodeReaderCachesCleaner.CleanWorkspaceFsNodeReader(wkInfo);

            // Removal tries the path first and falls back to the Id when no list entry has that
            // path, so an entry whose path differs from wkInfo's is still removed.
            bool bFound = workspacesCache.RemoveWorkspaceForPath(wkInfo.ClientPath);
            if (!bFound)
                workspacesCache.RemoveWorkspaceForId(wkInfo.Id);

            // With bKeepMetadata, the workspace data on disk stays in place and only the list
            // entry and the caches are removed.
            if (!bKeepMetadata)
                WorkspaceDataStore.Get().RemoveWorkspace(wkInfo);

            WorkspaceTreeCache.RemoveWorkspaceTree(wkInfo);

            CheckoutBranchSolver.Remove(wkInfo);
        }

        internal static void RenameWorkspace(
            WorkspaceInfo wkInfo, string newName, WorkspaceCache workspacesCache)
        {
            if (wkInfo == null)
                throw new CmException("REQUEST_WK_NOT_FOUND", "");

            // The new name is checked against listed workspaces whose files still exist, so
            // renaming a listed workspace to its own current name also throws WK_ALREADY_EXISTS.
            WorkspaceInfo wkFromName = workspacesCache.FindWorkspaceByName(newName);
            CheckWkDoesntExist(wkFromName, "WK_ALREADY_EXISTS");

            WorkspaceFsNodeReaderCachesCleaner.CleanWorkspaceFsNodeReader(wkInfo);

            workspacesCache.UpdateWorkspaceName(wkInfo, newName);
            CheckoutBranchSolver.Remove(wkInfo);
        }

        internal static WorkspaceInfo ChangeWorkspaceLocation(
            WorkspaceInfo wkInfo, string newPath, WorkspaceCache workspacesCache,
            bool findOnlyInCache)
        {
            // Refuses a target path already covered by a workspace, and one that would enclose
            // another workspace, before anything changes.
            WorkspaceInfo wkInfoForNewPath =
                findOnlyInCache ? workspacesCache.FindWorkspaceForPathOnCache(newPath) :
                workspacesCache.ResolveWorkspaceForPath(newPath);

            CheckWkDoesntExist(wkInfoForNewPath, "WK_ALREADY_EXISTS");

            WorkspaceInfo containedInWk = workspacesCache.FindWorkspaceInsidePath(newPath);
            CheckWkDoesntExistContained(containedInWk, "WK_CONTAINS_OTHER_WK");

            // The cached tree is dropped and, for a non-dynamic workspace, its data is moved on
            // disk before the list entry and wkInfo get the new path.
            WorkspaceTreeCache.RemoveWorkspaceTree(wkInfo);

            if (!wkInfo.IsDynamic)
                WorkspaceDataStore.Get().MoveWorkspace(wkInfo, newPath);

            workspacesCache.UpdateWorkspacePath(wkInfo, newPath);

            CheckoutBranchSolver.Remove(wkInfo);

            return wkInfo;
        }

        /// <summary>
        /// Path lookups use the cleaned path, but a disk hit is compared against the original
        /// ClientPath. The result is one of three: an exception for a clash, the given wkInfo for a
        /// new workspace, or the disk workspace with wasExistingWorkspace set. For example, if the
        /// disk holds an unlisted workspace with the same path and type, that workspace is
        /// returned, and canSetSelector is true only if it has no selector.
        /// </summary>
        internal static WorkspaceInfo CheckNewWorkspaceCorrectness(
            WorkspaceInfo wkInfo,
            WorkspaceCache workspacesCache,
            bool findOnlyInCache,
            out bool wasExistingWorkspace,
            out bool canSetSelector)
        {
            wasExistingWorkspace = false;
            canSetSelector = true;

            CmAssert.CheckForNullParams(wkInfo);
            CmAssert.CheckForEmptyStringParam(wkInfo.Name);
            CmAssert.CheckForEmptyStringParam(wkInfo.ClientPath);

            string cleanWorkspacePath = WorkspacePath.GetCleanWorkspacePath(wkInfo.ClientPath);

            WorkspaceInfo wkFromPath = workspacesCache.FindWorkspaceForPathOnCache(cleanWorkspacePath);
            CheckWkDoesntExist(wkFromPath, "WK_ALREADY_EXISTS");

            WorkspaceInfo wkFromName = workspacesCache.FindWorkspaceByName(wkInfo.Name);
            CheckWkDoesntExist(wkFromName, "WK_ALREADY_EXISTS");

            // With findOnlyInCache set, the disk is not searched, so only clashes with listed
            // workspaces are reported.
            if (findOnlyInCache)
            {
                WorkspaceInfo containedInWk =
                    workspacesCache.FindWorkspaceInsidePath(cleanWorkspacePath);
                CheckWkDoesntExistContained(containedInWk, "WK_CONTAINS_OTHER_WK");
                return wkInfo;
            }

            WorkspaceInfo fromPathWkOnDisk = WorkspaceDataStore.Get().FindWorkspaceFromPath(
                cleanWorkspacePath);

            if (fromPathWkOnDisk == null)
            {
                WorkspaceInfo containedInWk =
                    workspacesCache.FindWorkspaceInsidePath(cleanWorkspacePath);
                CheckWkDoesntExistContained(containedInWk, "WK_CONTAINS_OTHER_WK");
                return wkInfo;
            }

            // A workspace found on disk is reused only when it has exactly this path and the same
            // type; one found at another path, or of another type, counts as a clash.
            if (!PathHelper.IsSamePath(fromPathWkOnDisk.ClientPath, wkInfo.ClientPath))
                throw new CmException("WK_ALREADY_EXISTS",
                    fromPathWkOnDisk.Name, fromPathWkOnDisk.ClientPath);

            if (wkInfo.Type != fromPathWkOnDisk.Type)
                throw new CmException("WK_ALREADY_EXISTS",
                    fromPathWkOnDisk.Name, fromPathWkOnDisk.ClientPath);

            wasExistingWorkspace = true;

            // Even a reusable disk workspace is rejected when its name or its id is already
            // listed.
            WorkspaceInfo wkFromDiskInCache =
                workspacesCache.FindWorkspaceByName(fromPathWkOnDisk.Name);

            CheckWkDoesntExist(wkFromDiskInCache, "WK_ALREADY_EXISTS");

            WorkspaceInfo wkFromDiskFromIdInCache =
                workspacesCache.FindWorkspaceById(fromPathWkOnDisk.Id);

            CheckWkDoesntExist(wkFromDiskFromIdInCache, "WK_ALREADY_EXISTS");

            canSetSelector = WorkspaceDataStore.Get().GetSelector(wkInfo) == null;
            return fromPathWkOnDisk;
        }

        /// <summary>
        /// Returns quietly only when no workspace was found; otherwise throws key with the clashing
        /// workspace's name and path.
        /// </summary>
        static void CheckWkDoesntExist(WorkspaceInfo wkInfo, string key)
        {
            if (wkInfo == null)
                return;

            throw new CmException(key, wkInfo.Name, wkInfo.ClientPath);
        }

        /// <summary>
        /// Same as CheckWkDoesntExist, but the machine name goes between the name and the path in
        /// the exception arguments.
        /// </summary>
        static void CheckWkDoesntExistContained(WorkspaceInfo wkInfo, string key)
        {
            if (wkInfo == null)
                return;

            throw new CmException(key,
                wkInfo.Name, CmEnvironment.MachineName, wkInfo.ClientPath);
        }

        /// <summary>
        /// Prefers the repository named "default" on the default server and falls back to the first
        /// one listed. Example: repository "default" on server s with main branch "/main" gives a
        /// selector for "default@s", path "/", with br and co both set to "/main".
        /// </summary>
        static string GetDefaultOrFirstSelector()
        {
            string server = ClientConfig.Get().GetDefaultServer();

            if (string.IsNullOrEmpty(server))
                return null;

            IList repList = CmConnection.Get().GetRepositoryHandler(server).GetRepositoryList(RepositoryType.VCS);

            if (repList.Count == 0)
                return null;

            RepositoryInfo repInfo = null;
            foreach (RepositoryInfo info in repList)
            {
                if (info.Name == DEFAULT_REP_NAME)
                {
                    repInfo = info;
                    break;
                }
            }

            if (repInfo == null)
                repInfo = repList[0] as RepositoryInfo;

            BranchInfo mainBr = CmConnection.Get().GetBranchHandler(repInfo.Server).GetMainBranch(repInfo.Id);

            if (mainBr == null)
                return null;

            string toFormat = DEFAULT_SEL_FORMAT;
            string selectorString = string.Format(toFormat, repInfo.Name, repInfo.Server, mainBr.Name);

            return selectorString;
        }

        /// <summary>
        /// Any deletion error is logged and swallowed, so the caller goes on to rethrow the
        /// original selector failure.
        /// </summary>
        static void TryDeleteWorkspace(
            WorkspaceInfo wkInfo, bool bKeepMetadata, WorkspaceCache workspacesCache)
        {
            try
            {
                DeleteWorkspace(wkInfo, bKeepMetadata, workspacesCache);
            }
            catch (Exception e)
            {
                mLog.WarnFormat("The workspace {0} cannot be deleted. Error:{1}",
                    wkInfo, e.Message);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("WorkspaceOperations");

        /// <summary>
        /// Arguments 0 and 1 are the repository name and server; argument 2, the branch name, fills
        /// both br and co.
        /// </summary>
        const string DEFAULT_SEL_FORMAT = "repository \"{0}@{1}\"\r\n" +
                                          "  path \"/\"\r\n" +
                                          "    br \"{2}\"\r\n" +
                                          "    co \"{2}\"\r\n";

        const string DEFAULT_REP_NAME = "default";
    }
}
