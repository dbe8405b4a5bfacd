/*
 * Console command that puts a server into admin read-only mode, takes it out of that mode, or
 * prints its read-only status. Help texts come from localized resources. Execute checks the
 * options and arguments, reads an action word and a server name, and dispatches to
 * AdminReadonlyCmdImpl. It returns 0 on success and 1 after printing the usage for bad input.
 */
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.BaseCommands.Admin;
using BaseCmdResources = Codice.Client.BaseCommands.BaseCommandsLocalization;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands.Admin
{
    internal class AdminReadonlyCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ADMIN_READONLY");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ADMIN_READONLY");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ADMIN_READONLY");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string errMsg;

            if (!CheckCommandOptions.Check(cla, null, out errMsg))
            {
                notifier.NotifyError(errMsg);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // Fewer than three arguments is rejected before any argument is read.
            if (cla.ArgumentCount() < 3)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            var action = cla.ReadArgument();
            // The second argument goes through GetServerNameOrDefault with the organization
            // resolver rather than being used as typed.
            var server = GetServerNameOrDefault(
                cla.ReadArgument(),
                this.UnityOrgResolver);

            // Any further argument after the server makes the command invalid and prints the
            // usage.
            if (cla.ReadArgument() != null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // The action word is matched case-sensitively, so "Enter" falls through to the usage
            // error.
            switch (action)
            {
                case "enter":
                    notifier.NotifyMessage(
                        BaseCmdResources.GetString(
                            BaseCmdResources.Name.ADMINREADONLY_ENTER_STARTED));

                    // If Enter throws, the success message below is never printed.
                    AdminReadonlyCmdImpl.Enter(server);

                    notifier.NotifyMessage(
                        BaseCmdResources.GetString(
                            BaseCmdResources.Name.ADMINREADONLY_ENTER_SUCCESS));
                    return 0;
                case "leave":
                    notifier.NotifyMessage(
                        BaseCmdResources.GetString(
                            BaseCmdResources.Name.ADMINREADONLY_LEAVE_STARTED));
                    AdminReadonlyCmdImpl.Leave(server);
                    notifier.NotifyMessage(
                        BaseCmdResources.GetString(
                            BaseCmdResources.Name.ADMINREADONLY_LEAVE_SUCCESS));
                    return 0;
                case "status":
                    // The status text comes straight from the implementation and is printed
                    // without a localized header.
                    notifier.NotifyMessage(
                        AdminReadonlyCmdImpl.GetStatus(server));
                    return 0;
            }

            // Reached only for an unrecognized action word.
            notifier.NotifyError(GetUsage(cla));
            return 1;
        }
    }
}
