/*
 * Provides two helpers for update front ends. UpdateNotifier discards writes and exceptions,
 * keeping only the latest message and the latest UpdateOperationStatus for polling.
 * WorkingBranchCalculator finds a workspace's branch. It asks the tree handler first; a GameUI
 * workspace then falls back to the selector's target changeset, and any other workspace falls back
 * to its loaded changeset. The changeset's branch is then looked up on the server.
 */
using System;
using System.Text;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.Client.BaseCommands.Update;
using Codice.Client.Common.EventTracking;
using Codice.Client.Commands;
using Codice.Client.Common.GameUI;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Selectors;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Every message and error variant overwrites one field and drops raw fields. The status starts
    /// as calculating and not finished until a status object arrives.
    /// </summary>
    public class UpdateNotifier : ICmdNotifier
    {
        public UpdateNotifier()
        {
            mStatus.IsCalculating = true;
            mStatus.IsFinished = false;
        }

        public void SetEncoding(Encoding encoding)
        {
        }

        public void NotifyMessageWrite(string msg)
        {
        }

        public void NotifyException(Exception ex, object obj)
        {
        }

        /// <summary>
        /// Objects other than UpdateOperationStatus are ignored; a status replaces the previous
        /// one.
        /// </summary>
        public void DisplayObject(object obj)
        {
            if (!(obj is UpdateOperationStatus))
                return;

            mStatus = (UpdateOperationStatus) obj;
        }

        public void NotifyMessage(string msg)
        {
            mNotificationMessage = msg;
        }

        public void NotifyRawMessage(string msg, params object[] rawFields)
        {
            NotifyMessage(msg);
        }

        public void NotifyError(string msg)
        {
            NotifyMessage(msg);
        }

        public void NotifyRawError(string msg, params object[] rawFields)
        {
            NotifyMessage(msg);
        }

        public UpdateOperationStatus GetUpdateStatus()
        {
            return mStatus;
        }

        public string GetNotificationMessage()
        {
            return mNotificationMessage;
        }

        string mNotificationMessage;
        UpdateOperationStatus mStatus;
    }

    public static class WorkingBranchCalculator
    {
        /// <summary>
        /// Returns null for a null mount. The fallbacks are tried in order: the tree handler's
        /// working branch, the partial-workspace selector, then the loaded changeset.
        /// </summary>
        public static BranchInfo GetWorkingBranch(
            WorkspaceInfo wkInfo, MountPointWithPath mount)
        {
            if (mount == null)
                return null;

            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            BranchInfo branchInfo = wkTreeHandler.TryGetWorkingBranch(wkInfo, mount);
            if (branchInfo != null)
                return branchInfo;

            if (wkTreeHandler.IsGameUIWorkspace(wkInfo))
                return GetWorkingBranchForPartialWorkspace(wkInfo);

            return GetWorkingBranchFromLoadedChangeset(wkInfo, mount);
        }

        public static BranchInfo GetWorkingBranch(WorkspaceInfo wkInfo)
        {
            if (wkInfo == null)
                return null;

            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            return GetWorkingBranch(wkInfo, wkTreeHandler.GetMountPointFromPath(wkInfo, wkInfo.ClientPath));
        }

        public static BranchInfo GetWorkingBranchForPartialWorkspace(WorkspaceInfo wkInfo)
        {
            ISelectorHandler selectorHandler = CmConnection.Get().GetSelectorHandler();

            WorkspaceSelector selector = selectorHandler.GetSelector(wkInfo, false);

            return GetWorkingBranchFromChangeset(
                selectorHandler.GetTargetChangeset(selector),
                selectorHandler.GetTargetRepInfo(selector));
        }

        static BranchInfo GetWorkingBranchFromLoadedChangeset(
            WorkspaceInfo wkInfo, MountPointWithPath mount)
        {
            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            long workingCsetNumber = wkTreeHandler.GetLoadedChangeset(wkInfo, mount);

            RepositoryInfo repInfo =
                RepositorySpecResolverProvider.Get().GetRepInfo(mount.RepSpec);

            return GetWorkingBranchFromChangeset(workingCsetNumber, repInfo);
        }

        /// <summary>
        /// Returns null when the changeset is not found or has a BranchId of -1.
        /// </summary>
        static BranchInfo GetWorkingBranchFromChangeset(
            long workingCsetNumber, RepositoryInfo repInfo)
        {
            ChangesetInfo cset = CmConnection.Get().GetItemHandler(repInfo.Server).
                GetChangesetInfo(repInfo.Id, workingCsetNumber);

            if (cset == null || cset.BranchId == -1)
                return null;

            return CmConnection.Get().GetBranchHandler(repInfo.Server).
                GetBranchInfo(repInfo.Id, cset.BranchId);
        }
    }
}
