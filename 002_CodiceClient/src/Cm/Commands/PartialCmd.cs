/*
 * Dispatches the partial command to a subcommand chosen from the next argument, both for execution
 * and for help. GetDescription, GetUsage, GetHelp and Execute each ask SubCommandFactory for a
 * subcommand built by CreateSubCommand. If the subcommand's type is listed in mHelpPrefixes, its
 * help comes from partial-specific localization keys; other subcommands supply their own text.
 * Without a recognized subcommand, help falls back to this command's own text, and execution
 * prints usage and returns 1.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal class PartialCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CM.Common.CmHelpLocalization.GetString("CMD_DESCRIPTION_PARTIAL");
        }

        protected override string DoGetUsage()
        {
            return CM.Common.CmHelpLocalization.GetString("CMD_USAGE_PARTIAL");
        }

        protected override string DoGetHelp()
        {
            return CM.Common.CmHelpLocalization.GetString("CMD_HELP_PARTIAL");
        }

        public override string GetDescription(CommandLineArguments cla)
        {
            BaseConsoleCmd subCommand = SubCommandFactory.GetSubCommand(
                cla, this, CreateSubCommand);

            // No subcommand was recognized, so only this command's own description is returned.
            if (subCommand == null)
                return DoGetDescription();

            string helpPrefix;
            // Listed types use partial-specific text, e.g. MoveCmd maps to MOVE and reads
            // CMD_DESCRIPTION_PARTIAL_MOVE.
            if (mHelpPrefixes.TryGetValue(subCommand.GetType(), out helpPrefix))
                return GetPartialCommandDescription(helpPrefix);

            return subCommand.GetDescription(cla);
        }

        public override string GetUsage(CommandLineArguments cla)
        {
            BaseConsoleCmd subCommand = SubCommandFactory.GetSubCommand(
                cla, this, CreateSubCommand);

            // Usage for the bare command is the description followed by the usage text; GetHelp
            // adds the help text as well.
            if (subCommand == null)
                return DoGetDescription() + DoGetUsage();

            string helpPrefix;
            if (mHelpPrefixes.TryGetValue(subCommand.GetType(), out helpPrefix))
                return GetPartialCommandUsage(helpPrefix);

            return subCommand.GetUsage(cla);
        }

        public override string GetHelp(CommandLineArguments cla)
        {
            BaseConsoleCmd subCommand = SubCommandFactory.GetSubCommand(
                cla, this, CreateSubCommand);

            if (subCommand == null)
                return DoGetDescription() + DoGetUsage() + DoGetHelp();

            string helpPrefix;
            if (mHelpPrefixes.TryGetValue(subCommand.GetType(), out helpPrefix))
                return GetPartialCommandHelp(helpPrefix);

            return subCommand.GetHelp(cla);
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            BaseConsoleCmd subCommand = SubCommandFactory.GetSubCommand(
                cla, this, CreateSubCommand);

            // The whole argument object is passed to the chosen subcommand, and its exit code is
            // returned as is.
            if (subCommand != null)
                return subCommand.Execute(cla);

            cmdNotifier.NotifyError(GetUsage(cla));
            return 1;
        }

        static BaseConsoleCmd CreateSubCommand(CommandLineArguments cla)
        {
            // Consumes one argument; long and short aliases map to the same class, and a missing
            // or unknown name falls to default and yields null.
            switch (cla.ReadArgument())
            {
                case "configure":
                    return new PartialConfigureCmd();
                case "add":
                    return new AddCmd();
                case "mv":
                case "move":
                    return new MoveCmd();
                case "rm":
                case "remove":
                    return new RmCmd();
                case "co":
                case "checkout":
                    return new CheckoutCmd();
                case "unco":
                case "undocheckout":
                    return new UndoCheckoutCmd();
                case "undo":
                    return new UndoCmd();
                case "ci":
                case "checkin":
                    // Checkin, shelve, update and switch create partial-specific classes that are
                    // not in mHelpPrefixes, so their help comes from their own methods.
                    return new PartialCheckinCmd();
                case "shelve":
                case "shelveset":
                    return new PartialShelvesetCmd();
                case "upd":
                case "update":
                    return new PartialUpdateCmd();
                case "stb":
                case "switch":
                    return new PartialSwitchCmd();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Concatenates the description, usage and help for the given key, e.g. REMOVE yields the
        /// three CMD_*_PARTIAL_REMOVE strings in that order.
        /// </summary>
        static string GetPartialCommandHelp(string commandKey)
        {
            return CM.Common.CmHelpLocalization.GetString("CMD_DESCRIPTION_PARTIAL_" + commandKey) +
                CM.Common.CmHelpLocalization.GetString("CMD_USAGE_PARTIAL_" + commandKey) +
                CM.Common.CmHelpLocalization.GetString("CMD_HELP_PARTIAL_" + commandKey);
        }

        static string GetPartialCommandUsage(string commandKey)
        {
            return CM.Common.CmHelpLocalization.GetString("CMD_DESCRIPTION_PARTIAL_" + commandKey) +
                CM.Common.CmHelpLocalization.GetString("CMD_USAGE_PARTIAL_" + commandKey);
        }

        static string GetPartialCommandDescription(string commandKey)
        {
            return CM.Common.CmHelpLocalization.GetString("CMD_DESCRIPTION_PARTIAL_" + commandKey);
        }

        /// <summary>
        /// Maps subcommand types to the key suffix used for their partial help text; types not
        /// listed here use their own help.
        /// </summary>
        static Dictionary<Type, string> mHelpPrefixes = new Dictionary<Type, string>
        {
            { typeof(AddCmd), "ADD" },
            { typeof(CheckoutCmd), "CHECKOUT" },
            { typeof(MoveCmd), "MOVE" },
            { typeof(RmCmd), "REMOVE" },
            { typeof(UndoCheckoutCmd), "UNDOCHECKOUT" },
            { typeof(UndoCmd), "UNDO" }
        };
    }
}
