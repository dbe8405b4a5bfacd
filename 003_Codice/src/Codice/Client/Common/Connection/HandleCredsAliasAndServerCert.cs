/*
 * Runs a remote call through an IInvokeMethod with the right credentials, organization and server
 * alias, and recovers from some failures by retrying. The public Invoke and InvokeGetCreds both go
 * to DoInvoke. DoInvoke saves the call context's credentials and organization, resolves
 * credentials and any active alias, calls InvokeRemoteMethod, and restores the context in a
 * finally block. Depending on the RetryOn flags, InvokeRemoteMethod reacquires credentials after
 * authentication failures, switches between a server and its alias when the host is unreachable,
 * or handles a server certificate error and retries once. One volatile static listener, set and
 * cleared through the two public methods, is shared by all callers and hears about unreachable
 * hosts that alias switching could not recover.
 */
using System;
using PlasticPipe;
using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.CM.SEIDInfo;
using Codice.Client.Common.Connection.ServerAlias;

using static Codice.Client.Common.Connection.GetCredentials;

namespace Codice.Client.Common.Connection
{
    public static class HandleCredsAliasAndServerCert
    {
        /// <summary>
        /// Only one listener is held, so a later call replaces the earlier one.
        /// HandleHostIsUnreachable notifies it only after the alias retry has also failed.
        /// </summary>
        public static void InitializeHostUnreachableExceptionListener(
            IHostUnreachableExceptionListener listener)
        {
            mHostUnreachableExceptionListener = listener;
        }

        /// <summary>
        /// After this, unreachable-host failures are still returned to the caller but no longer
        /// reported anywhere.
        /// </summary>
        public static void CleanHostUnreachableExceptionListener()
        {
            mHostUnreachableExceptionListener = null;
        }

        /// <summary>
        /// A CmAuthenticationException, or any CmException whose KeyMessage is
        /// "INVALID_CREDENTIALS", counts as an authentication failure. Any other exception, and
        /// null, gives false.
        /// </summary>
        public static bool IsAuthenticationException(Exception e)
        {
            if (e is CmAuthenticationException)
                return true;

            if (e is CmException)
            {
                return (e as CmException).KeyMessage == "INVALID_CREDENTIALS";
            }

            return false;
        }

        /// <summary>
        /// Values are separate bits, so they combine: Authentication | ServerCertificate (257)
        /// enables both of those retries but not the unreachable-host one. Never (0) enables none.
        /// </summary>
        [Flags]
        public enum RetryOn
        {
            Never = 0,
            Authentication = 1,
            HostUnreachable = 16,
            ServerCertificate = 256,
        }

        /// <summary>
        /// GetCredsCall mode passes no login info and no credential source. The call uses the
        /// credentials already in the call context, skips the empty-user check for cloud servers,
        /// and an alias retry gets null credentials because getCredentials is null.
        /// </summary>
        public static void InvokeGetCreds(IInvokeMethod invoker, PlasticPipe.PlasticServer plasticServer,
            PlasticPipe.PlasticServer serverToAuthenticate, RetryOn retryOn,
            ServerAliases serverAliases, IAuthTokenCache authTokenCache, ProfileManager profileManager)
        {
            DoInvoke(
                invoker, plasticServer, serverToAuthenticate, retryOn,
                null, null, serverAliases, authTokenCache, profileManager, DoInvokeMode.GetCredsCall);
        }

        /// <summary>
        /// Normal mode resolves credentials through GetCredentials.Get from the login info,
        /// profiles and token cache. The web UI is the exception and keeps the context credentials.
        /// </summary>
        public static void Invoke(IInvokeMethod invoker, PlasticPipe.PlasticServer plasticServer,
            PlasticPipe.PlasticServer serverToAuthenticate, RetryOn retryOn,
            ClientConfLoginInfo loginInfo, IGetCredentials getCredentials,
            ServerAliases serverAliases, IAuthTokenCache authTokenCache, ProfileManager profileManager)
        {
            DoInvoke(
                invoker, plasticServer, serverToAuthenticate, retryOn,
                loginInfo, getCredentials, serverAliases, authTokenCache, profileManager, DoInvokeMode.Normal);
        }

        static void DoInvoke(
            IInvokeMethod invoker, PlasticPipe.PlasticServer plasticServer,
            PlasticPipe.PlasticServer serverToAuthenticate, RetryOn retryOn,
            ClientConfLoginInfo loginInfo, IGetCredentials getCredentials,
            ServerAliases serverAliases, IAuthTokenCache authTokenCache, ProfileManager profileManager,
            DoInvokeMode doInvokeMode)
        {
            // These values are restored in the finally block. Retries can change the organization
            // in the call context, and without the restore the next call on this context would run
            // against the wrong organization.
            Codice.CM.Common.Credentials originalCallCreds =
                CmCallContext.Current.GetCredentials();
            string originalCallOrganization =
                CmCallContext.Current.GetOrganization();

            // When the target server has an active alias and the credentials are meant for that
            // same server, they are looked up for the alias instead. A separate
            // serverToAuthenticate, for example a different server, is left untouched.
            ServerAlias.ServerAlias serverAliasInUse = serverAliases.GetActiveAlias(plasticServer);
            if (serverAliasInUse != null)
            {
                if (serverToAuthenticate.EqualsTo(plasticServer))
                {
                    serverToAuthenticate = serverAliasInUse.Alias;
                }
            }

            Credentials invokerCreds = originalCallCreds;
            // The context credentials are the fallback in every case: in the web UI, in
            // GetCredsCall mode, and when Get finds nothing (null).
            if (!ClientConfig.IsWebUI() &&
                doInvokeMode == DoInvokeMode.Normal)
            {
                invokerCreds = GetCredentials.Get(
                    serverToAuthenticate,
                    loginInfo,
                    getCredentials,
                    authTokenCache,
                    profileManager);

                if (invokerCreds == null)
                    invokerCreds = originalCallCreds;
            }

            string invokerOrganization = plasticServer.Organization;

            // Trusting on server aliases.
            //
            serverAliasInUse = serverAliases.GetActiveAlias(plasticServer);

            if (serverAliasInUse != null)
            {
                invoker.ReplaceUrl(serverAliasInUse.Alias);
                invokerOrganization = serverAliasInUse.Alias.Organization;

                if (serverToAuthenticate.EqualsTo(plasticServer))
                {
                    serverToAuthenticate = serverAliasInUse.Alias;
                }
            }

            // The organization stays set for the whole call, including retries, until the finally
            // block puts the saved one back.
            CmCallContext.Current.SetOrganization(invokerOrganization);

            Exception exception = null;

            try
            {
                bool wasSuccess = InvokeRemoteMethod(
                    invoker, plasticServer, serverToAuthenticate,
                    retryOn, 
                    loginInfo,
                    getCredentials,
                    serverAliases, authTokenCache, profileManager,
                    invokerCreds, serverAliasInUse, doInvokeMode,
                    out exception);

                // A failed call surfaces as the exception from the last attempt, so after a retry
                // the caller sees the retry's error.
                if (!wasSuccess)
                    throw exception;
            }
            finally
            {
                CmCallContext.Current.SetOrganization(originalCallOrganization);
                CmCallContext.Current.SetCredentials(originalCallCreds);
            }
        }

        /// <summary>
        /// Returns true on success. On false, ex holds the error. After the first attempt fails, at
        /// most one recovery branch runs, checked in this order: authentication, unreachable host,
        /// server certificate. Errors that match no enabled branch return false unchanged.
        /// </summary>
        static bool InvokeRemoteMethod(
            IInvokeMethod methodInvoker, 
            PlasticPipe.PlasticServer plasticServer,
            PlasticPipe.PlasticServer serverToAuthenticate,
            RetryOn retryOn, 
            ClientConfLoginInfo loginInfo,
            IGetCredentials getCredentials,
            ServerAliases serverAliases, 
            IAuthTokenCache authTokenCache,
            ProfileManager profileManager,
            Credentials creds,
            ServerAlias.ServerAlias currentServerAliasInUse,
            DoInvokeMode doInvokeMode,
            out Exception ex)
        {
            ex = null;

            // For a cloud server in Normal mode, null credentials, a null user or an empty user
            // Data fail at once without contacting the server. The made-up error then goes through
            // the same retry checks as a real failure.
            if (doInvokeMode == DoInvokeMode.Normal &&
                EmptyCreds(creds) && plasticServer.IsCloud)
            {
                ex = new CmUserUnknownException("No user specified");
            }
            else
            {
                if (methodInvoker.Invoke(creds, out ex))
                    return true;
            }

            mLog.DebugFormat(
                "InvokeRemoteMethod failed. Server = {0}. " +
                "Error = {1}. retryOn = {2}",
                plasticServer.OriginalUrl, ex.Message, retryOn);

            // The new credentials get exactly one more attempt, and that result is final. If no
            // credentials can be obtained, the original authentication error is kept in ex.
            if (IsAuthenticationException(ex) &&
                Enabled(RetryOn.Authentication, retryOn))
            {
                Credentials newCredentials;
                if (!TryGetNewCredentials(
                    plasticServer, serverToAuthenticate, loginInfo,
                    creds, ex,
                    getCredentials,
                    authTokenCache, profileManager,
                    out newCredentials))
                {
                    return false;
                }

                mLog.InfoFormat(
                    "Invoking again the remote method with new credentials: [{0}]",
                        newCredentials.User.Data);

                return methodInvoker.Invoke(newCredentials, out ex);
            }

            // Nothing is retried directly here. The call moves to the alias, or back from it, and
            // the listener is told if that fails too.
            if (Enabled(RetryOn.HostUnreachable, retryOn) &&
                PlasticMethodExceptionHandling.HostIsUnreachable(ex))
            {
                return HandleHostIsUnreachable(
                    methodInvoker,
                    plasticServer,
                    currentServerAliasInUse,
                    creds,
                    getCredentials,
                    serverAliases,
                    ref ex);
            }

            // The recursive call passes RetryOn.Never, so the second attempt is made once and any
            // failure it has is returned without further recovery. This keeps the recursion one
            // level deep.
            if (Enabled(RetryOn.ServerCertificate, retryOn) &&
                ex is CmServerCertificateException)
            {
                PlasticMethodExceptionHandling.HandleServerCertificate(
                    ex as CmServerCertificateException, plasticServer.OriginalUrl);

                //
                // Changed from DoInvokeMode.Normal to doInvokeMode. Why? Checkout using a pull path fails
                // because code retries it on the new server. This expects an exception because it is in checkout mode (not
                //  normal as passed here and altered unknown user before).
                return InvokeRemoteMethod(
                    methodInvoker, plasticServer, serverToAuthenticate,
                    RetryOn.Never,
                    loginInfo,
                    getCredentials,
                    serverAliases, authTokenCache, profileManager,
                    creds,
                    currentServerAliasInUse,
                    doInvokeMode, out ex);
            }

            return false;
        }

        /// <summary>
        /// The working mode falls back to NameIDWorkingMode when creds is null. Recovery order: an
        /// expired token is renewed, or handed to the generic authentication-error handler. A
        /// rejected LDAP token tries user+password from the profile or config. Everything else,
        /// including a failed LDAP attempt, goes to HandleAuthenticationMismatch.
        /// </summary>
        static bool TryGetNewCredentials(
            PlasticPipe.PlasticServer plasticServer,
            PlasticPipe.PlasticServer serverToAuthenticate,
            ClientConfLoginInfo loginInfo,
            Credentials creds, Exception ex,
            IGetCredentials getCredentials,
            IAuthTokenCache authTokenCache,
            ProfileManager profileManager,
            out Credentials newCredentials)
        {
            SEIDWorkingMode workingMode = creds != null ? creds.Mode : SEIDWorkingMode.NameIDWorkingMode;

            if (ex is CmTokenExpiredException)
            {
                mLog.DebugFormat(
                    "InvokeRemoteMethod. Token Expired for server:{0}. user:{1}.",
                    serverToAuthenticate.OriginalUrl, creds.User.Data);

                if (TryRenewExpiredToken(
                     serverToAuthenticate, loginInfo, creds, getCredentials,
                     authTokenCache, profileManager, out newCredentials))
                {
                    return true;
                }

                return PlasticMethodExceptionHandling.TryGetNewCrendentialsForAuthenticationError(
                    plasticServer, serverToAuthenticate, loginInfo,
                    workingMode, profileManager, authTokenCache, getCredentials, out newCredentials);
            }

            if (IsInvalidTokenForLdapWorkingMode(creds, ex))
            {
                // Edge case were the server took the LDAP parameters too through the command line.
                // In that case, the user+token are not enough so we need to request also user+password
                // to invalidate the ones in the command line.
                //
                if (TryGetNewCredentialsUsingUserAndPassword(
                        plasticServer,
                        serverToAuthenticate,
                        loginInfo,
                        getCredentials,
                        authTokenCache,
                        profileManager,
                        out newCredentials))
                {
                    return true;
                }
            }

            return PlasticMethodExceptionHandling.HandleAuthenticationMismatch(ex,
                plasticServer, serverToAuthenticate, loginInfo, profileManager, workingMode, authTokenCache,
                getCredentials, out newCredentials);
        }

        /// <summary>
        /// A profile for serverToAuthenticate, when one exists, decides the outcome alone and
        /// loginInfo is not consulted. Without a profile, the login info must be non-empty, in LDAP
        /// mode, and name plasticServer as default server, compared case-insensitively. On success
        /// the token cache is updated before returning.
        /// </summary>
        static bool TryGetNewCredentialsUsingUserAndPassword(
            PlasticPipe.PlasticServer plasticServer,
            PlasticPipe.PlasticServer serverToAuthenticate, 
            ClientConfLoginInfo loginInfo,
            IGetCredentials getCredentials,
            IAuthTokenCache authTokenCache,
            ProfileManager profileManager,
            out Credentials newCredentials)
        {
            newCredentials = null;

            try
            {
                // Important: the check is done agains the serverToAuthenticate instead of the plasticServer. 
                // The reason behind is that this code only affects LDAP connections. The LDAP pseudo-SSO only
                // works on the server side using rewrites and the authentication profile is based on the original url.
                ServerProfile profile = profileManager.GetProfileForServer(
                    serverToAuthenticate.OriginalUrl);

                if (profile != null)
                {
                    if (profile.WorkingMode != SEIDWorkingMode.LDAPWorkingMode)
                        return false;

                    newCredentials = getCredentials.FromProfile(profile);

                    if (newCredentials == null)
                        return false;

                    // The entry is keyed by the server URL and the LDAP username parsed from the
                    // security config, and it stores the new password and user data. Later lookups
                    // for that server therefore find these credentials.
                    authTokenCache.SetToken(
                        serverToAuthenticate.OriginalUrl,
                        ConvertLdapParameter.FromSecurityConfigString(profile.SecurityConfig).username,
                        newCredentials.User.Password,
                        newCredentials.User.Data);

                    return true;
                }

                if (loginInfo.IsEmpty())
                {
                    return false;
                }

                if (loginInfo.WorkingMode != SEIDWorkingMode.LDAPWorkingMode)
                    return false;

                if (!plasticServer.OriginalUrl.Equals(
                        loginInfo.DefaultServer, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                newCredentials = getCredentials.FromDefaultConfig();

                if (newCredentials == null)
                    return false;

                authTokenCache.SetToken(
                    serverToAuthenticate.OriginalUrl,
                    ConvertLdapParameter.FromSecurityConfigString(loginInfo.SecurityConfig).username,
                    newCredentials.User.Password,
                    newCredentials.User.Data);

                return true;
            }
            catch (CmException e)
            {
                if (!(e is CmInvalidPasswordException) &&
                    !(e is CmInvalidCredentialsException) &&
                    e.KeyMessage != "INVALID_CREDENTIALS")
                {
                    throw;
                }

                mLog.DebugFormat("Configure LDAP user+password for '{0}' are not valid. " +
                    "Asking for a new ones.", plasticServer.OriginalUrl);

                return false;
            }
        }

        /// <summary>
        /// True only when the server rejected, with CmInvalidPasswordException, LDAP-mode
        /// credentials whose password field holds a token according to AuthToken.IsToken. A typed
        /// password rejected in the same way does not match.
        /// </summary>
        static bool IsInvalidTokenForLdapWorkingMode(Credentials creds, Exception ex)
        {
            return 
                ex is CmInvalidPasswordException &&
                creds != null &&
                creds.Mode == SEIDWorkingMode.LDAPWorkingMode &&
                creds.User != null &&
                AuthToken.IsToken(creds.User.Password);
        }

        /// <summary>
        /// Modes outside MustRenewCredentialsUsingExpiredToken, such as NameIDWorkingMode, drop the
        /// cached token for this URL and user and resolve credentials again. The other modes try
        /// the renewal sources in turn, and the first that succeeds wins.
        /// </summary>
        static bool TryRenewExpiredToken(
            PlasticPipe.PlasticServer serverToAuthenticate,
            ClientConfLoginInfo loginInfo,
            Credentials creds,
            IGetCredentials getCredentials,
            IAuthTokenCache authTokenCache,
            ProfileManager profileManager,
            out Credentials newCredentials)
        {
            newCredentials = null;

            if (!MustRenewCredentialsUsingExpiredToken(creds.Mode))
            {
                authTokenCache.InvalidateToken(serverToAuthenticate.OriginalUrl, creds.User.Data);
                newCredentials = GetCredentials.Get(
                    serverToAuthenticate,
                    loginInfo,
                    getCredentials,
                    authTokenCache,
                    profileManager);
                return newCredentials != null;
            }

            // Locking on the cache object makes callers that share this cache instance renew one
            // at a time. The cache lookup comes first, so a waiting caller can pick up a token
            // another caller just stored.
            lock (authTokenCache)
            {
                if (TryRenewToken.UsingTokenInTokenCache(
                        serverToAuthenticate, creds, loginInfo,
                        getCredentials, authTokenCache, profileManager, out newCredentials))
                    return true;

                // Only works if auth expired before outdated
                if (TryRenewToken.UsingExpiredCredentials(
                        serverToAuthenticate, creds, loginInfo,
                        getCredentials, authTokenCache, profileManager,
                        out newCredentials))
                {
                    return true;
                }

                if (TryRenewToken.UsingEquivalentToken(
                        serverToAuthenticate, creds, loginInfo,
                        getCredentials, authTokenCache, profileManager,
                        out newCredentials))
                    return true;

                // For LDAP, a final Get relies on the stored or configured LDAP parameters. SSO,
                // OIDC and SAML have no further source here.
                if (creds.Mode == SEIDWorkingMode.LDAPWorkingMode)
                {
                    // At this point we rely on the pseudo-SSO of LDAP to get new valid credentials to ask the 
                    // server for a new token.
                    newCredentials = GetCredentials.Get(
                        serverToAuthenticate,
                        loginInfo, getCredentials,
                        authTokenCache, profileManager);
                }

                return newCredentials != null;
            }
        }

        static bool HandleHostIsUnreachable(
            IInvokeMethod methodInvoker,
            PlasticPipe.PlasticServer plasticServer,
            ServerAlias.ServerAlias currentServerAliasInUse,
            Credentials creds,
            IGetCredentials getCredentials,
            ServerAliases serverAliases,
            ref Exception ex)
        {
            bool result = RetryOnServerAliases(
                methodInvoker, plasticServer, currentServerAliasInUse,
                creds, getCredentials,
                serverAliases, ref ex);

            // Reading the volatile field once into a local means a concurrent
            // CleanHostUnreachableExceptionListener between the null check and the call cannot
            // cause a null dereference.
            IHostUnreachableExceptionListener listener = mHostUnreachableExceptionListener;
            if (!result && listener != null)
            {
                listener.OnHostUnreachableException(ex, plasticServer);
            }

            return result;
        }

        /// <summary>
        /// This switches in both directions. If an alias was in use, it is deactivated and the call
        /// goes back to the original server with the same credentials. Otherwise the server's
        /// configured alias, active or not, is tried.
        /// </summary>
        static bool RetryOnServerAliases(
            IInvokeMethod methodInvoker,
            PlasticPipe.PlasticServer plasticServer,
            ServerAlias.ServerAlias currentServerAliasInUse,
            Credentials creds, 
            IGetCredentials getCredentials,
            ServerAliases serverAliases,
            ref Exception ex)
        {
            if (currentServerAliasInUse != null)
            {
                mLog.DebugFormat("Handling host not found for server {0} alias " +
                        "of {1}. Going back to the original server {1}",
                    currentServerAliasInUse.Alias.OriginalUrl, plasticServer);

                serverAliases.DeactivateAlias(currentServerAliasInUse);

                // The organization is not restored in this branch. DoInvoke's finally block puts
                // the caller's organization back.
                CmCallContext.Current.SetOrganization(plasticServer.Organization);

                return methodInvoker.InvokeMethodOnNewServer(
                    plasticServer, creds, out ex);
            }

            currentServerAliasInUse = serverAliases.GetAlias(plasticServer);

            if (currentServerAliasInUse == null)
            {
                mLog.DebugFormat(
                    "No alias found for server {0}", plasticServer);

                return false;
            }

            mLog.DebugFormat("Handling host not found for server {0}. " +
                    "Will try with alias {1}",
                plasticServer, currentServerAliasInUse.Alias.OriginalUrl);

            string originalCallOrganization = CmCallContext.Current.GetOrganization();

            try
            {
                CmCallContext.Current.SetOrganization(
                    currentServerAliasInUse.Alias.Organization);

                Credentials newCreds = null;

                // Without a credential source, as in GetCredsCall mode, the alias is called with
                // null credentials.
                if (getCredentials != null)
                    newCreds = getCredentials.ForAlias(
                        currentServerAliasInUse.Alias, creds);

                bool wasSuccess = methodInvoker.InvokeMethodOnNewServer(
                    currentServerAliasInUse.Alias,
                    newCreds,
                    out ex);

                // The alias is activated whenever its host answered, even with an error. An alias
                // that replies with an authentication error is still activated, while an
                // unreachable alias stays inactive. Later DoInvoke calls then see it through
                // GetActiveAlias.
                if (wasSuccess || !PlasticMethodExceptionHandling.HostIsUnreachable(ex))
                    serverAliases.ActivateAlias(currentServerAliasInUse);

                return wasSuccess;
            }
            finally
            {
                CmCallContext.Current.SetOrganization(
                    originalCallOrganization);
            }
        }

        /// <summary>
        /// Only an exactly empty Data counts as empty, so a whitespace user name passes.
        /// </summary>
        static bool EmptyCreds(Credentials creds)
        {
            return creds == null || creds.User == null ||
                creds.User.Data == string.Empty;
        }

        /// <summary>
        /// True when every bit of error is set in errors. For example, 16 &amp; 17 == 16 is true,
        /// 16 &amp; 1 == 0 is false, and Never (0) always tests true.
        /// </summary>
        static bool Enabled(RetryOn error, RetryOn errors)
        {
            return (error & errors) == error;
        }


        /// <summary>
        /// Returns true for SSO, OIDC, SAML and LDAP, which go through the locked renewal sequence.
        /// Every other mode invalidates the cached token and reacquires credentials instead.
        /// </summary>
        static bool MustRenewCredentialsUsingExpiredToken(SEIDWorkingMode workingMode)
        {
            // For the moment we assume SSO will work after talking to the server (the server knows how
            // to refresh) the expired token.
            // Even with LDAP, we could talk again to the server to get a new token without
            // asking the server to configure again LDAP user + password (parameters for renwing the
            // token.

            return workingMode == SEIDWorkingMode.SSOWorkingMode || 
                workingMode == SEIDWorkingMode.OIDCWorkingMode || 
                workingMode == SEIDWorkingMode.SAMLWorkingMode || 
                workingMode == SEIDWorkingMode.LDAPWorkingMode;
        }

        /// <summary>
        /// Normal resolves credentials and enforces the cloud empty-user check. GetCredsCall does
        /// neither.
        /// </summary>
        enum DoInvokeMode
        {
            Normal,
            GetCredsCall
        }

        /// <summary>
        /// Static and shared by every caller in the process. Volatile makes a set or clear on one
        /// thread visible to others that read it.
        /// </summary>
        static volatile IHostUnreachableExceptionListener mHostUnreachableExceptionListener = null;

        static readonly ILog mLog = LogManager.GetLogger("CmProxy");

        /// <summary>
        /// Invoke reports success as true and otherwise returns false with the error in ex.
        /// ReplaceUrl points the next Invoke at an alias. InvokeMethodOnNewServer makes the
        /// unreachable-host retry against a different server.
        /// </summary>
        public interface IInvokeMethod
        {
            void ReplaceUrl(PlasticPipe.PlasticServer alias);

            bool Invoke(Codice.CM.Common.Credentials creds, out Exception ex);

            bool InvokeMethodOnNewServer(PlasticPipe.PlasticServer server,
                Codice.CM.Common.Credentials creds, out Exception ex);
        }

        /// <summary>
        /// Receives the final error and the original server after switching aliases did not make
        /// the call succeed.
        /// </summary>
        public interface IHostUnreachableExceptionListener
        {
            void OnHostUnreachableException(Exception ex, PlasticPipe.PlasticServer plasticServer);
        }
    }
}
