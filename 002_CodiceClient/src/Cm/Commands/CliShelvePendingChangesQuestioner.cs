/*
 * Asks the console user how to handle pending changes before a switch: shelve them, shelve them
 * and bring them to the new workspace state, or cancel. The bring option appears only when
 * canBringChanges is true, and Cancel is the default. When shelved changes already exist, the
 * shelve option's label gets an extra overwrite notice, because a plain Shelve answer leads
 * PendingChangesBeforeSwitch to delete those changes. In non-interactive mode no prompt is shown
 * and an action is picked from canBringChanges alone.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Common;

using L10N = Codice.Client.BaseCommands.BaseCommandsLocalization;

namespace Codice.Client.Cm.Commands
{
    using Commands = Codice.Client.Commands;

    internal sealed class CliShelvePendingChangesQuestioner :
        Commands.IShelvePendingChangesQuestioner
    {
        internal CliShelvePendingChangesQuestioner(
            IConsolePrinter printer, IConsoleReader reader, bool bIgnoreQuestion)
        {
            mUserMultipleChoiceAnswer = new UserMultipleChoiceAnswer(printer, reader);
            mbIgnoreQuestion = bIgnoreQuestion;
        }

        Commands.ShelvePendingChangesAction
            Commands.IShelvePendingChangesQuestioner.ShelvePendingChanges(
                string srcObject,
                string dstObject,
                bool canBringChanges,
                bool warnOverwriteExistingShelves)
        {
            // On the interactive path, the set of choices depends only on canBringChanges.
            if (!mbIgnoreQuestion)
            {
                return canBringChanges ?
                    AskBringChangesOrShelveOrCancel(mUserMultipleChoiceAnswer, warnOverwriteExistingShelves) :
                    AskShelveOrCancel(mUserMultipleChoiceAnswer, warnOverwriteExistingShelves);
            }

            // The non-interactive policy brings the changes when possible and otherwise just
            // shelves. Cancel is never chosen here, so an unattended switch goes ahead.
            Commands.ShelvePendingChangesAction action = canBringChanges ?
                Commands.ShelvePendingChangesAction.ShelveAndBring :
                Commands.ShelvePendingChangesAction.Shelve;

            mLog.WarnFormat("Ignoring ShelvePendingChanges question because the CLI is in non-interactive mode. Best effort policy for this case is '{0}'.", action);

            return action;
        }

        /// <summary>
        /// A two-choice prompt, Shelve or Cancel; the cancel label reuses the apply-shelveset
        /// cancel text.
        /// </summary>
        static Commands.ShelvePendingChangesAction AskShelveOrCancel(
            UserMultipleChoiceAnswer userAnswer,
            bool warnOverwriteExistingShelves)
        {
            string message = BaseCommandsLocalization.GetString(
                L10N.Name.ShelveBeforeSwitchQuestion);

            var answer = userAnswer.Ask(message,
                UserMultipleChoiceAnswer.Answer<Commands.ShelvePendingChangesAction>.Build(
                    Commands.ShelvePendingChangesAction.Shelve,
                    GetShelveOrBringPendingChangesQuestionShelveOption(warnOverwriteExistingShelves)),
                UserMultipleChoiceAnswer.Answer<Commands.ShelvePendingChangesAction>.BuildDefault(
                    Commands.ShelvePendingChangesAction.Cancel,
                    L10N.Name.ApplyShelvesetCancelOption));

            return answer.Value;
        }

        /// <summary>
        /// A three-choice prompt that adds ShelveAndBring between Shelve and the default Cancel.
        /// </summary>
        static Commands.ShelvePendingChangesAction AskBringChangesOrShelveOrCancel(
            UserMultipleChoiceAnswer userAnswer,
            bool warnOverwriteExistingShelves)
        {
            string message = BaseCommandsLocalization.GetString(
                L10N.Name.ShelveOrBringPendingChangesQuestion);

            var answer = userAnswer.Ask(message,
                UserMultipleChoiceAnswer.Answer<Commands.ShelvePendingChangesAction>.Build(
                    Commands.ShelvePendingChangesAction.Shelve,
                    GetShelveOrBringPendingChangesQuestionShelveOption(warnOverwriteExistingShelves)),
                UserMultipleChoiceAnswer.Answer<Commands.ShelvePendingChangesAction>.Build(
                    Commands.ShelvePendingChangesAction.ShelveAndBring,
                    L10N.Name.ShelveOrBringPendingChangesQuestionShelveAndBringOption),
                UserMultipleChoiceAnswer.Answer<Commands.ShelvePendingChangesAction>.BuildDefault(
                    Commands.ShelvePendingChangesAction.Cancel,
                    L10N.Name.ApplyShelvesetCancelOption));

            return answer.Value;
        }

        /// <summary>
        /// Builds the Shelve label. Without the warning it is the plain shelve text; with it, the
        /// shelve text and the overwrite text are joined by one space, so texts A and B give "A B".
        /// </summary>
        static string GetShelveOrBringPendingChangesQuestionShelveOption(bool warnOverwriteExistingShelves)
        {
            if (!warnOverwriteExistingShelves)
                return BaseCommandsLocalization.GetString(L10N.Name.ShelveOption);

            return string.Format("{0} {1}",
                BaseCommandsLocalization.GetString(L10N.Name.ShelveOption),
                BaseCommandsLocalization.GetString(L10N.Name.ShelveOverwriteOption));
        }

        /// <summary>
        /// Shared by both prompts and built once per questioner from the printer and reader.
        /// </summary>
        readonly UserMultipleChoiceAnswer mUserMultipleChoiceAnswer;
        readonly bool mbIgnoreQuestion;

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("PendingChangesBeforeSwitch");
    }
}
