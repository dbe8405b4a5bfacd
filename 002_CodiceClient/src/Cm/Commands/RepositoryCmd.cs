/*
 * Routes the repository command to its subcommands. Description, usage and help use the command's
 * own text when no argument follows. Otherwise they ask SubCommandHelpBuilder for the text of the
 * subcommand that SubCommandFactory picks through CreateSubCommand. Execute runs the same picked
 * subcommand, and only when the factory returns none does it print the usage and return 1.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class RepositoryCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_REPOSITORY");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_REPOSITORY");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_REPOSITORY");
        }

        public override string GetDescription(
            Codice.Client.Common.CommandLineArguments cla)
        {
            // PeekArgument leaves the argument unread, so asking for help never consumes the
            // subcommand name.
            if (cla == null || cla.PeekArgument() == null)
                return DoGetDescription();

            return SubCommandHelpBuilder.GetDescription(
                SubCommandFactory.GetSubCommand(
                    cla, this, CreateSubCommand), cla, DoGetDescription());
        }

        public override string GetUsage(
            Codice.Client.Common.CommandLineArguments cla)
        {
            // Usage text begins with the description, and help adds the help text after both.
            if (cla == null || cla.PeekArgument() == null)
                return DoGetDescription() + DoGetUsage();

            return SubCommandHelpBuilder.GetUsage(
                SubCommandFactory.GetSubCommand(
                    cla, this, CreateSubCommand),
                cla, DoGetDescription(), DoGetUsage());
        }

        public override string GetHelp(
            Codice.Client.Common.CommandLineArguments cla)
        {
            if (cla == null || cla.PeekArgument() == null)
                return DoGetDescription() + DoGetUsage() + DoGetHelp();

            return SubCommandHelpBuilder.GetHelp(
                SubCommandFactory.GetSubCommand(
                    cla, this, CreateSubCommand),
                cla, DoGetDescription(), DoGetUsage(), DoGetHelp());
        }

        public override int Execute(Codice.Client.Common.CommandLineArguments cla)
        {
            BaseConsoleCmd subCommand = SubCommandFactory.GetSubCommand(
                cla, this, CreateSubCommand);

            if (subCommand != null)
                return subCommand.Execute(cla);

            ((Codice.Client.Commands.ICmdNotifier)this).NotifyError(GetUsage(cla));

            return 1;
        }

        /// <summary>
        /// An empty or missing name selects listing. Known names and their aliases ("mk"/"create",
        /// "rm"/"delete", "ls"/"list") map to their commands. Any other word selects creation
        /// without being consumed, so in "repository myserver" the word "myserver" stays to be read
        /// by the create command as its first argument.
        /// </summary>
        static BaseConsoleCmd CreateSubCommand(
            Codice.Client.Common.CommandLineArguments cla)
        {
            string commandName = cla.PeekArgument();

            if (String.IsNullOrEmpty(commandName))
                return new RepositoryListCmd();

            bool bCmdExists = true;

            BaseConsoleCmd result = null;

            switch (commandName)
            {
                case "mk":
                case "create":
                    result = new RepositoryCreateCmd();
                    break;
                case "rm":
                case "delete":
                    result = new RepositoryDeleteCmd();
                    break;
                case "ls":
                case "list":
                    result = new RepositoryListCmd();
                    break;
                case "rename":
                    result = new RepositoryRenameCmd();
                    break;
                case "add":
                    result = new RepositoryAddCmd();
                    break;
                default:
                    bCmdExists = false;
                    result = new RepositoryCreateCmd();
                    break;
            }

            // Only a recognised subcommand word is consumed. An unknown word is left in place for
            // the create command.
            if (bCmdExists)
                cla.ReadArgument();

            return result;
        }
    }
}
