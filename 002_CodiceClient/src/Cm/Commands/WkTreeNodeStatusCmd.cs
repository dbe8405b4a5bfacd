/*
 * Prints a numeric status for each path argument, one line per path in argument order, by giving
 * each symlink-resolved path to WkTreeNodeStatusCmdImpl and writing the result as an integer.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class WkTreeNodeStatusCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription() { return string.Empty; }
        protected override string DoGetUsage() { return CmHelpLocalization.GetString("CMD_USAGE_WKTREENODESTATUS"); }
        protected override string DoGetHelp() { return string.Empty; }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            try
            {
                string argument;
                while ((argument = cla.ReadArgument()) != null)
                {
                    argument = Platform.GetSymLinkPath(argument);

                    var wkTreeNodeStatusCmdImpl = new WkTreeNodeStatusCmdImpl(this);

                    var status = wkTreeNodeStatusCmdImpl.GetStatus(argument);

                    // The status is written as its integer value, not its name, so the output is
                    // one number per line.
                    cmdNotifier.NotifyMessage(((int)status).ToString());
                }

                // Checked after the loop: with no path arguments nothing is printed, and the usage
                // text goes out as an error with exit code 1.
                if (cla.ArgumentReadCount() == 0)
                {
                    cmdNotifier.NotifyError(GetUsage(cla));
                    return 1;
                }

                return 0;
            }
            catch (System.Exception ex)
            {
                // Any exception stops the remaining paths, but lines already printed stay. Exit
                // code -1 tells this apart from the usage error's 1.
                cmdNotifier.NotifyError(ex.Message);
                return -1;
            }
        }
    }
}
