/*
 * Prints a localized label followed by the names of all client permissions, after an option check
 * that registers no options; it returns 1 only when that check fails and 0 otherwise.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class ShowPermissionsCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString(
                "CMD_DESCRIPTION_SHOWPERMISSIONS");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString(
                "CMD_USAGE_SHOWPERMISSIONS");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString(
                "CMD_HELP_SHOWPERMISSIONS");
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
                    BaseCommandsLocalization.Name.ShowPermissionsLabel));

            // The names come as one value from GetAllPermissionNames and are sent in a single
            // message.
            notifier.NotifyMessage(
                ClientPermissions.GetAllPermissionNames());

            return 0;
        }
    }
}
