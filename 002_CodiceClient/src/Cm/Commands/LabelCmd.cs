/*
 * Dispatches the label command to one of its subcommands: create, delete, rename or edit comment.
 * CreateSubCommand peeks at the first raw argument and picks the subcommand. SubCommandFactory
 * uses that choice for Execute and also for the description, usage and help texts, so each text
 * can reflect the chosen subcommand. With no argument at all, Execute prints the usage text and
 * returns 1.
 */
using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    class LabelCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString(
                 "CMD_DESCRIPTION_LABEL");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString(
                 "CMD_USAGE_LABEL");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString(
                 "CMD_HELP_LABEL");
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

            BaseConsoleCmd subCommand = SubCommandFactory.GetSubCommand(
                cla, this, CreateSubCommand);

            if (subCommand != null)
                return subCommand.Execute(cla);

            notifier.NotifyError(GetUsage(cla));
            return 1;
        }

        /// <summary>
        /// A recognized verb or its alias is consumed, so the subcommand sees only its own
        /// arguments. Any other word is left in place and treated as create, so "label BL100" and
        /// "label create BL100" reach the same subcommand with the same remaining arguments.
        /// </summary>
        static BaseConsoleCmd CreateSubCommand(CommandLineArguments cla)
        {
            string argument = cla.PeekRawArgument();

            // An empty or missing argument gives null, which Execute turns into the usage error.
            if (string.IsNullOrEmpty(argument))
                return null;

            bool mustReadArgument = true;
            BaseConsoleCmd cmd = null;

            switch (argument)
            {
                case "create":
                case "mk":
                    cmd = new LabelCreateCmd();
                    break;
                case "delete":
                case "rm":
                    cmd = new LabelDeleteCmd();
                    break;
                case "rename":
                    cmd = new LabelRenameCmd();
                    break;
                case "editcomment":
                case "edit":
                    cmd = new LabelEditCommentCmd();
                    break;
                default:
                    mustReadArgument = false;
                    cmd = new LabelCreateCmd();
                    break;
            }

            if (mustReadArgument)
                cla.ReadRawArgument();

            return cmd;
        }
    }
}
