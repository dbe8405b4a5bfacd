/*
 * Asks the console user whether a switch or update should go ahead despite pending changes,
 * returning true only for a Yes answer. In non-interactive mode it skips the question, logs a
 * warning and returns true, so the operation proceeds with the changes left in place.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Common;

using L10N = Codice.Client.BaseCommands.BaseCommandsLocalization;

namespace Codice.Client.Cm.Commands
{
    using Commands = Codice.Client.Commands;

    internal class CliContinueWithPendingQuestioner :
        Commands.IContinueWithPendingChangesQuestioner
    {
        internal CliContinueWithPendingQuestioner(
            IConsolePrinter printer, IConsoleReader reader, bool bIgnoreQuestion)
        {
            mUserAnswer = new UserAnswer(printer, reader);
            mbIgnoreQuestion = bIgnoreQuestion;
        }

        public bool ContinueWithPendingChanges()
        {
            // Any answer other than Yes counts as not continuing.
            if (!mbIgnoreQuestion)
            {
                UserAnswer.Answer answer = mUserAnswer.AskYesNo(
                    BaseCommandsLocalization.GetString(
                        L10N.Name.ContinueWithPendingChangesQuestion));

                return answer == UserAnswer.Answer.Yes;
            }

            mLog.Warn("Ignoring ContinueWithPendingChanges question because the CLI is in non-interactive mode. Best effort policy for this case is 'true'.");
            return true;
        }

        readonly UserAnswer mUserAnswer;
        readonly bool mbIgnoreQuestion;

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("PendingChangesBeforeSwitch");
    }
}
