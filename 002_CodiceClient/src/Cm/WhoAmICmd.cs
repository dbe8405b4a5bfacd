/*
 * A console command that prints the current user, taken from UserInfo.Get(). It returns exit code
 * 0 in both of its cases.
 */
using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.Cm
{
    public class WhoAmICmd : Commands.BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_WHOAMI");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_WHOAMI");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_WHOAMI");
        }

        public override int Execute(CommandLineArguments cla)
        {
            // --seid takes priority and prints the Data of the current SEID. Without it, the
            // command prints the user name.
            if (cla["--seid"] != null)
            {
                NotifyMessage(UserInfo.Get().GetCurrentSEID().Data);
                return 0;
            }

            NotifyMessage(UserInfo.Get().GetCurrentUserName());

            return 0;
        }
    }
}
