/*
 * Asks the console user what to do when a shelveset applied after a switch has conflicts: view the
 * conflicts, apply it anyway, or cancel, with cancel as the default choice. When built for
 * non-interactive use it never prompts; it logs a warning and returns Cancel, so an unattended run
 * leaves the shelveset unapplied. PendingChangesAfterSwitch calls it again after each
 * ViewConflicts answer.
 */
using Codice.Client.BaseCommands;

using Codice.Client.Common;

using L10N = Codice.Client.BaseCommands.BaseCommandsLocalization;

namespace Codice.Client.Cm.Commands
{
    using Commands = Codice.Client.Commands;

    internal sealed class CliApplyShelveWithConflictsQuestioner :
        Commands.IApplyShelveWithConflictsQuestioner
    {
        internal CliApplyShelveWithConflictsQuestioner(
            IConsolePrinter printer, IConsoleReader reader, bool ignoreQuestion)
        {
            mUserAnswer = new UserMultipleChoiceAnswer(printer, reader);
            mbIgnoreQuestion = ignoreQuestion;
        }

        Commands.ApplyShelveWithConflictsAction
            Commands.IApplyShelveWithConflictsQuestioner.ApplyShelveWithConflicts(
                string dstObject, long shelvesetId)
        {
            // Checked before any console output, so a non-interactive run never waits on the
            // reader.
            if (mbIgnoreQuestion)
            {
                mLog.Warn("Ignoring ApplyShelveWithConflicts question because the CLI is in non-interactive mode. Best effort policy for this case is 'Cancel'.");

                return Commands.ApplyShelveWithConflictsAction.Cancel;
            }

            // The shelveset id is negated for display, so an id of -12 is shown as 12.
            string message = BaseCommandsLocalization.GetString(
                L10N.Name.ApplyShelvesetWithConflictsMessage, -shelvesetId);

            var answer = mUserAnswer.Ask(message,
                UserMultipleChoiceAnswer.Answer<Commands.ApplyShelveWithConflictsAction>.Build(
                    Commands.ApplyShelveWithConflictsAction.ViewConflicts,
                    L10N.Name.ApplyShelvesetPrintConflictsOption),
                UserMultipleChoiceAnswer.Answer<Commands.ApplyShelveWithConflictsAction>.Build(
                    Commands.ApplyShelveWithConflictsAction.ApplyShelve,
                    L10N.Name.ApplyShelvesetApplyOption),
                UserMultipleChoiceAnswer.Answer<Commands.ApplyShelveWithConflictsAction>.BuildDefault(
                    Commands.ApplyShelveWithConflictsAction.Cancel,
                    L10N.Name.ApplyShelvesetCancelOption));

            return answer.Value;
        }

        readonly UserMultipleChoiceAnswer mUserAnswer;
        readonly bool mbIgnoreQuestion;

        /// <summary>
        /// Uses the same logger name as the other questioners and PendingChangesBeforeSwitch, so
        /// their warnings share one log category.
        /// </summary>
        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("PendingChangesBeforeSwitch");
    }
}
