/*
 * Asks a yes/no question whose text is the localized explanation about discarding changes in a
 * deleted changeset, and returns true only when the answer is Yes.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class CliUndoDeletedChangesetChangesQuestion
    {
        internal static bool AllowDiscardAll(IConsolePrinter printer, IConsoleReader reader)
        {
            UserAnswer answer = new UserAnswer(printer, reader);
            UserAnswer.Answer resp =
                answer.AskYesNo(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.QUESTION_DISCARD_CHANGES_IN_DELETED_EXPLANATION));

            return resp == UserAnswer.Answer.Yes;
        }
    }
}
