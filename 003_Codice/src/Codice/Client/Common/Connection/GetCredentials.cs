/*
 * Resolves the Credentials used to talk to a PlasticServer by trying sources in a fixed order.
 * Local-only servers get a SEID solved from the security config. Otherwise a saved profile for the
 * server's URL is tried first, then the login info from the client configuration. Lookups go
 * through an auth token cache keyed by server and by a user string derived from the working mode,
 * and tokens returned by IGetCredentials are written back so later runs find them. In SSO mode a
 * missing exact cache entry falls back to any cloud token cached for the same user, and a null
 * result means no credentials were found.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.SEIDInfo;
using Codice.LogWrapper;
using PlasticPipe;

namespace Codice.Client.Common.Connection
{
    public static class GetCredentials
    {
        /// <summary>
        /// Order matters here: local-only first, then a profile hit, then the login info. Modes
        /// that need no server round trip return the default config before the default-server
        /// check, so they never reach the temporary-profile path.
        /// </summary>
        internal static Credentials Get(
            PlasticServer server,
            ClientConfLoginInfo loginInfo,
            IGetCredentials getCredentials,
            IAuthTokenCache authTokenCache,
            ProfileManager profileManager)
        {
            if (server.IsLocalOnly)
                return GetForLocalOnlyServer(
                    server, loginInfo, profileManager);

            ServerProfile profile = profileManager.GetProfileForServer(server.OriginalUrl);
            // A null result from the profile does not end the search; control falls through to the
            // login info, though the later profile check returns null for non-default servers.
            if (profile != null)
            {
                Credentials fromProfile = GetFromProfile(profile, server, getCredentials, authTokenCache);
                if (fromProfile != null)
                    return fromProfile;
            }

            if (loginInfo == null || loginInfo.IsEmpty())
                return null; //Error getting the client conf settings for the login, and no profile found

            //Basic authentication doesn't need to check the user from the server
            //We only use the server part to find the token in future runs
            //False positives will be resolved on each request
            if (NoNeedToContactRemoteServerToGetCurrentUser(loginInfo.WorkingMode))
                return getCredentials.FromDefaultConfig();

            // Only the default server named in the client configuration uses the login info
            // directly.
            if (DefaultServer.IsIt(server, loginInfo.DefaultServer))
            {
                return GetFromLoginInfo(
                    server, loginInfo, getCredentials, authTokenCache);
            }

            if (profile != null)
                return null; //weird, we have a profile but the cred couldn't be found. something wong happened..

            return GetFromLoginInfoForDifferentServer(
                server, loginInfo, getCredentials, authTokenCache, profileManager);
        }

        /// <summary>
        /// Builds a SEID without any token, taken from the server's profile if one exists and
        /// otherwise from the login info. The guard returns null for servers that are not
        /// local-only; when called from Get it always passes.
        /// </summary>
        static Credentials GetForLocalOnlyServer(
            PlasticServer server, ClientConfLoginInfo loginInfo, ProfileManager profileManager)
        {
            if (!server.IsLocalOnly)
                return null;

            ServerProfile profile = profileManager.GetProfileForServer(server.OriginalUrl);
            if (profile != null)
            {
                return new Credentials(
                    new SEID(SolveUsernameLocally.SolveFromSecurityConfig(
                                profile.SecurityConfig, profile.WorkingMode),
                             false), profile.WorkingMode);
            }

            return new Credentials(
                new SEID(SolveUsernameLocally.SolveFromSecurityConfig(
                            loginInfo.SecurityConfig, loginInfo.WorkingMode), false),
                loginInfo.WorkingMode);
        }

        /// <summary>
        /// The cache lookup is keyed by profile.Server, not by the server argument, which is used
        /// only for the local-only check and for logging.
        /// </summary>
        internal static Credentials GetFromProfile(
            ServerProfile profile,
            PlasticServer server,
            IGetCredentials getCredentials,
            IAuthTokenCache authTokenCache)
        {
            SEIDWorkingMode workingMode = profile.WorkingMode;

            if (server.IsLocalOnly)
            {
                return new Credentials(
                    new SEID(SolveUsernameLocally.SolveFromSecurityConfig(
                                profile.SecurityConfig, workingMode),
                             false),
                    workingMode);
            }

            Credentials tokenCache;
            if (TokenCache.TryGetCreds(
                    authTokenCache, profile.Server, profile.SecurityConfig, workingMode, out tokenCache))
            {
                return tokenCache;
            }

            // For SSO, a missing exact entry is covered by searching the cached cloud-server
            // tokens using the security config as the user key.
            if (workingMode == SEIDWorkingMode.SSOWorkingMode)
            {
                List<AuthTokenEntry> entries;
                if (!authTokenCache.TryFindTokensForCloudServerByUser(
                        profile.SecurityConfig, out entries))
                {
                    mLog.WarnFormat(
                        "Profile '{0}' does not have a matching token in the cache, and there is " +
                        "no other candidate token with matching users",
                        profile.Name);
                    return null;
                }

                // The last entry of the returned list is used, so a successful search must yield
                // at least one entry; its token becomes the SEID password, paired with this
                // profile's security config.
                var foundCred = entries[entries.Count - 1];

                mLog.InfoFormat(
                    "Profile '{0}' did not have a matching token in the cache, but token from "
                    + "server '{1}' is a candidate that will be used because the user matches",
                    profile.Name, foundCred.Server);

                return new Credentials(
                    new SEID(profile.SecurityConfig, false, foundCred.Token),
                    SEIDWorkingMode.SSOWorkingMode);
            }

            Credentials result = null;

            // Only CmAuthenticationException is turned into a null result; any other exception
            // propagates to the caller.
            try
            {
                result = getCredentials.FromProfile(profile);
            }
            catch (CmAuthenticationException ex)
            {
                mLog.ErrorFormat(
                    "Error trying to get credentials from profile for {0}. {1}",
                    server, ex.Message);
                return null;
            }

            // Only results whose password is recognized as a token are cached; plain passwords are
            // returned but not stored.
            if (result != null && AuthToken.IsToken(result.User.Password))
            {
                TokenCache.SaveToken(authTokenCache, workingMode, profile.Server,
                    profile.SecurityConfig, result.User);
            }

            return result;
        }

        /// <summary>
        /// Unlike GetFromProfile, the token lookup and save here use server.OriginalUrl as the key.
        /// A CmAuthenticationException anywhere in the method becomes a null result.
        /// </summary>
        static Credentials GetFromLoginInfo(
            PlasticServer server,
            ClientConfLoginInfo loginInfo,
            IGetCredentials getCredentials,
            IAuthTokenCache authTokenCache)
        {
            try
            {
                if (server.IsLocalOnly)
                    return getCredentials.FromDefaultConfig();

                Credentials result = null;

                if (TokenCache.TryGetCreds(
                        authTokenCache, server.OriginalUrl, loginInfo.SecurityConfig,
                        loginInfo.WorkingMode, out result))
                {
                    return result;
                }

                mLog.InfoFormat(
                    "Can't get creds from token cache. Server: '{0}'. SecurityConfig: {1}",
                    server.OriginalUrl, loginInfo.SecurityConfig);

                //no cached token and user/pass can't be cached...
                if (loginInfo.WorkingMode == SEIDWorkingMode.SSOWorkingMode ||
                    loginInfo.WorkingMode == SEIDWorkingMode.OIDCWorkingMode ||
                    loginInfo.WorkingMode == SEIDWorkingMode.SAMLWorkingMode)
                    return null;

                //the user has typed the login into the login dialog, let's use the default cred
                result = getCredentials.FromDefaultConfig();

                if (result != null && AuthToken.IsToken(result.User.Password))
                {
                    TokenCache.SaveToken(authTokenCache, loginInfo.WorkingMode,
                        server.OriginalUrl, loginInfo.SecurityConfig, result.User);
                }

                return result;
            }
            catch (CmAuthenticationException ex)
            {
                mLog.ErrorFormat(
                    "Error trying to get credentials for {0}. {1}",
                    server, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Used when the server is neither the configured default nor backed by a profile. The
        /// steps mirror GetFromProfile, but there is no exception handling, so errors from
        /// IGetCredentials.FromProfile reach the caller.
        /// </summary>
        static Credentials GetFromLoginInfoForDifferentServer(
            PlasticServer server,
            ClientConfLoginInfo loginInfo,
            IGetCredentials getCredentials,
            IAuthTokenCache authTokenCache,
            ProfileManager profileManager)
        {
            Credentials result;

            if (TokenCache.TryGetCreds(
                    authTokenCache, server.OriginalUrl, loginInfo.SecurityConfig,
                    loginInfo.WorkingMode, out result))
                return result;

            if (loginInfo.WorkingMode == SEIDWorkingMode.SSOWorkingMode)
            {
                List<AuthTokenEntry> entries;
                if (!authTokenCache.TryFindTokensForCloudServerByUser(
                        loginInfo.SecurityConfig, out entries))
                {
                    mLog.WarnFormat(
                        "Server '{0}' does not have a matching token in the cache, and there is " +
                        "no other candidate token with matching users",
                        server.OriginalUrl);
                    return null;
                }

                var foundCred = entries[entries.Count - 1];

                mLog.InfoFormat(
                    "Server '{0}' did not have a matching token in the cache, but token from "
                    + "server '{1}' is a candidate that will be used because the user matches",
                    server.OriginalUrl, foundCred.Server);

                return new Credentials(
                    new SEID(loginInfo.SecurityConfig, false, foundCred.Token),
                    SEIDWorkingMode.SSOWorkingMode);
            }

            // A profile is built from the login info for this server URL, so IGetCredentials can
            // resolve it like a saved one. It is passed to SaveTemporaryProfile only after
            // credentials come back.
            ServerProfile tempProfile = ProfileManager.CreateProfile(
                server.OriginalUrl, loginInfo.WorkingMode, loginInfo.SecurityConfig);

            result = getCredentials.FromProfile(tempProfile);

            if (result == null)
                return null;

            if (AuthToken.IsToken(result.User.Password))
            {
                TokenCache.SaveToken(authTokenCache, loginInfo.WorkingMode,
                    server.OriginalUrl, loginInfo.SecurityConfig, result.User);
            }

            profileManager.SaveTemporaryProfile(tempProfile);
            return result;
        }

        /// <summary>
        /// True for the name, name-id and user/password modes. Get answers these from the default
        /// config without a cache lookup or a default-server check.
        /// </summary>
        static bool NoNeedToContactRemoteServerToGetCurrentUser(
            SEIDWorkingMode mode)
        {
            return
                mode == SEIDWorkingMode.NameWorkingMode ||
                mode == SEIDWorkingMode.NameIDWorkingMode ||
                mode == SEIDWorkingMode.UPWorkingMode;
        }

        static class DefaultServer
        {
            internal static bool IsIt(PlasticServer server, string defaultServer)
            {
                // The comparison is ordinal and case-insensitive, so URLs that differ only in
                // letter case count as the default server.
                return defaultServer.Equals(server.OriginalUrl,
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        static class TokenCache
        {
            /// <summary>
            /// The user key depends on the mode. For LDAP it is the username parsed from the
            /// security config, for AD it is the current OS account name, and for every other mode
            /// it is the raw security config string. For example, in SSO mode a security config S
            /// looks up the pair (server, S). On a hit, the stored seid data becomes the SEID data
            /// and the token becomes its password.
            /// </summary>
            internal static bool TryGetCreds(
                IAuthTokenCache authTokenCache,
                string server,
                string securityConfig,
                SEIDWorkingMode seidWorkingMode,
                out Credentials creds)
            {
                string user = securityConfig;

                if (seidWorkingMode == SEIDWorkingMode.LDAPWorkingMode)
                {
                    LdapParameters ldapParams =
                        ConvertLdapParameter.FromSecurityConfigString(securityConfig);
                    user = ldapParams.username;
                }
                else if (seidWorkingMode == SEIDWorkingMode.ADWorkingMode)
                {
                    user = Environment.UserName;
                }

                string token;
                string seidData;
                if (authTokenCache.TryGetToken(server, user, out token, out seidData))
                {
                    creds = new Credentials(new SEID(seidData, false, token), seidWorkingMode);
                    return true;
                }

                creds = null;
                return false;
            }

            /// <summary>
            /// The user key follows the same LDAP and AD rules as TryGetCreds, but for other modes
            /// it is seid.Data rather than the security config. The SEID password is stored as the
            /// token and seid.Data is stored beside it, which is exactly what TryGetCreds reads
            /// back.
            /// </summary>
            internal static void SaveToken(
                IAuthTokenCache authTokenCache,
                SEIDWorkingMode seidWorkingMode,
                string server,
                string securityConfig,
                SEID seid)
            {
                // A null SEID, password or cache is logged and skipped rather than raised.
                if (seid == null || seid.Password == null)
                {
                    mLog.ErrorFormat(
                        "SaveToken. The Seid is null or the seid.password is null!");
                    return;
                }

                if (authTokenCache == null)
                {
                    mLog.ErrorFormat("SaveToken. authTokenCache IS NULL");
                    return;
                }

                string user = seid.Data;

                if (seidWorkingMode == SEIDWorkingMode.LDAPWorkingMode)
                {
                    LdapParameters ldapParams =
                        ConvertLdapParameter.FromSecurityConfigString(securityConfig);
                    user = ldapParams.username;
                }
                else if (seidWorkingMode == SEIDWorkingMode.ADWorkingMode)
                {
                    user = Environment.UserName;
                }

                authTokenCache.SetToken(server, user, seid.Password, seid.Data);
            }
        }

        /// <summary>
        /// Login settings read from the client configuration. Create always yields a non-empty
        /// instance. Only Empty produces one flagged empty, with a blank server and security config
        /// and name mode, and Get treats it like a missing configuration.
        /// </summary>
        public class ClientConfLoginInfo
        {
            public static ClientConfLoginInfo Create (
                string server,
                SEIDWorkingMode workingMode,
                string secConf)
            {
                return new ClientConfLoginInfo (
                    server, workingMode, secConf);
            }

            internal static ClientConfLoginInfo Empty()
            {
                var result = new ClientConfLoginInfo(
                    string.Empty, SEIDWorkingMode.NameWorkingMode, string.Empty);
                result.mbEmpty = true;
                return result;
            }

            internal bool IsEmpty()
            {
                return mbEmpty;
            }

            private ClientConfLoginInfo (
                string server,
                SEIDWorkingMode workingMode,
                string secConf)
            {
                DefaultServer = server;
                WorkingMode = workingMode;
                SecurityConfig = secConf;
            }

            bool mbEmpty = false;

            internal readonly string DefaultServer;
            internal readonly SEIDWorkingMode WorkingMode;
            internal readonly string SecurityConfig;
        }

        /// <summary>
        /// One cached token record returned by the cloud-server searches; the SSO fallbacks use
        /// Server for logging and Token as the SEID password.
        /// </summary>
        public class AuthTokenEntry
        {
            public AuthTokenEntry(string server, string user, string token, string seidData)
            {
                Server = server;
                User = user;
                Token = token;
                SeidData = seidData;
            }

            public readonly string Server;
            public readonly string User;
            public readonly string Token;
            public readonly string SeidData;
        }

        static readonly ILog mLog = LogManager.GetLogger("GetCredentials");

        /// <summary>
        /// Abstraction over the token store. Within this class only TryGetToken, SetToken and
        /// TryFindTokensForCloudServerByUser are called.
        /// </summary>
        public interface IAuthTokenCache
        {
            bool TryGetToken(string server, string user,
                out string token, out string seidData);
            bool TryGetTokenBySeidData(string server, string seidData,
                out string token, out string user);

            void SetToken(string server, string user, string token, string seidData);
            void SetAllMatchingTokens(string oldToken, string newToken);
            void InvalidateToken(string server, string seidData);

            bool TryFindEquivalentToken(
                string server, string user, string token,
                out string equivalentTokenServer,
                out SEID equivalentTokenSeid);

            bool TryFindTokensForCloudServerByUser(string user, out List<AuthTokenEntry> token);

            bool TryFindTokensForCloudServerBySeidData(string seidData, out List<AuthTokenEntry> token);
            List<AuthTokenEntry> GetTokensForCloudServers();
        }

        /// <summary>
        /// Source of credentials from profiles or from the default configuration; this class calls
        /// only FromProfile and FromDefaultConfig.
        /// </summary>
        public interface IGetCredentials
        {
            Credentials FromProfile(ServerProfile profile);
            Credentials ForAlias(
                PlasticServer alias, Credentials originalCredentials);
            Credentials FromDefaultConfig();
            Credentials RenewFromToken(string serverToAuth, SEID seid, SEIDWorkingMode mode);

            Credentials FromUpServer(
                PlasticServer server, string user, string password);
            Credentials FromLdapServer(
                PlasticServer server, string user, string password);

            Credentials FromNotUserPasswordMode(
                PlasticServer server, SEIDWorkingMode serverWorkingMode);
        }
    }
}
