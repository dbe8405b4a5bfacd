/*
 * Applies connection arguments such as working mode, user, password, token, server and config file
 * paths to the client configuration, and validates the authentication arguments. TryProcess works
 * in a fixed order: it optionally loads a given config file, checks the credentials, sets up the
 * token, cloud region and organization files, and forces the server and cache server. Only then
 * does it build and store the security string, because resolving a user from a token needs the
 * server already set. It stops at the first failure with an error message, keeps earlier changes,
 * and resets UserInfo whenever it changed anything.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Common
{
    public static class ClientConfigurationArguments
    {
        public struct CheckAuthenticationParametersResult
        {
            public readonly SEIDWorkingMode WorkingMode;
            public readonly bool Success;
            public readonly string ErrorMessage;

            internal static CheckAuthenticationParametersResult BuildSuccess(SEIDWorkingMode workingMode)
            {
                return new CheckAuthenticationParametersResult(workingMode, true, string.Empty);
            }

            /// <summary>
            /// Failed results carry NameWorkingMode only as a filler, so read WorkingMode only when
            /// Success is true.
            /// </summary>
            internal static CheckAuthenticationParametersResult BuildError(ClientCommonLocalization.Name message, params object[] args) {
                return new CheckAuthenticationParametersResult(
                    SEIDWorkingMode.NameWorkingMode,
                    false,
                    ClientCommonLocalization.GetString(message, args));
            }

            CheckAuthenticationParametersResult(
                SEIDWorkingMode workingMode,
                bool success,
                string errorMessage)
            {
                WorkingMode = workingMode;
                Success = success;
                ErrorMessage = errorMessage;
            }
        }

        public static bool TryProcess(
            string clientConf,
            string workingMode,
            string user,
            string password,
            string token,
            string server,
            string cacheServer,
            string tokens,
            string cloudRegions,
            string unityOrgs,
            out string errorMessage)
        {
            bool bUpdatedClientConfig = false;
            errorMessage = string.Empty;

            if (!string.IsNullOrEmpty(clientConf))
            {
                ClientConfig.Init(clientConf);
                bUpdatedClientConfig = true;
            }

            // Any one of mode, user, password or token switches on manual authentication; the
            // starting ManualWorkingMode is replaced by the checked mode before it is used.
            bool bManualConnectionMode = IsManualAuthEnabled(workingMode, user, password, token);
            SEIDWorkingMode seidWkMode = SEIDWorkingMode.ManualWorkingMode;

            if (bManualConnectionMode)
            {
                bUpdatedClientConfig = true;

                // Gives ClientConfig.Get() something to return, which TryParseWorkingMode needs
                // when no mode was passed and SetAuthData needs later.
                if (!ClientConfig.IsConfigured())
                    ClientConfig.InitFromEmpty();

                var workingModeResult = CheckAuthenticationParameters(workingMode, user, password, token);
                if (!workingModeResult.Success)
                {
                    errorMessage = workingModeResult.ErrorMessage;
                    return false;
                }

                seidWkMode = workingModeResult.WorkingMode;
            }

            bool hasAccessToken = !string.IsNullOrEmpty(token);
            // Any forced tokens, cloud regions or organizations file counts as cloud; a token
            // alone also leads here, so CmConnection gets its files.
            bool isCloud = !string.IsNullOrEmpty(tokens) ||
                           !string.IsNullOrEmpty(cloudRegions) ||
                           !string.IsNullOrEmpty(unityOrgs);
            if (hasAccessToken
                    || isCloud)
            {
                // Each path not given falls back to ConfigFileLocation.GetConfigFilePath with the
                // standard file name.
                string tokensConfPath = GetConfigPathOrDefault(tokens, "tokens.conf");
                string cloudRegionsConfPath = GetConfigPathOrDefault(cloudRegions, "cloudregions.conf");
                string unityOrgsPath = GetConfigPathOrDefault(unityOrgs, "unityorgs.conf");

                if (!TryCreateConfigFilesDirectories(tokensConfPath, cloudRegionsConfPath, unityOrgsPath, out errorMessage))
                {
                    return false;
                }

                CmConnection.InitializeWithConfigFiles(tokensConfPath, hasAccessToken, cloudRegionsConfPath, unityOrgsPath);
                bUpdatedClientConfig = true;
            }

            if (!string.IsNullOrEmpty(server))
            {
                // When ClientConfig is not initialized, the server text is forced exactly as
                // given, without resolution.
                if (ClientConfig.Get().IsInitialized())
                {
                    IUnityOrgResolver resolver = CmConnection.Get().UnityOrgResolver;

                    // In manual mode the credentials go along with the server; token ?? password
                    // passes the token whenever it is not null, even if empty, and the password
                    // otherwise.
                    server = bManualConnectionMode
                        ? ResolveServer.FromUserInputForcingCredentials(server, user, token ?? password, resolver)
                        : ResolveServer.FromUserInput(server, resolver);
                }
                ClientConfig.Get().SetForcedWorkspaceServer(server);
                bUpdatedClientConfig = true;
            }

            if (!string.IsNullOrEmpty(cacheServer))
            {
                ClientConfig.Get().SetForcedCacheServer(cacheServer);
                bUpdatedClientConfig = true;
            }

            if (bManualConnectionMode)
            {
                if (string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(token))
                {
                    SEID seidUser;
                    // Runs after the server was forced above, so GetWorkspaceServer returns it.
                    // Both user and token are replaced by what the server returns for the token.
                    if (!TryResolveUserFromToken(ClientConfig.Get().GetWorkspaceServer(), token,
                        out seidUser, out errorMessage))
                    {
                        return false;
                    }

                    user = seidUser.Data;
                    token = seidUser.Password;
                }
                // A non-empty token builds a token-based security string; otherwise the
                // password-based one is built.
                string seidConfigStr = string.IsNullOrEmpty(token) ?
                    UserInfo.GetSecurityConfigStr(seidWkMode, user, password) : UserInfo.GetSecurityConfigStrUsingToken(seidWkMode, user, token);

                ClientConfig.Get().SetAuthData(seidWkMode.ToString(), seidConfigStr);

                // Per UserAndSeidMatch, LDAP and AD modes never save the access token.
                if (!string.IsNullOrEmpty(token) && UserAndSeidMatch(seidWkMode))
                    CmConnection.Get().SaveAccessToken(ClientConfig.Get().GetWorkspaceServer(), user, token, user);
            }

            // Cached user info is reset only when a config file, credentials, connection files, a
            // server or a cache server was applied.
            if (bUpdatedClientConfig)
                UserInfo.Reset();

            return true;
        }

        /// <summary>
        /// For example, a null tokens argument gives GetConfigFilePath("tokens.conf"), while
        /// "/tmp/t.conf" is used unchanged.
        /// </summary>
        static string GetConfigPathOrDefault(string forcedPath, string defaultConfigFileName)
        {
            return string.IsNullOrEmpty(forcedPath) ?
                ConfigFileLocation.GetConfigFilePath(defaultConfigFileName) : forcedPath;
        }

        /// <summary>
        /// Asks the server for the SEID that owns the token, with an empty user name. A null SEID,
        /// or one with empty Data, produces the CloudEditionInvalidCredentials message; any
        /// exception produces its own message, and user is null in every failure.
        /// </summary>
        public static bool TryResolveUserFromToken(
            string server,
            string token,
            out SEID user,
            out string errorMessage)
        {
            user = null;
            errorMessage = string.Empty;

            try
            {
                CM.Common.CloudRegion.CloudOrganizationRegion region;
                CmConnection.Get().TryGetCloudOrganizationRegionUsingCredentials(
                    server, string.Empty, token, out region);

                user = CmConnection.Get().GetSEIDFromServer(
                    server, string.Empty, token);

                if (user == null || string.IsNullOrEmpty(user.Data))
                {
                    user = null;
                    errorMessage = ClientCommonLocalization.GetString(
                        ClientCommonLocalization.Name.CloudEditionInvalidCredentials);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Directory.CreateDirectory does nothing for directories that already exist. A bare file
        /// name such as "tokens.conf" has an empty directory name, which makes CreateDirectory
        /// throw and this method return false with the message.
        /// </summary>
        static bool TryCreateConfigFilesDirectories(
            string tokensConfFilePath,
            string cloudRegionsConfFilePath,
            string unityOrgsConfigFilePath,
            out string errorMessage)
        {
            errorMessage = string.Empty;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(tokensConfFilePath));
                Directory.CreateDirectory(Path.GetDirectoryName(cloudRegionsConfFilePath));
                Directory.CreateDirectory(Path.GetDirectoryName(unityOrgsConfigFilePath));

                return true;
            }
            catch (Exception e)
            {
                errorMessage = "Failed when creating a directory: " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// False for LDAP and AD, the modes for which TryProcess does not save the access token.
        /// </summary>
        static bool UserAndSeidMatch(SEIDWorkingMode workingMode)
        {
            return workingMode != SEIDWorkingMode.LDAPWorkingMode &&
                workingMode != SEIDWorkingMode.ADWorkingMode;
        }

        static bool IsManualAuthEnabled(string workingMode, string user, string password, string token)
        {
            return !string.IsNullOrEmpty(workingMode) ||
                !string.IsNullOrEmpty(user) ||
                !string.IsNullOrEmpty(password) ||
                !string.IsNullOrEmpty(token);
        }

        /// <summary>
        /// Without a mode string, the configured mode is used; a string that does not parse returns
        /// InvalidWorkingMode with that string as its argument.
        /// </summary>
        public static CheckAuthenticationParametersResult CheckAuthenticationParameters(
            string workingMode,
            string user,
            string password,
            string token)
        {
            SEIDWorkingMode newWorkingMode;
            if (!TryParseWorkingMode(workingMode, out newWorkingMode))
            {
                return CheckAuthenticationParametersResult.BuildError(
                    ClientCommonLocalization.Name.InvalidWorkingMode, workingMode);
            }

            return CheckUserAndCredentialsParameters(newWorkingMode, user, password, token);
        }

        /// <summary>
        /// ManualWorkingMode is always rejected. LDAP and UP need a user and exactly one of
        /// password or token; SSO, OIDC and SAML need only a token. Any mode not listed, such as AD
        /// or Name, succeeds with no checks.
        /// </summary>
        public static CheckAuthenticationParametersResult CheckUserAndCredentialsParameters(
            SEIDWorkingMode newWorkingMode, string user, string password, string token)
        {
            switch (newWorkingMode)
            {
                case SEIDWorkingMode.ManualWorkingMode:
                    return CheckAuthenticationParametersResult.BuildError(
                        ClientCommonLocalization.Name.UnsupportedWorkingModeArgument,
                        newWorkingMode);

                case SEIDWorkingMode.LDAPWorkingMode:
                case SEIDWorkingMode.UPWorkingMode:
                    if (string.IsNullOrEmpty(user))
                        return CheckAuthenticationParametersResult.BuildError(
                            ClientCommonLocalization.Name.MissingUserOrPasswordOrToken,
                            newWorkingMode);

                    // XOR of the two emptiness tests: password only or token only passes, while
                    // both or neither fail. For example, user "a" with both a password and a token
                    // gives MissingUserOrPasswordOrToken.
                    if (!(string.IsNullOrEmpty(password) ^
                         string.IsNullOrEmpty(token)))
                    {
                        return CheckAuthenticationParametersResult.BuildError(
                            ClientCommonLocalization.Name.MissingUserOrPasswordOrToken,
                            newWorkingMode);
                    }
                    break;

                case SEIDWorkingMode.SSOWorkingMode:
                case SEIDWorkingMode.OIDCWorkingMode:
                case SEIDWorkingMode.SAMLWorkingMode:
                    if (string.IsNullOrEmpty(token))
                        return CheckAuthenticationParametersResult.BuildError(
                            ClientCommonLocalization.Name.MissingUserOrToken, newWorkingMode);

                    break;
            }

            return CheckAuthenticationParametersResult.BuildSuccess(newWorkingMode);
        }

        static bool TryParseWorkingMode(string workingMode, out SEIDWorkingMode result)
        {
            if (!string.IsNullOrEmpty(workingMode))
                return Utils.EnumNet35.TryParse<SEIDWorkingMode>(workingMode, true, out result);

            // Empty input means keeping the mode currently in ClientConfig, which must already be
            // initialized.
            result = ClientConfig.Get().GetSEIDWorkingMode();
            return true;
        }
    }
}
