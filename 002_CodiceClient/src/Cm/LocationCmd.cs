/*
 * A console command that prints the file path of the current process's main module and always
 * returns exit code 0.
 */
using System.Diagnostics;

using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.Cm
{
    public class LocationCmd : Commands.BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_LOCATION");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_LOCATION");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_LOCATION");
        }

        public override int Execute(CommandLineArguments cla)
        {
            NotifyMessage(GetLocation());
            return 0;
        }

        string GetLocation()
        {
            // This is the executable of the running process. When the code runs inside a separate
            // host program, the path is the host's file rather than this assembly's.
            return Process.GetCurrentProcess().MainModule.FileName;
        }
    }
}
