/*
 * Parent "support" command that dispatches to a subcommand named by its first argument; "bundle"
 * is the only name recognized, and it maps to SupportBundleCmd. Description, usage and help go
 * through SubCommandHelpBuilder. So with a known subcommand, its own texts are shown; otherwise
 * this command's texts are used. Execute runs the subcommand when one is found, and otherwise
 * prints contact details followed by usage.
 */
using Codice.Client.Common;
using Codice.Client.BaseCommands;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    class SupportCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_SUPPORT");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_SUPPORT");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_SUPPORT");
        }

        /// <summary>
        /// Each call creates a fresh subcommand from cla, which reads the first argument to pick
        /// it.
        /// </summary>
        public override string GetDescription(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetDescription(
                SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand),
                cla,
                DoGetDescription());
        }

        public override string GetUsage(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetUsage(
                SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand),
                cla,
                DoGetDescription(),
                DoGetUsage());
        }

        public override string GetHelp(CommandLineArguments cla)
        {
            return SubCommandHelpBuilder.GetHelp(
                SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand),
                cla,
                DoGetDescription(),
                DoGetUsage(),
                DoGetHelp());
        }

        public override int Execute(CommandLineArguments cla)
        {
            // Creating the subcommand consumes its name from cla, so the subcommand's Execute
            // starts reading at the next argument. For example, "support bundle out.zip" gives
            // SupportBundleCmd "out.zip" as its zip path.
            BaseConsoleCmd cmd = SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand);

            if (cmd != null)
                return cmd.Execute(cla);

            // Contact details go to normal output and usage goes to error output. The command
            // still returns 0 here.
            this.NotifyMessage(GetContactDetails());
            this.NotifyError(GetUsage(cla));
            return 0;
        }

        /// <summary>
        /// Any name other than "bundle", including an absent argument, yields null. The caller then
        /// falls back to this command's own texts and behaviour.
        /// </summary>
        static BaseConsoleCmd CreateSubCommand(CommandLineArguments cla)
        {
            switch (cla.ReadArgument())
            {
                case "bundle":
                    return new SupportBundleCmd();
                default:
                    return null;
            }
        }

        static string GetContactDetails()
        {
            return BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MESSAGE_SUPPORT_CONTACT);
        }
    }
}
