/*
 * Offers three ways to replace an expired authentication token, each returning true with
 * newCredentials on success and false otherwise. The first reuses or renews the token held in the
 * token cache, the second renews with the expired credentials themselves, and the third, for cloud
 * servers only, renews with an equivalent token stored for another server. Every renewal that goes
 * to the server stores the new token under the server URL and user, then passes the expired and
 * new tokens to SetAllMatchingTokens.
 */
using PlasticPipe;
using Codice.CM.Common;
using static Codice.Client.Common.Connection.GetCredentials;

namespace Codice.Client.Common.Connection
{
    public static class TryRenewToken
    {
        /// <summary>
        /// Looks the cache up by user name when SolveUsernameLocally can resolve one from the
        /// expired SEID data, and by the SEID data itself otherwise.
        /// </summary>
        public static bool UsingTokenInTokenCache(
            PlasticServer serverToAuthenticate,
            Credentials expiredCredentials,
            ClientConfLoginInfo loginInfo,
            IGetCredentials getCredentials,
            IAuthTokenCache authTokenCache,
            ProfileManager profileManager,
            out Credentials newCredentials)
        {
            string username;

            if (SolveUsernameLocally.TrySolveFromConfiguration(
                    serverToAuthenticate,
                    expiredCredentials.User.Data,
                    loginInfo,
                    authTokenCache,
                    profileManager,
                    out username))
                return UsingTokenInTokenCacheByUserName(
                    serverToAuthenticate,
                    expiredCredentials,
                    username,
                    getCredentials,
                    authTokenCache,
                    out newCredentials);

            return UsingTokenInTokenCacheBySeidData(
                serverToAuthenticate,
                expiredCredentials,
                getCredentials,
                authTokenCache,
                out newCredentials);
        }

        /// <summary>
        /// Three outcomes: no cached token fails; a cached token that differs from the expired one
        /// is reused without contacting the server; a cached token equal to the expired one is sent
        /// to the server for renewal.
        /// </summary>
        static bool UsingTokenInTokenCacheByUserName(
            PlasticServer serverToAuthenticate,
            Credentials expiredCredentials,
            string userName,
            IGetCredentials getCredentials,
            IAuthTokenCache authTokenCache,
            out Credentials newCredentials)
        {
            string cachedToken;
            string cachedSeidData;

            if (!authTokenCache.TryGetToken(
                    serverToAuthenticate.OriginalUrl,
                    userName,
                    out cachedToken,
                    out cachedSeidData))
            {
                mLog.WarnFormat(
                    "No token in cache for server '{0}' and user '{1}'",
                    serverToAuthenticate.OriginalUrl,
                    userName);

                newCredentials = null;
                return false;
            }

            // Example: the expired password is token T1 but the cache holds T2, so credentials are
            // rebuilt from T2 and the cached SEID data, and the cache is left as it is.
            if (cachedToken != expiredCredentials.User.Password)
            {
                mLog.InfoFormat(
                    "The token was renewed by another concurrent call. Just use it. " +
                    "Server: {0}. User: {1}. SeidData: {2}.",
                    serverToAuthenticate.OriginalUrl,
                    userName,
                    cachedSeidData);

                newCredentials = new Credentials(
                    new SEID(cachedSeidData,
                        false,
                        cachedToken),
                    expiredCredentials.Mode);

                return true;
            }

            // Renewal sends a SEID built from the resolved user name and the cached token.
            newCredentials = getCredentials.RenewFromToken(
                serverToAuthenticate.OriginalUrl,
                new SEID(userName, false, cachedToken), expiredCredentials.Mode);

            if (newCredentials == null)
            {
                mLog.WarnFormat(
                    "Could not renew token on server '{0}' (user '{1}') using the token stored in the cache",
                    serverToAuthenticate.OriginalUrl,
                    userName);

                // A token the server refuses is removed from the cache under its cached SEID data
                // before false is returned.
                authTokenCache.InvalidateToken(serverToAuthenticate.OriginalUrl, cachedSeidData);
                return false;
            }

            mLog.InfoFormat(
                "Token renewed against server '{0}' (user '{1}') using the token from the cache",
                serverToAuthenticate.OriginalUrl,
                userName);

            authTokenCache.SetToken(
                serverToAuthenticate.OriginalUrl,
                userName,
                newCredentials.User.Password,
                newCredentials.User.Data);

            authTokenCache.SetAllMatchingTokens(
                expiredCredentials.User.Password,
                newCredentials.User.Password);

            return true;
        }

        /// <summary>
        /// Same steps as the user-name variant, but the cache is keyed by the expired SEID data and
        /// the user name comes back from the cache. On the reuse path the expired SEID data is kept
        /// with the cached token.
        /// </summary>
        static bool UsingTokenInTokenCacheBySeidData(
            PlasticServer serverToAuthenticate,
            Credentials expiredCredentials,
            IGetCredentials getCredentials,
            IAuthTokenCache authTokenCache,
            out Credentials newCredentials)
        {
            string cachedToken;
            string username;

            if (!authTokenCache.TryGetTokenBySeidData(
                    serverToAuthenticate.OriginalUrl,
                    expiredCredentials.User.Data,
                    out cachedToken,
                    out username))
            {
                mLog.WarnFormat(
                    "No token in cache for server '{0}' and seiddata '{1}'",
                    serverToAuthenticate.OriginalUrl,
                    expiredCredentials.User.Data);

                newCredentials = null;
                return false;
            }

            if (cachedToken != expiredCredentials.User.Password)
            {
                mLog.InfoFormat(
                    "The token was renewed by another concurrent call. Just use it. " +
                    "Server: {0}. User: {1}. SeidData: {2}.",
                    serverToAuthenticate.OriginalUrl,
                    username,
                    expiredCredentials.User.Data);

                newCredentials = new Credentials(
                    new SEID(expiredCredentials.User.Data,
                        false,
                        cachedToken),
                    expiredCredentials.Mode);

                return true;
            }

            newCredentials = getCredentials.RenewFromToken(
                serverToAuthenticate.OriginalUrl,
                new SEID(username, false, cachedToken),
                expiredCredentials.Mode);

            if (newCredentials == null)
            {
                mLog.WarnFormat(
                    "Could not renew token on server '{0}' (user '{1}') using the token stored in the cache",
                    serverToAuthenticate.OriginalUrl,
                    username);

                // Invalidation here is keyed by the expired SEID data.
                authTokenCache.InvalidateToken(serverToAuthenticate.OriginalUrl, expiredCredentials.User.Data);
                return false;
            }

            mLog.InfoFormat(
                "Token renewed against server '{0}' (user '{1}') using the token from the cache",
                serverToAuthenticate.OriginalUrl,
                username);

            authTokenCache.SetToken(
                serverToAuthenticate.OriginalUrl,
                username,
                newCredentials.User.Password,
                newCredentials.User.Data);

            authTokenCache.SetAllMatchingTokens(
                expiredCredentials.User.Password,
                newCredentials.User.Password);

            return true;
        }

        /// <summary>
        /// Sends the expired SEID unchanged to the server for renewal, without checking the cache
        /// first.
        /// </summary>
        public static bool UsingExpiredCredentials(
            PlasticServer serverToAuthenticate,
            Credentials expiredCredentials,
            ClientConfLoginInfo loginInfo,
            IGetCredentials getCredentials,
            IAuthTokenCache authTokenCache,
            ProfileManager profileManager,
            out Credentials newCredentials)
        {
            newCredentials = getCredentials.RenewFromToken(
                serverToAuthenticate.OriginalUrl,
                expiredCredentials.User,
                expiredCredentials.Mode);

            if (newCredentials == null)
            {
                mLog.WarnFormat(
                    "Could not renew token on server '{0}' (SeidData '{1}') using the expired token from the last call",
                    serverToAuthenticate.OriginalUrl,
                    expiredCredentials.User.Data);
                return false;
            }

            string username;

            // The user name is resolved from the renewed SEID data. If that fails, the name is
            // asked from the connection and a server profile with a token-based security config is
            // saved for it.
            if (!SolveUsernameLocally.TrySolveFromConfiguration(
                    serverToAuthenticate,
                    newCredentials.User.Data,
                    loginInfo,
                    authTokenCache,
                    profileManager,
                    out username))
            {
                mLog.WarnFormat(
                    "Could not resolve user for SEIDData '{0}' (server '{1}'), using fallback",
                    newCredentials.User.Data, serverToAuthenticate.OriginalUrl);

                username = CmConnection.Get().GetNameFromCredentials(
                    serverToAuthenticate.OriginalUrl,
                    newCredentials);

                ServerProfile profile = ProfileManager.CreateProfile(
                    serverToAuthenticate.OriginalUrl,
                    SEIDWorkingModeConverter.GetEnumWorkingMode(newCredentials.Mode.ToString()),
                    UserInfo.GetSecurityConfigStrUsingToken(
                        newCredentials.Mode, username, newCredentials.User.Password));

                profileManager.SaveProfile(profile);
            }

            mLog.InfoFormat(
                "Token renewed against server '{0}' (user '{1}') reusing the expired credentials from previous calls",
                serverToAuthenticate.OriginalUrl,
                username);

            authTokenCache.SetToken(
                serverToAuthenticate.OriginalUrl,
                username,
                newCredentials.User.Password,
                newCredentials.User.Data);

            authTokenCache.SetAllMatchingTokens(
                expiredCredentials.User.Password,
                newCredentials.User.Password);

            return true;
        }

        /// <summary>
        /// Cloud servers only. After the user name is resolved, the cache is searched for another
        /// server's token matching this user and expired token, and that server's SEID is used to
        /// renew against this server. Non-cloud servers and unresolved users fail without any
        /// server call.
        /// </summary>
        public static bool UsingEquivalentToken(
            PlasticServer serverToAuthenticate,
            Credentials expiredCredentials,
            ClientConfLoginInfo loginInfo,
            IGetCredentials getCredentials,
            IAuthTokenCache authTokenCache,
            ProfileManager profileManager,
            out Credentials newCredentials)
        {
            if (!serverToAuthenticate.IsCloud)
            {
                newCredentials = null;
                return false;
            }

            string username;

            if (!SolveUsernameLocally.TrySolveFromConfiguration(
                    serverToAuthenticate,
                    expiredCredentials.User.Data,
                    loginInfo,
                    authTokenCache,
                    profileManager,
                    out username))
            {
                mLog.WarnFormat(
                    "Could not renew token on server '{0}' (SeidData '{1}') " +
                    "because an equivalent token could not be found (username could not be resolved)",
                    serverToAuthenticate.OriginalUrl, expiredCredentials.User.Data);

                newCredentials = null;
                return false;
            }

            string equivalentServer = null;
            SEID seidForServer = null;
            if (!authTokenCache.TryFindEquivalentToken(serverToAuthenticate.OriginalUrl,
                    username, expiredCredentials.User.Password,
                    out equivalentServer, out seidForServer))
            {
                mLog.WarnFormat(
                    "Could not renew token on server '{0}' (SeidData '{1}') because an equivalent token could not be found",
                    serverToAuthenticate.OriginalUrl,
                    expiredCredentials.User.Data);

                newCredentials = null;
                return false;
            }

            newCredentials = getCredentials.RenewFromToken(
                serverToAuthenticate.OriginalUrl,
                seidForServer,
                expiredCredentials.Mode);

            // Unlike the cache-based paths, a failed renewal here leaves the cache untouched.
            if (newCredentials == null)
            {
                mLog.WarnFormat(
                    "Could not renew token from equivalent server '{0}' (user '{1}') against server '{2}'",
                    equivalentServer, username, serverToAuthenticate.OriginalUrl);
                return false;
            }

            mLog.InfoFormat(
                "Token renewed from equivalent server '{0}' (user '{1}') against server '{2}'",
                equivalentServer, username, serverToAuthenticate.OriginalUrl);

            authTokenCache.SetToken(
                serverToAuthenticate.OriginalUrl,
                username,
                newCredentials.User.Password,
                newCredentials.User.Data);

            authTokenCache.SetAllMatchingTokens(
                expiredCredentials.User.Password,
                newCredentials.User.Password);

            return true;
        }

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("CmProxy");
    }
}
