/*
 * Routes the attribute command to one of its subcommands. CreateSubCommand reads the next argument
 * and maps it, including the short aliases, to a command object. SubCommandFactory uses that
 * mapping both for running and for the description, usage and help texts, so help and execution
 * follow the same choice. An unknown or missing name gives no subcommand, and Execute then prints
 * usage and returns 1.
 */
using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class AttributeCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ATTRIBUTE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ATTRIBUTE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ATTRIBUTE");
        }

        public override string GetDescription(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetDescription(
                SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand), cla, DoGetDescription());
        }

        public override string GetUsage(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetUsage(
                SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand),
                cla, DoGetDescription(), DoGetUsage());
        }

        public override string GetHelp(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetHelp(
                SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand),
                cla, DoGetDescription(), DoGetUsage(), DoGetHelp());
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            // Wildcard expansion is switched off on cla before the subcommand name or any of its
            // arguments is read.
            cla.DontExpandWildcards();

            BaseConsoleCmd subcommand = SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand);

            // The chosen subcommand gets the same cla, and its exit code is returned unchanged.
            if (subcommand != null)
                return subcommand.Execute(cla);

            notifier.NotifyError(GetUsage(cla));
            return 1;
        }

        /// <summary>
        /// Reads one argument. A null argument matches no case and falls to default, so a bare
        /// command returns null just as an unknown name does.
        /// </summary>
        static BaseConsoleCmd CreateSubCommand(CommandLineArguments cla)
        {
            switch (cla.ReadArgument())
            {
                case "create":
                case "mk":
                    return new AttributeCreateCmd();
                case "delete":
                case "rm":
                    return new AttributeDeleteCmd();
                case "rename":
                    return new AttributeRenameCmd();
                case "edit":
                    return new AttributeEditCmd();
                case "set":
                    return new AttributeSetCmd();
                case "unset":
                    return new AttributeUnsetCmd();
                default:
                    return null;
            }
        }
    }
}
