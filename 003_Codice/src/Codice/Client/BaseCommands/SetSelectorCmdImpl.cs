/*
 * Applies new selector text to a workspace, and in SetSelectorAndUpdate also brings the workspace
 * contents in line with it. Both entry points first refuse the change when controlled changes
 * conflict with the target, unless SkipCheckChanges is set. For cloud drive workspaces they then
 * refuse a target in another repository, and only after that call DoSetSelector, which runs the
 * before and after triggers around the handler call under a SetSelector lock. SetSelectorAndUpdate
 * holds an Update lock across all of this. Afterwards a dynamic workspace polls a progress file in
 * its configuration, while other workspaces run an UpdateLauncher.
 */
using System;
using System.Threading;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Selectors;
using Codice.CM.Common.Mount;
using Codice.CM.WorkspaceServer;
using Codice.Client.Common;
using Codice.Client.BaseCommands.Triggers;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.LogWrapper;
using Codice.Client.Common.WkTree;
using System.Linq;
using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands
{
    public class SetSelectorCmdImpl : CmdImpl
    {
        public SetSelectorCmdImpl(
            ICmdNotifier notifier,
            IProgressNotifier progress) : base(notifier)
        {
            // The selector and tree handlers are taken from the connection once and reused by
            // every check and by DoSetSelector.
            mProgressNotifier = progress;

            mSelectorHandler = CmConnection.Get().GetSelectorHandler();
            mTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();
        }

        public IUpdateResult SetSelectorAndUpdate(
            WorkspaceInfo wkInfo,
            string formatString,
            XmlOutputConfig xmlConfig,
            string selector,
            UpdateFlags updFlags,
            SetSelectorFlags setSelectorFlags,
            ICmdNotifier updateNotifier,
            IRunMergeDuringUpdate mergeForUpdateController)
        {
            // The Update lock covers the checks, the selector change and the update or wait, and
            // the finally block releases it even when a check throws.
            TransactionManager.Get().LockWorkspace(
                wkInfo, LockingOperationType.Update);

            try
            {
                bool skipCheckChanges = IsFlagSet(
                    setSelectorFlags, SetSelectorFlags.SkipCheckChanges);

                // SkipCheckChanges skips only the controlled-change check; the cloud drive check
                // below still runs.
                if ((!skipCheckChanges) &&
                    (!ControlledChangesAllowOperation(wkInfo, selector)))
                {
                    throw new PendingChangesException(
                        "CANNOT_SWITCH_WITH_PENDING_CHANGES");
                }

                // Only workspaces the cloud drive handler finds by path are checked, and for them
                // the target must be on the same server and repository.
                if (CmConnection.Get().GetCloudDriveWorkspaceHandler().
                        GetCloudDriveWorkspaceFromPath(wkInfo.ClientPath) != null)
                {
                    if (!CloudWorkspaceAllowsOperation(wkInfo, selector))
                    {
                        throw new CmClientException("CANNOT_SWITCH_CLOUD_WORKSPACE_TO_DIFFERENT_REPOSITORY");
                    }
                }

                DoSetSelector(wkInfo, selector, skipCheckChanges);

                // A dynamic workspace without SkipCheckChanges only waits for the new selector to
                // load and returns an empty result. With SkipCheckChanges, DoSetSelector used
                // SetDynamicWkSelector.WithoutUpdate, and the normal update below runs instead.
                if (wkInfo.IsDynamic && !skipCheckChanges)
                {
                    WaitForNewSelectorLoaded(wkInfo);
                    return new StandardUpdateResult(null, null);
                }

                return DoUpdate(
                    wkInfo, formatString, xmlConfig, updFlags,
                    updateNotifier, mergeForUpdateController);
            }
            finally
            {
                TransactionManager.Get().UnlockWorkspace(wkInfo);
            }
        }

        /// <summary>
        /// Runs the same checks as SetSelectorAndUpdate, but without the Update lock and without an
        /// update, and returns the applied selector.
        /// </summary>
        internal WorkspaceSelector SetSelector(
            WorkspaceInfo wkInfo,
            string selector,
            SetSelectorFlags flags)
        {
            bool skipCheckChanges = IsFlagSet(
                flags, SetSelectorFlags.SkipCheckChanges);

            if ((!skipCheckChanges) &&
                (!ControlledChangesAllowOperation(wkInfo, selector)))
            {
                throw new PendingChangesException(
                    "CANNOT_SWITCH_WITH_PENDING_CHANGES");
            }

            if (CmConnection.Get().GetCloudDriveWorkspaceHandler().
                    GetCloudDriveWorkspaceFromPath(wkInfo.ClientPath) != null)
            {
                if (!CloudWorkspaceAllowsOperation(wkInfo, selector))
                {
                    throw new CmClientException("CANNOT_SWITCH_CLOUD_WORKSPACE_TO_DIFFERENT_REPOSITORY");
                }
            }

            return DoSetSelector(wkInfo, selector, skipCheckChanges);
        }

        /// <summary>
        /// Polls the progress file every 100 ms and returns only once its first byte reads 1. A
        /// missing or unreadable file is retried, and so is an empty one, where ReadByte gives -1.
        /// Exceptions are logged as warnings and never thrown.
        /// </summary>
        static void WaitForNewSelectorLoaded(WorkspaceInfo wkInfo)
        {
            int startTime = Environment.TickCount;

            string selectorProgressFile = WorkspaceConfigFile.GetWkConfigFile(
                wkInfo, "plastic.setselectorprogress");

            bool newSelectorLoaded = false;

            do
            {
                try
                {
                    using (FileStream progressFile =
                           new FileStream(selectorProgressFile, FileMode.Open, FileAccess.Read))
                    {
                        newSelectorLoaded = progressFile.ReadByte() == 1;
                    }
                }
                catch (Exception e)
                {
                    mLog.WarnFormat(
                        "Error reading the setselector progress from plasticfs. Error: {0}",
                        e.Message);
                }

                if (!newSelectorLoaded)
                    Thread.Sleep(100);
            }
            while (!newSelectorLoaded);

            // The TickCount difference gives the elapsed wait in milliseconds.
            mLog.InfoFormat(
                "Waited {0} ms for plasticfs selector update.",
                Environment.TickCount - startTime);
        }

        IUpdateResult DoUpdate(
            WorkspaceInfo wkInfo,
            string formatString,
            XmlOutputConfig xmlConfig,
            UpdateFlags flags,
            ICmdNotifier updateNotifier,
            IRunMergeDuringUpdate mergeForUpdateController)
        {
            NotifyStatusMessage(BaseCommandsLocalization.Name.UpdatingWorkspace);

            // A null updateNotifier falls back to the command's own notifier.
            UpdateLauncher updater = new UpdateLauncher(
                wkInfo, flags, updateNotifier != null ? updateNotifier : mCmdNotifier);

            return updater.Launch(
                wkInfo.ClientPath, formatString, xmlConfig, mergeForUpdateController);
        }

        WorkspaceSelector DoSetSelector(
            WorkspaceInfo wkInfo, string selector, bool skipCheckChanges)
        {
            NotifyStatusMessage(BaseCommandsLocalization.Name.SettingNewSelector);

            // The before trigger sees the selector as passed, possibly null or untrimmed, and runs
            // before the empty check, so it fires even for a selector that is then rejected. The
            // after trigger sees the trimmed text.
            TriggerManager.RunSetSelectorTriggers(
                EnumTriggerEventType.before, wkInfo, selector);

            if (selector != null)
                selector = selector.Trim();

            // Example: "   " trims to an empty string and is rejected with ERROR_EMPTY_SELECTOR,
            // and so is null.
            if (String.IsNullOrEmpty(selector))
            {
                throw new CmClientException("ERROR_EMPTY_SELECTOR");
            }

            WorkspaceSelector result = null;

            // A second lock, of type SetSelector, surrounds only the handler call and is released
            // before the after trigger. Inside SetSelectorAndUpdate it nests within the Update
            // lock.
            TransactionManager.Get().LockWorkspace(
                wkInfo, LockingOperationType.SetSelector);

            try
            {
                // The non-short-circuit & evaluates both flags; only a dynamic workspace with
                // SkipCheckChanges takes the WithoutUpdate path.
                result = wkInfo.IsDynamic & skipCheckChanges
                    ? SetDynamicWkSelector.WithoutUpdate(
                        wkInfo, selector, mSelectorHandler)
                    : mSelectorHandler.SetSelector(wkInfo, selector);
            }
            finally
            {
                TransactionManager.Get().UnlockWorkspace(wkInfo);
            }

            // Skipped when the handler throws, because the exception leaves the method after the
            // finally block.
            TriggerManager.RunSetSelectorTriggers(EnumTriggerEventType.after,
                wkInfo, selector);

            return result;
        }

        bool ControlledChangesAllowOperation(WorkspaceInfo wkInfo, string newSelector)
        {
            if (!HasControlledChanges(wkInfo))
                return true;

            return CheckRestrictionsWithControlledChanges(wkInfo, newSelector);
        }

        /// <summary>
        /// Parses with true, as the repository lookups in CheckRestrictionsWithControlledChanges
        /// do, and then compares only repository and server.
        /// </summary>
        bool CloudWorkspaceAllowsOperation(WorkspaceInfo wkInfo, string newSelector)
        {
            WorkspaceSelector newWkSel =
                mSelectorHandler.GetSelectorFromText(newSelector, true);

            return IsSameRepInfo(wkInfo, newWkSel);
        }

        bool CheckRestrictionsWithControlledChanges(WorkspaceInfo wkInfo, string newSelector)
        {
            // The label and shelve test uses the selector parsed with false; the text is parsed
            // again with true for the repository, branch and changeset lookups.
            WorkspaceSelector newWkSel = mSelectorHandler.GetSelectorFromText(newSelector, false);

            if (IsSwitchToLabel(newWkSel) || IsSwitchToShelve(newWkSel))
                return false;

            newWkSel = mSelectorHandler.GetSelectorFromText(newSelector, true);

            // All three must match, and && skips the later handler calls after the first mismatch.
            return IsSameRepInfo(wkInfo, newWkSel) &&
                   IsSameBranch(wkInfo, newWkSel) &&
                   IsSameChangeset(wkInfo, newWkSel);
        }

        /// <summary>
        /// Unlike the copy in PendingChangesBeforeSwitchAction, the server is compared before the
        /// repository id. A missing root node counts as a match.
        /// </summary>
        bool IsSameRepInfo(WorkspaceInfo wkInfo, WorkspaceSelector newWkSel)
        {
            WorkspaceTreeNode wkRootNode =
                mTreeHandler.WkGetWorkspaceTreeNode(wkInfo, wkInfo.ClientPath);

            if (wkRootNode == null)
                return true;

            RepositoryInfo repToSet =
                mSelectorHandler.GetTargetRepInfo(newWkSel);

            return ServerLocator.Get().AreSameServer(
                wkRootNode.RepSpec.Server, repToSet.Server) &&
                wkRootNode.RevInfo.RepId.Equals(repToSet.Id);
        }

        bool IsSameBranch(WorkspaceInfo wkInfo, WorkspaceSelector newWkSel)
        {
            long changesBranchId =
                mTreeHandler.GetLoadedBranchIdBasedOnChanges(wkInfo);

            // -1 means there is no branch to compare, so any target passes.
            if (changesBranchId == -1)
                return true;

            BranchInfo newBranchInfo =
                mSelectorHandler.GetTargetBranchInfo(newWkSel);

            return changesBranchId == newBranchInfo.Id;
        }

        bool IsSameChangeset(WorkspaceInfo wkInfo, WorkspaceSelector newWkSel)
        {
            long changesetId =
                mTreeHandler.GetLoadedChangeset(wkInfo);

            // -1 means there is no changeset to compare, so any target passes.
            if (changesetId == -1)
                return true;

            long newChangesetId =
                mSelectorHandler.GetTargetChangeset(newWkSel);

            return changesetId == newChangesetId;
        }

        /// <summary>
        /// Sends the localized stage text as a raw message with a STAGE pair, and also as a
        /// progress element when a progress notifier is set; with neither notifier nothing is sent.
        /// </summary>
        void NotifyStatusMessage(BaseCommandsLocalization.Name statusMsgKey)
        {
            if (mCmdNotifier == null && mProgressNotifier == null)
                return;

            string updateMsg = BaseCommandsLocalization.GetString(statusMsgKey);

            NotifyRawMessage(updateMsg,
                new object[] { "STAGE", updateMsg });

            if (mProgressNotifier == null)
                return;

            ProgressEventArgs eventProgress = new ProgressEventArgs(updateMsg);
            mProgressNotifier.SetProgressElement(eventProgress);
        }

        static bool IsSwitchToLabel(WorkspaceSelector wkSel)
        {
            foreach (RepositorySelector repSelector in wkSel.Selectors)
            {
                foreach (ItemSelector item in repSelector.items)
                {
                    if (item.label != null)
                        return true;
                }
            }

            return false;
        }

        static bool IsSwitchToShelve(WorkspaceSelector wkSel)
        {
            foreach (RepositorySelector repSelector in wkSel.Selectors)
            {
                foreach (ItemSelector item in repSelector.items)
                {
                    if (item.shelve != null)
                        return true;
                }
            }
            return false;
        }

        static bool HasControlledChanges(WorkspaceInfo wkInfo)
        {
            TreeChangedNode wkChanges = BaseCommandsImpl.GetChangesTree(wkInfo);
            return wkChanges != null;
        }

        /// <summary>
        /// True only if every bit of mask is set in flags. The flags come first here, the reverse
        /// of the helper in PendingChangesBeforeSwitchAction.
        /// </summary>
        static bool IsFlagSet(SetSelectorFlags flags, SetSelectorFlags mask)
        {
            return (flags & mask) == mask;
        }

        readonly ISelectorHandler mSelectorHandler;
        readonly IWorkspaceTreeHandler mTreeHandler;
        readonly IProgressNotifier mProgressNotifier;

        static readonly ILog mLog = LogManager.GetLogger("SetSelector");
    }
}
