/*
 * Dispatches the profile command to its list, create or delete subcommand and builds help text for
 * either the parent or the chosen subcommand. Description, usage and help fall back to the
 * parent's own strings when cla is null or has no further argument. Otherwise
 * SubCommandFactory.GetSubCommand resolves the subcommand through CreateSubCommand, and
 * SubCommandHelpBuilder merges its text with the parent's. Execute runs the resolved subcommand
 * with the same argument object, printing usage and returning 1 when nothing matches.
 */
using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class ProfileCmd : BaseConsoleCmd
    {
        public override string GetDescription(CommandLineArguments cla)
        {
            // A bare profile command with no following argument shows only the parent's own text.
            if (cla == null || cla.PeekArgument() == null)
                return DoGetDescription();

            return SubCommandHelpBuilder.GetDescription(SubCommandFactory.GetSubCommand(
                cla, this, CreateSubCommand), cla, DoGetDescription());
        }

        public override string GetUsage(CommandLineArguments cla)
        {
            // Usage without a subcommand is prefixed by the description, and help adds usage and
            // help after it.
            if (cla == null || cla.PeekArgument() == null)
                return DoGetDescription() + DoGetUsage();

            return SubCommandHelpBuilder.GetUsage(SubCommandFactory.GetSubCommand(
                cla, this, CreateSubCommand), cla, DoGetDescription(), DoGetUsage());
        }

        public override string GetHelp(CommandLineArguments cla)
        {
            if (cla == null || cla.PeekArgument() == null)
                return DoGetDescription() + DoGetUsage() + DoGetHelp();

            return SubCommandHelpBuilder.GetHelp(SubCommandFactory.GetSubCommand(
                cla, this, CreateSubCommand), cla, DoGetDescription(), DoGetUsage(), DoGetHelp());
        }

        public override int Execute(CommandLineArguments cla)
        {
            BaseConsoleCmd subCommand = SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand);

            // A null subcommand comes from a name CreateSubCommand doesn't recognize.
            if (subCommand == null)
            {
                NotifyMessage(GetUsage(cla));
                return 1;
            }

            return subCommand.Execute(cla);
        }

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_PROFILE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_PROFILE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_PROFILE");
        }

        static BaseConsoleCmd CreateSubCommand(CommandLineArguments cla)
        {
            // An absent name defaults to listing, while an unrecognized name leaves result null.
            // Each subcommand has a short and a long alias, such as ls and list.
            string subCommandName = cla.ReadArgument();
            if (string.IsNullOrEmpty(subCommandName))
                return new ProfileListCmd();

            BaseConsoleCmd result = null;
            switch (subCommandName)
            {
                case "ls":
                case "list":
                    result = new ProfileListCmd();
                    break;
                case "mk":
                case "create":
                    result = new ProfileCreateCmd();
                    break;
                case "rm":
                case "delete":
                    result = new ProfileDeleteCmd();
                    break;
            }

            return result;
        }
    }
}
