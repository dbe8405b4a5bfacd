/*
 * Runs the same workflow as SwitchToBranchCmd, inheriting all of its option handling and
 * execution, and replaces only the description, usage and help texts with its own localized
 * resources.
 */
using Codice.CM.Common;
using Codice.Client.BaseCommands;


namespace Codice.Client.Cm.Commands
{
    internal class SwitchCmd : SwitchToBranchCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_SWITCH");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_SWITCH");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_SWITCH");
        }
    }
}
