/*
 * Dispatches the partial shelveset command to a subcommand chosen by the next argument:
 * "create"/"mk", "delete"/"rm" or "apply". It also answers description, usage and help requests
 * for itself or for the chosen subcommand. SubCommandFactory.GetSubCommand is given one of two
 * factories. The help factory returns null for an unrecognised word, so the parent's own text is
 * shown. The execution factory falls back to the create command and leaves that word unread. Help
 * for subcommand types listed in mHelpPrefixes is built from partial-shelveset resource keys
 * instead of the subcommand's own text.
 */
using System.Collections.Generic;
using System.Text;

using Codice.Client.Common;
using Codice.Client.Commands;

using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class PartialShelvesetCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_PARTIAL_SHELVESET");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_PARTIAL_SHELVESET");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_PARTIAL_SHELVESET");
        }

        public override string GetDescription(CommandLineArguments cla)
        {
            // Three cases apply: no subcommand gives the parent description, a type in
            // mHelpPrefixes gives the keyed partial-shelveset text, and any other type answers for
            // itself.
            BaseConsoleCmd subCommand = SubCommandFactory.GetSubCommand(
                cla, this,
                CreateSubCommandForHelp);

            if (subCommand == null)
                return DoGetDescription();

            if (mHelpPrefixes.TryGetValue(subCommand.GetType(), out string commandKey))
                return GetPartialShelvesetCommandDescription(commandKey);

            return subCommand.GetDescription(cla);
        }

        public override string GetUsage(CommandLineArguments cla)
        {
            BaseConsoleCmd subCommand = SubCommandFactory.GetSubCommand(
                cla, this,
                CreateSubCommandForHelp);

            // Without a recognised subcommand, the parent's usage is preceded by its description.
            if (subCommand == null)
                return DoGetDescription() + DoGetUsage();

            if (mHelpPrefixes.TryGetValue(subCommand.GetType(), out string commandKey))
                return GetPartialShelvesetCommandUsage(commandKey);

            return subCommand.GetUsage(cla);
        }

        public override string GetHelp(CommandLineArguments cla)
        {
            BaseConsoleCmd subCommand = SubCommandFactory.GetSubCommand(
                cla, this,
                CreateSubCommandForHelp);

            // Without a recognised subcommand, help is the parent's description, usage and help
            // joined in that order.
            if (subCommand == null)
                return DoGetDescription() + DoGetUsage() + DoGetHelp();

            if (mHelpPrefixes.TryGetValue(subCommand.GetType(), out string commandKey))
                return GetPartialShelvesetCommandHelp(commandKey);

            return subCommand.GetHelp(cla);
        }

        public override int Execute(CommandLineArguments cla)
        {
            BaseConsoleCmd subCommand = SubCommandFactory.GetSubCommand(
                cla, this,
                CreateSubCommandForExecution);

            // A null subcommand prints the usage and fails with exit code 1.
            if (subCommand == null)
            {
                NotifyMessage(GetUsage(cla));
                return 1;
            }

            return subCommand.Execute(cla);
        }

        static BaseConsoleCmd CreateSubCommandForHelp(CommandLineArguments cla)
        {
            return CreateSubCommand(cla, true);
        }

        static BaseConsoleCmd CreateSubCommandForExecution(CommandLineArguments cla)
        {
            return CreateSubCommand(cla, false);
        }

        /// <summary>
        /// PeekArgument looks at the next word without consuming it, and ReadArgument consumes it
        /// only when it is a known name. For example, "apply sh:5" consumes "apply" and leaves
        /// "sh:5" as the apply command's first argument. An unknown first word stays in place for
        /// the create command to read.
        /// </summary>
        static BaseConsoleCmd CreateSubCommand(CommandLineArguments cla, bool bForHelp)
        {
            bool bIsValidSubCommand = true;

            BaseConsoleCmd result;
            switch (cla.PeekArgument())
            {
                case "create":
                case "mk":
                    result = new PartialShelvesetCreateCmd();
                    break;
                case "delete":
                case "rm":
                    result = new ShelvesetDeleteCmd();
                    break;
                case "apply":
                    result = new PartialShelvesetApplyCmd();
                    break;
                default:
                    // For help, an unknown word gives null so the parent's text is shown rather
                    // than create's.
                    if (bForHelp)
                        return null;

                    // Marking the word invalid stops it from being consumed below.
                    bIsValidSubCommand = false;
                    result = new PartialShelvesetCreateCmd();
                    break;
            }

            if (bIsValidSubCommand)
                cla.ReadArgument();

            return result;
        }

        /// <summary>
        /// Each piece is looked up by appending the key. "DELETE" yields
        /// "CMD_DESCRIPTION_PARTIAL_SHELVESET_DELETE", then the USAGE and HELP keys, concatenated
        /// in that order.
        /// </summary>
        static string GetPartialShelvesetCommandHelp(string commandKey)
        {
            return CmHelpLocalization.GetString(
                "CMD_DESCRIPTION_PARTIAL_SHELVESET_" + commandKey) +
                CmHelpLocalization.GetString("CMD_USAGE_PARTIAL_SHELVESET_" + commandKey) +
                CmHelpLocalization.GetString("CMD_HELP_PARTIAL_SHELVESET_" + commandKey);
        }

        /// <summary>
        /// Usage text is the keyed description followed by the keyed usage.
        /// </summary>
        static string GetPartialShelvesetCommandUsage(string commandKey)
        {
            return CmHelpLocalization.GetString(
                "CMD_DESCRIPTION_PARTIAL_SHELVESET_" + commandKey) +
                CmHelpLocalization.GetString("CMD_USAGE_PARTIAL_SHELVESET_" + commandKey);
        }

        static string GetPartialShelvesetCommandDescription(string commandKey)
        {
            return CmHelpLocalization.GetString(
                "CMD_DESCRIPTION_PARTIAL_SHELVESET_" + commandKey);
        }

        /// <summary>
        /// Only ShelvesetDeleteCmd is mapped, so delete help uses the "DELETE" partial-shelveset
        /// keys, while create and apply use their own DoGet texts.
        /// </summary>
        static Dictionary<System.Type, string> mHelpPrefixes = new Dictionary<System.Type, string>
        {
            { typeof(ShelvesetDeleteCmd), "DELETE" },
        };
    }
}
