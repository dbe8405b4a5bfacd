/*
 * Configures the client non-interactively from command line options. Configure first fills in a
 * missing user from a token. It then validates every option and copies it into the loaded config
 * data. Only after that does it save the data and, for token-based working modes, store the access
 * token. Each failure is reported through the notifier and returns exit code 1, with 0 on success.
 * The nested Check class holds the per-option validators, each returning false with a localized
 * message.
 */
using System;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.Connection;
using Codice.CM.Common;
using Codice.CM.ConfigureHelper;
using Codice.Utils;
using PlasticPipe;

namespace Codice.Client.Cm.Commands
{
    internal static class ConfigureClientFromArguments
    {
        public static int Configure(ICmdNotifier notifier, ConfigureClientArgs configureClientArgs, ClientConfigData clientConfigData)
        {
            string errorMessage;

            SEID resolvedUser;
            // A token without a user is exchanged for the user it belongs to, and the token is
            // then replaced by the credential returned with that user. This has to happen before
            // validation because the credential check needs the user.
            if (!string.IsNullOrEmpty(configureClientArgs.Token) && string.IsNullOrEmpty(configureClientArgs.User))
            {
                if (!ClientConfigurationArguments.TryResolveUserFromToken(configureClientArgs.Server, configureClientArgs.Token, out resolvedUser, out errorMessage))
                {
                    notifier.NotifyError(errorMessage);
                    return 1;
                }
                configureClientArgs.OverrideUser(resolvedUser.Data);
                configureClientArgs.OverrideToken(resolvedUser.Password);
            }
            if (!TryConfigureClientConfigDataFromArgs(
                    configureClientArgs, clientConfigData, out errorMessage))
            {
                notifier.NotifyError(errorMessage);
                return 1;
            }

            try
            {
                // The working mode has already passed a case-insensitive check during validation.
                // Any exception from parsing or saving is reported as a save failure.
                SEIDWorkingMode mode = (SEIDWorkingMode)Enum.Parse(typeof(SEIDWorkingMode),
                    configureClientArgs.WorkingMode, true);

                ClientConfig.SafeGetToEnsureSave().Save(clientConfigData);
                // The token is stored only after the config save has completed without throwing.
                SaveAccessTokenIfNecessary(mode, clientConfigData.WorkspaceServer, configureClientArgs.User, configureClientArgs.Token);
            }
            catch (Exception ex)
            {
                notifier.NotifyError(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.MessageSaveClientConfig) + " " + ex.Message);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Validates language, working mode, credentials and server in that order, stopping at the
        /// first failure. It writes to clientConfigData only after all of them have passed, so a
        /// failed validation leaves that data untouched.
        /// </summary>
        static bool TryConfigureClientConfigDataFromArgs(
            ConfigureClientArgs args, ClientConfigData clientConfigData, out string errorMessage)
        {
            try
            {
                if (!Check.LanguageParameterPresentAndValid(
                    args.Language, out errorMessage))
                    return false;

                SEIDWorkingMode realWorkingMode;
                if (!Check.WorkingModeParameterPresentAndValid(
                    args.WorkingMode, out realWorkingMode, out errorMessage))
                    return false;

                // The working mode stored below comes from this check's result, not from the value
                // parsed above.
                ClientConfigurationArguments.CheckAuthenticationParametersResult check =
                    ClientConfigurationArguments.CheckUserAndCredentialsParameters(
                        realWorkingMode, args.User, args.Password, args.Token);

                if (!check.Success)
                {
                    errorMessage = check.ErrorMessage;
                    return false;
                }

                PlasticServer realPlasticServer;
                if (!Check.ServerParameterPresentAndValid(
                    args.Server, args.Port, out realPlasticServer, out errorMessage))
                    return false;

                PlasticServer cacheServer;
                string cacheServerErrorMessage;
                // The cache server is optional. Its value must parse on its own because the port
                // is empty, and any failure, including a missing value, just marks it invalid.
                if (!Check.ServerParameterPresentAndValid(
                    args.CacheServer, string.Empty, out cacheServer, out cacheServerErrorMessage))
                    cacheServer = PlasticServer.Invalid;

                clientConfigData.Language = args.Language;
                clientConfigData.WorkingMode = check.WorkingMode.ToString();
                // When a token is given, it takes the place of the password in the stored security
                // config.
                clientConfigData.SecurityConfig = string.IsNullOrEmpty(args.Token) ?
                    UserInfo.GetSecurityConfigStr(check.WorkingMode, args.User, args.Password) :
                    UserInfo.GetSecurityConfigStrUsingToken(check.WorkingMode, args.User, args.Token);
                clientConfigData.WorkspaceServer = realPlasticServer.OriginalUrl;
                // An invalid or absent cache server keeps whatever value the loaded config data
                // already held.
                if (cacheServer != PlasticServer.Invalid)
                    clientConfigData.CacheServer = cacheServer.OriginalUrl;

                return true;
            }
            catch
            {
                // Any exception during validation or copying is collapsed into one generic parse
                // error, and the original message is not reported.
                errorMessage = BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.MessageErrorClientConfigParse);
                return false;
            }
        }

        /// <summary>
        /// Only the token working modes (cloud SSO, OIDC, SAML) store an access token, and only
        /// when a token is given. The user name is passed as both the user and the display name.
        /// </summary>
        private static void SaveAccessTokenIfNecessary(SEIDWorkingMode workingMode, string server, string user, string token)
        {
            switch (workingMode)
            {
                case SEIDWorkingMode.SSOWorkingMode:
                case SEIDWorkingMode.OIDCWorkingMode:
                case SEIDWorkingMode.SAMLWorkingMode:
                    break;
                default:
                    return;
            }

            if (string.IsNullOrEmpty(token))
                return;

            CmConnection.Get().SaveAccessToken(server, user, token, user);
        }

        /// <summary>
        /// The validators share one pattern: missing values fail through ParameterPresent, and on
        /// success the error message is left empty.
        /// </summary>
        static class Check
        {
            internal static bool LanguageParameterPresentAndValid(
                string language, out string errorMessage)
            {
                if (!ParameterPresent(
                    "language", language, out errorMessage))
                    return false;

                foreach (string availableLanguage in Localization.GetAvailableCultures())
                {
                    // Both sides are lower-cased, so if an available culture id is 'en', then
                    // '--language EN' matches.
                    if (Localization.GetCultureId(availableLanguage).ToLower().Equals(
                        language.ToLower()))
                        return true;
                }

                errorMessage = ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.InvalidLanguage, language);
                return false;
            }

            internal static bool WorkingModeParameterPresentAndValid(
                string workingMode, out SEIDWorkingMode cleanWorkingMode, out string errorMessage)
            {
                // Assigned first so the out value is set on every return path; it is only
                // meaningful when true is returned.
                cleanWorkingMode = SEIDWorkingMode.NameWorkingMode;

                if (!ParameterPresent(
                    "workingmode", workingMode, out errorMessage))
                    return false;

                // Parsing ignores case, so 'ssoworkingmode' parses as SSOWorkingMode.
                if (EnumNet35.TryParse<SEIDWorkingMode>(workingMode, true, out cleanWorkingMode))
                    return true;

                errorMessage = ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.InvalidWorkingModeConf, workingMode);
                return false;
            }

            internal static bool ServerParameterPresentAndValid(
                string server, string port,
                out PlasticServer plasticServer,
                out string errorMessage)
            {
                plasticServer = PlasticServer.Invalid;

                if (!ParameterPresent(
                    "server", server, out errorMessage))
                    return false;

                BuildPlasticServer buildPlasticServer =
                    CmConnection.Get().GetBuildPlasticServer();

                // The server string is tried alone first, and the port is required and appended
                // only if that fails. For example, server 'host' with port '8087' is retried as
                // 'host:8087', while a value that parses alone ignores the port.
                plasticServer = buildPlasticServer.FromString(server);

                if (plasticServer == PlasticServer.Invalid)
                {
                    if (!ParameterPresent(
                        "port", port, out errorMessage))
                        return false;

                    plasticServer = buildPlasticServer.FromString(server + ":" + port);
                }

                if (plasticServer != PlasticServer.Invalid)
                    return true;

                errorMessage = ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.InvalidValue);
                return false;
            }

            static bool ParameterPresent(
                string parameterName, string parameterValue, out string errorMessage)
            {
                // Null and the empty string both count as absent.
                if (!string.IsNullOrEmpty(parameterValue))
                {
                    errorMessage = string.Empty;
                    return true;
                }

                errorMessage = ConfigureHelperLocalization.GetString(
                    ConfigureHelperLocalization.Name.ParameterNotPresent,
                    parameterName);
                return false;
            }
        }
    }
}
