/*
 * Implements the shelveset command family by choosing a subcommand from the first positional
 * argument and forwarding execution or help requests to it. CreateSubCommand maps create/mk,
 * delete/rm and apply to their commands and falls back to creation for anything else. Execute runs
 * the chosen command, while the help methods build their text around it.
 */
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class ShelvesetCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString(
                "CMD_DESCRIPTION_SHELVESET");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString(
                "CMD_USAGE_SHELVESET");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString(
                "CMD_HELP_SHELVESET");
        }

        public override string GetDescription(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetDescription(
                SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand),
                cla,
                DoGetDescription());
        }

        public override string GetUsage(CommandLineArguments cla)
        {
            // Usage and help resolve a subcommand only when an argument is present and pass null
            // otherwise, so the family's own text is shown; GetDescription resolves one
            // unconditionally.
            return SubCommandHelpBuilder.GetUsage(
                !string.IsNullOrEmpty(cla.PeekArgument()) ?
                SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand) : null,
                cla,
                DoGetDescription(),
                DoGetUsage());
        }

        public override string GetHelp(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetHelp(
                !string.IsNullOrEmpty(cla.PeekArgument()) ?
                SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand) : null,
                cla,
                DoGetDescription(),
                DoGetUsage(),
                DoGetHelp());
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            BaseConsoleCmd cmd = SubCommandFactory.GetSubCommand(
                cla, this, CreateSubCommand);

            // A null result from the factory is reported as a usage error with exit code 1.
            if (cmd != null)
                return cmd.Execute(cla);

            notifier.NotifyError(GetUsage(cla));
            return 1;
        }

        static BaseConsoleCmd CreateSubCommand(CommandLineArguments cla)
        {
            string subCommand = cla.PeekArgument();

            if (string.IsNullOrEmpty(subCommand))
                return new ShelvesetCreateCmd();

            // Known words are consumed so the subcommand sees only its own arguments, while an
            // unknown word is left in place. For example, "rm sh:3" gives the delete command
            // "sh:3", and "file.txt" becomes a path for shelveset creation.
            bool bSubCommandConsumed = true;
            BaseConsoleCmd result = null;
            switch (subCommand)
            {
                case "create":
                case "mk":
                    result = new ShelvesetCreateCmd();
                    break;
                case "delete":
                case "rm":
                    result = new ShelvesetDeleteCmd();
                    break;
                case "apply":
                    result = new ShelvesetApplyCmd();
                    break;
                default:
                    bSubCommandConsumed = false;
                    result = new ShelvesetCreateCmd();
                    break;
            }

            if (bSubCommandConsumed)
                cla.ReadArgument();

            return result;
        }
    }
}
