/*
 * Collects candidate user and password pairs for a server from local sources, in a fixed order: an
 * explicit pair for a connection check, then the client configuration when its workspace server is
 * cloud or local-only, then every cloud server profile, and finally every token cached for cloud
 * servers. Sources that yield nothing are skipped, and repeats are kept. FromSecurityConfig turns
 * a security config into a pair.
 */
using PlasticPipe;

using Codice.CM.Common;
using Codice.CM.SEIDInfo;
using static Codice.Client.Common.Connection.GetCredentials;

namespace Codice.Client.Common.Connection
{
    internal class UserPassword
    {
        internal readonly string User;
        internal readonly string Password;

        internal UserPassword(string user, string password)
        {
            User = user;
            Password = password;
        }

        internal static System.Collections.Generic.List<UserPassword> GetFromProfiles(
            PlasticServer serverToResolve,
            ClientConfig clientConfig,
            ProfileManager profileManager,
            BuildPlasticServer buildPlasticServer,
            IAuthTokenCache authTokenCache,
            UserPassword userPasswordToCheckDuringCheckConnection)
        {
            System.Collections.Generic.List<UserPassword> userPasswords =
                new System.Collections.Generic.List<UserPassword>();

            if (userPasswordToCheckDuringCheckConnection != null)
            {
                userPasswords.Add(userPasswordToCheckDuringCheckConnection);
            }

            if (clientConfig != null && clientConfig.IsInitialized())
            {
                string wkServer = clientConfig.GetWorkspaceServer();

                if (!string.IsNullOrEmpty(wkServer))
                {
                    PlasticServer wkPlasticServer = buildPlasticServer.FromString(wkServer);
                    if (wkPlasticServer != null &&
                        (wkPlasticServer.IsCloud || wkPlasticServer.IsLocalOnly))
                    {
                        // For a local-only workspace server, the token is looked up under the URL
                        // of the server being resolved, not the workspace server string.
                        string serverSecurityConfig = wkServer;
                        if (wkPlasticServer.IsLocalOnly)
                            serverSecurityConfig = serverToResolve.OriginalUrl;

                        UserPassword userPassword = FromSecurityConfig(
                            clientConfig.GetSEIDWorkingMode(),
                            serverSecurityConfig,
                            clientConfig.GetSecurityConfig(), authTokenCache);

                        if (userPassword != null)
                            userPasswords.Add(userPassword);
                    }
                }
            }

            if (profileManager != null)
            {
                foreach (ServerProfile profile in profileManager.GetAllProfiles())
                {
                    // Profiles for servers that are not cloud servers are skipped.
                    if (!buildPlasticServer.FromString(profile.Server).IsCloud)
                        continue;

                    UserPassword userPassword = FromSecurityConfig(
                        profile.WorkingMode, profile.Server, profile.SecurityConfig, authTokenCache);

                    if (userPassword != null)
                        userPasswords.Add(userPassword);
                }
            }

            // Cached cloud tokens are added as pairs with the token as password, with no check
            // against earlier entries.
            foreach (AuthTokenEntry token in authTokenCache.GetTokensForCloudServers())
            {
                userPasswords.Add(new UserPassword(token.User, token.Token));
            }

            return userPasswords;
        }

        static UserPassword FromSecurityConfig(
            SEIDWorkingMode workingMode, string server, string securityConfig, IAuthTokenCache authTokenCache)
        {
            // LDAP configs carry the user name and password themselves, so no cache lookup is
            // made.
            if (workingMode == SEIDWorkingMode.LDAPWorkingMode)
            {
                LdapParameters ldapParameters =
                    ConvertLdapParameter.FromSecurityConfigString(
                        securityConfig);
                return new UserPassword(
                    ldapParameters.username,
                    ldapParameters.password);
            }

            // In other modes the security config string itself is the user key; without a cached
            // token this source gives null.
            string cachedToken = null;
            string cachedUsername = null;
            if (!authTokenCache.TryGetToken(server, securityConfig,
                    out cachedToken, out cachedUsername))
                return null;

            return new UserPassword(securityConfig, cachedToken);
        }

        /// <summary>
        /// Splits a server string into host and port using the PlasticServer parser.
        /// </summary>
        internal static void FromServerString(
            PlasticPipe.BuildPlasticServer buildPlasticServer,
            string serverString, out string host, out int port)
        {
            PlasticServer server = buildPlasticServer.FromString(serverString);
            host = server.Host;
            port = server.Port;
        }
    }
}
