/*
 * Dispatches the allowlist subcommands add, remove and show. SubCommandFactory.GetSubCommand is
 * given CreateSubCommand, which reads the next argument and maps it to a command. Description,
 * usage and help are delegated to SubCommandHelpBuilder along with the found subcommand and this
 * command's own texts. Execute runs the subcommand with the same arguments, or prints the usage
 * and returns 1 when the word is missing or unknown.
 */
using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.BaseCommands;

namespace Codice.Client.Cm.Commands
{
    public sealed class AccessTokenAdminAllowlistCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ACCESS_TOKEN_ADMIN_ALLOWLIST");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ACCESS_TOKEN_ADMIN_ALLOWLIST");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ACCESS_TOKEN_ADMIN_ALLOWLIST");
        }

        /// <summary>
        /// Each help method resolves the subcommand afresh and hands it to SubCommandHelpBuilder,
        /// null when nothing matched, together with this command's texts.
        /// </summary>
        public override string GetDescription(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetDescription(
                SubCommandFactory.GetSubCommand(
                    cla, this, CreateSubCommand),
                cla, DoGetDescription());
        }

        public override string GetUsage(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetUsage(
                SubCommandFactory.GetSubCommand(
                    cla, this, CreateSubCommand),
                cla, DoGetDescription(), DoGetUsage());
        }

        public override string GetHelp(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetHelp(
                SubCommandFactory.GetSubCommand(
                    cla, this, CreateSubCommand),
                cla, DoGetDescription(), DoGetUsage(), DoGetHelp());
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;
            
            BaseConsoleCmd subCommand = 
                SubCommandFactory.GetSubCommand(
                    cla, this, CreateSubCommand);

            if (subCommand != null)
                return subCommand.Execute(cla);

            notifier.NotifyError(GetUsage(cla));
            return 1;
        }

        /// <summary>
        /// Any word other than add, remove or show, including a missing one, yields null, which
        /// Execute treats as a usage error.
        /// </summary>
        static BaseConsoleCmd CreateSubCommand(CommandLineArguments cla)
        {
            switch (cla.ReadArgument())
            {
                case "add":
                    return new AccessTokenAdminAllowlistAddCmd();
                case "remove":
                    return new AccessTokenAdminAllowlistRemoveCmd();
                case "show":
                    return new AccessTokenAdminAllowlistShowCmd();
                default:
                    return null;
            }
        }
    }
}
