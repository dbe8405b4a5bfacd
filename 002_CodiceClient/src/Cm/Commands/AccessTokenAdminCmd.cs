/*
 * Routes the admin access-token subcommands allowlist, listall and revoke. CreateSubCommand maps
 * the next argument to a command, and Execute runs it or prints the usage with exit code 1. Help
 * text for revoke is built differently. GetHelpPrefix tags AccessTokenRevokeCmd with "REVOKE", and
 * the GetAdminCommand helpers build localization keys under the admin prefix. As a result, revoke
 * reached through admin shows admin-specific texts, while the same class reached through the
 * top-level command keeps its own.
 */
using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.BaseCommands;

namespace Codice.Client.Cm.Commands
{
    public sealed class AccessTokenAdminCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ACCESS_TOKEN_ADMIN");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ACCESS_TOKEN_ADMIN");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ACCESS_TOKEN_ADMIN");
        }

        /// <summary>
        /// With no matching subcommand this returns the admin description alone; the usage and help
        /// variants below append the usage and help texts in that order.
        /// </summary>
        public override string GetDescription(CommandLineArguments cla)
        {
            // get subcommand's desc, usage, help
            BaseConsoleCmd subCommand = SubCommandFactory.GetSubCommand(
                    cla, this, CreateSubCommand);

            if (subCommand == null)
                return DoGetDescription();

            // Only revoke gets a prefix; for allowlist and listall it is null, and they supply
            // their own texts.
            string helpPrefix = GetHelpPrefix(subCommand.GetType());

            return helpPrefix != null ? GetAdminCommandDescription(helpPrefix) :
                subCommand.GetDescription(cla);
        }
        
        public override string GetUsage(CommandLineArguments cla)
        {
            // get subcommand's desc, usage, help
            BaseConsoleCmd subCommand = SubCommandFactory.GetSubCommand(
                    cla, this, CreateSubCommand);

            if (subCommand == null)
                return DoGetDescription() + DoGetUsage();

            string helpPrefix = GetHelpPrefix(subCommand.GetType());

            return helpPrefix != null ? GetAdminCommandUsage(helpPrefix) :
                subCommand.GetUsage(cla);
        }

        public override string GetHelp(CommandLineArguments cla)
        {
            // get subcommand's desc, usage, help
            BaseConsoleCmd subCommand = SubCommandFactory.GetSubCommand(
                    cla, this, CreateSubCommand);

            if (subCommand == null)
                return DoGetDescription() + DoGetUsage() + DoGetHelp();
            
            string helpPrefix = GetHelpPrefix(subCommand.GetType());

            return helpPrefix != null ? GetAdminCommandHelp(helpPrefix) :
                subCommand.GetHelp(cla);
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;
            
            BaseConsoleCmd subCommand = 
                SubCommandFactory.GetSubCommand(
                    cla, this, CreateSubCommand);

            if (subCommand != null)
                return subCommand.Execute(cla);

            notifier.NotifyError(GetUsage(cla));
            return 1;
        }

        static BaseConsoleCmd CreateSubCommand(CommandLineArguments cla)
        {
            switch (cla.ReadArgument())
            {
                case "allowlist":
                    return new AccessTokenAdminAllowlistCmd();
                case "listall":
                    return new AccessTokenAdminListAllCmd();
                case "revoke":
                    return new AccessTokenRevokeCmd();
                default:
                    return null;
            }
        }
        
        /// <summary>
        /// Concatenates description, usage and help for one admin subcommand. For example,
        /// commandKey "REVOKE" reads CMD_DESCRIPTION_ACCESS_TOKEN_ADMIN_REVOKE,
        /// CMD_USAGE_ACCESS_TOKEN_ADMIN_REVOKE and CMD_HELP_ACCESS_TOKEN_ADMIN_REVOKE.
        /// </summary>
        static string GetAdminCommandHelp(string commandKey)
        {
            return CmHelpLocalization.GetString(
                $"CMD_DESCRIPTION_ACCESS_TOKEN_ADMIN_{commandKey}") +
                CmHelpLocalization.GetString(
                    $"CMD_USAGE_ACCESS_TOKEN_ADMIN_{commandKey}") +
                CmHelpLocalization.GetString(
                    $"CMD_HELP_ACCESS_TOKEN_ADMIN_{commandKey}");
        }
        
        /// <summary>
        /// Uses the same keys as GetAdminCommandHelp without the help text, matching how GetUsage
        /// composes description plus usage for the bare command.
        /// </summary>
        static string GetAdminCommandUsage(string commandKey)
        {
            return CmHelpLocalization.GetString(
                $"CMD_DESCRIPTION_ACCESS_TOKEN_ADMIN_{commandKey}") +
                CmHelpLocalization.GetString(
                    $"CMD_USAGE_ACCESS_TOKEN_ADMIN_{commandKey}");
        }
        
        static string GetAdminCommandDescription(string commandKey)
        {
            return CmHelpLocalization.GetString(
                $"CMD_DESCRIPTION_ACCESS_TOKEN_ADMIN_{commandKey}");
        }
        
        /// <summary>
        /// Compares the exact runtime type, so a subclass of AccessTokenRevokeCmd would get null.
        /// </summary>
        static string GetHelpPrefix(System.Type commandType)
        {    
            if (commandType == typeof(AccessTokenRevokeCmd))
                return "REVOKE";

            return null;
        }
    }
}
