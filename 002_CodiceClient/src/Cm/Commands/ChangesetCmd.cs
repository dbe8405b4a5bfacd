/*
 * Dispatches the changeset command to its move, delete and edit-comment subcommands. The
 * subcommand is resolved through SubCommandFactory with CreateSubCommand as the factory, both in
 * Execute and in the description, usage and help overrides. The help builders receive that
 * subcommand, which may be null, together with this command's own localized texts. When no
 * subcommand is resolved, Execute prints the usage as an error and returns 1.
 */
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;


namespace Codice.Client.Cm.Commands
{
    class ChangesetCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_CHANGESET");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_CHANGESET");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_CHANGESET");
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

            if (subCmd != null)
                return subCmd.Execute(cla);

            notifier.NotifyError(GetUsage(cla));
            return 1;
        }

        /// <summary>
        /// Reads the next raw argument and matches it exactly and case-sensitively, so 'mv' gives a
        /// move command while 'MV' gives null. Aliases for the same subcommand share one case
        /// group.
        /// </summary>
        static BaseConsoleCmd CreateSubCommand(CommandLineArguments cla)
        {
            string subCommand = cla.ReadRawArgument();

            switch (subCommand)
            {
                case "move":
                case "mv":
                return new ChangesetMoveCmd();
                case "delete":
                case "remove":
                case "rm":
                return new ChangesetDeleteCmd();
                case "edit":
                case "editcomment":
                return new ChangesetEditCommentCmd();
            }

            // An unknown or absent subcommand yields null, which Execute turns into the usage
            // error.
            return null;
        }
    }
}
