/*
 * Creates or replaces a saved connection profile for a server, either from command-line options or
 * by prompting. If none of --server, --username, --workingmode, --password or --token is present,
 * it asks for the server and credentials interactively. Otherwise it checks the options in order
 * and fails with code 1 at the first problem. Both paths end in CreateProfileFromInformation,
 * which builds a security config string, saves the profile through the connection's
 * ProfileManager, stores an access token for OIDC, SAML and SSO modes, and clears cached
 * credentials for the server.
 */
using System;
using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.Connection;
using Codice.CM.ConfigureHelper;
using PlasticPipe;

namespace Codice.Client.Cm.Commands
{
    internal class ProfileCreateCmd : BaseConsoleCmd
    {
        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            if (!CheckCommandOptions.Check(cla, null, out string checkOptionsError))
            {
                notifier.NotifyError(checkOptionsError);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // Giving even one of these options selects option mode, where --server, --username and
            // --workingmode must then all be set.
            return NonePresent(cla, "--server", "--username", "--workingmode", "--password", "--token") ?
                CreateProfileInteractive(notifier, GetConsoleReader(), UnityOrgResolver) :
                CreateProfileFromOptions(notifier, cla, UnityOrgResolver);
        }

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_PROFILE_CREATE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_PROFILE_CREATE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_PROFILE_CREATE");
        }

        int CreateProfileFromOptions(
            ICmdNotifier notifier, CommandLineArguments cla, IUnityOrgResolver unityOrgResolver)
        {
            // Empty values count as missing here, unlike NonePresent, which treats only null as
            // absent.
            if (AnyMissing(cla, "--server", "--username", "--workingmode"))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // The user's server text is resolved before validation, so both the check and the
            // saved profile use the resolved form.
            string server = ResolveServer.FromUserInput(cla["--server"], unityOrgResolver);

            if (!CmConnection.Get().IsValidServer(server))
            {
                notifier.NotifyError(
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.InvalidServerName, server));
                return 1;
            }

            // Exactly one of --password and --token must be non-empty; giving both or neither
            // fails with the same error.
            if (string.IsNullOrEmpty(cla["--password"]) == string.IsNullOrEmpty(cla["--token"]))
            {
                notifier.NotifyError(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.IncorrectWorkingModeForCredentials));
                return 1;
            }

            // Enum.Parse is case-sensitive and also accepts numeric strings, so a name in another
            // letter case fails here while a number parses and is only checked against the
            // supported list below.
            if (!TryParseWorkingMode(cla["--workingmode"], out SEIDWorkingMode workingMode))
            {
                notifier.NotifyError(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.InvalidWorkingMode, cla["--workingmode"]));
                return 1;
            }

            // A parsed mode outside SupportedWorkingModes, including a number with no named value,
            // is refused.
            if (!IsAny(workingMode, SupportedWorkingModes))
            {
                notifier.NotifyError(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.UnsupportedWorkingMode, workingMode.ToString()));
                return 1;
            }

            // The earlier check guarantees exactly one of these two is non-empty.
            string passwordOrToken = string.IsNullOrEmpty(cla["--password"]) ? cla["--token"] : cla["--password"];

            // The three optional config paths may be null; on failure the returned message is
            // shown and nothing is saved.
            if (!SwapCmConnectionConfigFilesForConfigurationCommand.TryFromArgs(
                    cla["--tokensconf"], cla["--cloudregionsconf"], cla["--unityorgsconf"], out string errorMessage))
            {
                notifier.NotifyError(errorMessage);
                return 1;
            }

            // In option mode the username is passed both as the user name and as the SEID data.
            CreateProfileFromInformation(notifier, server, cla["--username"], cla["--username"], passwordOrToken, workingMode);
            return 0;
        }

        static int CreateProfileInteractive(
            ICmdNotifier notifier, IConsoleReader consoleReader, IUnityOrgResolver unityOrgResolver)
        {
            // Starts from PlasticServer.Invalid and gets both the server and the working mode from
            // the prompt; on failure it returns 1 with no further message from this method.
            if (!TryGetRepositoryServerFromCli.TryGet(notifier,
                    PlasticServer.Invalid, consoleReader, unityOrgResolver, out PlasticServer plasticServer, out SEIDWorkingMode workingMode))
            {
                return 1;
            }

            return DoCreateProfileInteractive(notifier, plasticServer, workingMode, consoleReader);
        }

        static int DoCreateProfileInteractive(
            ICmdNotifier notifier,
            PlasticServer plasticServer,
            SEIDWorkingMode workingMode,
            IConsoleReader consoleReader)
        {
            Credentials credentials;
            string username = null;
            string password = null;

            // Repeats the credential prompt after each CmException, showing the error and asking
            // whether to retry; a negative answer ends with code 1.
            while (true)
            {
                try
                {
                    credentials = AskCredentialsToUser.GetCredentials(
                        PlasticMethodExceptionHandling.GetCredentialsHandler(),
                        plasticServer,
                        workingMode,
                        AskCredentialsToUser.Reason.ConnectToServer,
                        CmConnection.Get(),
                        out username,
                        out password);
                }
                catch (CmException ex)
                {
                    notifier.NotifyError(ex.Message);

                    string tryAgainInput = BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.TryLoginAgain);

                    if (!ConfigureHelper.GetYesOrNoAnswer(tryAgainInput, true, consoleReader))
                        return 1;

                    continue;
                }

                break;
            }

            // An unsupported mode from the prompt gets the same error as in option mode, and no
            // profile is saved.
            if (!IsAny(credentials.Mode, SupportedWorkingModes))
            {
                notifier.NotifyError(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.UnsupportedWorkingMode, credentials.Mode.ToString()));
                return 1;
            }

            // For OIDC, SAML and SSO the stored secret is credentials.User.Password; for other
            // modes it is the password returned through the out parameter.
            string passwordOrToken = 
                (credentials.Mode == SEIDWorkingMode.OIDCWorkingMode || 
                    credentials.Mode == SEIDWorkingMode.SAMLWorkingMode) || 
                    credentials.Mode == SEIDWorkingMode.SSOWorkingMode ?
                        credentials.User.Password : password;

            // The server saved is the URL as originally entered, and the SEID data comes from
            // credentials.User.Data.
            CreateProfileFromInformation(
                notifier, plasticServer.OriginalUrl, username, credentials.User.Data, passwordOrToken, credentials.Mode);

            return 0;
        }

        static void CreateProfileFromInformation(
            ICmdNotifier notifier,
            string server,
            string username,
            string seidData,
            string passwordOrToken,
            SEIDWorkingMode workingMode)
        {
            ProfileManager profileManager = CmConnection.Get().GetProfileManager();

            string securityConfig = UserInfo.GetSecurityConfigStr(
                workingMode, username, passwordOrToken);

            // When a profile for this server already exists, a ServerProfile is built directly;
            // only when none exists is ProfileManager.CreateProfile used. SaveProfile persists
            // either one.
            ServerProfile profile = profileManager.GetProfileForServer(server);

            ServerProfile resultProfile = profile == null ?
                ProfileManager.CreateProfile(server, workingMode, securityConfig) :
                new ServerProfile(server, workingMode, securityConfig);

            profileManager.SaveProfile(resultProfile);

            // These three modes also keep the secret as an access token, matching the modes for
            // which the interactive path takes User.Password.
            if (workingMode == SEIDWorkingMode.OIDCWorkingMode
                || workingMode == SEIDWorkingMode.SAMLWorkingMode
                || workingMode == SEIDWorkingMode.SSOWorkingMode)
            {
                CmConnection.Get().SaveAccessToken(server, username, passwordOrToken, seidData);
            }

            // Make sure any token on the credentials cache is removed.
            CmConnection.Get().RemoveCredentials(server);

            notifier.NotifyMessage(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.ProfileCreationSuccess, resultProfile.Name));
        }

        /// <summary>
        /// Returns true only when every option is null; an option given with an empty value still
        /// counts as present.
        /// </summary>
        static bool NonePresent(CommandLineArguments cla, params string[] options)
        {
            foreach (string name in options)
            {
                if (cla[name] != null)
                    return false;
            }

            return true;
        }

        static bool AnyMissing(CommandLineArguments cla, params string[] options)
        {
            foreach (string name in options)
            {
                if (string.IsNullOrEmpty(cla[name]))
                    return true;
            }

            return false;
        }

        static bool IsAny(SEIDWorkingMode workingMode, params SEIDWorkingMode[] targetWorkingModes)
        {
            foreach (SEIDWorkingMode targetWorkingMode in targetWorkingModes)
            {
                if (workingMode == targetWorkingMode)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// On failure result is set to NameWorkingMode only to fill the out parameter; the caller
        /// stops as soon as false is returned.
        /// </summary>
        static bool TryParseWorkingMode(string arg, out SEIDWorkingMode result)
        {
            try
            {
                result = (SEIDWorkingMode)Enum.Parse(typeof(SEIDWorkingMode), arg);
                return true;
            }
            catch
            {
                result = SEIDWorkingMode.NameWorkingMode;
                return false;
            }
        }

        /// <summary>
        /// Modes both creation paths accept; any other mode can still be parsed or chosen at the
        /// prompt but is refused before saving.
        /// </summary>
        static readonly SEIDWorkingMode[] SupportedWorkingModes = new[]
        {
            SEIDWorkingMode.UPWorkingMode,
            SEIDWorkingMode.SSOWorkingMode,
            SEIDWorkingMode.OIDCWorkingMode,
            SEIDWorkingMode.SAMLWorkingMode
        };
    }
}
