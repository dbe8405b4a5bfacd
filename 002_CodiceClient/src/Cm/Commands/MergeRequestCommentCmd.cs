/*
 * Dispatches the merge request comment sub-commands add, reply, edit and delete. The first
 * argument picks the sub-command, and description, usage and help are built from whichever one the
 * arguments name. Execute runs it, or reports this command's usage as an error with exit code 1.
 */
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    class MergeRequestCommentCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString(
                "CMD_DESCRIPTION_MERGEREQUEST_COMMENT");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString(
                "CMD_USAGE_MERGEREQUEST_COMMENT");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString(
                "CMD_HELP_MERGEREQUEST_COMMENT");
        }

        /// <summary>
        /// Resolving the sub-command here lets SubCommandHelpBuilder choose between its texts and
        /// this command's own.
        /// </summary>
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
            ICmdNotifier cmdNotifier = this;

            BaseConsoleCmd cmd = SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand);
            if (cmd == null)
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            return cmd.Execute(cla);
        }

        /// <summary>
        /// Reads rather than peeks at the first argument, so the word is consumed even when it
        /// matches nothing and null is returned. "add" and "mk" are aliases, as are "delete" and
        /// "rm".
        /// </summary>
        static BaseConsoleCmd CreateSubCommand(CommandLineArguments cla)
        {
            switch (cla.ReadArgument())
            {
                case "add":
                case "mk":
                    return new MergeRequestCommentAddCmd();
                case "reply":
                    return new MergeRequestCommentReplyCmd();
                case "edit":
                    return new MergeRequestCommentEditCmd();
                case "delete":
                case "rm":
                    return new MergeRequestCommentDeleteCmd();
                default:
                    return null;
            }
        }
    }
}
