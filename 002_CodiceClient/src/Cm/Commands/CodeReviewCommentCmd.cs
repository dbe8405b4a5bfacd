/*
 * Groups the code review comment verbs under one command. Each call builds the subcommand from the
 * command line through CreateSubCommand. Execution is then delegated to that subcommand, while
 * help goes to SubCommandHelpBuilder together with this command's own texts. The subcommand passed
 * to the builder may be null, so the builder decides which texts to show.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class CodeReviewCommentCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_CODEREVIEW_COMMENT");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_CODEREVIEW_COMMENT");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_CODEREVIEW_COMMENT");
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
            // The subcommand is built here again rather than shared with the help methods, and
            // each public method creates its own instance.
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
            // Maps the verb to its subcommand, with 'mk' as an alias of 'add' and 'rm' as an alias
            // of 'delete'. A null or unlisted verb such as 'list' matches no case and yields null.
            switch (cla.ReadArgument())
            {
                case "add":
                case "mk":
                    return new CodeReviewCommentAddCmd();
                case "reply":
                    return new CodeReviewCommentReplyCmd();
                case "edit":
                    return new CodeReviewCommentEditCmd();
                case "delete":
                case "rm":
                    return new CodeReviewCommentDeleteCmd();
            }

            return null;
        }
    }
}
