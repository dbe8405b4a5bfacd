/*
 * Applies a shelveset onto a partial workspace once a switch has finished, reporting progress and
 * errors through the command notifier. It announces the stage and loads the shelveset's changeset
 * info from the repository server. It then hands that info to PartialShelvesetApplyCmdImpl with
 * forced, keep-source conflict resolution. If the apply reports no errors, the shelveset is
 * deleted from the server and true is returned. Otherwise each error is printed and false is
 * returned.
 */
using System.Collections.Generic;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class CliApplyShelveAfterPartialSwitchOperations :
        IApplyShelveAfterPartialSwitchOperations
    {
        public CliApplyShelveAfterPartialSwitchOperations(
            ICmdNotifier notifier)
        {
            mNotifier = notifier;
        }

        bool IApplyShelveAfterPartialSwitchOperations.ApplyShelve(
            WorkspaceInfo wkInfo,
            RepositoryInfo repInfo,
            long shelvesetId)
        {
            NotifyCmdStage.Notify(
                mNotifier, null,
                BaseCommandsLocalization.Name.BringChangesStgApplyingShelveset, -shelvesetId);

            PartialShelvesetApplyCmdImpl cmdImpl =
                new PartialShelvesetApplyCmdImpl(mNotifier);

            ChangesetInfo changeset = CmConnection.Get().GetItemHandler(
                repInfo.Server).GetChangesetInfo(repInfo.Id, shelvesetId);

            // Conflicts are resolved without asking, keeping the shelved (source) contributor.
            MergeResolutionOptions mergeOptions =
                new MergeResolutionOptions(
                    "Forced",
                    MergeContributorType.KeepSource,
                    false, false);

            // Passing false for bDontCheckout lets the apply check out conflicting files, and the
            // null launcher means no external merge tool is offered. Together with the forced
            // options, conflicts are settled without user interaction.
            List<ErrorMessage> errors = cmdImpl.Apply(
                wkInfo, changeset, mergeOptions,
                false, null, new UpdateProgress());

            // Deletion depends only on an empty error list, so any partly failed apply leaves the
            // shelveset on the server.
            if (errors.Count == 0)
            {
                CmConnection.Get().GetItemHandler(repInfo.Server).
                    DeleteChangeset(repInfo.Id, changeset.ChangesetId);

                return true;
            }

            PrintErrors(mNotifier, errors);
            return false;
        }

        static void PrintErrors(
            ICmdNotifier notifier,
            List<ErrorMessage> errors)
        {
            foreach (ErrorMessage error in errors)
            {
                // The error text goes in both as the raw message and as the second parameter,
                // after the "ERROR" tag.
                notifier.NotifyRawError(error.Error, new object[] { "ERROR", error.Error });
            }
        }

        readonly ICmdNotifier mNotifier;
    }
}
