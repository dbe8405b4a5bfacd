/*
 * Shared helpers for commands that dispatch to subcommands. SubCommandHelpBuilder returns the
 * resolved subcommand's own description, usage or help. When no subcommand is resolved, it joins
 * the parent's texts instead. SubCommandFactory builds the subcommand through a delegate supplied
 * by the caller and copies the parent's console printer and reader into it.
 */
using Codice.Client.Common;

using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    class SubCommandHelpBuilder
    {
        internal static string GetDescription(
            BaseConsoleCmd subCommand,
            CommandLineArguments cla,
            string defaultDescription)
        {
            if (subCommand != null)
                return subCommand.GetDescription(cla);

            return defaultDescription;
        }

        internal static string GetUsage(
            BaseConsoleCmd subCommand,
            CommandLineArguments cla,
            string defaultDescription,
            string defaultUsage)
        {
            if (subCommand != null)
                return subCommand.GetUsage(cla);

            // With no subcommand, usage is prefixed by the description, and help by both. For
            // example, description "D" and usage "U" give "DU".
            return defaultDescription + defaultUsage;
        }

        internal static string GetHelp(
            BaseConsoleCmd subCommand,
            CommandLineArguments cla,
            string defaultDescription,
            string defaultUsage,
            string defaultHelp)
        {
            if (subCommand != null)
                return subCommand.GetHelp(cla);

            return defaultDescription + defaultUsage + defaultHelp;
        }
    }

    static class SubCommandFactory
    {
        internal delegate BaseConsoleCmd CreateSubCommand(CommandLineArguments cla);

        internal static BaseConsoleCmd GetSubCommand(
            CommandLineArguments cla,
            BaseConsoleCmd parentCommand,
            CreateSubCommand createSubCommand)
        {
            // A null argument list yields no subcommand, and the delegate is not called.
            if (cla == null)
                return null;

            BaseConsoleCmd result = createSubCommand.Invoke(cla);

            if (result == null)
                return null;

            // The printer and reader are copied from the parent so the subcommand's messages and
            // input use the same console as the command that created it.
            result.CopyConsolePrinter(parentCommand);
            result.CopyConsoleReader(parentCommand);

            return result;
        }
    }
}
