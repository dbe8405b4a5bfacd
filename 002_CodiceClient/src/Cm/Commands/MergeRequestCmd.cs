/*
 * Dispatches the merge request sub-commands. The first argument picks the sub-command.
 * Description, usage and help are built by SubCommandHelpBuilder from whichever sub-command the
 * arguments name. Execute runs that sub-command with the same arguments or reports this command's
 * usage as an error.
 */
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    class MergeRequestCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString(
                "CMD_DESCRIPTION_MERGEREQUEST");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString(
                "CMD_USAGE_MERGEREQUEST");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString(
                "CMD_HELP_MERGEREQUEST");
        }

        /// <summary>
        /// The sub-command is resolved from cla here too, so SubCommandHelpBuilder gets the named
        /// sub-command, or null, along with this command's own texts.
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

            // With no recognised sub-command, the usage text is reported as an error and 1 is
            // returned.
            if (cmd != null)
                return cmd.Execute(cla);

            cmdNotifier.NotifyError(GetUsage(cla));
            return 1;
        }

        /// <summary>
        /// Peeks at the first argument and consumes it only when it names a sub-command, so an
        /// unknown word stays in cla. "mk" and "create" are aliases, as are "rm" and "delete";
        /// "reviewer" and "review" are separate commands.
        /// </summary>
        static BaseConsoleCmd CreateSubCommand(CommandLineArguments cla)
        {
            string cmd = cla.PeekArgument();

            if (string.IsNullOrEmpty(cmd))
                return null;

            switch (cmd)
            {
                case "mk":
                case "create":
                    cla.ReadArgument();
                    return new MergeRequestCreateCmd();
                case "edit":
                    cla.ReadArgument();
                    return new MergeRequestEditCmd();
                case "rm":
                case "delete":
                    cla.ReadArgument();
                    return new MergeRequestDeleteCmd();
                case "comment":
                    cla.ReadArgument();
                    return new MergeRequestCommentCmd();
                case "reviewer":
                    cla.ReadArgument();
                    return new MergeRequestReviewerCmd();
                case "review":
                    cla.ReadArgument();
                    return new MergeRequestReviewCmd();
            }

            return null;
        }
    }
}
