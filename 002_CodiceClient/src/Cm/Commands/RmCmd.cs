/*
 * Top-level remove command that dispatches to the private or controlled remove subcommand, chosen
 * by the first argument. SubCommandHelpBuilder builds description, usage and help from the chosen
 * subcommand together with this command's own texts. Execute forwards the remaining arguments to
 * the subcommand.
 */
using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class RmCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_REMOVE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_REMOVE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_REMOVE");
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

        /// <summary>
        /// The subcommand is null only when there is no first argument. In that case usage is
        /// printed as an error and 1 is returned.
        /// </summary>
        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;
            BaseConsoleCmd subcmd = SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand);
            if (subcmd != null)
                return subcmd.Execute(cla);

            notifier.NotifyError(GetUsage(cla));
            return 1;
        }

        /// <summary>
        /// The first argument is consumed only when it is exactly "private" or "controlled"; the
        /// comparison is case-sensitive. Any other argument stays in place and is handled as a path
        /// by RmControlledCmd, so "rm a.txt" and "rm controlled a.txt" behave alike.
        /// </summary>
        private static BaseConsoleCmd CreateSubCommand(CommandLineArguments cla)
        {
            string subcommand = cla.PeekArgument();
            if (string.IsNullOrEmpty(subcommand))
                return null;

            if (subcommand.Equals("private"))
            {
                cla.ReadArgument();
                return new RmPrivateCmd();
            }

            if (subcommand.Equals("controlled"))
            {
                cla.ReadArgument();
                return new RmControlledCmd();
            }

            return new RmControlledCmd();
        }
    }
}
