/*
 * Dispatches the purge console command to one of five sub-commands, chosen by the first positional
 * argument: register, unregister, execute, show or history. Description, usage and help requests
 * go to the chosen sub-command when one matches. Otherwise they fall back to this command's own
 * texts. Execution is refused with exit code 1 unless the client configuration enables purge. An
 * unrecognised or missing sub-command prints this command's usage and also returns 1.
 */
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class PurgeCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_PURGE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_PURGE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_PURGE");
        }

        /// <summary>
        /// CreateSubCommand reads the sub-command word off cla when it matches, so calling it here
        /// also advances the arguments object.
        /// </summary>
        public override string GetDescription(CommandLineArguments cla)
        {
            BaseConsoleCmd consoleCmd = CreateSubCommand(cla);

            if (consoleCmd != null)
                return consoleCmd.GetDescription(null);

            return base.GetDescription(null);
        }

        public override string GetUsage(CommandLineArguments cla)
        {
            BaseConsoleCmd consoleCmd = CreateSubCommand(cla);
            if (consoleCmd != null)
                return consoleCmd.GetUsage(null);

            return base.GetUsage(null);
        }

        public override string GetHelp(CommandLineArguments cla)
        {
            BaseConsoleCmd consoleCmd = CreateSubCommand(cla);
            if (consoleCmd != null)
                return consoleCmd.GetHelp(null);

            return base.GetHelp(null);
        }

        public override int Execute(CommandLineArguments cla)
        {
            var cmdNotifier = (ICmdNotifier)this;

            if (!ClientConfig.Get().IsPurgeEnabled())
            {
                cmdNotifier.NotifyError("This command is not publicly available.");
                return 1;
            }

            // CreateSubCommand is passed in as the factory, so a matched sub-command word has
            // already been read off cla before the sub-command's Execute parses its own arguments.
            var subCommand = SubCommandFactory.GetSubCommand(cla, this, CreateSubCommand);
            if (subCommand != null)
                return subCommand.Execute(cla);

            cmdNotifier.NotifyError(DoGetUsage());
            return 1;
        }

        static BaseConsoleCmd CreateSubCommand(CommandLineArguments cla)
        {
            // A null cla gives a null cmd, so no case matches and the method returns null without
            // touching cla. Matching is exact and case-sensitive.
            string cmd = cla?.PeekArgument();

            BaseConsoleCmd result = null;

            switch (cmd)
            {
                case "register":
                    result = new PurgeRegisterCmd();
                    break;
                case "unregister":
                    result = new PurgeUnregisterCmd();
                    break;
                case "execute":
                    result = new PurgeExecuteCmd();
                    break;
                case "show":
                    result = new PurgeShowCmd();
                    break;
                case "history":
                    result = new PurgeHistoryCmd();
                    break;
            }

            // Only a recognised word is consumed. An unknown word was only peeked, so it stays in
            // place.
            if (result != null)
                cla.ReadArgument();

            return result;
        }
    }
}
