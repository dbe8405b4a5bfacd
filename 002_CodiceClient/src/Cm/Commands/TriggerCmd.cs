/*
 * Implements the trigger command as a dispatcher: the first raw argument picks one of five
 * subcommands, and help, usage, description and execution are handed to that subcommand when one
 * is found. Each public entry point resolves the subcommand again through SubCommandFactory,
 * passing CreateSubCommand as the builder. It also passes this command's own localized texts to
 * SubCommandHelpBuilder. Execute returns the subcommand's exit code, or prints usage and returns 1
 * when nothing matched.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    class TriggerCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_TRIGGER");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_TRIGGER");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_TRIGGER");
        }

        public override string GetDescription(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetDescription(
                SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand),
                cla, DoGetDescription());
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

            BaseConsoleCmd subCmd = SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand);

            // A null result means the subcommand word was missing or not one that CreateSubCommand
            // recognizes.
            if (subCmd != null)
                return subCmd.Execute(cla);

            // Usage is shown as the error text, so an unknown word like "remove" tells the user
            // which subcommands exist.
            notifier.NotifyError(GetUsage(cla));
            return 1;
        }

        /// <summary>
        /// Maps the next raw argument to a new subcommand instance; create/mk, delete/rm and
        /// list/ls are aliases, while edit and showtypes have none. The string switch matches
        /// exactly and case-sensitively, so "Create", "del" or a null argument all reach the final
        /// return null.
        /// </summary>
        static BaseConsoleCmd CreateSubCommand(CommandLineArguments cla)
        {
            string subCommand = cla.ReadRawArgument();

            switch(subCommand)
            {
                case "create":
                case "mk":
                    return new TriggerCreateCmd();

                case "delete":
                case "rm":
                    return new TriggerDeleteCmd();

                case "list":
                case "ls":
                    return new TriggerListCmd();

                case "edit":
                    return new TriggerEditCmd();

                case "showtypes":
                    return new TriggerShowTypesCmd();
            };

            return null;
        }
    }
}
