/*
 * Holds the process-wide client connection state and hands out typed handlers for talking to
 * repository servers. A server string is parsed by the BuildPlasticServer, replaced by its alias
 * when one exists, and combined with client configuration, profiles, stored tokens and cached
 * credentials. The result is either a registered in-process handler or a network proxy on a
 * freshly created transport. The singleton and its collaborators are built once, through Get or
 * InitializeWithConfigFiles, and later calls read them. Some queries swap the thread's call
 * context and put the saved one back in a finally block. The class also acts as the
 * IGetCredentials callback for the credential, cloud-region and proxy helpers it creates, so they
 * can ask it for credentials.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common.Connection;
using static Codice.Client.Common.Connection.GetCredentials;
using Codice.Client.Common.Connection.ServerAlias;
using Codice.Client.Common.WebApi;
using Codice.CM.Common;
using Codice.CM.Common.CloudRegion;
using Codice.CM.Common.WebApi;
using Codice.CM.SEIDInfo;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Interfaces;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.Utils.Buffers;

using PlasticPipe;
using PlasticPipe.Client;
using PlasticPipe.PlasticProtocol.Client;
using PlasticPipe.PlasticProtocol.Client.Proxies;

namespace Codice.Client.Common
{
    /// <summary>
    /// Passes itself to ResolveCloudServer, GetUnityOrganizationInfo, GetCredentials and
    /// PlasticProtocolCmProxy as IGetCredentials, so credential lookups made by those helpers come
    /// back into the explicit interface methods below.
    /// </summary>
    public class CmConnection : IItemHandlerProvider, IBranchHandlerProvider, IGetCredentials
    {
        /// <summary>
        /// Double-checked locking: the first check without the lock is the fast path once the
        /// instance exists. The second check inside the lock stops two racing threads from each
        /// building an instance.
        /// </summary>
        public static CmConnection Get()
        {
            if (mInstance != null)
                return mInstance;

            lock(mInitializationLock)
            {
                if (mInstance != null)
                    return mInstance;

                // Default build: the tokens file is writable and testing is false, so the
                // constructor creates every collaborator and starts the connection collector
                // unless connections are configured to stay open.
                mInstance = new CmConnection(
                    ClientConfig.Get(),
                    ConfigFileLocation.GetConfigFilePath("tokens.conf"),
                    false,
                    ConfigFileLocation.GetConfigFilePath("cloudregions.conf"),
                    ConfigFileLocation.GetConfigFilePath("unityorgs.conf"),
                    false);
                return mInstance;
            }
        }

        /// <summary>
        /// Replaces the singleton with a caller-built instance, for example one from
        /// CreateForTesting. The previous instance's connections are left untouched.
        /// </summary>
        public static void SetForTesting(CmConnection cmConnection)
        {
            lock(mInitializationLock)
            {
                mInstance = cmConnection;
            }
        }

        /// <summary>
        /// Builds the singleton with explicit config file paths when none exists yet. Otherwise it
        /// keeps the existing object and points its caches at the new files, so code already
        /// holding the instance keeps working with the new data.
        /// </summary>
        public static void InitializeWithConfigFiles(
            string tokensConfFilePath,
            bool bIsTokensConfReadOnly,
            string cloudRegionsConfFilePath,
            string unityOrgsConfigFilePath)
        {
            lock (mInitializationLock)
            {
                if (mInstance == null)
                {
                    mInstance = new CmConnection(
                        ClientConfig.Get(),
                        tokensConfFilePath,
                        bIsTokensConfReadOnly,
                        cloudRegionsConfFilePath,
                        unityOrgsConfigFilePath,
                        false);
                    return;
                }

                // Runs under the same lock as creation, so a concurrent Get cannot observe a
                // half-swapped set of files.
                mInstance.SwapConfigFiles(
                    tokensConfFilePath,
                    bIsTokensConfReadOnly,
                    cloudRegionsConfFilePath,
                    unityOrgsConfigFilePath);
            }
        }

        /// <summary>
        /// The constructor is called with testing true, so it stores only ClientConfig.Get() as
        /// mClientConfig and assigns no other collaborator. Every collaborator this mode needs is
        /// assigned below. The clientConfig argument reaches only UserInfo.
        /// </summary>
        public static void InitializeForTesting(
            string tokensConfFilePath,
            string cloudRegionsConfFilePath,
            string unityOrgsConfigFilePath,
            string profilesConfigFilePath,
            ClientConfig clientConfig,
            ICreateClientTransport createClientTransport,
            BuildPlasticServer buildPlasticServer,
            List<ServerAlias> serverAliasList)
        {
            lock (mInitializationLock)
            {
                mInstance = new CmConnection(
                    ClientConfig.Get(),
                    tokensConfFilePath,
                    false,
                    cloudRegionsConfFilePath,
                    unityOrgsConfigFilePath,
                    true);
                // The injected parser must be set first, because the profile manager and the token
                // cache built below receive it.
                mInstance.mBuildPlasticServer = buildPlasticServer;
                mInstance.mServerAliases = ServerAliases.Create(serverAliasList);
                mInstance.mCreateClientTransport = createClientTransport;

                // Setting mUserInfo makes GetUserInfo return this object instead of consulting the
                // global UserInfo.
                mInstance.mUserInfo = UserInfo.CreateForTesting(clientConfig, mInstance);

                mInstance.mProfileManager = ProfileManager.CreateForTesting(
                    profilesConfigFilePath,
                    mInstance.mBuildPlasticServer);

                // mResolveCloudServer and mOrgRegionCache are not assigned in this mode and stay
                // null, which is the case the null checks in SetCredsToSolveCloudOrg and
                // CleanCredsToSolveCloudOrg cover.
                mInstance.mAuthTokenCache = AuthTokenCache.CreateForTesting(null, buildPlasticServer);

                mInstance.mUnityOrgCache = new UnityOrgCache(unityOrgsConfigFilePath);

                mInstance.mRestApi = new PlasticWebRestApi();

                // In-use tracking is set here so that HasInUseConnections,
                // GetInUseConnectionsCount and Shutdown can read it on this instance.
                mInstance.mInUseConnections = new InUseConnections();
            }
        }

        /// <summary>
        /// Copies mInstance into a local so that a concurrent Shutdown setting it to null between
        /// the check and the use cannot cause a null dereference.
        /// </summary>
        public static bool HasInUseConnections()
        {
            CmConnection cmConnection = mInstance;

            if (cmConnection == null)
                return false;

            return cmConnection.mInUseConnections.HasConnections;
        }

        /// <summary>
        /// Same single-read pattern as HasInUseConnections. It yields 0 when no singleton exists.
        /// </summary>
        public static int GetInUseConnectionsCount()
        {
            CmConnection cmConnection = mInstance;

            if (cmConnection == null)
                return 0;

            return cmConnection.mInUseConnections.Count;
        }

        /// <summary>
        /// Stops the shared connection pool first, then detaches the singleton under the lock, and
        /// closes in-use connections outside the lock. After this, the next Get builds a brand new
        /// instance.
        /// </summary>
        public static void Shutdown()
        {
            ClientConnectionPool.Shutdown();

            CmConnection cmConnection;
            lock(mInitializationLock)
            {
                cmConnection = mInstance;
                mInstance = null;
            }

            if (cmConnection == null)
                return;

            // The detached instance is reached only through the local, so no other thread can
            // obtain it through Get while it is being shut down.
            cmConnection.mInUseConnections.Shutdown();
        }

        /// <summary>
        /// Drops the singleton without shutting down its connections or the connection pool, unlike
        /// Shutdown.
        /// </summary>
        public static void ResetForTesting()
        {
            lock (mInitializationLock)
            {
                mInstance = null;
            }
        }

        /// <summary>
        /// Builds an instance that is not registered as the singleton. Here the clientConfig
        /// argument does become mClientConfig. The in-use tracker and the Unity org cache are not
        /// assigned; SetUnityOrgCacheForTesting can supply the latter.
        /// </summary>
        public static CmConnection CreateForTesting(
            ClientConfig clientConfig,
            ICreateClientTransport createClientTransport,
            BuildPlasticServer buildPlasticServer,
            List<ServerAlias> serverAliasList)
        {
            CmConnection result = new CmConnection(
                clientConfig,
                ConfigFileLocation.GetConfigFilePath("tokens.conf"),
                false,
                ConfigFileLocation.GetConfigFilePath("cloudregions.conf"),
                ConfigFileLocation.GetConfigFilePath("unityorgs.conf"),
                true);
            result.mBuildPlasticServer = buildPlasticServer;
            result.mServerAliases = ServerAliases.Create(serverAliasList);
            result.mCreateClientTransport = createClientTransport;

            result.mUserInfo = UserInfo.CreateForTesting(clientConfig, result);

            // Uses the regular ProfileManager.Create with the injected parser, not a profiles file
            // supplied by the test.
            result.mProfileManager = ProfileManager.Create(result.mBuildPlasticServer);

            result.mAuthTokenCache = AuthTokenCache.CreateForTesting(null, buildPlasticServer);

            return result;
        }

        public void SetUnityOrgCacheForTesting(IUnityOrgCache unityOrgCache)
        {
            mUnityOrgCache = unityOrgCache;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException when a handler for the same type is already
        /// registered. Once any handler is registered, InitCallContext stops touching the call
        /// context. CreateProxyToRemoteObject then returns the registered object for that interface
        /// instead of building a network proxy.
        /// </summary>
        public void RegisterExternalHandler(Type type, object handler)
        {
            mExternalHandlers.Add(type, handler);
        }

        public WorkspaceHandlers LocalHandlers { get { return mWorkspaceHandlers; } }

        public IUnityOrgCache UnityOrgCache { get { return mUnityOrgCache; } }

        public IUnityOrgResolver UnityOrgResolver { get { return mUnityOrgResolver; } }

        /// <summary>
        /// Leaves a context that already carries a user alone. Otherwise it delegates to
        /// InitCallContext, which can itself do nothing when external handlers are registered or
        /// the process is the web UI.
        /// </summary>
        public void InitCallContextWithDefaultUser()
        {
            //Cannot change the user of the call context if is initialized with a user
            //Changing am existing user can produce unexpected behaviors
            if (CmCallContext.Current.IsInitializedWithUser())
                return;
            //InCallContext creates an empty call context for the default user
            InitCallContext();
        }

        /// <summary>
        /// Returns the current context object and replaces the thread's context with a clean one
        /// that carries over only the credentials, full version and organization. The caller passes
        /// the returned value to EndNonTransactionCall. When there was no context, it returns null
        /// and leaves the context clean.
        /// </summary>
        public CmCallContext BeginNonTransactionCall()
        {
            CmCallContext contextBackup = CmCallContext.Current.Get();
            Credentials creds = null;
            short version = 0;
            string organization = null;
            if (contextBackup != null)
            {
                // The three values must be read before Clean below, which would otherwise wipe
                // them.
                creds = CmCallContext.Current.GetCredentials();
                version = CmCallContext.Current.GetFullVersion();
                organization = CmCallContext.Current.GetOrganization();
            }

            CmCallContext.Current.Clean();

            if (contextBackup == null)
                return null;

            CmCallContext.Current.SetCredentials(creds);
            CmCallContext.Current.SetFullVersion(version);
            CmCallContext.Current.SetOrganization(organization);

            return contextBackup;
        }

        /// <summary>
        /// Puts back whatever BeginNonTransactionCall returned, including null when the thread had
        /// no context before.
        /// </summary>
        public void EndNonTransactionCall(CmCallContext contextBackup)
        {
            CmCallContext.Current.Set(contextBackup);
        }

        /// <summary>
        /// Only parses the string; no alias is applied and no server is contacted.
        /// </summary>
        public bool IsValidServer(string url)
        {
            PlasticServer plasticServer = mBuildPlasticServer.FromString(url);

            return plasticServer != PlasticServer.Invalid;
        }

        /// <summary>
        /// Aliases are applied first, so a name that an alias maps to a cloud server counts as
        /// cloud even if the name itself does not.
        /// </summary>
        public bool IsCloud(string serverUrl)
        {
            PlasticServer server = GetServerToUse(
                serverUrl, mBuildPlasticServer, mServerAliases);

            return server.IsCloud;
        }

        /// <summary>
        /// Returns false only for non-cloud servers. A cloud server whose region cannot be resolved
        /// throws CmException with the resolver's error, rather than returning false. The
        /// credentials that the resolver returns are discarded.
        /// </summary>
        public bool TryGetCloudOrganizationRegion(
            string serverUrl,
            out CloudOrganizationRegion cloudRegion)
        {
            PlasticServer server = GetServerToUse(
                serverUrl, mBuildPlasticServer, mServerAliases);

            if (!server.IsCloud)
            {
                cloudRegion = null;
                return false;
            }

            if (mResolveCloudServer.TryGetOrganizationRegion(
                server, out Credentials creds, out cloudRegion, out string error))
                return true;
            
            throw new CmException(
                "CANT_RESOLVE_REGION_FOR_CLOUD_ORGANIZATION",
                server.OriginalUrl, error);
        }

        /// <summary>
        /// Same contract as TryGetCloudOrganizationRegion, but the region is resolved with the
        /// given user and password instead of the configured credentials.
        /// </summary>
        public bool TryGetCloudOrganizationRegionUsingCredentials(
            string serverUrl,
            string user,
            string password,
            out CloudOrganizationRegion cloudRegion)
        {
            PlasticServer server = GetServerToUse(
                serverUrl, mBuildPlasticServer, mServerAliases);

            if (!server.IsCloud)
            {
                cloudRegion = null;
                return false;
            }

            if (mResolveCloudServer.TryGetOrganizationRegionUsingCredentials(
                server, user, password, out cloudRegion, out string error))
            {
                return true;
            }

            throw new CmException(
                "CANT_RESOLVE_REGION_FOR_CLOUD_ORGANIZATION",
                server.OriginalUrl, error);
        }

        /// <summary>
        /// Answers from local caches only: the Unity org cache and the region cache. A cloud url is
        /// one of three shapes, a Unity slug, a genesis org id, or a plain cloud organization.
        /// Every failure path resets the out values it may have filled, so callers never see a
        /// partial result with false.
        /// </summary>
        public bool TryGetCloudOrganizationConfig(
            string serverUrl,
            out string orgName,
            out string orgType,
            out string unityOrgId,
            out string region)
        {
            orgName = null;
            orgType = null;
            unityOrgId = null;
            region = null;

            PlasticServer server = GetServerToUse(
                serverUrl, mBuildPlasticServer, mServerAliases);

            if (!server.IsCloud)
                return false;

            // Slug and id detection read the raw serverUrl, while the region lookup below uses the
            // aliased server.
            bool bIsSlugUnityOrg = CloudServer.TryGetUnitySlug(
                serverUrl, out orgName);

            if (bIsSlugUnityOrg)
            {
                if (!mUnityOrgCache.TryGetIdFromSlug(orgName, out unityOrgId))
                {
                    orgName = null;
                    return false;
                }

                // The region cache is consulted with the id form. For example, a slug mapped to id
                // 123 turns the server into "123@cloud" before TryResolveFromCache runs.
                string serverFromId = unityOrgId + "@cloud";
                server = GetServerToUse(
                    serverFromId, mBuildPlasticServer, mServerAliases);
            }

            // Short-circuits when a slug was already found, so a url is never treated as both a
            // slug and an id.
            bool bIsIdUnityOrg = !bIsSlugUnityOrg && CloudServer.TryGetGenesisOrgId(
                serverUrl, out unityOrgId);

            if (bIsIdUnityOrg &&
                !mUnityOrgCache.TryGetSlugFromId(unityOrgId, out orgName))
            {
                unityOrgId = null;
                return false;
            }

            // A cache miss returns false; this method never falls back to asking the server for
            // the region.
            if (!mOrgRegionCache.TryResolveFromCache(server, out CloudOrganizationRegion cloudRegion))
            {
                orgName = null;
                unityOrgId = null;
                return false;
            }

            //Retain old behaviour for now.
            bIsSlugUnityOrg = bIsSlugUnityOrg || bIsIdUnityOrg;
            // After the flags are merged, any Unity organization, whether found by slug or by id,
            // reports "unity". Only plain cloud organizations take orgName from the server and use
            // "-1" as the Unity id.
            if (!bIsSlugUnityOrg)
            {
                orgName = server.Organization;
                unityOrgId = "-1";
            }

            orgType = bIsSlugUnityOrg ? "unity" : "cloud";
            // The region reported is the host part of the region's server string, parsed with the
            // same BuildPlasticServer.
            region = mBuildPlasticServer.FromString(cloudRegion.Server).Host;

            return true;
        }

        /// <summary>
        /// Feeds the Unity org cache that TryGetCloudOrganizationConfig reads for slug-to-id and
        /// id-to-slug lookups.
        /// </summary>
        public void SetUnityOrganizationsSlugData(
            IList<string> genesisOrgIds,
            IList<string> slugs)
        {
            mUnityOrgCache.AddEntries(genesisOrgIds, slugs);
        }

        /// <summary>
        /// The null check covers instances built in testing mode, where no cloud resolver is
        /// created.
        /// </summary>
        public void SetCredsToSolveCloudOrg(string user, string password)
        {
            if (mResolveCloudServer == null)
                return;

            mResolveCloudServer.SetCredsToSolveCloudOrg(user, password);
        }

        public void CleanCredsToSolveCloudOrg()
        {
            if (mResolveCloudServer == null)
                return;

            mResolveCloudServer.CleanCredsToSolveCloudOrg();
        }

        /// <summary>
        /// Unlike GetServerToUse, this returns the alias record itself and does not substitute the
        /// aliased server.
        /// </summary>
        public ServerAlias GetAlias(string serverUrl)
        {
            return mServerAliases.GetAlias(
                mBuildPlasticServer.FromString(serverUrl));
        }

        /// <summary>
        /// Always returns the input url unchanged. For cloud servers it only checks that the
        /// organization's region resolves and throws CmException when it does not; the resolved
        /// region is discarded.
        /// </summary>
        public string GetDedicatedServer(string serverUrl)
        {
            PlasticServer server = GetServerToUse(
                serverUrl, mBuildPlasticServer, mServerAliases);

            if (!server.IsCloud)
                return serverUrl;

            if (!mResolveCloudServer.TryGetOrganizationRegion(
                server, out Credentials creds, out CloudOrganizationRegion region, out string error))
            {
                throw new CmException(
                    "CANT_RESOLVE_REGION_FOR_CLOUD_ORGANIZATION",
                    server.OriginalUrl, error);
            }

            return serverUrl;
        }

        /// <summary>
        /// True when the token cache holds at least one token for a cloud server.
        /// </summary>
        public bool IsAnyTokenConfigured()
        {
            return mAuthTokenCache.GetTokensForCloudServers().Count > 0;
        }

        /// <summary>
        /// Each remote getter goes through CreateProxyToRemoteObject, so the call context is
        /// initialized first and an externally registered handler of the same interface takes
        /// precedence over a network proxy. An unparsable server string throws CmException with
        /// ERROR_INCORRECT_REPSERVERSPEC.
        /// </summary>
        public IItemHandler GetItemHandler(string server)
        {
            return CreateProxyToRemoteObject<IItemHandler>(server);
        }

        public IInfoHandler GetInfoHandler(string server)
        {
            return CreateProxyToRemoteObject<IInfoHandler>(server);
        }

        public ITriggerHandler GetTriggerHandler(string server)
        {
            return CreateProxyToRemoteObject<ITriggerHandler>(server);
        }

        public IBranchHandler GetBranchHandler(string server)
        {
            return CreateProxyToRemoteObject<IBranchHandler>(server);
        }

        public IMarkerHandler GetMarkerHandler(string server)
        {
            return CreateProxyToRemoteObject<IMarkerHandler>(server);
        }

        public IAttributeHandler GetAttributeHandler(string server)
        {
            return CreateProxyToRemoteObject<IAttributeHandler>(server);
        }

        public IReplicationHandler GetReplicationHandler(string server)
        {
            return CreateProxyToRemoteObject<IReplicationHandler>(server);
        }

        public IRepositoryHandler GetRepositoryHandler(string server)
        {
            return CreateProxyToRemoteObject<IRepositoryHandler>(server);
        }

        public ISecurityHandler GetSecurityHandler(string server)
        {
            return CreateProxyToRemoteObject<ISecurityHandler>(server);
        }

        public ILinkHandler GetLinkHandler(string server)
        {
            return CreateProxyToRemoteObject<ILinkHandler>(server);
        }

        public IReviewHandler GetReviewHandler(string server)
        {
            return CreateProxyToRemoteObject<IReviewHandler>(server);
        }

        public ISubscriptionHandler GetSubscriptionHandler(string server)
        {
            return CreateProxyToRemoteObject<ISubscriptionHandler>(server);
        }

        public ILockHandler GetLockHandler(string server)
        {
            return CreateProxyToRemoteObject<ILockHandler>(server);
        }

        public ICloudWorkspaceHandler GetCloudWorkspaceHandler(string server)
        {
            return CreateProxyToRemoteObject<ICloudWorkspaceHandler>(server);
        }

        /// <summary>
        /// Targets servername but authenticates against authServer. It skips the external-handler
        /// lookup, so a registered ICacheHandler is never returned here.
        /// </summary>
        public ICacheHandler GetCacheHandler(string servername, string authServer)
        {
            InitCallContext();
            return GetAuthenticableServerProxy<ICacheHandler>(servername, authServer);
        }

        /// <summary>
        /// The local getters read the WorkspaceHandlers registry and return null for an interface
        /// nobody registered. GetWorkspaceSelectorHandler and GetSelectorHandler return the same
        /// ISelectorHandler entry.
        /// </summary>
        public IWorkspaceHandler GetWorkspaceHandler()
        {
            return (IWorkspaceHandler)LocalHandlers.GetWorkspaceServer(typeof(IWorkspaceHandler));
        }

        public ICloudDriveWorkspaceHandler GetCloudDriveWorkspaceHandler()
        {
            return (ICloudDriveWorkspaceHandler)LocalHandlers.GetWorkspaceServer(typeof(ICloudDriveWorkspaceHandler));
        }

        public IWorkspaceTreeHandler GetWorkspaceTreeHandler()
        {
            return (IWorkspaceTreeHandler)LocalHandlers.GetWorkspaceServer(typeof(IWorkspaceTreeHandler));
        }

        public ISelectorHandler GetWorkspaceSelectorHandler()
        {
            return (ISelectorHandler)LocalHandlers.GetWorkspaceServer(typeof(ISelectorHandler));
        }

        public IOperationsHandler GetOperationsHandler()
        {
            return (IOperationsHandler)LocalHandlers.GetWorkspaceServer(typeof(IOperationsHandler));
        }

        public ISelectorHandler GetSelectorHandler()
        {
            return (ISelectorHandler)LocalHandlers.GetWorkspaceServer(typeof(ISelectorHandler));
        }

        public IServerHandler GetServerHandler()
        {
            return (IServerHandler)LocalHandlers.GetWorkspaceServer(typeof(IServerHandler));
        }

        /// <summary>
        /// Handlers that are not protocol proxies, such as registered external handlers, are logged
        /// as an error and reported as 0 bytes instead of throwing.
        /// </summary>
        public static ulong GetRecvBytes(object proxy)
        {
            if (!(proxy is IPlasticProtocolProxy))
            {
                mLog.ErrorFormat("Invalid type of proxy object: {0}", proxy.GetType().Name);
                return 0;
            }

            return (proxy as IPlasticProtocolProxy).GetInvokeMethod().GetRecvBytes();
        }

        public static ulong GetSentBytes(object proxy)
        {
            if (!(proxy is IPlasticProtocolProxy))
            {
                mLog.ErrorFormat("Invalid type of proxy object: {0}", proxy.GetType().Name);
                return 0;
            }

            return (proxy as IPlasticProtocolProxy).GetInvokeMethod().GetSentBytes();
        }

        /// <summary>
        /// Asks the server which security mode it runs, before any user is authenticated. The
        /// static helper sends empty credentials under an empty call context.
        /// </summary>
        public SEIDWorkingMode GetServerSecurityWorkingMode(string server)
        {
            return GetServerSecurityMode.Get(
                server, mClientConfig, mCreateClientTransport, mBuildPlasticServer);
        }

        /// <summary>
        /// Logs in with user and password over an unauthenticated call and returns the SEID the
        /// server issues. The caller's call context is restored afterwards.
        /// </summary>
        public SEID GetSEIDFromServer(string server, string user, string password)
        {
            return GetFromServerUsingEmptyCallContext.GetSEID(
                server, user, password,
                mCreateClientTransport, mBuildPlasticServer, mServerAliases, mAuthTokenCache);
        }

        /// <summary>
        /// Unlike the other server queries, this one runs with the given credentials in the
        /// temporary context rather than an empty one.
        /// </summary>
        public string GetNameFromCredentials(string server, Credentials credentials)
        {
            return GetFromServerUsingEmptyCallContext.GetNameFromCredentials(
                server, credentials,
                mCreateClientTransport, mBuildPlasticServer, mServerAliases, mAuthTokenCache);
        }

        public OidcSignInInfo GetOidcSignInUrlFromServer(string server, Guid state)
        {
            return GetFromServerUsingEmptyCallContext.GetOidcSignInUrl(
                server, state,
                mCreateClientTransport, mBuildPlasticServer, mServerAliases, mAuthTokenCache);
        }

        public SamlSignOnInfo GetSamlSignOnInfoFromServer(string server, Guid id)
        {
            return GetFromServerUsingEmptyCallContext.GetSamlSignOnInfo(
                server, id,
                mCreateClientTransport, mBuildPlasticServer, mServerAliases, mAuthTokenCache);
        }

        public DnsResolveNameToIp GetDnsResolve()
        {
            return mDnsNameToIp;
        }

        /// <summary>
        /// Parses the url without applying aliases. It then lets GetCredentials choose among the
        /// client.conf login, profiles and stored tokens, with this instance as the callback for
        /// computing credentials.
        /// </summary>
        public Credentials GetRemoteCreds(string serverUrl)
        {
            PlasticServer server = mBuildPlasticServer.FromString(serverUrl);

            return GetCredentials.Get(
                server, GetLoginInfoFromClientConf(), this, mAuthTokenCache, mProfileManager);
        }

        public Credentials GetRemoteCredsForProfile(ServerProfile profile)
        {
            PlasticServer server = mBuildPlasticServer.FromString(profile.Server);

            // Computes credentials for an explicit profile, bypassing the search over client.conf
            // and the other profiles.
            return GetCredentials.GetFromProfile(profile, server, this, mAuthTokenCache);
        }

        /// <summary>
        /// Priority order: a profile for the server gives its cached credentials. Without a
        /// profile, the default user's current SEID is used. With neither a profile nor user info
        /// (uninitialized config), an empty NameID SEID is returned.
        /// </summary>
        public SEID GetRemoteSEIDForServer(string server)
        {
            ServerProfile profile = mProfileManager.GetProfileForServer(server);

            if (profile == null && GetUserInfo() == null)
                return EmptyCreds.Get(SEIDWorkingMode.NameIDWorkingMode).User;

            return profile == null ?
                GetUserInfo().GetCurrentSEID() :
                mCredentialsCache.GetCredentialsFromProfile(
                    profile, this).User;
        }

        public IPlasticWebRestApi GetWebRestApiInstance()
        {
            return mRestApi;
        }

        /// <summary>
        /// Picks the last token of the list, or string.Empty when none could be built.
        /// </summary>
        public string BuildWebApiTokenForCloudEditionDefaultUser()
        {
            List<string> tokens = BuildWebApiTokensForCloudEditionDefaultUser();

            return tokens.Count == 0 ? string.Empty : tokens[tokens.Count - 1];
        }

        /// <summary>
        /// Returns an empty list when the config is not initialized or the mode is not LDAP, SSO,
        /// OIDC or SAML. LDAP yields one basic credential from the user and password parsed out of
        /// the security config. The token modes yield one credential per stored cloud token found
        /// for the user that the security config names.
        /// </summary>
        public List<string> BuildWebApiTokensForCloudEditionDefaultUser()
        {
            List<string> result = new List<string>();

            if (!mClientConfig.IsInitialized())
                return result;

            if (mClientConfig.GetSEIDWorkingMode() ==
                SEIDWorkingMode.LDAPWorkingMode)
            {
                LdapParameters ldapParameters = Codice.CM.SEIDInfo.ConvertLdapParameter.FromSecurityConfigString(
                    mClientConfig.GetSecurityConfig());

                result.Add(BuildWebApiBasicCredentials.FromUserPassword(
                        ldapParameters.username, ldapParameters.password));
                return result;
            }

            if (mClientConfig.GetSEIDWorkingMode() != SEIDWorkingMode.SSOWorkingMode
                && mClientConfig.GetSEIDWorkingMode() != SEIDWorkingMode.OIDCWorkingMode
                && mClientConfig.GetSEIDWorkingMode() != SEIDWorkingMode.SAMLWorkingMode)
            {
                return result;
            }

            if (!mAuthTokenCache.TryFindTokensForCloudServerByUser(
                    mClientConfig.GetSecurityConfig(), out List<AuthTokenEntry> authTokenEntries))
                return result;

            foreach (AuthTokenEntry authTokenEntry in authTokenEntries)
            {
                // In the token modes, the security config string itself serves as the user name,
                // and the token serves as the password.
                result.Add(BuildWebApiBasicCredentials.FromUserPassword(
                    mClientConfig.GetSecurityConfig(), authTokenEntry.Token));
            }

            return result;
        }

        /// <summary>
        /// Single-server variant of the default-user builder, taking the mode and security config
        /// as arguments. It returns string.Empty for other modes or when the token cache has no
        /// token for this server and user.
        /// </summary>
        public string BuildWebApiTokenForCloudEditionForUser(
            string server,
            SEIDWorkingMode workingMode,
            string securityConfig)
        {
            if (workingMode == SEIDWorkingMode.LDAPWorkingMode)
            {
                LdapParameters ldapParameters = Codice.CM.SEIDInfo.ConvertLdapParameter.FromSecurityConfigString(
                    securityConfig);

                return BuildWebApiBasicCredentials.FromUserPassword(
                        ldapParameters.username, ldapParameters.password);
            }

            if (workingMode != SEIDWorkingMode.SSOWorkingMode
                && workingMode != SEIDWorkingMode.OIDCWorkingMode
                && workingMode != SEIDWorkingMode.SAMLWorkingMode)
                return string.Empty;

            if (!mAuthTokenCache.TryGetToken(server, securityConfig, out string token, out string _))
            {
                return string.Empty;
            }

            return BuildWebApiBasicCredentials.FromUserPassword(
                securityConfig, token);
        }

        /// <summary>
        /// LDAP profiles are always recomputed, bypassing the cached value; other modes are served
        /// from the cache. A CmException is logged at debug level and turned into null, while other
        /// exceptions propagate.
        /// </summary>
        Credentials IGetCredentials.FromProfile(ServerProfile profile)
        {
            try
            {
                if (profile.WorkingMode == SEIDWorkingMode.LDAPWorkingMode)
                    return mCredentialsCache.RecalculateCredentials(profile, this);

                return mCredentialsCache.GetCredentialsFromProfile(profile, this);
            }
            catch (CmException ex)
            {
                mLog.DebugFormat("Error trying to get credentials from profiles: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A profile for the alias target replaces the original credentials with freshly computed
        /// ones. Without such a profile, or on any exception, the original server's credentials are
        /// returned unchanged.
        /// </summary>
        Credentials IGetCredentials.ForAlias(PlasticServer alias, Credentials originalCredentials)
        {
            try
            {
                ServerProfile profile = mProfileManager.GetProfileForServer(alias.OriginalUrl);

                if (profile == null)
                    return originalCredentials;

                return mCredentialsCache.RecalculateCredentials(profile, this);
            }
            catch(Exception ex)
            {
                mLog.DebugFormat(
                    "The credentials for alias {0} cannot be obtained. " +
                    "The original server credentials will be used. Error: {1}",
                    alias.OriginalUrl, ex.Message);

                return originalCredentials;
            }
        }

        /// <summary>
        /// Null when there is neither injected user info nor an initialized config; otherwise
        /// LDAP-mode credentials are recomputed by UserInfo.
        /// </summary>
        Credentials IGetCredentials.FromDefaultConfig()
        {
            if (GetUserInfo() == null)
                return null;

            return GetUserInfo().RecalculateCredentialsIfModeIsLdap();
        }

        /// <summary>
        /// Sends the old SEID's data and password back to the server as user and password to obtain
        /// a new SEID. An authentication failure is logged and yields null; any other exception
        /// propagates to the caller.
        /// </summary>
        Credentials IGetCredentials.RenewFromToken(string serverToAuth, SEID seid, SEIDWorkingMode mode)
        {
            try
            {
                SEID newSeid = GetSEIDFromServer(serverToAuth, seid.Data, seid.Password);

                mLog.InfoFormat("Token renewed. Server: {0}. SeidData: {1}.", serverToAuth, seid.Data);

                return new Credentials(
                    newSeid,
                    mode);
            }
            catch (CmAuthenticationException e)
            {
                mLog.DebugFormat("Error trying to renew token creds for {0}. {1}", seid.Data, e.Message);
                return null;
            }
        }

        Credentials IGetCredentials.FromUpServer(PlasticServer server, string user, string password)
        {
            // The password goes through the one-way cipher, whose form depends on the FIPS
            // setting, before being sent. The LDAP variant below uses GetCipherPassword instead.
            SEID seid = GetSEIDFromServer(server.OriginalUrl, user,
                CryptoServices.GetOneWayCipherPassword(password, ClientConfig.IsFIPSCompliant()));

            return new Credentials(seid, SEIDWorkingMode.UPWorkingMode);
        }

        Credentials IGetCredentials.FromLdapServer(PlasticServer server, string user, string password)
        {
            SEID seid = GetSEIDFromServer(server.OriginalUrl, user, CryptoServices.GetCipherPassword(password));

            return new Credentials(seid, SEIDWorkingMode.LDAPWorkingMode);
        }

        /// <summary>
        /// Modes without a user and password ask a user-info retriever for the current user of that
        /// server, passing a null security config.
        /// </summary>
        Credentials IGetCredentials.FromNotUserPasswordMode(PlasticServer server, SEIDWorkingMode serverWorkingMode)
        {
            UserInfo.IUserInfoRetriever userInfoRetriever = UserInfoRetriever.CreateFromSecurityConfig(
                server.OriginalUrl, serverWorkingMode, null, this);
            SEID seid = userInfoRetriever.GetCurrentUser();

            return new Credentials(seid, serverWorkingMode);
        }

        public BuildPlasticServer GetBuildPlasticServer()
        {
            return mBuildPlasticServer;
        }

        public ProfileManager GetProfileManager()
        {
            return mProfileManager;
        }

        /// <summary>
        /// Null when the token cache has no token for that server and SEID data.
        /// </summary>
        public string GetAccessTokenBySeidData(string server, string seidData)
        {
            if (mAuthTokenCache.TryGetTokenBySeidData(server, seidData, out string accessToken, out string _))
                return accessToken;

            return null;
        }

        public void SaveAccessToken(string server, string user, string accessToken, string seidData)
        {
            mAuthTokenCache.SetToken(server, user, accessToken, seidData);
        }

        public void DeleteAccessToken(string server, string user)
        {
            mAuthTokenCache.InvalidateToken(server, user);
        }

        /// <summary>
        /// Requires mAuthTokenCache to be an AuthTokenCache and mUnityOrgCache to be a
        /// UnityOrgCache; the casts throw InvalidCastException for other implementations such as an
        /// injected test cache.
        /// </summary>
        public void SwapConfigFiles(
            string tokensConfFilePath,
            bool bIsTokensConfReadOnly,
            string cloudRegionsConfFilePath,
            string unityOrgsConfigFilePath)
        {
            SwapTokensConfFile(tokensConfFilePath, bIsTokensConfReadOnly);

            mOrgRegionCache.SwapFile(cloudRegionsConfFilePath);

            ((UnityOrgCache)mUnityOrgCache).SwapFile(unityOrgsConfigFilePath);
        }

        /// <summary>
        /// When SwapFile returns false, nothing else is reset. When it returns true, all state
        /// derived from the old tokens is dropped so that the next lookups compute credentials
        /// again.
        /// </summary>
        public void SwapTokensConfFile(string tokensConfFilePath, bool bIsTokensConfReadOnly)
        {
            if (!((AuthTokenCache)mAuthTokenCache).SwapFile(
                tokensConfFilePath, bIsTokensConfReadOnly, mCredentialsCache))
                return;

            mCredentialsCache.Clear();
            mProfileManager.ClearTemporaryProfiles();

            // Clearing mUserInfo makes GetUserInfo fall back to UserInfo.Get(), which rebuilds its
            // data after the Reset below.
            mUserInfo = null;
            UserInfo.Reset();
        }

        /// <summary>
        /// Forgets cached credentials for one server, so the next profile lookup computes them
        /// again.
        /// </summary>
        public void RemoveCredentials(string server)
        {
            mCredentialsCache.RemoveCredentials(server);
        }

        /// <summary>
        /// Factory seam that lets tests inject transports. Each Create call yields a separate
        /// transport, and every proxy built in this class asks for a new one.
        /// </summary>
        public interface ICreateClientTransport
        {
            ClientTransport Create();
        }

        /// <summary>
        /// Captures the shared collaborators once, so every transport shares the same SSL-support
        /// and call-context-support trackers, LZ4 buffer pool, DNS resolver, cloud resolver and
        /// in-use tracker. Only the Active Directory negotiator is created anew for each transport.
        /// </summary>
        class CreateClientTransport : ICreateClientTransport
        {
            internal CreateClientTransport(
                SslSupportedByServer sslSupportedByServer,
                CallContextMsgSupportByServer callContextMsgSupportByServer,
                FlexibleBufferPool lz4BufferPool,
                bool bCheckSslCertificateRevocation,
                DnsResolveNameToIp dnsNameToIp,
                int connTimeoutMillisec,
                ResolveCloudServer resolveCloudServer,
                InUseConnections inUseConnections)
            {
                mSslSupportedByServer = sslSupportedByServer;
                mCallContextMsgSupportByServer = callContextMsgSupportByServer;
                mLz4BufferPool = lz4BufferPool;
                mbCheckSslCertificateRevocation = bCheckSslCertificateRevocation;
                mDnsNameToIp = dnsNameToIp;
                mConnTimeoutMillisec = connTimeoutMillisec;
                mResolveCloudServer = resolveCloudServer;
                mInUseConnections = inUseConnections;
            }

            ClientTransport ICreateClientTransport.Create()
            {
                return ClientTransport.Create(
                    mSslSupportedByServer,
                    mCallContextMsgSupportByServer,
                    mLz4BufferPool,
                    mbCheckSslCertificateRevocation,
                    new ClientTransport.ClientSideNegotiateActiveDirectory(),
                    mDnsNameToIp,
                    mConnTimeoutMillisec,
                    mResolveCloudServer,
                    mInUseConnections);
            }

            readonly SslSupportedByServer mSslSupportedByServer;
            readonly CallContextMsgSupportByServer mCallContextMsgSupportByServer;
            readonly FlexibleBufferPool mLz4BufferPool;
            readonly bool mbCheckSslCertificateRevocation;
            readonly DnsResolveNameToIp mDnsNameToIp;
            readonly int mConnTimeoutMillisec;

            readonly ResolveCloudServer mResolveCloudServer;
            readonly InUseConnections mInUseConnections;
        }

        /// <summary>
        /// Registry of in-process handlers keyed by interface type. The first registration for a
        /// type wins, and later ones are ignored silently, unlike RegisterExternalHandler, which
        /// throws on duplicates.
        /// </summary>
        public class WorkspaceHandlers
        {
            internal object GetWorkspaceServer(Type intf)
            {
                if (mHandlers.TryGetValue(intf, out _))
                    return mHandlers[intf];

                return null;
            }

            public void RegisterHandler(Type intf, object o)
            {
                if (!mHandlers.ContainsKey(intf))
                    mHandlers.Add(intf, o);
            }

            Dictionary<Type, object> mHandlers = new Dictionary<Type, object>();
        }

        /// <summary>
        /// A non-empty map also switches off InitCallContext entirely, not just the proxy creation
        /// for the registered types.
        /// </summary>
        Dictionary<Type, object> mExternalHandlers = new Dictionary<Type, object>();
        /// <summary>
        /// The same instance is handed to the token cache on creation and on file swaps, so the
        /// token cache works against the credentials this class caches.
        /// </summary>
        CredentialsCache mCredentialsCache = new CredentialsCache();
        WorkspaceHandlers mWorkspaceHandlers = new WorkspaceHandlers();

        /// <summary>
        /// These trackers are passed into every transport through CreateClientTransport, so their
        /// state is shared by all connections of this instance.
        /// </summary>
        SslSupportedByServer mSslSupportedByServer = new SslSupportedByServer();
        CallContextMsgSupportByServer mCallContextMsgSupportByServer = new CallContextMsgSupportByServer();

        // Needed for testing
        protected CmConnection(
            ClientConfig clientConfig,
            string tokensConfFilePath,
            bool bIsTokensConfReadOnly,
            string cloudRegionsConfFilePath,
            string unityOrgsConfigFilePath,
            bool testing)
        {
            // With testing true, only the config is stored; every other collaborator is left for
            // the test factories to assign.
            mClientConfig = clientConfig;

            if (testing)
                return;

            // The parser is built first because the aliases, profiles, token cache and cloud
            // resolvers created below all receive it.
            mBuildPlasticServer = new BuildPlasticServer();

            mServerAliases = ServerAliases.Create(
                ServerAliasLoader.Load(mBuildPlasticServer));

            mProfileManager = ProfileManager.Create(mBuildPlasticServer);

            mRestApi = new PlasticWebRestApi();

            if (!string.IsNullOrEmpty(mClientConfig.GetAlternativeCloudServer()))
            {
                mBuildPlasticServer.SetAlternativeCloudServer(mClientConfig.GetAlternativeCloudServer());
            }

            FlexibleBufferPool lz4BufferPool = null;
            // Falls back to 3000 ms when the config is not initialized, as GetConnTimeoutMillisec
            // shows.
            int connTimeoutMillisec = GetConnTimeoutMillisec(mClientConfig);

            // LZ4 buffers are used only with an initialized config that enables them; otherwise
            // transports get a null pool.
            if (mClientConfig.IsInitialized() && mClientConfig.EnableLz4InPlasticProto())
                lz4BufferPool = FlexibleBufferPool.Shared;

            // The collector that closes idle pooled connections is started unless the config asks
            // for connections to stay open, and that choice is logged.
            if (mClientConfig.IsInitialized() && mClientConfig.EnableLeaveConnectionsOpen())
            {
                mLog.InfoFormat(
                    "Connection collector is not enabled. Connections will not be closed");
            }
            else
            {
                ClientConnectionPool.StartConnectionCollector();
            }

            mDnsNameToIp = new DnsResolveNameToIp();

            // A read-only tokens file is loaded into memory without the credentials cache. A
            // writable one is file-backed and receives the credentials cache.
            mAuthTokenCache = bIsTokensConfReadOnly ?
                AuthTokenCache.CreateInMemoryFromFile(tokensConfFilePath, mBuildPlasticServer) :
                AuthTokenCache.CreateFromFile(
                    tokensConfFilePath, mCredentialsCache, mBuildPlasticServer);
            // One web API instance is shared by the cloud region resolver and the Unity
            // organization resolver.
            GetCloudRegionWebApi getCloudRegionWebApi = new GetCloudRegionWebApi();

            mOrgRegionCache = new CloudOrganizationRegionCache(cloudRegionsConfFilePath);
            // Receives this instance as the IGetCredentials callback, so region lookups can obtain
            // credentials through the interface methods above.
            mResolveCloudServer = new ResolveCloudServer(
                mOrgRegionCache,
                clientConfig,
                mProfileManager,
                mBuildPlasticServer,
                getCloudRegionWebApi,
                mAuthTokenCache,
                this);

            mUnityOrgCache = new UnityOrgCache(unityOrgsConfigFilePath);
            mUnityOrgResolver = new GetUnityOrganizationInfo(
                getCloudRegionWebApi, mProfileManager, mBuildPlasticServer, mAuthTokenCache, this);

            mInUseConnections = new InUseConnections();

            // Built last because it needs the cloud resolver and the in-use tracker created above.
            mCreateClientTransport = new CreateClientTransport(
                mSslSupportedByServer,
                mCallContextMsgSupportByServer,
                lz4BufferPool,
                EnableCheckSslCertificateRevocationList(mClientConfig),
                mDnsNameToIp,
                connTimeoutMillisec,
                mResolveCloudServer,
                mInUseConnections);
        }

        /// <summary>
        /// The same parsed server serves as both the target and the authentication server. The
        /// method is virtual so subclasses can replace proxy creation.
        /// </summary>
        protected virtual T CreateProxy<T>(string serverName) where T : class
        {
            PlasticServer plasticServer = mBuildPlasticServer.FromString(serverName);

            return DoCreateProxyWithMethodRetry<T>(plasticServer, plasticServer);
        }

        protected virtual T GetAuthenticableServerProxy<T>(string serverName, string authServerName) where T : class
        {
            PlasticServer plasticServer = mBuildPlasticServer.FromString(serverName);
            PlasticServer authPlasticServer = mBuildPlasticServer.FromString(authServerName);

            return DoCreateProxyWithMethodRetry<T>(
                    plasticServer,
                    authPlasticServer);
        }

        /// <summary>
        /// Returns the alias target when an alias exists for the parsed server, and otherwise the
        /// parsed server itself.
        /// </summary>
        static PlasticServer GetServerToUse(
            string serverUrl, BuildPlasticServer buildPlasticServer, ServerAliases serverAliases)
        {
            PlasticServer server = buildPlasticServer.FromString(serverUrl);
            ServerAlias alias = serverAliases.GetAlias(server);

            return alias == null ? server : alias.Alias;
        }

        T DoCreateProxyWithMethodRetry<T>(
            PlasticServer plasticServer,
            PlasticServer authServer) where T : class
        {
            // Only the target server is validated here; an invalid authentication server is passed
            // on as is.
            if (plasticServer == PlasticServer.Invalid)
                throw new CmException(
                    "ERROR_INCORRECT_REPSERVERSPEC",
                    plasticServer.OriginalUrl);

            return CreatePlasticProtocolProxy<T>(plasticServer, authServer);
        }

        /// <summary>
        /// Returns early when external handlers are registered or in the web UI. With an
        /// uninitialized config, it seeds empty NameID credentials only into a context that is not
        /// yet initialized. With an initialized config, it overwrites the context's credentials
        /// with empty ones of the configured mode on every call, including from each remote getter.
        /// </summary>
        void InitCallContext()
        {
            // This is here in case there is someone registered who can provide with more information like web api
            if (mExternalHandlers.Count > 0)
                return;

            if (ClientConfig.IsWebUI())
                return;

            if (!mClientConfig.IsInitialized())
            {
                if (!CmCallContext.Current.IsInitialized())
                {
                    CmCallContext.Current.SetCredentials(EmptyCreds.Get(SEIDWorkingMode.NameIDWorkingMode));
                }

                return;
            }

            CmCallContext.Current.SetCredentials(EmptyCreds.Get(mClientConfig.GetSEIDWorkingMode()));
        }

        /// <summary>
        /// The call context is initialized before the external-handler lookup, so it runs even when
        /// a registered handler is returned.
        /// </summary>
        T CreateProxyToRemoteObject<T>(string serverName) where T : class
        {
            InitCallContext();

            if (mExternalHandlers.TryGetValue(typeof(T), out object handler))
                return (T)handler;

            return CreateProxy<T>(serverName);
        }

        /// <summary>
        /// Each proxy gets a new transport. Authentication happens against serverToAuth, using the
        /// client.conf login, this instance for credentials, the aliases, the tokens and the
        /// profiles, while calls go to plasticServer.
        /// </summary>
        T CreatePlasticProtocolProxy<T>(PlasticServer plasticServer, PlasticServer serverToAuth) where T : class
        {
            IInvokeMethod invokeMethod = PlasticProtocolCmProxy.CreateForNormalCall(
                mCreateClientTransport.Create(),
                serverToAuth,
                GetLoginInfoFromClientConf(),
                this, mServerAliases, mAuthTokenCache, mProfileManager);

            return ProxyCreator.Create<T>(plasticServer, invokeMethod);
        }

        /// <summary>
        /// An injected mUserInfo wins, which is how tests supply one. Without it, an uninitialized
        /// config gives null, and otherwise the global UserInfo is used.
        /// </summary>
        UserInfo GetUserInfo()
        {
            if (mUserInfo != null)
                return mUserInfo;

            if (!mClientConfig.IsInitialized())
                return null;

            return UserInfo.Get();
        }

        static int GetConnTimeoutMillisec(ClientConfig clientConfig)
        {
            if (!clientConfig.IsInitialized())
                return 3000;

            return clientConfig.GetSocketConnectTimeoutMillisec();
        }

        /// <summary>
        /// Certificate revocation checking stays on when the config is not initialized.
        /// </summary>
        static bool EnableCheckSslCertificateRevocationList(ClientConfig clientConfig)
        {
            if (!clientConfig.IsInitialized())
                return true;

            return clientConfig.EnableCheckSslCertificateRevocationList();
        }

        /// <summary>
        /// Without an initialized config, empty login info is passed, so credential resolution
        /// cannot use a default server, mode or security config from client.conf.
        /// </summary>
        ClientConfLoginInfo GetLoginInfoFromClientConf()
        {
            if (mClientConfig.IsInitialized())
                return ClientConfLoginInfo.Create(
                    mClientConfig.GetDefaultServer(),
                    mClientConfig.GetSEIDWorkingMode(),
                    mClientConfig.GetSecurityConfig());

            return ClientConfLoginInfo.Empty();
        }

        /// <summary>
        /// Asks a server its security mode before any credentials are known, talking directly to a
        /// transport instead of going through authentication.
        /// </summary>
        static class GetServerSecurityMode
        {
            /// <summary>
            /// Bridges a raw transport to IInvokeMethod. Every call carries an empty non-group SEID
            /// in AD mode regardless of the context, and byte counters throw NotSupportedException.
            /// </summary>
            private class InvokeMethodAdapter : IInvokeMethod
            {
                internal InvokeMethodAdapter(ClientTransport ct)
                {
                    mClientTransport = ct;
                }

                void IInvokeMethod.Invoke(
                    PlasticServer server,
                    PlasticPipe.PlasticProtocol.Messages.PlasticMethods method,
                    PlasticPipe.PlasticProtocol.Messages.INetworkMessage msg,
                    PlasticPipe.PlasticProtocol.Messages.INetworkMessage response)
                {
                    Credentials credentials = new Credentials(new SEID("", false), SEIDWorkingMode.ADWorkingMode);
                    mClientTransport.InvokeMethod(server, method, credentials, msg, response);
                }

                ulong IInvokeMethod.GetSentBytes()
                {
                    throw new NotSupportedException();
                }

                ulong IInvokeMethod.GetRecvBytes()
                {
                    throw new NotSupportedException();
                }

                readonly ClientTransport mClientTransport;
            }

            /// <summary>
            /// Validates the server string, then runs the query under a new empty call context for
            /// the server's organization. The finally block restores the caller's context even when
            /// the call throws.
            /// </summary>
            internal static SEIDWorkingMode Get(string server, ClientConfig clientConfig, ICreateClientTransport createClientTransport, BuildPlasticServer buildPlasticServer)
            {
                PlasticServer plasticServer = buildPlasticServer.FromString(server);

                if (plasticServer == PlasticServer.Invalid)
                    throw new CmException(
                        "ERROR_INCORRECT_REPSERVERSPEC",
                        server);

                CmCallContext contextBackup = CmCallContext.Current.Get();

                try
                {
                    CmCallContext.Current.SetNewEmptyCallContext(plasticServer.Organization);
                    return GetFromPlasticProtocol(
                        plasticServer, createClientTransport,
                        GetConnTimeoutMillisec(clientConfig)).GetWorkingMode();
                }
                finally
                {
                    CmCallContext.Current.Set(contextBackup);
                }
            }

            static IRepositoryHandler GetFromPlasticProtocol(
                PlasticServer plasticServer,
                ICreateClientTransport createClientTransport,
                int connTimeoutMillisec)
            {
                return new RepositoryHandlerProxy(
                    plasticServer,
                    new InvokeMethodAdapter(createClientTransport.Create()));
            }
        }

        /// <summary>
        /// Runs security queries without the caller's identity. Each method validates the server,
        /// swaps in a temporary call context for the server's organization, and restores the saved
        /// context in a finally block.
        /// </summary>
        static class GetFromServerUsingEmptyCallContext
        {
            internal static SEID GetSEID(
                string server, string user, string password,
                ICreateClientTransport createClientTransport,
                BuildPlasticServer buildPlasticServer,
                ServerAliases serverAliases,
                IAuthTokenCache authTokenCache)
            {
                PlasticServer plasticServer = buildPlasticServer.FromString(server);

                if (plasticServer == PlasticServer.Invalid)
                    throw new CmException(
                        "ERROR_INCORRECT_REPSERVERSPEC",
                        server);

                CmCallContext contextBackup = CmCallContext.Current.Get();

                try
                {
                    CmCallContext.Current.SetNewEmptyCallContext(plasticServer.Organization);
                    return GetFromPlasticProtocol(
                        plasticServer, createClientTransport,
                        serverAliases, authTokenCache).GetSEID(
                            user, password);
                }
                finally
                {
                    CmCallContext.Current.Set(contextBackup);
                }
            }

            internal static OidcSignInInfo GetOidcSignInUrl(
                string server, Guid state,
                ICreateClientTransport createClientTransport,
                BuildPlasticServer buildPlasticServer,
                ServerAliases serverAliases,
                IAuthTokenCache authTokenCache)
            {
                PlasticServer plasticServer = buildPlasticServer.FromString(server);

                if (plasticServer == PlasticServer.Invalid)
                    throw new CmException(
                        "ERROR_INCORRECT_REPSERVERSPEC",
                        server);

                CmCallContext contextBackup = CmCallContext.Current.Get();

                try
                {
                    CmCallContext.Current.SetNewEmptyCallContext(plasticServer.Organization);

                    return GetFromPlasticProtocol(
                        plasticServer, createClientTransport,
                        serverAliases, authTokenCache).GetOidcSignInUrl(state);
                }
                finally
                {
                    CmCallContext.Current.Set(contextBackup);
                }
            }

            internal static SamlSignOnInfo GetSamlSignOnInfo(
                string server, Guid state,
                ICreateClientTransport createClientTransport,
                BuildPlasticServer buildPlasticServer,
                ServerAliases serverAliases,
                IAuthTokenCache authTokenCache)
            {
                PlasticServer plasticServer = buildPlasticServer.FromString(server);

                if (plasticServer == PlasticServer.Invalid)
                    throw new CmException(
                        "ERROR_INCORRECT_REPSERVERSPEC",
                        server);

                CmCallContext contextBackup = CmCallContext.Current.Get();

                try
                {
                    CmCallContext.Current.SetNewEmptyCallContext(plasticServer.Organization);

                    ISecurityHandler securityHandler = GetFromPlasticProtocol(
                        plasticServer, createClientTransport,
                        serverAliases, authTokenCache);

                    return securityHandler.GetSamlSignOnInfo(state);
                }
                finally
                {
                    CmCallContext.Current.Set(contextBackup);
                }
            }

            internal static string GetNameFromCredentials(
                string server,
                Credentials credentials,
                ICreateClientTransport createClientTransport,
                BuildPlasticServer buildPlasticServer,
                ServerAliases serverAliases,
                IAuthTokenCache authTokenCache)
            {
                PlasticServer plasticServer = buildPlasticServer.FromString(server);

                if (plasticServer == PlasticServer.Invalid)
                    throw new CmException(
                        "ERROR_INCORRECT_REPSERVERSPEC",
                        server);

                CmCallContext contextBackup = CmCallContext.Current.Get();

                try
                {
                    // Here the temporary context carries the given credentials instead of being
                    // empty, so the server sees the SEID being looked up.
                    CmCallContext.Current.SetNewCallContext(plasticServer.Organization, credentials);

                    return GetFromPlasticProtocol(
                        plasticServer, createClientTransport,
                        serverAliases, authTokenCache).GetNameFromSEID(
                            credentials.User);
                }
                finally
                {
                    CmCallContext.Current.Set(contextBackup);
                }
            }

            /// <summary>
            /// Uses the unauthenticated call flavor on a fresh transport for every query, so none
            /// of these methods needs stored credentials for the server.
            /// </summary>
            static ISecurityHandler GetFromPlasticProtocol(
                PlasticServer plasticServer,
                ICreateClientTransport createClientTransport,
                ServerAliases serverAliases,
                IAuthTokenCache authTokenCache)
            {
                IInvokeMethod invokeMethod = PlasticProtocolCmProxy.CreateForUnauthenticatedCall(
                    createClientTransport.Create(),
                    plasticServer, serverAliases, authTokenCache);

                return new SecurityHandlerProxy(plasticServer, invokeMethod);
            }
        }

        /// <summary>
        /// Credentials with empty SEID data and no group flag. They are used as a placeholder
        /// identity for a given working mode.
        /// </summary>
        internal static class EmptyCreds
        {
            internal static Credentials Get(SEIDWorkingMode workingMode)
            {
                return new Credentials(new SEID(string.Empty, false), workingMode);
            }
        }

        /// <summary>
        /// Per-server credential cache with two lock levels. The dictionary lock covers only lookup
        /// and insertion, while the per-entry lock covers the slow retrieval. A slow server
        /// therefore does not block lookups for others, and concurrent requests for the same server
        /// compute only once.
        /// </summary>
        public class CredentialsCache
        {
            class CacheEntry
            {
                internal readonly string Server;
                /// <summary>
                /// Null until credentials are computed. If retrieval throws, it stays null and the
                /// next call tries again.
                /// </summary>
                internal Credentials Creds;

                internal CacheEntry(string server, Credentials creds)
                {
                    Server = server;
                    Creds = creds;
                }
            }

            /// <summary>
            /// Keyed by the profile's server string, so two profiles naming the same server share
            /// one entry.
            /// </summary>
            Dictionary<string, CacheEntry> mCache =
                new Dictionary<string, CacheEntry>();

            internal Credentials GetCredentialsFromProfile(
                ServerProfile profile,
                CmConnection cmConnection)
            {
                CacheEntry cacheEntry;
                lock(mCache)
                {
                    if (!mCache.TryGetValue(profile.Server, out cacheEntry))
                    {
                        // The placeholder is inserted before computing, so threads racing for the
                        // same server lock the same entry object.
                        cacheEntry = new CacheEntry(profile.Server, null);
                        mCache.Add(profile.Server, cacheEntry);
                    }
                }

                lock(cacheEntry)
                {
                    // Checked under the entry lock, so a thread that waited behind another one's
                    // computation returns that result instead of computing again.
                    if (cacheEntry.Creds != null)
                        return cacheEntry.Creds;

                    UserInfo.IUserInfoRetriever userInfoRetriever = UserInfoRetriever.CreateFromSecurityConfig(
                        profile.Server, profile.WorkingMode, profile.SecurityConfig, cmConnection);

                    cacheEntry.Creds = new Credentials(
                        userInfoRetriever.GetCurrentUser(),
                        profile.WorkingMode);

                    CmConnection.mLog.InfoFormat("Calculated credentials for profile [{0}] " +
                        "to connect to [{1}].", profile.Name, profile.Server);

                    return cacheEntry.Creds;
                }
            }

            /// <summary>
            /// Same locking as GetCredentialsFromProfile, but it always computes again and
            /// overwrites any cached value, which FromProfile relies on for LDAP profiles.
            /// </summary>
            internal Credentials RecalculateCredentials(
                ServerProfile profile,
                CmConnection cmConnection)
            {
                CacheEntry cacheEntry;
                lock (mCache)
                {
                    if (!mCache.TryGetValue(profile.Server, out cacheEntry))
                    {
                        cacheEntry = new CacheEntry(profile.Server, null);
                        mCache.Add(profile.Server, cacheEntry);
                    }
                }

                lock (cacheEntry)
                {
                    
                    UserInfo.IUserInfoRetriever userInfoRetriever = UserInfoRetriever.CreateFromSecurityConfig(
                        profile.Server, profile.WorkingMode, profile.SecurityConfig, cmConnection);

                    cacheEntry.Creds = new Credentials(
                        userInfoRetriever.GetCurrentUser(),
                        profile.WorkingMode);

                    CmConnection.mLog.InfoFormat("Recalculated credentials for profile [{0}] " +
                        "to connect to [{1}].", profile.Name, profile.Server);

                    return cacheEntry.Creds;
                }
            }

            /// <summary>
            /// Does nothing when the server has no entry or its credentials were never computed.
            /// Otherwise it keeps the SEID data and group flag and swaps in the new token.
            /// </summary>
            internal void UpdateAuthToken(string server, string token)
            {
                CacheEntry cacheEntry;
                lock (mCache)
                {
                    if (!mCache.TryGetValue(server, out cacheEntry))
                        return;
                }

                lock (cacheEntry)
                {
                    if (cacheEntry.Creds == null)
                        return;

                    CmConnection.mLog.InfoFormat("Updated token for connecting to [{0}]", server);

                    cacheEntry.Creds.User = new SEID(
                        cacheEntry.Creds.User.Data,
                        cacheEntry.Creds.User.IsGroup,
                        token);
                }
            }

            /// <summary>
            /// A thread already holding the removed entry finishes its computation on it, but that
            /// result is no longer reachable through the cache.
            /// </summary>
            internal void RemoveCredentials(string server)
            {
                lock (mCache)
                {
                    mCache.Remove(server);
                }
            }

            /// <summary>
            /// Empties the whole cache, which SwapTokensConfFile does when the tokens file changes.
            /// </summary>
            internal void Clear()
            {
                lock (mCache)
                {
                    mCache.Clear();
                }
            }
        }

        /// <summary>
        /// Written only under mInitializationLock, but read without it by the fast path of Get and
        /// by the in-use connection queries.
        /// </summary>
        static CmConnection mInstance;
        ClientConfig mClientConfig;
        ICreateClientTransport mCreateClientTransport;
        /// <summary>
        /// Stays null in the production build; tests inject it, and SwapTokensConfFile clears it.
        /// </summary>
        UserInfo mUserInfo;
        DnsResolveNameToIp mDnsNameToIp;
        BuildPlasticServer mBuildPlasticServer;
        ResolveCloudServer mResolveCloudServer;
        InUseConnections mInUseConnections;
        CloudOrganizationRegionCache mOrgRegionCache;
        IUnityOrgCache mUnityOrgCache;
        IUnityOrgResolver mUnityOrgResolver;
        ServerAliases mServerAliases;
        ProfileManager mProfileManager;
        PlasticWebRestApi mRestApi;
        IAuthTokenCache mAuthTokenCache;

        static readonly ILog mLog = LogManager.GetLogger("CmConnection");
        /// <summary>
        /// Serializes every assignment of mInstance across creation, swapping, testing hooks and
        /// Shutdown.
        /// </summary>
        static object mInitializationLock = new object();
    }
}
