/*
 * Carries out the workspace steps of shelving pending changes around a switch: applying local
 * changes, shelving them into a new shelveset whose id is returned, and undoing them. Each
 * interface step first posts a localized stage message when a notifier is present. Game UI
 * workspaces shelve through a partial shelve, and others through a recursive shelve checkin from
 * the workspace root. The static UndoShelvedChanges is public, so the undo can also run with a
 * notifier chosen by the caller.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.CheckIn;
using Codice.Client.BaseCommands.CheckIn;
using Codice.Client.BaseCommands.Merge;
using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class ShelveBeforeSwitchOperations : IShelveBeforeSwitchOperations
    {
        public ShelveBeforeSwitchOperations(ICmdNotifier cmdNotifier)
        {
            mCmdNotifier = cmdNotifier;
        }

        List<string> IShelveBeforeSwitchOperations.ApplyLocalChanges(WorkspaceInfo wkInfo)
        {
            if (mCmdNotifier != null)
            {
                mCmdNotifier.NotifyMessage(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.BringChangesStgApplyingChanges));
            }

            // Local changes are applied for shelve with default moved matching, and only the
            // ignored errors of the result feed the returned path list.
            ApplyLocalChangesResult result =
                ApplyWorkspaceLocalChanges.ApplyForShelve(wkInfo, DefaultMovedMatchingOptions.Build());

            return GetPathsNotCheckedOutWithLockErrors.Get(result.IgnoredErrors);
        }

        long IShelveBeforeSwitchOperations.ShelvePendingChanges(
            WorkspaceInfo wkInfo,
            List<string> localPathsToInclude)
        {
            if (mCmdNotifier != null)
            {
                mCmdNotifier.NotifyMessage(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.BringChangesStgShelvingChanges));
            }

            // The shelve always starts at the workspace root; localPathsToInclude is handed on to
            // the shelve call.
            List<string> paths = new List<string>() { wkInfo.ClientPath };

            string comment = AutomaticShelveComment.CreateForWorkspace(
                wkInfo, new BaseCommandsImpl());

            if (CmConnection.Get().GetWorkspaceTreeHandler().IsGameUIWorkspace(wkInfo))
            {
                PartialCheckinCmdImpl partialCheckinCmd = new PartialCheckinCmdImpl(mCmdNotifier, wkInfo);
                // The partial shelve's ignored errors are discarded, and the id comes from the
                // checkin tree.
                List<ItemError> ignoredErrors;
                Codice.Client.GameUI.Checkin.CheckinTree tree =
                    partialCheckinCmd.PartialShelve(paths, comment, localPathsToInclude, false, out ignoredErrors);
                return tree.CreatedChangesetId;
            }

            CheckinParams setup = new CheckinParams();
            setup.comment = comment;
            setup.time = System.DateTime.MinValue;
            // The Full, Recurse and Shelve flags together make the checkin a recursive shelve from
            // the root path.
            setup.flags = CheckinFlags.Full | CheckinFlags.Recurse | CheckinFlags.Shelve;
            setup.paths = paths.ToArray();

            CheckinResult result =
                ShelvesetCommon.RunShelveOperation(wkInfo, setup, localPathsToInclude, mCmdNotifier);

            // With a notifier, every created shelveset is listed, one per line, before the last
            // created id is returned.
            if (mCmdNotifier == null)
                return result.LastCreatedChangesetId;

            mCmdNotifier.NotifyMessage(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.CreatedShelveNumber, string.Join(System.Environment.NewLine, result.CreatedChangesets.ToArray())));

            return result.LastCreatedChangesetId;
        }

        void IShelveBeforeSwitchOperations.UndoPendingChanges(
            WorkspaceInfo wkInfo,
            List<string> localPathsToInclude)
        {
            if (mCmdNotifier != null)
            {
                mCmdNotifier.NotifyMessage(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.BringChangesStgUndoingChanges));
            }

            UndoShelvedChanges(wkInfo, localPathsToInclude, mCmdNotifier);
        }

        public static void UndoShelvedChanges(
            WorkspaceInfo wkInfo,
            List<string> localPathsToInclude,
            ICmdNotifier cmdNotifier)
        {
            // With no path list, the whole workspace is undone and no paths are skipped.
            if (localPathsToInclude == null || localPathsToInclude.Count == 0)
            {
                DoUndoChanges(wkInfo, null, cmdNotifier);
                return;
            }

            WorkspaceStatusCmdImpl wkInfoCmd =
                    new WorkspaceStatusCmdImpl(null);

            // Only changed items at the listed paths themselves are found, because the recursion
            // depth is None.
            List<ChangeInfo> tmChangesToUndo = wkInfoCmd.GetChanges(
                wkInfo, localPathsToInclude, WorkspaceStatusOptions.FindChanged, null,
                SearchChanges.RecursionDepth.None).Changes;

            LocalChangesApplier applier = new LocalChangesApplier(
                wkInfo, LocalChangesApplierMode.TmChangesToUndo);

            LocalChangesApplierResult result = applier.ApplyLocalChanges(
                tmChangesToUndo, ChangeTypes.Changed, true);

            // The applier's skipped locks, or null when it returns no result, are passed to the
            // undo checkout.
            DoUndoChanges(wkInfo, result == null ? null : result.SkippedLocks, cmdNotifier);
        }

        static void DoUndoChanges(
            WorkspaceInfo wkInfo, List<string> skippedLocks, ICmdNotifier cmdNotifier)
        {
            // Undo checkout runs recursively from the workspace root and takes the skipped-lock
            // paths along.
            UndoCheckoutCmdImpl undoCheckoutImpl = new UndoCheckoutCmdImpl(wkInfo, cmdNotifier, null);

            undoCheckoutImpl.UndoCheckout(
                new List<string> { wkInfo.ClientPath }, skippedLocks, UndoCheckoutModifiers.Recurse);
        }

        readonly ICmdNotifier mCmdNotifier;
    }
}
