/*
 * Dispatches the merge request reviewer subcommands. The next positional argument selects add,
 * remove or list, with ls as an alias for list. Execution is delegated to the chosen subcommand.
 * Description, usage and help pass both the selected subcommand and this command's own text to
 * SubCommandHelpBuilder. A missing or unknown subcommand word makes Execute print the usage and
 * return 1.
 */
#nullable disable
using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class MergeRequestReviewerCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_MERGEREQUEST_REVIEWER");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_MERGEREQUEST_REVIEWER");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_MERGEREQUEST_REVIEWER");
        }

        /// <summary>
        /// Each of the three help methods resolves the subcommand on its own through
        /// SubCommandFactory and CreateSubCommand, passing the command line it was given.
        /// </summary>
        public override string GetDescription(Common.CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetDescription(
                SubCommandFactory.GetSubCommand(
                    cla,
                    this,
                    CreateSubCommand),
                cla,
                DoGetDescription());
        }

        public override string GetUsage(Common.CommandLineArguments cla)
        {
            // Usage receives this command's description as well as its usage text, so the builder
            // has both parent strings available.
            return SubCommandHelpBuilder.GetUsage(
                SubCommandFactory.GetSubCommand(
                    cla,
                    this,
                    CreateSubCommand),
                cla,
                DoGetDescription(),
                DoGetUsage());
        }

        public override string GetHelp(Common.CommandLineArguments cla)
        {
            // Help receives all three parent strings: description, usage and help.
            return SubCommandHelpBuilder.GetHelp(
                SubCommandFactory.GetSubCommand(
                    cla,
                    this,
                    CreateSubCommand),
                cla,
                DoGetDescription(),
                DoGetUsage(),
                DoGetHelp());
        }

        public override int Execute(Common.CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            BaseConsoleCmd subCommand = SubCommandFactory.GetSubCommand(
                cla,
                this,
                CreateSubCommand);

            // A null subcommand means CreateSubCommand did not recognise the word, so the usage
            // text is shown instead.
            if (subCommand == null)
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // The subcommand's exit code is returned unchanged.
            return subCommand.Execute(cla);
        }

        /// <summary>
        /// Maps the next positional argument to a new subcommand instance. Any other word yields
        /// null, and so does a null read, because a C# switch sends a null string to the default
        /// case.
        /// </summary>
        static BaseConsoleCmd CreateSubCommand(Common.CommandLineArguments cla)
        {
            switch (cla.ReadArgument())
            {
                case "add":
                    return new MergeRequestReviewerAddCmd();
                case "remove":
                    return new MergeRequestReviewerRemoveCmd();
                case "list":
                case "ls":
                    return new MergeRequestReviewerListCmd();
                default:
                    return null;
            }
        }
    }
}
