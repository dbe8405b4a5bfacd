/*
 * Prints one client configuration value chosen by a single argument, or hands off to a subcommand
 * when the first argument is "organization". Every public entry point (description, usage, help
 * and execute) first asks SubCommandFactory for a subcommand through CreateSubCommand. The help
 * entry points then pass any subcommand found to SubCommandHelpBuilder along with this command's
 * own strings. Execute checks the options and reads exactly one key. It maps the key to a value
 * from ClientConfig or from the workspace's issue tracker extension and prints it, returning 0 on
 * success and 1 on any usage error.
 */
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Config;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.Client.IssueTracker;

namespace Codice.Client.Cm.Commands
{
    internal class GetConfigCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_GETCONFIG");
        }
        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_GETCONFIG");
        }
        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_GETCONFIG");
        }

        public override string GetDescription(CommandLineArguments cla)
        {
            // The subcommand lookup must come before any argument is read, because
            // CreateSubCommand only peeks at the first argument and consumes it just when it
            // matches.
            BaseConsoleCmd subCommand = SubCommandFactory.GetSubCommand(
                cla, this, CreateSubCommand);

            return SubCommandHelpBuilder.GetDescription(subCommand, cla, DoGetDescription());
        }

        public override string GetUsage(CommandLineArguments cla)
        {
            BaseConsoleCmd subCommand = SubCommandFactory.GetSubCommand(
                cla, this, CreateSubCommand);

            return SubCommandHelpBuilder.GetUsage(
                subCommand, cla, DoGetDescription(), DoGetUsage());
        }

        public override string GetHelp(CommandLineArguments cla)
        {
            BaseConsoleCmd subCommand = SubCommandFactory.GetSubCommand(
                cla, this, CreateSubCommand);

            return SubCommandHelpBuilder.GetHelp(
                subCommand, cla, DoGetDescription(), DoGetUsage(), DoGetHelp());
        }

        public override int Execute(CommandLineArguments cla)
        {
            BaseConsoleCmd subCommand = SubCommandFactory.GetSubCommand(
                cla, this, CreateSubCommand);

            // A subcommand runs on the same argument list, already moved past its "organization"
            // name, and its exit code is returned unchanged.
            if (subCommand != null)
                return subCommand.Execute(cla);

            ICmdNotifier notifier = this;
            string error;
            if (!CheckCommandOptions.Check(cla, null, out error))
            {
                notifier.NotifyError(error);
                return 1;
            }

            string configParam = cla.ReadArgument();

            // Anything other than exactly one consumed argument counts as misuse, and the usage
            // text is printed as an error.
            if (cla.ArgumentReadCount() != 1)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string result;
            // Keys are matched exactly and are case-sensitive; an unknown key falls to the default
            // branch, which prints usage and returns 1.
            switch (configParam)
            {
                case "setfileasreadonly":
                    result = ClientConfig.Get().GetClientConfigData().SetFilesAsReadOnly;
                    break;
                case "location":
                    result = ClientConfig.Get().GetClientConfigFullPath();
                    break;
                case "extensionworkingmode":
                    // Outside a workspace GetIssueTrackerExtension returns null, so this prints
                    // the name of ExtensionWorkingMode.None.
                    result = GetExtensionWorkingMode(GetIssueTrackerExtension()).ToString();
                    break;
                case "extensionprefix":
                    // With no extension the printed prefix is the name of
                    // ExtensionWorkingMode.None, not an empty string.
                    result = GetExtensionPrefix(GetIssueTrackerExtension());
                    break;
                case "defaultrepserver":
                    result = ResolveServer.ToDisplayString(ClientConfig.Get().GetClientConfigData().WorkspaceServer);
                    break;
                case "wkconfigdir":
                    result = ClientConfig.Get().GetWkConfigDir();
                    break;
                default:
                    notifier.NotifyError(GetUsage(cla));
                    return 1;
            }

            notifier.NotifyMessage(result);
            return 0;
        }

        IssueTrackerExtension GetIssueTrackerExtension()
        {
            // A null result here is read as "not inside a workspace" rather than as an error.
            WorkspaceInfo wkInfo = GetCurrentWorkspace(false);

            if (wkInfo == null)
            {
                // not inside a wk, we can't detect the extension
                return null;
            }

            return IssueTrackerExtensionCache.GetIssueTracker(GlobalConfig.Instance, wkInfo);
        }

        static ExtensionWorkingMode GetExtensionWorkingMode(IssueTrackerExtension issueTracker)
        {
            return issueTracker == null ? ExtensionWorkingMode.None : issueTracker.GetWorkingMode();
        }

        static string GetExtensionPrefix(IssueTrackerExtension issueTracker)
        {
            return issueTracker == null ?
                ExtensionWorkingMode.None.ToString() :
                issueTracker.AttributePrefix;
        }

        /// <summary>
        /// Only "organization" produces a subcommand. Any other first argument is left unread by
        /// PeekArgument, so Execute can still read it as the configuration key.
        /// </summary>
        static BaseConsoleCmd CreateSubCommand(CommandLineArguments cla)
        {
            string firstArg = cla.PeekArgument();
            if (string.IsNullOrEmpty(firstArg))
                return null;

            BaseConsoleCmd newSubCommand = null;

            switch (firstArg)
            {
                case "organization":
                    cla.ReadArgument();
                    newSubCommand = new GetOrganizationConfigCmd();
                    break;
            }

            return newSubCommand;
        }
    }
}
