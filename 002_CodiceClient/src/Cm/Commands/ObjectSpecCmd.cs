/*
 * Prints this command's localized description followed by its help text and returns 0;
 * command-line arguments are neither validated nor read.
 */
using Codice.Client.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal class ObjectSpecCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CM.Common.CmHelpLocalization.GetString("CMD_DESCRIPTION_OBJECTSPEC");
        }

        protected override string DoGetUsage()
        {
            return CM.Common.CmHelpLocalization.GetString("CMD_USAGE_OBJECTSPEC");
        }

        protected override string DoGetHelp()
        {
            return CM.Common.CmHelpLocalization.GetString("CMD_HELP_OBJECTSPEC");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            // The description goes out before the help, each as a separate notifier message.
            cmdNotifier.NotifyMessage(DoGetDescription());
            cmdNotifier.NotifyMessage(DoGetHelp());

            return 0;
        }
    }
}
