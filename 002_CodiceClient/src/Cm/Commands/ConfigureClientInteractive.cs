/*
 * Walks the user through client configuration at the console. It starts server auto-discovery and
 * asks for the language, switching the localizers to it. It then asks for the repository server,
 * passing along any server discovery found, followed by credentials and an optional cache server,
 * and finally saves the config data. Auto-discovery runs while the language is being chosen and is
 * stopped before the server prompt. Discovery failures are swallowed, while a failed server
 * choice, abandoned credentials or a failed save return exit code 1.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.Connection;
using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.ConfigureHelper;

using PlasticPipe;

namespace Codice.Client.Cm.Commands
{
    internal static class ConfigureClientInteractive
    {
        public static int Configure(ICmdNotifier notifier, IConsoleReader consoleReader, ConfigureClientArgs configureClientArgs, ClientConfigData clientConfigData, IUnityOrgResolver unityOrgResolver)
        {
            AutoDiscoveryClient adc = new AutoDiscoveryClient();

            // Started before the language prompt so discovery can run while the user answers. A
            // failure to start just leaves manual entry.
            SafeStartAutoDiscovery(adc);

            notifier.NotifyMessage(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.AutoDiscoverStarted));

            // Language & localization
            clientConfigData.Language = ConfigureHelper.GetLanguage(consoleReader);

            // The three localizers switch here so that every later prompt and message uses the
            // chosen language.
            BaseCommandsLocalization.SetLanguage(clientConfigData.Language);
            CmLocalization.SetLanguage(clientConfigData.Language);
            ConfigureHelperLocalization.SetLanguage(clientConfigData.Language);

            // Server
            WriteSeparator(notifier);
            // Read before discovery is stopped; PlasticServer.Invalid means nothing usable was
            // found.
            PlasticServer autoDiscoveredServer = SafeGetAutoDiscoveredServer(adc);

            SafeStopAutoDiscovery(adc);

            PlasticServer plasticServer;
            SEIDWorkingMode workingMode;

            if (!TryGetRepositoryServerFromCli.TryGet(notifier,
                    autoDiscoveredServer, consoleReader, unityOrgResolver,
                    out plasticServer, out workingMode))
                return 1;

            // Authentication
            WriteSeparator(notifier);
            string userName;
            string password;
            Credentials credentials = GetCredentialsForServer(
                plasticServer, workingMode, consoleReader,
                out userName, out password);
            // Null means the user declined to retry after a credential error.
            if (credentials == null)
                return 1;

            clientConfigData.WorkspaceServer = plasticServer.OriginalUrl;
            clientConfigData.WorkingMode = credentials.Mode.ToString();
            // The security config is built from the user name and password the prompt returned.
            // Its mode is taken from the credentials rather than from the working mode chosen with
            // the server.
            clientConfigData.SecurityConfig = UserInfo.GetSecurityConfigStr(
                credentials.Mode, userName, password);

            // When the credential's password is an access token, it is also stored for the server,
            // with the credential's user data as the display name. A failure here aborts before
            // the config is saved.
            if (AuthToken.IsToken(credentials.User.Password))
            {
                try
                {
                    CmConnection.Get().SaveAccessToken(plasticServer.OriginalUrl, userName, credentials.User.Password, credentials.User.Data);
                }
                catch (Exception ex)
                {
                    notifier.NotifyError(BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.MessageSaveClientConfig) + " " + ex.Message);

                    return 1;
                }
            }

            // Cache server
            WriteSeparator(notifier);
            // May be null when the user has no cache server.
            clientConfigData.CacheServer = GetCacheServer(consoleReader);

            // Save
            WriteSeparator(notifier);
            try
            {
                ClientConfig.SafeGetToEnsureSave().Save(clientConfigData);
            }
            catch (Exception ex)
            {
                notifier.NotifyError(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.MessageSaveClientConfig) + " " + ex.Message);

                return 1;
            }

            notifier.NotifyMessage(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.ConfigureSucceeded));

            return 0;
        }

        static void SafeStartAutoDiscovery(AutoDiscoveryClient adc)
        {
            try
            {
                adc.Start();
            }
            catch
            {
                // silently fail and continue on manual configuration
            }
        }

        /// <summary>
        /// Prefers a discovered server whose address equals this machine's name, and otherwise
        /// takes the first one. For example, with 'build01:8087' and 'MYPC:8087' found on machine
        /// MYPC, the second is chosen. An empty list or any exception gives PlasticServer.Invalid.
        /// </summary>
        static PlasticServer SafeGetAutoDiscoveredServer(AutoDiscoveryClient adc)
        {
            try
            {
                List<DiscoveredServer> servers = adc.GetNewDiscoveredServers();

                if (servers.Count == 0)
                    return PlasticServer.Invalid;

                foreach (DiscoveredServer server in servers)
                {
                    if (server.Address == Environment.MachineName)
                    {
                        return CmConnection.Get().GetBuildPlasticServer().FromString(
                            server.Address + ":" + server.Port);
                    }
                }

                return CmConnection.Get().GetBuildPlasticServer().FromString(
                    servers[0].Address + ":" + servers[0].Port);
            }
            catch
            {
                return PlasticServer.Invalid;
            }
        }

        static void SafeStopAutoDiscovery(AutoDiscoveryClient adc)
        {
            try
            {
                adc.Stop();
            }
            catch
            {
                // silently fail
            }
        }

        /// <summary>
        /// Keeps asking until credentials are obtained. A CmException prints its message to
        /// standard error and asks whether to try again, and a 'no' answer returns null. Other
        /// exceptions are not caught and escape to the caller.
        /// </summary>
        static Credentials GetCredentialsForServer(
            PlasticServer plasticServer, SEIDWorkingMode workingMode,
            IConsoleReader consoleReader,
            out string userName, out string password)
        {
            userName = null;
            password = null;
            Credentials credentials;

            while (true)
            {
                try
                {
                    credentials = PlasticMethodExceptionHandling.AskUserForCredentials(
                        plasticServer, workingMode,
                        AskCredentialsToUser.Reason.InvalidCredentials,
                        CmConnection.Get(),
                        out userName, out password);
                }
                catch (CmException ex)
                {
                    System.Console.Error.WriteLine(ex.Message);
                    string question = BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.TryToConfigureAgain);

                    if (!ConfigureHelper.GetYesOrNoAnswer(
                        question, true, consoleReader))
                    {
                        credentials = null;
                        break;
                    }
                    continue;
                }
                break;
            }

            return credentials;
        }

        static void WriteSeparator(ICmdNotifier notifier)
        {
            notifier.NotifyMessage("\n------------\n");
        }

        /// <summary>
        /// Returns null if the user says no. Otherwise it joins the two answers unchecked as
        /// 'server:port', so 'cache' and '8085' give 'cache:8085'.
        /// </summary>
        static string GetCacheServer(IConsoleReader consoleReader)
        {
            bool confirmation = ConfigureHelper.GetYesOrNoAnswer(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.AreYouAbleToConnectToCacheServer),
                false, consoleReader);

            if (!confirmation)
                return null;

            string server = ConfigureHelper.GetValue(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.InsertCacheServer),
                    false, false, consoleReader);

            string port = ConfigureHelper.GetValue(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.InsertCacheServerPort),
                    false, false, consoleReader);

            return server + ":" + port;
        }
    }
}
