/*
 * Decides whether the workspace may be behind its working branch by comparing the loaded changeset
 * with the branch head changeset. GetWorkingBranch returns null for a workspace that has no
 * working branch, including one configured on a label. Callers can pass that null straight to the
 * other methods, which then return false or null. GetLatestChangesetOnWorkingBranch fetches the
 * head changeset's details from the repository that owns the workspace root.
 */
using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Interfaces;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public static class OverlappedCalculator
    {
        /// <summary>
        /// A null branch means nothing to compare, so the result is false, without querying the
        /// loaded changeset.
        /// </summary>
        public static bool HasOverlappedItems(
            WorkspaceInfo wkInfo,
            BranchInfo workingBranchInfo)
        {
            if (workingBranchInfo == null)
                return false;

            long loadedCsetId =
                GetLoadedChangeset(wkInfo);

            mLog.DebugFormat("HasOverlappedItems:: Loaded (working) changeset is {0}", loadedCsetId);
            mLog.DebugFormat("HasOverlappedItems:: Branch head changeset is {0}", workingBranchInfo.Changeset);

            return AreNewerChangesPossible(
                loadedCsetId, workingBranchInfo.Changeset);
        }

        public static ChangesetInfo GetLatestChangesetOnWorkingBranch(
            WorkspaceInfo wkInfo,
            BranchInfo workingBranchInfo,
            out RepositoryInfo repInfo)
        {
            // repInfo is cleared first so callers see null on every early return.
            repInfo = null;
            if (workingBranchInfo == null)
                return null;

            IWorkspaceTreeHandler wkTreeHandler =
                CmConnection.Get().GetWorkspaceTreeHandler();

            // The repository is resolved from the workspace root path, and its server is then used
            // to fetch the head changeset by id.
            repInfo =
                wkTreeHandler.GetRepositoryFromPath(wkInfo, wkInfo.ClientPath);
            if (repInfo == null)
                return null;

            mLog.DebugFormat(
                "GetLastestChangesetOnWorkingBranch:: Going to get changesetInfo for cset {0}@{1}",
                workingBranchInfo.Changeset,
                ResolveServer.ToDisplayString(repInfo.Server));

            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(
                repInfo.Server);

            return itemHandler.GetChangesetInfo(
                repInfo.Id, workingBranchInfo.Changeset);
        }

        public static BranchInfo GetWorkingBranch(WorkspaceInfo wkInfo)
        {
            try
            {
                IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();
                BranchInfo workingBranchInfo = wkTreeHandler.TryGetWorkingBranch(wkInfo, wkInfo.ClientPath);

                if (workingBranchInfo == null)
                {
                    mLog.DebugFormat("No working branch found for workspace {0}", wkInfo.ClientPath);
                    return null;
                }

                return workingBranchInfo;
            }
            catch(CmException cmEx) {
                // Only the NO_CO_BR_FOUND key is swallowed; other CmExceptions and all other
                // exception types propagate.
                if (cmEx.KeyMessage == "NO_CO_BR_FOUND")
                {
                    mLog.Info("No checkout branch exception found when getting the working branch. Probably the workspace is configured to work on a label. Ignoring exception.");
                    return null;
                }

                throw;
            }
        }

        public static long GetLoadedChangeset(WorkspaceInfo wkInfo)
        {
            IWorkspaceLoadedChangesetFinder changesetFinder =
                CmConnection.Get().GetWorkspaceTreeHandler();

            return changesetFinder.GetLoadedChangeset(wkInfo);
        }

        /// <summary>
        /// Newer changes are possible only when the loaded changeset id is lower than the head. For
        /// example, loaded 12 and head 15 gives true, while loaded 15 or 20 against head 15 gives
        /// false.
        /// </summary>
        static bool AreNewerChangesPossible(
            long loadedCsetId, long branchHeadCsetId)
        {
            if (loadedCsetId == branchHeadCsetId)
                return false;

            if (loadedCsetId > branchHeadCsetId)
                return false;

            return true;
        }

        static readonly ILog mLog =
            LogManager.GetLogger("OverlappedCalculator");
    }
}
