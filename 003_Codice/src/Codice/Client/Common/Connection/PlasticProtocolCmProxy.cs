/*
 * Puts a ClientTransport behind IInvokeMethod so that every remote call passes through the
 * HandleCredsAliasAndServerCert retry logic. The two factory methods decide which failures are
 * retried. Normal calls retry on authentication, unreachable-host and certificate errors.
 * Unauthenticated calls retry only on unreachable hosts and carry no login info, credentials
 * getter or profile manager. For each call, a nested invoker holds the target server, the method
 * and the messages. The retry logic calls back into it, possibly with new credentials or a
 * different server URL, and the invoker reports failures as a returned exception instead of
 * throwing.
 */
using System;
using System.Reflection;

using PlasticPipe;
using PlasticPipe.PlasticProtocol.Client;
using PlasticPipe.PlasticProtocol.Client.Proxies;
using PlasticPipe.PlasticProtocol.Messages;

using Codice.LogWrapper;
using Codice.Utils;
using Codice.CM.Common;
using Codice.Client.Common.Connection.ServerAlias;
using static Codice.Client.Common.Connection.GetCredentials;

namespace Codice.Client.Common.Connection
{
    internal class PlasticProtocolCmProxy : IInvokeMethod
    {
        /// <summary>
        /// A new invoker is created for every call, so a server URL replaced by an alias during
        /// retries does not carry over to the next call. Proxies built by
        /// CreateForUnauthenticatedCall leave mLoginInfo null and so always take the InvokeGetCreds
        /// path.
        /// </summary>
        void IInvokeMethod.Invoke(
            PlasticServer plasticServer,
            PlasticMethods method,
            INetworkMessage msg,
            INetworkMessage response)
        {
            PlasticProtocolMethodInvoker invoker = new PlasticProtocolMethodInvoker(
                plasticServer,
                method,
                msg,
                response,
                mClientTransport);

            if (mLoginInfo != null)
                HandleCredsAliasAndServerCert.Invoke(
                    invoker,
                    plasticServer,
                    mServerToAuth,
                    mRetryOn,
                    mLoginInfo,
                    mGetCredentials,
                    mServerAliases,
                    mAuthTokenCache,
                    mProfileManager);
            else
                HandleCredsAliasAndServerCert.InvokeGetCreds(
                    invoker,
                    plasticServer,
                    mServerToAuth,
                    mRetryOn,
                    mServerAliases,
                    mAuthTokenCache,
                    mProfileManager);
        }

        ulong IInvokeMethod.GetSentBytes()
        {
            return mClientTransport.GetSentBytes();
        }

        ulong IInvokeMethod.GetRecvBytes()
        {
            return mClientTransport.GetRecvBytes();
        }

        /// <summary>
        /// Retry flags are combined bitwise, and all three failure kinds are handled. Each
        /// dependency is kept for the handler to use when it needs to prompt, save profiles or
        /// resolve aliases.
        /// </summary>
        internal static PlasticProtocolCmProxy CreateForNormalCall(
            ClientTransport clientTransport,
            PlasticServer serverToAuth,
            ClientConfLoginInfo loginInfo,
            IGetCredentials getCredentials,
            ServerAliases serverAliases,
            IAuthTokenCache authTokenCache,
            ProfileManager profileManager)
        {
            PlasticProtocolCmProxy result = new PlasticProtocolCmProxy();

            result.mClientTransport = clientTransport;
            result.mServerToAuth = serverToAuth;
            result.mRetryOn =
                HandleCredsAliasAndServerCert.RetryOn.Authentication
                | HandleCredsAliasAndServerCert.RetryOn.HostUnreachable
                | HandleCredsAliasAndServerCert.RetryOn.ServerCertificate;
            result.mLoginInfo = loginInfo;
            result.mServerAliases = serverAliases;
            result.mGetCredentials = getCredentials;
            result.mAuthTokenCache = authTokenCache;
            result.mProfileManager = profileManager;

            return result;
        }

        /// <summary>
        /// mLoginInfo, mGetCredentials and mProfileManager stay null here, so only unreachable-host
        /// failures are retried and no credentials prompt is reachable from this path.
        /// </summary>
        internal static PlasticProtocolCmProxy CreateForUnauthenticatedCall(
            ClientTransport clientTransport,
            PlasticServer serverToAuth,
            ServerAliases serverAliases,
            IAuthTokenCache authTokenCache)
        {
            PlasticProtocolCmProxy result = new PlasticProtocolCmProxy();

            result.mClientTransport = clientTransport;
            result.mServerToAuth = serverToAuth;
            result.mRetryOn =
                HandleCredsAliasAndServerCert.RetryOn.HostUnreachable;
            result.mServerAliases = serverAliases;
            result.mAuthTokenCache = authTokenCache;

            return result;
        }

        /// <summary>
        /// The constructor stores the call's data. On Windows outside Mono, it also builds a
        /// delegate to the non-public Exception.InternalPreserveStackTrace method by reflection.
        /// The delegate is kept in a static field, so it is created only once and later
        /// constructors return early.
        /// </summary>
        class PlasticProtocolMethodInvoker : HandleCredsAliasAndServerCert.IInvokeMethod
        {
            internal PlasticProtocolMethodInvoker(
                PlasticServer plasticServer,
                PlasticMethods method,
                INetworkMessage msg,
                INetworkMessage response,
                ClientTransport wrapped)
            {
                mPlasticServer = plasticServer;
                mMethod = method;
                mMsg = msg;
                mResponse = response;
                mClientTransport = wrapped;

                if (!PlatformIdentifier.IsWindows())
                    return;

                if (mIsRunningUnderMono)
                    return;

                if (mInternalPreserveStackTrace != null)
                    return;

                // internal preserve stack trace to make "throw;" re-throw the 
                // exceptions preserving the original stack trace
                mInternalPreserveStackTrace = (System.Action<Exception>)
                    System.Delegate.CreateDelegate(
                        typeof(System.Action<Exception>),
                        typeof(Exception).GetMethod("InternalPreserveStackTrace",
                        BindingFlags.Instance | BindingFlags.NonPublic));
            }

            /// <summary>
            /// Replaces the server for every later Invoke on this invoker. InvokeMethodOnNewServer,
            /// by contrast, targets its argument just once and leaves mPlasticServer alone.
            /// </summary>
            void HandleCredsAliasAndServerCert.IInvokeMethod.ReplaceUrl(
                PlasticServer alias)
            {
                mPlasticServer = alias;
            }

            bool HandleCredsAliasAndServerCert.IInvokeMethod.Invoke(
                Credentials creds, out Exception ex)
            {
                return DoInvokeMethod(mPlasticServer, creds, out ex);
            }

            bool HandleCredsAliasAndServerCert.IInvokeMethod.InvokeMethodOnNewServer(
                PlasticServer server, Credentials creds, out Exception ex)
            {
                return DoInvokeMethod(server, creds, out ex);
            }

            /// <summary>
            /// Any exception from the transport is caught. Its stack trace is marked for
            /// preservation, it is logged at debug level and handed back through ex with a false
            /// result. The retry handler then decides whether to retry or rethrow.
            /// </summary>
            bool DoInvokeMethod(
                PlasticServer server, Credentials creds, out Exception ex)
            {
                try
                {
                    mClientTransport.InvokeMethod(
                        server,
                        mMethod,
                        creds,
                        mMsg,
                        mResponse);
                    ex = null;
                    return true;
                }
                catch (Exception e)
                {
                    PreserveStackTrace(e);

                    ex = e;

                    mLog.DebugFormat(
                        "Error invoking {0}. {1}.\n{2}",
                        mMethod.ToString(),
                        e.Message,
                        e.StackTrace);

                    return false;
                }
            }

            static void PreserveStackTrace(Exception e)
            {
                if (mInternalPreserveStackTrace != null)
                    mInternalPreserveStackTrace(e);
            }

            static Action<Exception> mInternalPreserveStackTrace;

            PlasticMethods mMethod;
            INetworkMessage mMsg;
            INetworkMessage mResponse;
            ClientTransport mClientTransport;

            PlasticServer mPlasticServer;

            /// <summary>
            /// Field initializers run before the constructor body, so this value is already set
            /// when the constructor checks it.
            /// </summary>
            bool mIsRunningUnderMono = PlatformIdentifier.IsRunningUnderMono();
        }

        ClientTransport mClientTransport;
        PlasticServer mServerToAuth;
        HandleCredsAliasAndServerCert.RetryOn mRetryOn;
        ServerAliases mServerAliases;
        ClientConfLoginInfo mLoginInfo;
        IGetCredentials mGetCredentials;
        IAuthTokenCache mAuthTokenCache;
        ProfileManager mProfileManager;

        static readonly ILog mLog = LogManager.GetLogger("CmProxy");
    }
}
