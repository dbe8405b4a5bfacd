/*
 * Finishes a switch by applying the shelveset made beforehand, when the before-switch step chose
 * to bring pending changes along. It asks the calculator for the merge outcome. Without conflicts
 * the shelve is applied straight away; otherwise the conflicts questioner decides between viewing
 * the conflicts, applying the shelve or cancelling.
 */
using Codice.Client.BaseCommands;

namespace Codice.Client.Cm.Commands
{
    using Commands = Codice.Client.Commands;

    class PendingChangesAfterSwitch
    {
        internal PendingChangesAfterSwitch(
            Commands.ICalculateApplyShelveAfterSwitchOperations calculateApplyShelveOperations,
            Commands.IApplyShelveWithConflictsQuestioner applyShelveQuestioner,
            Commands.ICmdNotifier notifier)
        {
            mCalculateApplyShelveOperations = calculateApplyShelveOperations;
            mApplyShelveQuestioner = applyShelveQuestioner;
            mNotifier = notifier;
        }

        internal void Apply(
            CM.Common.WorkspaceInfo wkInfo,
            PendingChangesBeforeSwitchResult switchResult)
        {
            // Nothing happens unless the before-switch result asks to bring changes, as
            // SwitchAllowedBringingChanges does for a ShelveAndBring answer.
            if (!switchResult.BringPendingChanges)
                return;

            // The repository is resolved from the workspace root path.
            Commands.IApplyShelveAfterSwitchOperations operations =
                mCalculateApplyShelveOperations.CalculateApplyShelve(
                    wkInfo,
                    GetRepositoryInfo.FromPath(wkInfo, wkInfo.ClientPath),
                    switchResult.ShelvesetId);

            if (!operations.HasConflicts)
            {
                operations.ApplyShelve();
                return;
            }

            Commands.ApplyShelveWithConflictsAction action =
                mApplyShelveQuestioner.ApplyShelveWithConflicts(
                    string.Empty, switchResult.ShelvesetId);

            // ViewConflicts prints the conflicts and asks again, so the user can look as often as
            // needed before choosing to apply or cancel.
            while (action == Commands.ApplyShelveWithConflictsAction.ViewConflicts)
            {
                operations.PrintConflicts();

                action = mApplyShelveQuestioner.ApplyShelveWithConflicts(
                    string.Empty, switchResult.ShelvesetId);
            }

            // On cancel the shelveset is left unapplied and the user is told, with its id negated
            // for the message.
            if (action == Commands.ApplyShelveWithConflictsAction.Cancel)
            {
                NotifyMessage(
                    BaseCommandsLocalization.Name.ApplyShelvesetCancelMessage,
                    -switchResult.ShelvesetId);
                return;
            }

            operations.ApplyShelve();
        }

        /// <summary>
        /// Sends a localized message through the notifier, or does nothing when no notifier was
        /// given.
        /// </summary>
        void NotifyMessage(
            BaseCommandsLocalization.Name message, params object[] args)
        {
            if (mNotifier == null)
                return;

            string localizedMessage =
                BaseCommandsLocalization.GetString(message, args);

            mNotifier.NotifyMessage(localizedMessage);
        }

        readonly Commands.ICalculateApplyShelveAfterSwitchOperations
            mCalculateApplyShelveOperations;

        readonly Commands.IApplyShelveWithConflictsQuestioner mApplyShelveQuestioner;
        readonly Commands.ICmdNotifier mNotifier;
    }
}
