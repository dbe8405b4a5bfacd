/*
 * Switches a partial workspace to a branch or a changeset, then updates or reconfigures it. Each
 * public method refuses to run while changes are pending, unless the flags skip that check. It
 * then builds the new selector and takes an Update lock on the workspace. Next it reports the
 * stages, sets the selector between the before and after triggers, and hands off to
 * PartialUpdateCmdImpl or PartialConfigureCmdImpl. The lock is released in a finally block, and a
 * null selector result ends the method early without updating.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Partial;
using Codice.CM.Common.Selectors;
using Codice.CM.Common.Update.Partial;
using Codice.CM.WorkspaceServer;
using Codice.Client.BaseCommands.Config;
using Codice.Client.BaseCommands.Triggers;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class PartialSwitchCmdImpl : CmdImpl
    {
        public PartialSwitchCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {
        }

        public List<OutOfDateItemsByMount> SetSelectorAndUpdate(
            RepositoryInfo repInfo,
            WorkspaceInfo wkInfo,
            string branchName,
            SetSelectorFlags setSelectorFlags,
            UpdateProgress progress)
        {
            // The pending-changes check runs before the workspace lock is taken, and
            // HasPendingChanges reports its own stage message.
            if (!SkipCheckChanges(setSelectorFlags) && HasPendingChanges(wkInfo))
                throw new CmClientException("CANNOT_SWITCH_WITH_PENDING_CHANGES");

            string newSelector = SwitchToBranchCmdImpl.BuildNewSelector(
                wkInfo, new SwitchToBranchSelectorEntry(repInfo, branchName));

            TransactionManager.Get().LockWorkspace(wkInfo, LockingOperationType.Update);

            try
            {
                string stageMessage = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.SettingNewSelector);
                NotifyRawMessage(stageMessage, new object[] { "STAGE", stageMessage });

                WorkspaceSelector selector = SetSelector(wkInfo, newSelector);
                // A null selector skips the update and makes the method return null rather than a
                // list, so callers must handle null.
                if (selector == null)
                    return null;

                stageMessage = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.UpdatingWorkspace);
                NotifyRawMessage(stageMessage, new object[] { "STAGE", stageMessage });

                PartialUpdateCmdImpl partialUpdateCmd = new PartialUpdateCmdImpl(mCmdNotifier, progress);
                // The update covers the workspace as a whole: no path list and false for the last
                // flag.
                return partialUpdateCmd.PartialUpdate(wkInfo, null, false);
            }
            finally
            {
                TransactionManager.Get().UnlockWorkspace(wkInfo);
            }
        }

        public List<OutOfDateItemsByMount> SetSelectorAndUpdateToChangeset(
            RepositoryInfo repInfo,
            WorkspaceInfo wkInfo,
            string branchName,
            long changesetId,
            SetSelectorFlags setSelectorFlags,
            UpdateProgress progress)
        {
            if (!SkipCheckChanges(setSelectorFlags) && HasPendingChanges(wkInfo))
                throw new CmClientException("CANNOT_SWITCH_WITH_PENDING_CHANGES");

            // The changeset id is put into the selector as text; the update below receives it cast
            // to int.
            string newSelector = SwitchToBranchCmdImpl.BuildNewSelector(
                wkInfo, new SwitchToChangesetSelectorEntry(
                    repInfo, branchName, changesetId.ToString()));

            TransactionManager.Get().LockWorkspace(wkInfo, LockingOperationType.Update);

            try
            {
                string stageMessage = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.SettingNewSelector);
                NotifyRawMessage(stageMessage, new object[] { "STAGE", stageMessage });

                WorkspaceSelector selector = SetSelector(wkInfo, newSelector);
                if (selector == null)
                    return null;

                stageMessage = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.UpdatingWorkspace);
                NotifyRawMessage(stageMessage, new object[] { "STAGE", stageMessage });

                PartialUpdateCmdImpl partialUpdateCmd = new PartialUpdateCmdImpl(mCmdNotifier, progress);
                // Only the workspace root path is updated to the target changeset.
                return partialUpdateCmd.PartialUpdateToChangeset(
                    wkInfo, new List<string>() { wkInfo.ClientPath }, (int)changesetId, false);
            }
            finally
            {
                TransactionManager.Get().UnlockWorkspace(wkInfo);
            }
        }

        public void SetSelectorAndConfigure(
            RepositoryInfo repInfo,
            WorkspaceInfo wkInfo,
            string branchName,
            SetSelectorFlags setSelectorFlags,
            List<ConfiguredPath> configuredPaths,
            UpdateProgress progress,
            bool bIgnoreCase,
            bool bSkipErrors)
        {
            if (!SkipCheckChanges(setSelectorFlags) && HasPendingChanges(wkInfo))
                throw new CmClientException("CANNOT_SWITCH_WITH_PENDING_CHANGES");

            string newSelector = SwitchToBranchCmdImpl.BuildNewSelector(
                wkInfo, new SwitchToBranchSelectorEntry(repInfo, branchName));

            TransactionManager.Get().LockWorkspace(wkInfo, LockingOperationType.Update);

            try
            {
                string stageMessage = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.SettingNewSelector);
                NotifyRawMessage(stageMessage, new object[] { "STAGE", stageMessage });

                WorkspaceSelector selector = SetSelector(wkInfo, newSelector);
                // As in the other methods, a null selector ends the switch without configuring any
                // path.
                if (selector == null)
                    return;

                stageMessage = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.UpdatingWorkspace);
                NotifyRawMessage(stageMessage, new object[] { "STAGE", stageMessage });

                PartialConfigureCmdImpl partialConfigureCmd = new PartialConfigureCmdImpl(mCmdNotifier, progress);
                // The configure step runs inside this method's Update lock and receives the
                // caller's progress object.
                partialConfigureCmd.PartialConfigure(wkInfo, bIgnoreCase, configuredPaths, bSkipErrors);
            }
            finally
            {
                TransactionManager.Get().UnlockWorkspace(wkInfo);
            }
        }

        static WorkspaceSelector SetSelector(WorkspaceInfo wkInfo, string selector)
        {
            // The before triggers run ahead of the empty-selector check, so a blank selector still
            // fires them before the exception; the after triggers fire only once the selector
            // handler returns.
            TriggerManager.RunSetSelectorTriggers(
                EnumTriggerEventType.before, wkInfo, selector);

            // Whitespace-only text such as "  " trims to empty and is rejected like null.
            if (selector == null || selector.Trim() == string.Empty)
                throw new CmClientException("ERROR_EMPTY_SELECTOR");

            WorkspaceSelector resultSelector =
                CmConnection.Get().GetSelectorHandler().SetSelector(wkInfo, selector);

            TriggerManager.RunSetSelectorTriggers(
                EnumTriggerEventType.after, wkInfo, selector);

            return resultSelector;
        }

        static bool SkipCheckChanges(SetSelectorFlags setSelectorFlags)
        {
            // A bit test, so the result is true whenever SkipCheckChanges is set among other
            // flags.
            return (setSelectorFlags & SetSelectorFlags.SkipCheckChanges) == SetSelectorFlags.SkipCheckChanges;
        }

        bool HasPendingChanges(WorkspaceInfo wkInfo)
        {
            string stageMessage = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.SearchingForChanged);
            NotifyRawMessage(stageMessage, new object[] { "STAGE", stageMessage });

            // Status searches both controlled changes and changed files, so either kind counts as
            // pending.
            WorkspaceStatusOptions options = WorkspaceStatusOptions.FindAllControlledChanges;
            options |= WorkspaceStatusOptions.FindChanged;

            // The status command is built with a null notifier.
            WorkspaceStatusCmdImpl cliStatus = new WorkspaceStatusCmdImpl(null);
            List<ChangeInfo> changes = cliStatus.GetChanges(wkInfo, options, new MovedMatchingOptions()).Changes;

            // A null change list counts as no pending changes.
            return changes != null && changes.Count > 0;
        }
    }
}
