/*
 * Top-level access-token command that dispatches create, list, revoke, reveal and admin.
 * CreateSubCommand reads the next argument to choose the command. Description, usage and help are
 * composed by SubCommandHelpBuilder from that subcommand, possibly null, and this command's texts.
 * Execute passes the same arguments to the chosen subcommand and returns its exit code, or prints
 * the usage and returns 1 when nothing matched.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    public sealed class AccessTokenCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ACCESS_TOKEN");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ACCESS_TOKEN");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ACCESS_TOKEN");
        }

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

            // Reached when no subcommand matched; the usage goes out as an error, and exit code 1
            // signals failure.
            notifier.NotifyError(GetUsage(cla));
            return 1;
        }

        /// <summary>
        /// "revoke" here and under admin create the same AccessTokenRevokeCmd class; only the help
        /// texts chosen by AccessTokenAdminCmd differ. Any other word, or none, gives null.
        /// </summary>
        static BaseConsoleCmd CreateSubCommand(CommandLineArguments cla)
        {
            switch (cla.ReadArgument())
            {
                case "create":
                    return new AccessTokenCreateCmd();
                case "list":
                    return new AccessTokenListCmd();
                case "revoke":
                    return new AccessTokenRevokeCmd();
                case "reveal":
                    return new AccessTokenRevealCmd();
                case "admin":
                    return new AccessTokenAdminCmd();
                default:
                    return null;
            }
        }
    }
}
