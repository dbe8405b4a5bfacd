/*
 * Carries out the three workspace steps of shelving pending changes before a switch, each
 * announced through the progress and command notifiers: applying local movements, shelving the
 * pending changes, and undoing them. PendingChangesBeforeSwitch calls these steps in that order
 * and passes the path list returned by the first step into the other two. The shelve step uses a
 * partial shelve for GameUI workspaces and a checkin-based shelve otherwise.
 */
using System.Collections.Generic;
using Codice.CM.Common;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;

using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    using Commands = Codice.Client.Commands;

    internal class CliShelveBeforeSwitchOperations :
        Commands.IShelveBeforeSwitchOperations
    {
        public CliShelveBeforeSwitchOperations(
            IProgressNotifier progressNotifier,
            ICmdNotifier cmdNotifier)
        {
            mProgressNotifier = progressNotifier;
            mCmdNotifier = cmdNotifier;
        }

        List<string> Commands.IShelveBeforeSwitchOperations.ApplyLocalChanges(
            WorkspaceInfo wkInfo)
        {
            NotifyCmdStage.Notify(
                mCmdNotifier,
                mProgressNotifier,
                BaseCommandsLocalization.Name.ApplyingWorkspaceMovementsMessage);

            // Local moves are matched with the default moved-matching options.
            // GetPathsNotCheckedOutWithLockErrors then turns the errors this apply ignored into
            // the path list that the shelve and undo steps receive as localPathsToInclude.
            ApplyLocalChangesResult applyMovementsResult = BaseCommands.Merge.ApplyWorkspaceLocalChanges.ApplyForShelve(
                wkInfo, DefaultMovedMatchingOptions.Build());

            return BaseCommands.GetPathsNotCheckedOutWithLockErrors.Get(applyMovementsResult.IgnoredErrors);
        }

        long Commands.IShelveBeforeSwitchOperations.ShelvePendingChanges(
            WorkspaceInfo wkInfo,
            List<string> localPathsToInclude)
        {
            NotifyCmdStage.Notify(
                mCmdNotifier,
                mProgressNotifier,
                BaseCommandsLocalization.Name.ShelveBeforeSwitchMessage);

            // Both branches shelve from the workspace root, with localPathsToInclude passed
            // alongside.
            List<string> paths = new List<string> { wkInfo.ClientPath };

            string comment = AutomaticShelveComment.CreateForWorkspace(
                wkInfo, new BaseCommandsImpl());

            // GameUI workspaces use a partial shelve, and the result is the id of the changeset
            // that shelve created.
            if (CmConnection.Get().GetWorkspaceTreeHandler().IsGameUIWorkspace(wkInfo))
            {
                PartialCheckinCmdImpl checkinCmd = new PartialCheckinCmdImpl(
                    mCmdNotifier, wkInfo);

                List<ItemError> innerErrors;
                GameUI.Checkin.CheckinTree checkinTree = checkinCmd.PartialShelve(
                    paths, comment, localPathsToInclude, false, out innerErrors);

                return checkinTree.CreatedChangesetId;
            }

            // Default CheckIn
            Commands.CheckIn.CheckinParams parameters =
                new Commands.CheckIn.CheckinParams();

            parameters.comment = comment;
            parameters.time = System.DateTime.MinValue;
            parameters.flags =
                Commands.CheckIn.CheckinFlags.Recurse |
                Commands.CheckIn.CheckinFlags.KeepItemsLocked |
                Commands.CheckIn.CheckinFlags.CheckinShelveOnly;
            parameters.paths = paths.ToArray();

            return CreateShelve.Create(
                wkInfo,
                parameters,
                localPathsToInclude,
                mCmdNotifier,
                false); // never keep checkout info for changes to be switched automatically
        }

        void Commands.IShelveBeforeSwitchOperations.UndoPendingChanges(
            WorkspaceInfo wkInfo, List<string> localPathsToInclude)
        {
            NotifyCmdStage.Notify(
                mCmdNotifier,
                mProgressNotifier,
                BaseCommandsLocalization.Name.DeletingCheckoutUndoneMessage);

            // Receives the same path list that the shelve step used.
            ShelveBeforeSwitchOperations.UndoShelvedChanges(
                wkInfo, localPathsToInclude, mCmdNotifier);
        }

        readonly IProgressNotifier mProgressNotifier;
        readonly ICmdNotifier mCmdNotifier;
    }
}
