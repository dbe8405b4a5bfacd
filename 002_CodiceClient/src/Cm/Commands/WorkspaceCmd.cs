/*
 * Routes the workspace console command to one of its subcommands. CreateSubCommand looks at the
 * first argument, consumes it only when it is a subcommand keyword, and leaves the remaining
 * arguments to the chosen command. Execute runs that command. The description, usage and help
 * overrides build their text from the same choice through SubCommandHelpBuilder, together with
 * this command's own localized strings.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class WorkspaceCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_WORKSPACE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_WORKSPACE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_WORKSPACE");
        }

        public override string GetDescription(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetDescription(
                SubCommandFactory.GetSubCommand(
                    cla, this, CreateSubCommand), cla, DoGetDescription());
        }

        public override string GetUsage(CommandLineArguments cla)
        {
            // A subcommand is resolved only when an argument exists. With none, null is passed and
            // the generic workspace usage is shown, rather than the text of the list subcommand
            // that CreateSubCommand would pick.
            return SubCommandHelpBuilder.GetUsage(
                !string.IsNullOrEmpty(cla.PeekArgument()) ?
                    SubCommandFactory.GetSubCommand(
                        cla, this, CreateSubCommand) : null, cla,
                DoGetDescription(), DoGetUsage());
        }

        public override string GetHelp(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetHelp(
                !string.IsNullOrEmpty(cla.PeekArgument()) ?
                    SubCommandFactory.GetSubCommand(
                        cla, this, CreateSubCommand) : null, cla,
                DoGetDescription(), DoGetUsage(), DoGetHelp());
        }

        public override int Execute(CommandLineArguments cla)
        {
            var subCommand = SubCommandFactory.GetSubCommand(
                cla, this, CreateSubCommand);

            // Null only when the first argument is not a keyword and fewer than two arguments are
            // present. The usage then goes out as a normal message with exit code 1.
            if (subCommand == null)
            {
                NotifyMessage(GetUsage(cla));
                return 1;
            }

            return subCommand.Execute(cla);
        }

        static BaseConsoleCmd CreateSubCommand(CommandLineArguments cla)
        {
            string firstArgument = cla.PeekArgument();

            // No arguments at all means listing workspaces, and nothing is consumed.
            if (string.IsNullOrEmpty(firstArgument))
                return new WorkspaceListCmd();

            var nextArgumentIsCommand = true;
            BaseConsoleCmd subCommand = null;

            switch (firstArgument)
            {
                case "create":
                case "mk":
                    subCommand = new WorkspaceCreateCmd();
                    break;

                case "delete":
                case "rm":
                    subCommand = new WorkspaceDeleteCmd();
                    break;

                case "list":
                case "ls":
                    subCommand = new WorkspaceListCmd();
                    break;

                case "move":
                case "mv":
                    subCommand = new WorkspaceMoveCmd();
                    break;

                case "rename":
                    subCommand = new WorkspaceRenameCmd();
                    break;

                // An unknown first word stays as a positional argument. With two or more
                // arguments, such as a path and a name, the line is treated as a create; otherwise
                // the result is null.
                default:
                    nextArgumentIsCommand = false;

                    if (cla.ArgumentCount() >= 2)
                        subCommand = new WorkspaceCreateCmd();

                    break;
            }

            // Consuming the keyword here means the subcommand's first ReadArgument returns its own
            // first argument.
            if (nextArgumentIsCommand)
                cla.ReadArgument(); // Discard the command

            return subCommand;
        }
    }
}
