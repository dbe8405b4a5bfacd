/*
 * Asks the user for credentials when a server call fails authentication, and turns the answers
 * into profiles, client configuration changes and cached cloud tokens. A GUI is installed through
 * InitializeAskCredentialsUi, which also records the calling thread. AskUserForCredentials lets
 * that thread prompt directly, while other threads take turns on a one-slot semaphore. Each caller
 * first checks a two-second, per-server cache of recent answers, so several concurrent failures
 * against one server share a single prompt. HandleAuthenticationMismatch first decides whether the
 * failing server should be asked about at all, then prompts and saves the result, and the cloud
 * region path uses SaveCredentials for the same job. HandleServerCertificate asks about untrusted
 * certificates or host names and installs the accepted certificate.
 */
using System;
using System.Threading;
using System.Collections.Generic;

using PlasticPipe;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;

using static Codice.Client.Common.Connection.GetCredentials;

namespace Codice.Client.Common.Connection
{
    public static class PlasticMethodExceptionHandling
    {
        /// <summary>
        /// Decides whether a null answer from the user is still cached by AskUserForCredentials.
        /// With the default true, a cancelled prompt is returned as null to every caller asking
        /// about the same server within the next two seconds, instead of showing the dialog again.
        /// </summary>
        public static bool SaveEmptyCredentias
        {
            get
            {
                return mSaveEmptyCredentials;
            }

            set
            {
                mSaveEmptyCredentials = value;
            }
        }

        /// <summary>
        /// Call this on the GUI thread, because its id becomes the one thread that
        /// AskUserForCredentials lets through without the semaphore. Clearing the cache discards
        /// answers given through a previously installed GUI.
        /// </summary>
        public static void InitializeAskCredentialsUi(AskCredentialsToUser.IGui gui)
        {
            mAskCredentialsToUserGui = gui;
            mGuiThreadId = Thread.CurrentThread.ManagedThreadId;
            mRecentCredentialsEnteredByTheUser.Clear();
        }

        /// <summary>
        /// After this, IsCredentialsHandlerInitialized returns false, so the authentication retry
        /// path and the cloud region lookup stop prompting. The recorded GUI thread id is left
        /// unchanged.
        /// </summary>
        public static void UninstallAskCredentialsUi()
        {
            mAskCredentialsToUserGui = null;
            mRecentCredentialsEnteredByTheUser.Clear();
        }

        /// <summary>
        /// Only removes the GUI if it is the one currently installed, so closing a stale window
        /// does not uninstall its replacement. Unlike UninstallAskCredentialsUi, it keeps the
        /// recent-answers cache.
        /// </summary>
        public static void CleanAskCredentialsUi(AskCredentialsToUser.IGui gui)
        {
            if (mAskCredentialsToUserGui == gui)
                mAskCredentialsToUserGui = null;
        }

        public static bool IsCredentialsHandlerInitialized()
        {
            return mAskCredentialsToUserGui != null;
        }

        public static AskCredentialsToUser.IGui GetCredentialsHandler()
        {
            return mAskCredentialsToUserGui;
        }

        /// <summary>
        /// Returns a recent answer for the same server if one is under two seconds old, and
        /// otherwise prompts through the installed GUI. For example, two background calls to one
        /// server fail together: the first prompts while holding the semaphore, and the second
        /// waits, then finds the cached answer and returns it without a second dialog. A null
        /// result means the user gave no credentials, and callers treat it as a refusal.
        /// </summary>
        public static Credentials AskUserForCredentials(
            PlasticServer server,
            SEIDWorkingMode serverWorkingMode,
            AskCredentialsToUser.Reason reason,
            IGetCredentials getCredentials,
            out string userName,
            out string password)
        {
            bool bRunningOnTheUiThread = Thread.CurrentThread.ManagedThreadId ==
                mGuiThreadId;

            try
            {
                // If this thread is the same than the GUI thread, we shouldn't lock/wait
                // or it will deadlock
                if (!bRunningOnTheUiThread)
                    mAskUserForCredentialsSemaphore.Wait();

                Credentials credentials = null;
                // Uses the current time both to purge expired entries and to judge freshness. An
                // answer stored at 10.0 s is still returned to a caller checking at 11.9 s, but
                // not to one checking at 12.1 s.
                if (mRecentCredentialsEnteredByTheUser.TryObtainRecent(
                    server,
                    DateTime.Now,
                    out credentials,
                    out userName,
                    out password))
                {
                    mLog.DebugFormat("AskUserForCredentials. From recently asked. Server: {0}. User: {1}",
                        server.OriginalUrl, userName);
                    return credentials;
                }

                mLog.DebugFormat("AskUserForCredentials. Ask the user. Server: {0}",
                    server.OriginalUrl);

                // The semaphore is still held, so any other non-GUI thread that needs credentials
                // stays blocked until the user answers this dialog.
                credentials = AskCredentialsToUser.GetCredentials(
                mAskCredentialsToUserGui,
                    server,
                    serverWorkingMode,
                    reason,
                    getCredentials,
                    out userName,
                    out password);

                // Answers for Unity organization servers are never cached, and a null answer is
                // cached only while SaveEmptyCredentias is true.
                if (NeedsToSaveCredentials(server, credentials))
                {
                    mRecentCredentialsEnteredByTheUser.Add(
                        server,
                        credentials,
                        userName,
                        password,
                        DateTime.Now);
                }

                mLog.DebugFormat("AskUserForCredentials. From user. Server: {0}. User: {1}",
                    server.OriginalUrl, userName);

                // The semaphore is released in the finally block only when it was taken, so a
                // GUI-thread caller never releases a slot it did not acquire.
                return credentials;
            }
            finally
            {
                if (!bRunningOnTheUiThread)
                    mAskUserForCredentialsSemaphore.Release();
            }
        }

        /// <summary>
        /// Unlike AskUserForCredentials, this skips the NeedsToSaveCredentials filter. The given
        /// values are returned, without prompting, to any AskUserForCredentials call for the same
        /// server in the next two seconds.
        /// </summary>
        internal static void SaveRecentCredentialsEnteredByTheUser(
            PlasticServer server,
            Credentials credentials,
            string userName,
            string password)
        {
            mRecentCredentialsEnteredByTheUser.Add(
                server, 
                credentials, 
                userName, 
                password,
                DateTime.Now);
        }

        /// <summary>
        /// For LDAP, the stored security config string is built from both the user name and the
        /// password; every other mode stores just the user name. The profile is saved as temporary.
        /// SSO credentials are returned unchanged after their token is cached. For any other mode,
        /// newCreds is rebuilt from the new profile through getCredentials, or is null when no
        /// getter is given.
        /// </summary>
        internal static void SaveCredentials(
            Credentials credentials,
            string userName,
            string password,
            PlasticServer server,
            ProfileManager profileManager,
            IAuthTokenCache authTokenCache,
            IGetCredentials getCredentials,
            out Credentials newCreds)
        {
            string securityConfig;

            if (credentials.Mode == SEIDWorkingMode.LDAPWorkingMode)
            {
                securityConfig =
                    UserInfo.GetSecurityConfigStr(
                        credentials.Mode, userName, password);
            }
            else
            {
                securityConfig = userName;
            }

            ServerProfile profile = ProfileManager.CreateProfile(
                    server.OriginalUrl,
                    credentials.Mode,
                    securityConfig);

            profileManager.SaveTemporaryProfile(profile);

            if (credentials.Mode == SEIDWorkingMode.SSOWorkingMode)
            {
                // make the profile valid for all the organizations of the
                // cloud token
                authTokenCache.SetToken(
                    server.OriginalUrl, userName,
                    credentials.User.Password, credentials.User.Data);

                newCreds = credentials;
                return;
            }

            if (getCredentials != null)
                newCreds = getCredentials.FromProfile(profile);
            else
                newCreds = null;
        }

        internal static bool HostIsUnreachable(Exception e)
        {
            return CmSocketError.IsUnreachableServerError(e);
        }

        /// <summary>
        /// The working mode reported in a CmAuthenticationMismatchException overrides the
        /// serverWorkingMode argument, because it is what the server actually expects.
        /// AskingForCorrectServer then decides whether this server should be prompted for at all.
        /// When it says no, the method returns false with null credentials without showing
        /// anything.
        /// </summary>
        internal static bool HandleAuthenticationMismatch(
            Exception e,
            PlasticServer server,
            PlasticServer serverToAuth,
            ClientConfLoginInfo loginInfo,
            ProfileManager profileManager,
            SEIDWorkingMode serverWorkingMode,
            IAuthTokenCache authTokenCache,
            IGetCredentials getCredentials,
            out Credentials credentials)
        {
            if (e is CmAuthenticationMismatchException)
            {
                serverWorkingMode =
                    ((CmAuthenticationMismatchException)e).ServerWorkingMode;
            }

            if (!AskingForCorrectServer(
                serverWorkingMode, server, serverToAuth, loginInfo, profileManager))
            {
                credentials = null;
                return false;
            }

            return TryGetNewCrendentialsForAuthenticationError(
                server, serverToAuth, loginInfo,
                serverWorkingMode, profileManager, authTokenCache, getCredentials,
                out credentials);
        }

        /// <summary>
        /// Returns false, with no prompt, when no GUI is installed, and returns false when the user
        /// supplies nothing. Otherwise it returns true with the new credentials. Before returning,
        /// non-manual answers are written into a profile, and token passwords are stored in the
        /// token cache.
        /// </summary>
        internal static bool TryGetNewCrendentialsForAuthenticationError(
            PlasticServer server,
            PlasticServer serverToAuth,
            ClientConfLoginInfo loginInfo,
            SEIDWorkingMode serverWorkingMode,
            ProfileManager profileManager,
            IAuthTokenCache authTokenCache,
            IGetCredentials getCredentials,
            out Credentials credentials)
        {
            if (!IsCredentialsHandlerInitialized())
            {
                mLog.Warn("No credentials handler defined");
                credentials = null;
                return false;
            }

            string password, userName;
            credentials = AskUserForCredentials(
                serverToAuth,
                serverWorkingMode,
                AskCredentialsToUser.Reason.ConnectToServer,
                getCredentials,
                out userName,
                out password);

            if (credentials == null)
            {
                mLog.WarnFormat(
                    "The user didn't specify new credentials after the 'user unknown' error");
                return false;
            }

            // Answers in ManualWorkingMode are used for the retry only and are never written to a
            // profile.
            if (credentials.Mode != SEIDWorkingMode.ManualWorkingMode)
            {
                // extra security: if two connections call this at the same time, only
                // move one
                lock (profileManager)
                {
                    // This string is what the profile stores, and it is also compared against the
                    // client configuration's security config below.
                    string securityConfig = UserInfo.GetSecurityConfigStr(
                        credentials.Mode, userName, password);

                    ServerProfile newProfile = UpdateOrCreateProfile(
                        credentials, securityConfig, serverToAuth, profileManager);

                    // This applies only to an OIDC or SAML answer for the configured default
                    // server whose user has changed. The client configuration is rewritten, and
                    // UserInfo.Reset is called afterwards.
                    if (NeedToUpdateOidcOrSamlUserInClientConf(
                            server, credentials, securityConfig, loginInfo))
                    {
                        ClientConfigData data = ClientConfig.Get().GetClientConfigData();
                        data.SecurityConfig = securityConfig;
                        ClientConfig.Get().Save(data);
                        UserInfo.Reset();
                    }

                    // This runs inside the lock even when UpdateOrCreateProfile handed back the
                    // unchanged old profile. It uses the server name stored in the profile.
                    CmConnection.Get().RemoveCredentials(newProfile.Server);
                }
            }

            // Both outcomes return true; this check only decides whether the token is added to the
            // cache under serverToAuth's URL and the user name.
            if (AuthToken.IsToken(credentials.User.Password))
            {
                // make the profile valid for all the organizations of the
                // cloud token
                authTokenCache.SetToken(
                    serverToAuth.OriginalUrl, userName,
                    credentials.User.Password, credentials.User.Data);
                return true;
            }
            return true;
        }

        /// <summary>
        /// certOpResult starts as Cancel. When only the host name needs confirming, the certificate
        /// is therefore installed without being added to the store. Refusing either prompt throws a
        /// plain Exception carrying the server's authentication message. For example, a certificate
        /// accepted with AddToStore and a mismatched host name that is then accepted gets installed
        /// with the store flag set to true.
        /// </summary>
        internal static void HandleServerCertificate(
            CmServerCertificateException certEx, string serverName)
        {
            PlasticPipe.Certificates.CertOperationResult certOpResult =
                PlasticPipe.Certificates.CertOperationResult.Cancel;

            if (certEx.Certificate.NeedsUserCertValidation)
            {
                certOpResult = PlasticPipe.Certificates.CertificateUi.AcceptServerCertificateForServer(
                    certEx.Certificate);

                if (certOpResult == PlasticPipe.Certificates.CertOperationResult.Cancel)
                    throw new Exception(certEx.AuthExceptionMessage);
            }

            if (certEx.Certificate.NeedsUserHostValidation)
            {
                if (!PlasticPipe.Certificates.CertificateUi.AcceptInvalidHostname(
                        certEx.Certificate.CertHostname, certEx.Certificate.Hostname))
                    throw new Exception(certEx.AuthExceptionMessage);
            }

            CmConnection.Get().GetInfoHandler(serverName).
                InstallServerCertificate(
                    certEx.Certificate,
                    certOpResult == PlasticPipe.Certificates.CertOperationResult.AddToStore);
        }

        /// <summary>
        /// Short-lived cache of prompt answers. Add and TryObtainRecent lock the list, so threads
        /// that bypass the semaphore can use it too.
        /// </summary>
        private class RecentCredentialsEnteredByTheUser
        {
            internal void Add(
                PlasticServer server,
                Credentials creds,
                string userName,
                string password,
                DateTime when)
            {
                lock (mCredentialsResponses)
                {
                    mCredentialsResponses.Add(
                        new UiCredentialsResponse(
                            server,
                            creds,
                            userName,
                            password,
                            when));
                }
            }

            /// <summary>
            /// Purges every entry more than two seconds old and returns the last matching entry in
            /// list order, which is the newest one, because Add appends. For example, with entries
            /// for the same server added at t=0 and t=1.5, a lookup at t=2.5 removes the first (2.5
            /// s old) and returns the second (1.0 s old).
            /// </summary>
            internal bool TryObtainRecent(
                PlasticServer server,
                DateTime now,
                out Credentials creds,
                out string userName,
                out string password)
            {
                lock (mCredentialsResponses)
                {
                    List<UiCredentialsResponse> toRemove =
                        new List<UiCredentialsResponse>();

                    UiCredentialsResponse recent = null;
                    foreach (UiCredentialsResponse each in mCredentialsResponses)
                    {
                        // Entries older than two seconds are purged on each lookup and are never
                        // returned as the match.
                        if ((now - each.When).TotalSeconds > 2)
                        {
                            toRemove.Add(each);
                            continue;
                        }

                        // Later matches overwrite earlier ones, so the newest answer for the
                        // server wins.
                        if (each.Server.EqualsTo(server))
                            recent = each;
                    }

                    // Removal happens after the loop, because changing the list while it is being
                    // enumerated would throw.
                    foreach (UiCredentialsResponse each in toRemove)
                        mCredentialsResponses.Remove(each);

                    if (recent != null)
                    {
                        creds = recent.Creds;
                        userName = recent.UserName;
                        password = recent.Password;
                        return true;
                    }

                    creds = null;
                    userName = null;
                    password = null;
                    return false;
                }
            }

            internal void Clear()
            {
                mCredentialsResponses.Clear();
            }

            /// <summary>
            /// One answer as given by the user, including a null one. When drives the two-second
            /// expiry.
            /// </summary>
            class UiCredentialsResponse
            {
                internal readonly PlasticServer Server;
                internal readonly Credentials Creds;

                internal readonly bool UserAskedToStoreProfile;
                internal readonly string UserName;
                internal readonly string Password;
                internal readonly DateTime When;

                internal UiCredentialsResponse(
                    PlasticServer server,
                    Credentials creds,
                    string userName,
                    string password,
                    DateTime when)
                {
                    Server = server;
                    Creds = creds;
                    UserName = userName;
                    Password = password;
                    When = when;
                }
            }

            readonly List<UiCredentialsResponse> mCredentialsResponses =
                new List<UiCredentialsResponse>();
        }

        /// <summary>
        /// Decides whether it makes sense to prompt for serverToAuthenticate. With no stored
        /// profile, the result is false when there is no login info. For the configured default
        /// server, the result is true only if the configured mode is SSO, LDAP, OIDC or SAML. For
        /// any other server, the result is true. With a profile, the result is always true, and a
        /// profile whose mode differs from the requested one is deleted first, except for an SSO
        /// profile receiving an LDAP request. The default-server check compares server, not
        /// serverToAuthenticate.
        /// </summary>
        static bool AskingForCorrectServer(
            SEIDWorkingMode serverWorkingMode,
            PlasticServer server,
            PlasticServer serverToAuthenticate,
            ClientConfLoginInfo loginInfo,
            ProfileManager profileManager)
        {
            // Assigned before every return, so the finally block can log each refusal. A refusal
            // happens only in the no-profile cases, which is why the log falls back to "default".
            bool askingForCorrectServer = true;

            ServerProfile profile =
                profileManager.GetProfileForServer(serverToAuthenticate.OriginalUrl);

            try
            {
                if (profile == null)
                {
                    if (loginInfo.IsEmpty())
                    {
                        askingForCorrectServer = false;
                        return false;
                    }

                    if (server.OriginalUrl.Equals(
                            loginInfo.DefaultServer, StringComparison.OrdinalIgnoreCase))
                    {
                        // If we find that the proxy is asking for the wrong kind of
                        // credentials, we won't ask. This is because of the remote
                        // update tool.
                        if (loginInfo.WorkingMode == SEIDWorkingMode.SSOWorkingMode ||
                            loginInfo.WorkingMode == SEIDWorkingMode.LDAPWorkingMode ||
                            loginInfo.WorkingMode == SEIDWorkingMode.OIDCWorkingMode ||
                            loginInfo.WorkingMode == SEIDWorkingMode.SAMLWorkingMode)
                        {
                            // maybe the currently saved credentials are incorrect
                            // but need to be updated
                            askingForCorrectServer = true;
                            return true;
                        }

                        askingForCorrectServer = false;
                    }

                    return askingForCorrectServer;
                }

                // Need to keep this check to support switching between a e.g. a 
                // non-domain and domainnuser working in the update process. A better
                // solution that covers this case and removes the need of this check
                // needs to be implemented.
                if (profile.WorkingMode == SEIDWorkingMode.SSOWorkingMode &&
                    serverWorkingMode == SEIDWorkingMode.LDAPWorkingMode)
                {
                    askingForCorrectServer = true;
                    return askingForCorrectServer;
                }

                // Deleting the mismatched profile lets the answer that follows be saved through
                // UpdateOrCreateProfile as a fresh temporary profile, rather than being compared
                // with the old profile.
                if (profile.WorkingMode != serverWorkingMode)
                {
                    profileManager.TryDeleteProfile(profile);
                    askingForCorrectServer = true;
                    return askingForCorrectServer;
                }
            return askingForCorrectServer;
            }
            finally
            {
                if (!askingForCorrectServer)
                {
                    mLog.WarnFormat(
                        "No credentials will be asked for [{0}] because it works in [{1}] "+
                        "but now it is getting a request for [{2}]. Most likely the "+
                        "exception is coming from a remote server contacted by [{0}]",
                        server.OriginalUrl,
                        profile != null ? profile.WorkingMode.ToString() : "default",
                        serverWorkingMode);
                }
            }
        }

        /// <summary>
        /// All conditions must hold: the answer is OIDC or SAML, login info exists with that same
        /// mode, its stored security config differs from the new one, and the server is the
        /// configured default server, compared case-insensitively.
        /// </summary>
        static bool NeedToUpdateOidcOrSamlUserInClientConf(
            PlasticServer server,
            Credentials credentials,
            string securityConfig,
            ClientConfLoginInfo loginInfo)
        {
            return (credentials.Mode == SEIDWorkingMode.OIDCWorkingMode ||
                   credentials.Mode == SEIDWorkingMode.SAMLWorkingMode) &&
                   loginInfo != null &&
                   loginInfo.WorkingMode == credentials.Mode &&
                   !loginInfo.SecurityConfig.Equals(securityConfig) &&
                   server.OriginalUrl.Equals(
                       loginInfo.DefaultServer, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The Unity organization check comes first, so even non-null answers for those servers are
        /// never cached.
        /// </summary>
        static bool NeedsToSaveCredentials(PlasticServer server, Credentials credentials)
        {
            if (CloudServer.IsUnityOrganization(server.OriginalUrl))
                return false;

            if (credentials != null)
                return true;

            return mSaveEmptyCredentials;
        }

        /// <summary>
        /// Reuses the stored profile when its mode, security config and server (compared
        /// case-insensitively) all match, and in that case nothing is saved. A changed profile
        /// replaces the old one through SaveProfile, while a server with no profile yet only gets a
        /// temporary one. For example, an LDAP user switching to a new account on a known server
        /// gets a saved profile, while the same answer on a server with no profile gets a temporary
        /// one.
        /// </summary>
        static ServerProfile UpdateOrCreateProfile(
            Credentials credentials,
            string securityConfig,
            PlasticServer serverToAuth,
            ProfileManager profileManager)
        {
            ServerProfile oldProfile =
                profileManager.GetProfileForServer(serverToAuth.OriginalUrl);

            if (oldProfile != null &&
                oldProfile.WorkingMode == credentials.Mode &&
                oldProfile.SecurityConfig == securityConfig &&
                oldProfile.Server.Equals(
                    serverToAuth.OriginalUrl, StringComparison.OrdinalIgnoreCase))
            {
                return oldProfile;
            }

            ServerProfile profile = ProfileManager.CreateProfile(
                serverToAuth.OriginalUrl,
                credentials.Mode,
                securityConfig);

            if (oldProfile != null)
            {
                profileManager.SaveProfile(profile);
                return profile;
            }

            profileManager.SaveTemporaryProfile(profile);
            return profile;
        }

        static AskCredentialsToUser.IGui mAskCredentialsToUserGui = null;
        static bool mSaveEmptyCredentials = true;
        /// <summary>
        /// Stays 0 until InitializeAskCredentialsUi runs.
        /// </summary>
        static int mGuiThreadId;
        static RecentCredentialsEnteredByTheUser mRecentCredentialsEnteredByTheUser =
            new RecentCredentialsEnteredByTheUser();

        /// <summary>
        /// One permit, so only one non-GUI thread at a time can be inside AskUserForCredentials.
        /// </summary>
        static SemaphoreSlim mAskUserForCredentialsSemaphore =
            new SemaphoreSlim(1, 1);

        static readonly ILog mLog = LogManager.GetLogger("CmProxy");
    }
}
