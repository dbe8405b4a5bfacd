/*
 * Builds UserInfo.IUserInfoRetriever objects, one private implementation per SEID working mode.
 * Each retriever reports the current user, converts names to SEIDs and back, and checks
 * administrator rights. The two factory methods pick the implementation from the mode and replace
 * an empty server with the client configuration's default. A third factory returns a retriever for
 * a mode not yet known. Name and NameID retrievers build and read SEIDs from local user data, and
 * UP reads names straight from SEID data. AD, LDAP and token-based retrievers send lookups through
 * RunWithCredentials, which puts Credentials built from the current user on CmCallContext.Current
 * for the call and then puts the previous ones back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.SEIDInfo;
using Codice.Utils;

namespace Codice.Client.Common
{
    public static class UserInfoRetriever
    {
        /// <summary>
        /// Creates a IUserInfoRetriever with the working mode associated with the given credentials
        /// </summary>
        public static UserInfo.IUserInfoRetriever CreateFromCredentials(
            string server, SEIDWorkingMode mode, string user, string passwordOrToken, CmConnection cmConnection)
        {
            // A null or empty server is replaced by the default server from the client
            // configuration before any retriever is built.
            if (string.IsNullOrEmpty(server))
                server = ClientConfig.Get().GetDefaultServer();

            // Builds the security config string once from mode, user and password or token. The UP
            // and LDAP retrievers parse it, and token-based retrievers keep it as their SEID data.
            string securityConfig = UserInfo.GetSecurityConfigStr(mode, user, passwordOrToken);

            // Only modes that carry credentials are handled here. Name, NameID, AD or any other
            // mode reaches the default branch and throws ArgumentOutOfRangeException, so those
            // need CreateFromSecurityConfig.
            switch (mode)
            {
                case SEIDWorkingMode.UPWorkingMode:
                    return new UpWorkingModeUserInfoRetriever(server, securityConfig);

                case SEIDWorkingMode.LDAPWorkingMode:
                    return new LdapWorkingModeUserInfoRetriever(server, securityConfig, cmConnection);

                case SEIDWorkingMode.SSOWorkingMode:
                case SEIDWorkingMode.OIDCWorkingMode:
                case SEIDWorkingMode.SAMLWorkingMode:
                    // The given password or token becomes the forced token, so GetCurrentUser
                    // returns it as is instead of asking the connection for one.
                    return new TokenBasedWorkingModeUserInfoRetriever(server, mode, securityConfig, passwordOrToken);

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Creates a IUserInfoRetriever with a known server and working mode
        /// </summary>
        public static UserInfo.IUserInfoRetriever CreateFromSecurityConfig(
            string server, SEIDWorkingMode mode, string securityConfig, CmConnection cmConnection)
        {
            if (string.IsNullOrEmpty(server))
                server = ClientConfig.Get().GetDefaultServer();

            // Unlike CreateFromCredentials, this also accepts Name, NameID and AD, because it
            // starts from a security config that is already built.
            switch (mode)
            {
                case SEIDWorkingMode.NameWorkingMode:
                    return new NameWorkingModeUserInfoRetriever(server);

                case SEIDWorkingMode.NameIDWorkingMode:
                    return new NameIdWorkingModeUserInfoRetriever(server);

                case SEIDWorkingMode.UPWorkingMode:
                    return new UpWorkingModeUserInfoRetriever(server, securityConfig);

                case SEIDWorkingMode.ADWorkingMode:
                    return new AdWorkingModeUserInfoRetriever(server, cmConnection);

                case SEIDWorkingMode.LDAPWorkingMode:
                    return new LdapWorkingModeUserInfoRetriever(server, securityConfig, cmConnection);

                case SEIDWorkingMode.SSOWorkingMode:
                case SEIDWorkingMode.OIDCWorkingMode:
                case SEIDWorkingMode.SAMLWorkingMode:
                    // No forced token is passed, so each GetCurrentUser call fetches an access
                    // token from CmConnection for the stored security config.
                    return new TokenBasedWorkingModeUserInfoRetriever(server, mode, securityConfig, null);

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Creates a IUserInfoRetriever with an unknown working mode
        /// </summary>
        public static UserInfo.IUserInfoRetriever CreateFromServer(string server)
        {
            // The server is kept as given, without the default-server fallback the other factories
            // apply.
            return new UnknownWorkingModeUserInfoRetriever(server);
        }

        /// <summary>
        /// Identifies users by local user name alone. SEID data is the bare name, so names and
        /// SEIDs convert into each other without a server call; only the administrator check goes
        /// to the server.
        /// </summary>
        private class NameWorkingModeUserInfoRetriever : UserInfo.IUserInfoRetriever
        {
            internal NameWorkingModeUserInfoRetriever(string server)
            {
                mServer = server;
                mSeidInfo = SEIDInfoBuilder.Build();
            }

            /// <summary>
            /// The current user is the local user name reported by mSeidInfo, marked as a user
            /// rather than a group.
            /// </summary>
            SEID UserInfo.IUserInfoRetriever.GetCurrentUser()
            {
                return new SEID(mSeidInfo.GetLocalUserName(),
                                false);
            }

            SEID UserInfo.IUserInfoRetriever.GetSEIDFromName(string name, bool bGroup)
            {
                // A null or empty name yields null instead of a SEID with empty data.
                if (string.IsNullOrEmpty(name))
                    return null;
                
                return new SEID(name, bGroup);
            }

            string UserInfo.IUserInfoRetriever.GetNameFromSEID(SEID seid)
            {
                return seid.Data;
            }

            List<string> UserInfo.IUserInfoRetriever.GetNamesFromSEIDs(List<SEID> seids)
            {
                return seids.Select(seid => seid.Data).ToList();
            }

            bool UserInfo.IUserInfoRetriever.IsUserAdministrator(SEID seid)
            {
                return RunWithCredentials.IsAdministrator(mServer, GetCurrentCredentials(), seid);
            }

            SEIDWorkingMode UserInfo.IUserInfoRetriever.GetWorkingMode()
            {
                return SEIDWorkingMode.NameWorkingMode;
            }

            /// <summary>
            /// Rebuilds Credentials from the local user name on every call, so administrator checks
            /// run as that local user.
            /// </summary>
            Credentials GetCurrentCredentials()
            {
                SEID seid = ((UserInfo.IUserInfoRetriever)this).GetCurrentUser();
                return new Credentials(seid, SEIDWorkingMode.NameWorkingMode);
            }

            readonly string mServer;
            readonly ISEIDInfo mSeidInfo;
        }

        /// <summary>
        /// Identifies users by local name plus id, stored in SEID data as name:id. For example, a
        /// local user dev with id 1001 gives the data dev:1001.
        /// </summary>
        private class NameIdWorkingModeUserInfoRetriever : UserInfo.IUserInfoRetriever
        {
            internal NameIdWorkingModeUserInfoRetriever(string server)
            {
                mServer = server;
                mSeidInfo = SEIDInfoBuilder.Build();
            }

            SEID UserInfo.IUserInfoRetriever.GetCurrentUser()
            {
                // Joins local name and id with a colon, the same form GetSEIDFromName builds.
                return new SEID(
                    mSeidInfo.GetLocalUserName() + ':' + mSeidInfo.GetLocalUserID(),
                    false);
            }

            SEID UserInfo.IUserInfoRetriever.GetSEIDFromName(string name, bool bGroup)
            {
                // The id is looked up through mSeidInfo, as a group id or a user id depending on
                // bGroup. An empty result makes the method return null rather than a SEID.
                string id = bGroup ?
                    mSeidInfo.GetGroupIDFromName(name) :
                    mSeidInfo.GetUserIDFromName(name);

                if (string.IsNullOrEmpty(id))
                    return null;

                return new SEID(name + ':' + id, bGroup);
            }

            string UserInfo.IUserInfoRetriever.GetNameFromSEID(SEID seid)
            {
                // Keeps the text before the first colon, so dev:1001 gives dev, while data with no
                // colon is returned whole.
                string[] tokens = seid.Data.Split(':');
                return tokens.Length == 0 ? seid.Data : tokens[0];
            }

            List<string> UserInfo.IUserInfoRetriever.GetNamesFromSEIDs(List<SEID> seids)
            {
                // Applies the single-SEID conversion to each element, keeping list order.
                return seids.Select(((UserInfo.IUserInfoRetriever)this).GetNameFromSEID).ToList();
            }

            bool UserInfo.IUserInfoRetriever.IsUserAdministrator(SEID seid)
            {
                return RunWithCredentials.IsAdministrator(mServer, GetCurrentCredentials(), seid);
            }

            SEIDWorkingMode UserInfo.IUserInfoRetriever.GetWorkingMode()
            {
                return SEIDWorkingMode.NameIDWorkingMode;
            }

            Credentials GetCurrentCredentials()
            {
                SEID seid = ((UserInfo.IUserInfoRetriever)this).GetCurrentUser();
                return new Credentials(seid, SEIDWorkingMode.NameIDWorkingMode);
            }

            readonly string mServer;
            readonly ISEIDInfo mSeidInfo;
        }

        /// <summary>
        /// Identifies users by the user name and password in the security config. The current user
        /// is parsed again from that config on every call.
        /// </summary>
        class UpWorkingModeUserInfoRetriever : UserInfo.IUserInfoRetriever
        {
            internal UpWorkingModeUserInfoRetriever(string server, string securityConfig)
            {
                mServer = server;
                mUpServices = new UserPasswordServices(securityConfig);
            }

            SEID UserInfo.IUserInfoRetriever.GetCurrentUser()
            {
                // Passing true makes the SEID carry a one-way ciphered form of the password
                // instead of the clear one.
                return mUpServices.GetCurrentUserSEIDData(true);
            }

            SEID UserInfo.IUserInfoRetriever.GetSEIDFromName(string name, bool bGroup)
            {
                // Name lookup is handed to UserPasswordServices, which queries the workspace
                // server named in client configuration under this user's credentials.
                return mUpServices.GetSEIDFromName(name, bGroup);
            }

            string UserInfo.IUserInfoRetriever.GetNameFromSEID(SEID seid)
            {
                // SEID data in this mode is the plain user name, so no server call is made.
                return seid.Data;
            }

            List<string> UserInfo.IUserInfoRetriever.GetNamesFromSEIDs(List<SEID> seids)
            {
                return seids.Select(seid => seid.Data).ToList();
            }

            bool UserInfo.IUserInfoRetriever.IsUserAdministrator(SEID seid)
            {
                return RunWithCredentials.IsAdministrator(mServer, GetCurrentCredentials(), seid);
            }

            SEIDWorkingMode UserInfo.IUserInfoRetriever.GetWorkingMode()
            {
                return SEIDWorkingMode.UPWorkingMode;
            }

            Credentials GetCurrentCredentials()
            {
                SEID seid = ((UserInfo.IUserInfoRetriever)this).GetCurrentUser();
                return new Credentials(seid, SEIDWorkingMode.UPWorkingMode);
            }

            readonly string mServer;
            readonly UserPasswordServices mUpServices;
        }

        /// <summary>
        /// Identifies users through Active Directory on Windows only. Name and administrator
        /// lookups go to the server under credentials built from GetCurrentUser.
        /// </summary>
        class AdWorkingModeUserInfoRetriever : UserInfo.IUserInfoRetriever
        {
            internal AdWorkingModeUserInfoRetriever(string server, CmConnection cmConnection)
            {
                // On any other platform the constructor throws CmException, so no instance is
                // created there.
                if (!PlatformIdentifier.IsWindows())
                {
                    throw new CmException(
                        "WORKING_MODE_NOT_SUPPORTED",
                        "ADWorkingMode");
                }

                mServer = server;
                mCmConnection = cmConnection;
                mAdServices = new ActiveDirectoryServices(SEIDInfoBuilder.Build());
            }

            SEID UserInfo.IUserInfoRetriever.GetCurrentUser()
            {
                try
                {
                    // Asks the server over mCmConnection for the caller's SEID first, passing the
                    // two fixed key arguments shown.
                    return mCmConnection.GetSEIDFromServer(
                        mServer, "AD_SEID_KEY_PLACEHOLDER", "AD_SEID_KEY_PLACEHOLDER");
                }
                catch (PlasticPipe.PlasticProtocol.Messages.MethodVersion.MethodVersionNotSupportedException e)
                {
                    // When the server does not support this method version, the retriever logs the
                    // message at info level and falls back to the SEID that
                    // ActiveDirectoryServices reads locally.
                    mLog.InfoFormat("GetCurrentUser - Failed to negotiate secure Active Directory, rolling back. " +
                        "Exception = {0}", e.Message);
                    return mAdServices.GetCurrentSEID();
                }
            }

            SEID UserInfo.IUserInfoRetriever.GetSEIDFromName(string name, bool bGroup)
            {
                return RunWithCredentials.GetSeidFromName(mServer, GetCurrentCredentials(), name, bGroup);
            }

            string UserInfo.IUserInfoRetriever.GetNameFromSEID(SEID seid)
            {
                return RunWithCredentials.GetNameFromSeid(mServer, GetCurrentCredentials(), seid);
            }

            List<string> UserInfo.IUserInfoRetriever.GetNamesFromSEIDs(List<SEID> seids)
            {
                return RunWithCredentials.GetNamesFromSeids(mServer, GetCurrentCredentials(), seids);
            }

            bool UserInfo.IUserInfoRetriever.IsUserAdministrator(SEID seid)
            {
                return RunWithCredentials.IsAdministrator(mServer, GetCurrentCredentials(), seid);
            }

            SEIDWorkingMode UserInfo.IUserInfoRetriever.GetWorkingMode()
            {
                return SEIDWorkingMode.ADWorkingMode;
            }

            /// <summary>
            /// Calls GetCurrentUser every time, so each lookup may contact the server once for the
            /// SEID and again for the lookup itself.
            /// </summary>
            Credentials GetCurrentCredentials()
            {
                SEID seid = ((UserInfo.IUserInfoRetriever)this).GetCurrentUser();
                return new Credentials(seid, SEIDWorkingMode.ADWorkingMode);
            }

            readonly string mServer;
            readonly CmConnection mCmConnection;
            readonly ActiveDirectoryServices mAdServices;
            /// <summary>
            /// Logger named for AD mode; here it records only the fallback in GetCurrentUser.
            /// </summary>
            readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger(
                "UserInfoRetriever.ADWorkingMode");
        }

        /// <summary>
        /// Identifies users through LdapRemoteServices, built from the server, the security config
        /// and the connection. Lookups go to the server's security handler.
        /// </summary>
        class LdapWorkingModeUserInfoRetriever : UserInfo.IUserInfoRetriever
        {
            internal LdapWorkingModeUserInfoRetriever(string server, string securityConfig, CmConnection cmConnection)
            {
                mServer = server;
                mLdapServices = new LdapRemoteServices(server, securityConfig, cmConnection);
            }

            SEID UserInfo.IUserInfoRetriever.GetCurrentUser()
            {
                // Forces a reload of the current SEID. A null result or empty data becomes a
                // SECURITY_USER_GROUP_UNKNOWN CmException instead of being returned.
                SEID seid = mLdapServices.GetCurrentSEID(
                    bForceReload: true);

                if (seid == null || string.IsNullOrEmpty(seid.Data))
                    throw new CmException(
                        "SECURITY_USER_GROUP_UNKNOWN",
                        string.Empty);

                return seid;
            }

            SEID UserInfo.IUserInfoRetriever.GetSEIDFromName(string name, bool bGroup)
            {
                return RunWithCredentials.GetSeidFromName(mServer, GetCurrentCredentials(), name, bGroup);
            }

            string UserInfo.IUserInfoRetriever.GetNameFromSEID(SEID seid)
            {
                return RunWithCredentials.GetNameFromSeid(mServer, GetCurrentCredentials(), seid);
            }

            List<string> UserInfo.IUserInfoRetriever.GetNamesFromSEIDs(List<SEID> seids)
            {
                return RunWithCredentials.GetNamesFromSeids(mServer, GetCurrentCredentials(), seids);
            }

            bool UserInfo.IUserInfoRetriever.IsUserAdministrator(SEID seid)
            {
                return RunWithCredentials.IsAdministrator(mServer, GetCurrentCredentials(), seid);
            }

            SEIDWorkingMode UserInfo.IUserInfoRetriever.GetWorkingMode()
            {
                return SEIDWorkingMode.LDAPWorkingMode;
            }

            /// <summary>
            /// Unlike GetCurrentUser, this reuses the SEID LdapRemoteServices already holds,
            /// without a forced reload, and skips the null or empty check.
            /// </summary>
            Credentials GetCurrentCredentials()
            {
                return new Credentials(mLdapServices.GetCurrentSEID(bForceReload: false),
                    SEIDWorkingMode.LDAPWorkingMode);
            }

            readonly string mServer;

            readonly LdapRemoteServices mLdapServices;
        }

        /// <summary>
        /// Covers SSO, OIDC and SAML. SEID data is the stored security config, and the SEID also
        /// carries an access token.
        /// </summary>
        class TokenBasedWorkingModeUserInfoRetriever : UserInfo.IUserInfoRetriever
        {
            internal TokenBasedWorkingModeUserInfoRetriever(
                string server, SEIDWorkingMode seidWorkingMode, string seidData, string forcedToken)
            {
                // Any other mode is rejected here, because GetWorkingMode reports the stored mode
                // and credentials are built with it.
                if (seidWorkingMode != SEIDWorkingMode.SSOWorkingMode &&
                    seidWorkingMode != SEIDWorkingMode.OIDCWorkingMode &&
                    seidWorkingMode != SEIDWorkingMode.SAMLWorkingMode)
                {
                    throw new ArgumentOutOfRangeException(
                        "seidWorkingMode",
                        "Expected SSOWorkingMode, OIDCWorkingMode, or SAMLWorkingMode");
                }

                mServer = server;
                mSeidWorkingMode = seidWorkingMode;
                mSeidData = seidData;
                mForcedToken = forcedToken;
            }

            SEID UserInfo.IUserInfoRetriever.GetCurrentUser()
            {
                // A non-empty forced token is used as is. Otherwise a token is requested from the
                // shared CmConnection for this server and SEID data on every call, including each
                // one made through GetCurrentCredentials.
                string token = string.IsNullOrEmpty(mForcedToken) ?
                    CmConnection.Get().GetAccessTokenBySeidData(mServer, mSeidData) :
                    mForcedToken;

                // The SEID is always a user, not a group, and carries the token as its third
                // argument.
                return new SEID(mSeidData, false, token);
            }

            SEID UserInfo.IUserInfoRetriever.GetSEIDFromName(string name, bool bGroup)
            {
                return RunWithCredentials.GetSeidFromName(mServer, GetCurrentCredentials(), name, bGroup);
            }

            string UserInfo.IUserInfoRetriever.GetNameFromSEID(SEID seid)
            {
                return RunWithCredentials.GetNameFromSeid(mServer, GetCurrentCredentials(), seid);
            }

            List<string> UserInfo.IUserInfoRetriever.GetNamesFromSEIDs(List<SEID> seids)
            {
                return RunWithCredentials.GetNamesFromSeids(mServer, GetCurrentCredentials(), seids); ;
            }

            bool UserInfo.IUserInfoRetriever.IsUserAdministrator(SEID seid)
            {
                return RunWithCredentials.IsAdministrator(mServer, GetCurrentCredentials(), seid);
            }

            SEIDWorkingMode UserInfo.IUserInfoRetriever.GetWorkingMode()
            {
                return mSeidWorkingMode;
            }

            Credentials GetCurrentCredentials()
            {
                SEID seid = ((UserInfo.IUserInfoRetriever)this).GetCurrentUser();
                return new Credentials(seid, mSeidWorkingMode);
            }

            readonly string mServer;

            readonly SEIDWorkingMode mSeidWorkingMode;
            readonly string mSeidData;
            readonly string mForcedToken;
        }

        /// <summary>
        /// Stands in before the working mode is known. Name lookups run with null credentials,
        /// while anything that needs the current user or the mode throws
        /// WORKING_MODE_NOT_INICIALIZED.
        /// </summary>
        class UnknownWorkingModeUserInfoRetriever : UserInfo.IUserInfoRetriever
        {
            internal UnknownWorkingModeUserInfoRetriever(string server)
            {
                mServer = server;
            }

            SEID UserInfo.IUserInfoRetriever.GetCurrentUser()
            {
                throw new CmException("WORKING_MODE_NOT_INICIALIZED");
            }

            SEID UserInfo.IUserInfoRetriever.GetSEIDFromName(string name, bool bGroup)
            {
                // Null credentials replace whatever the call context held for the length of the
                // lookup, until Run puts the old ones back.
                return RunWithCredentials.GetSeidFromName(mServer, null, name, bGroup);
            }

            string UserInfo.IUserInfoRetriever.GetNameFromSEID(SEID seid)
            {
                return RunWithCredentials.GetNameFromSeid(mServer, null, seid);
            }

            List<string> UserInfo.IUserInfoRetriever.GetNamesFromSEIDs(List<SEID> seids)
            {
                return RunWithCredentials.GetNamesFromSeids(mServer, null, seids); ;
            }

            bool UserInfo.IUserInfoRetriever.IsUserAdministrator(SEID seid)
            {
                throw new CmException("WORKING_MODE_NOT_INICIALIZED");
            }

            SEIDWorkingMode UserInfo.IUserInfoRetriever.GetWorkingMode()
            {
                throw new CmException("WORKING_MODE_NOT_INICIALIZED");
            }

            readonly string mServer;
        }

        /// <summary>
        /// Wraps each security-handler query so it runs under the given credentials. Every helper
        /// fetches the handler for the server from CmConnection.Get() inside the delegate, so that
        /// fetch also happens under those credentials.
        /// </summary>
        private static class RunWithCredentials
        {
            internal static SEID GetSeidFromName(string server,
                Credentials credentials, string name, bool bIsGroup)
            {
                return Run(credentials, delegate
                    {
                        ISecurityHandler securityHandler = CmConnection.Get().GetSecurityHandler(server);
                        return securityHandler.GetSEIDFromName(name, bIsGroup);
                    });
            }

            internal static string GetNameFromSeid(string server, Credentials credentials, SEID seid)
            {
                return Run(credentials, delegate
                    {
                        ISecurityHandler securityHandler = CmConnection.Get().GetSecurityHandler(server);
                        return securityHandler.GetNameFromSEID(seid);
                    });
            }

            internal static List<string> GetNamesFromSeids(
                string server, Credentials credentials, List<SEID> seids)
            {
                return Run(credentials, delegate
                    {
                        ISecurityHandler securityHandler = CmConnection.Get().GetSecurityHandler(server);
                        // The SEID list is copied to an array for the handler, and the returned
                        // names are copied into a new list.
                        return new List<string>(securityHandler.GetNamesFromSEIDs(seids.ToArray()));
                    });
            }

            internal static bool IsAdministrator(string server, Credentials credentials, SEID seid)
            {
                return Run(credentials, delegate(){
                        ISecurityHandler securityHandler = CmConnection.Get().GetSecurityHandler(server);
                        return securityHandler.IsAdministrator(seid);
                    });
            }
            
            /// <summary>
            /// Saves the current credentials only if the call context is initialized, and otherwise
            /// remembers null. The finally block sets that saved value back even when func throws,
            /// so an uninitialized context ends with SetCredentials(null).
            /// </summary>
            static T Run<T>(Credentials credentials, Func<T> func)
            {
                Credentials oldCredentials = null;
                if (CmCallContext.Current.IsInitialized())
                {
                    oldCredentials = CmCallContext.Current.GetCredentials();
                }

                try
                {
                    CmCallContext.Current.SetCredentials(credentials);

                    return func();
                }
                finally
                {
                    CmCallContext.Current.SetCredentials(oldCredentials);
                }
            }
        }
    }
}
