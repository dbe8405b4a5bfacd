/*
 * A console command that prints the assembly version and always returns exit code 0.
 */
using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.Cm
{
    public class VersionCmd : Commands.BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_VERSION");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_VERSION");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_VERSION");
        }

        public override int Execute(CommandLineArguments cla)
        {
            NotifyMessage(GetVersion());
            return 0;
        }

        public string GetVersion()
        {
            // GetType() returns the runtime type, so a subclass defined in another assembly would
            // report that assembly's version.
            return GetType().Assembly.GetName().Version.ToString();
        }
    }
}
