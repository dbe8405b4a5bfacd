/*
 * Dispatches the branch command to a subcommand chosen by its first raw argument, and builds help
 * text for whichever subcommand the arguments select. Known verbs and their aliases, such as
 * mk/create, rm/delete and editcomment/edit, are consumed before the subcommand runs. Any other
 * first argument is left in place and treated as a branch create, so a bare branch spec creates
 * that branch. When no argument follows, no subcommand is built, and Execute prints usage and
 * returns 1.
 */
using Codice.CM.Common;
using Codice.Client.BaseCommands.BranchExplorer;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class BranchCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_BRANCH");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_BRANCH");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_BRANCH");
        }

        public override string GetDescription(CommandLineArguments cla)
        {
            // Each help method passes the selected subcommand, possibly null, to
            // SubCommandHelpBuilder together with this command's own texts.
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
                SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand), cla, DoGetDescription(),
                DoGetUsage(), DoGetHelp());
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            BaseConsoleCmd subCmd = SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand);

            if (subCmd != null)
                return subCmd.Execute(cla);

            // Reached when no subcommand is produced, as when no argument follows the command.
            cmdNotifier.NotifyError(GetUsage(cla));
            return 1;
        }

        static BaseConsoleCmd CreateSubCommand(CommandLineArguments cla)
        {
            // Peeks instead of reading, so the argument is consumed only when it names a verb.
            string arg = cla.PeekRawArgument();

            if (string.IsNullOrEmpty(arg))
                return null;

            bool useRawArgument = true;
            BaseConsoleCmd result = null;

            switch (arg)
            {
                case "mk":
                case "create":
                    result = new BranchCreateCmd();
                    break;
                case "rm":
                case "delete":
                    result = new BranchDeleteCmd();
                    break;
                case "rename":
                    result = new BranchRenameCmd();
                    break;
                case "editcomment":
                case "edit":
                    result = new BranchEditCommentCmd();
                    break;
                case "hide":
                    result = new BranchHideCmd();
                    break;
                case "history":
                    result = new BranchHistoryCmd();
                    break;
                case "showmain":
                    result = new BranchShowMainCmd();
                    break;
                case "showmerges":
                    result = new BranchShowMergesCmd();
                    break;
                case "unhide":
                    result = new BranchUnhideCmd();
                    break;
                default:
                    // An unknown word is left unread so that BranchCreateCmd reads it as the
                    // branch spec.
                    useRawArgument = false;
                    result = new BranchCreateCmd();
                    break;
            }

            // Consumes the verb so that the subcommand's first ReadArgument returns what follows
            // it.
            if (useRawArgument)
                cla.ReadRawArgument();

            return result;
        }
    }
}
