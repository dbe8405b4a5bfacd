/*
 * Entry point for client configuration. It loads the config data named by --clientconf, parses the
 * options and resolves any given server into its final form. It then applies the optional
 * connection config files and hands everything to the interactive or the argument-driven
 * configurator.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.Connection;
using Codice.CM.Common;
using Codice.Utils;
using Codice.LogWrapper;

namespace Codice.Client.Cm.Commands
{
    internal class ConfigureClientCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_CONFIGURECLIENT");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_CONFIGURECLIENT");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_CONFIGURECLIENT");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;
            ClientConfigData clientConfigData = GetClientConfigDataFromPath.GetForConfiguration(cla["--clientconf"]);

            ConfigureClientArgs configureClientArgs = ConfigureClientArgs.BuildFromCla(cla);
            if (!string.IsNullOrEmpty(configureClientArgs.Server))
            {
                // With manual credentials, the server is resolved using the user and the token, or
                // the password when the token is null. Otherwise only the input and the org
                // resolver are used.
                string resolvedServer = configureClientArgs.IsManualAuthEnabled
                    ? Codice.Client.Common.ResolveServer.FromUserInputForcingCredentials(
                        configureClientArgs.Server, configureClientArgs.User, configureClientArgs.Token ?? configureClientArgs.Password, UnityOrgResolver)
                    : Codice.Client.Common.ResolveServer.FromUserInput(configureClientArgs.Server, UnityOrgResolver);
                configureClientArgs.OverrideServer(resolvedServer);
            }

            string errorMessage;
            // A failure here ends the command with code 1 before either configurator runs, so
            // nothing is saved.
            if (!SwapCmConnectionConfigFilesForConfigurationCommand.TryFromArgs(configureClientArgs.TokensConfFilePath, configureClientArgs.CloudRegionsConfFilePath, configureClientArgs.UnityOrgsConfigFilePath, out errorMessage))
            {
                notifier.NotifyError(errorMessage);
                return 1;
            }

            // Interactive mode is chosen only when no connection option was given at all.
            return configureClientArgs.IsInteractiveConfiguration ? ConfigureClientInteractive.Configure(notifier, GetConsoleReader(), configureClientArgs, clientConfigData, UnityOrgResolver) : ConfigureClientFromArguments.Configure(notifier, configureClientArgs, clientConfigData);
        }
    }
}
