/*
 * Prints reference text about find queries. After an option check with no registered options, it
 * sends a localized heading followed by the command's own help string, and returns 0 once the
 * check passes.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class ShowFindObjectsCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString(
                "CMD_DESCRIPTION_SHOW_FIND_OBJECTS");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString(
                "CMD_USAGE_SHOW_FIND_OBJECTS");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString(
                "CMD_HELP_SHOW_FIND_OBJECTS");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string error;
            if (!CheckCommandOptions.Check(cla, null, out error))
            {
                notifier.NotifyError(error);
                return 1;
            }

            notifier.NotifyMessage(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.ShowFindObjectsCommand));

            // This is the same help key that DoGetHelp uses, so the help output and the command's
            // output show identical text.
            notifier.NotifyMessage(
                    CmHelpLocalization.GetString(
                        "CMD_HELP_SHOW_FIND_OBJECTS"));

            return 0;
        }
    }
}
