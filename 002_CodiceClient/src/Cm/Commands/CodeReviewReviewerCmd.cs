/*
 * Groups the code review reviewer verbs under one command. Each call builds the subcommand from
 * the command line via CreateSubCommand. The command then either runs that subcommand or, for
 * help, passes it to SubCommandHelpBuilder with this command's own texts; the subcommand may be
 * null.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class CodeReviewReviewerCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_CODEREVIEW_REVIEWER");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_CODEREVIEW_REVIEWER");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_CODEREVIEW_REVIEWER");
        }

        public override string GetDescription(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetDescription(
                SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand), cla, DoGetDescription());
        }

        public override string GetUsage(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetUsage(
                SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand), cla, DoGetDescription(), DoGetUsage());
        }

        public override string GetHelp(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetHelp(
                SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand), cla, DoGetDescription(), DoGetUsage(), DoGetHelp());
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;
            // Each public method builds its own subcommand instance, and none is kept between
            // calls.
            BaseConsoleCmd subCommand = SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand);

            if (subCommand == null)
            {
                // An unknown or missing verb prints this command's usage as an error and exits
                // with code 1.
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            return subCommand.Execute(cla);
        }

        private static BaseConsoleCmd CreateSubCommand(CommandLineArguments cla)
        {
            // Maps 'add', 'remove', and 'list' with its alias 'ls'. Any other verb, 'rm' included,
            // and a null argument match no case and give null.
            switch (cla.ReadArgument())
            {
                case "add":
                    return new CodeReviewReviewerAddCmd();
                case "remove":
                    return new CodeReviewReviewerRemoveCmd();
                case "list":
                case "ls":
                    return new CodeReviewReviewerListCmd();
            }

            return null;
        }
    }
}
