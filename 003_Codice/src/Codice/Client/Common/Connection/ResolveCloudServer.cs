/*
 * Turns a cloud organization server into the host and port of its region's server for the
 * transport. Lookups are tried in order: the region cache, then the web API with every known user
 * and password, then a credentials prompt in SSO mode when a GUI is installed. A successful lookup
 * is added to the cache and saved. Credentials typed by the user are saved as a profile through
 * PlasticMethodExceptionHandling.SaveCredentials, which may produce new credentials for the
 * transport. Credentials set through SetCredsToSolveCloudOrg are passed along with the stored
 * profiles until CleanCredsToSolveCloudOrg clears them.
 */
using System.Collections.Generic;

using PlasticPipe;
using PlasticPipe.PlasticProtocol.Client;

using Codice.CM.Common;
using Codice.CM.Common.CloudRegion;
using Codice.LogWrapper;
using static Codice.Client.Common.Connection.GetCredentials;

namespace Codice.Client.Common.Connection
{
    public class ResolveCloudServer : ClientTransport.IResolveCloudServer
    {
        public ResolveCloudServer(
            CloudOrganizationRegionCache orgRegionCache,
            ClientConfig clientConfig,
            ProfileManager profileManager,
            BuildPlasticServer buildPlasticServer,
            IWebApi webApi,
            IAuthTokenCache authTokenCache,
            IGetCredentials getCredentials)
        {
            mCache = orgRegionCache;
            mClientConfig = clientConfig;
            mProfileManager = profileManager;
            mBuildPlasticServer = buildPlasticServer;
            mAuthTokenCache = authTokenCache;
            mGetCredentials = getCredentials;
            mWebApi = webApi;
        }

        public void SetCredsToSolveCloudOrg(string user, string password)
        {
            mUserPasswordToCheckDuringCheckConnection = new UserPassword(user, password);
        }

        public void CleanCredsToSolveCloudOrg()
        {
            mUserPasswordToCheckDuringCheckConnection = null;
        }

        /// <summary>
        /// On failure, host is empty and port is -1. creds can only be non-null when the user was
        /// prompted and SaveCredentials rebuilt credentials. On success, the region's Server string
        /// is split into host and port.
        /// </summary>
        bool ClientTransport.IResolveCloudServer.TryResolve(
            PlasticServer server,
            out string host,
            out int port,
            out Credentials creds,
            out string error)
        {
            creds = null;
            CloudOrganizationRegion region;
            if (!TryGetOrganizationRegion(
                server,
                out creds,
                out region,
                out error))
            {
                host = string.Empty;
                port = -1;
                return false;
            }

            UserPassword.FromServerString(
                mBuildPlasticServer, region.Server, out host, out port);

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Dropping the cached region makes the next TryResolve for this organization go back to
        /// the web API.
        /// </summary>
        void ClientTransport.IResolveCloudServer.OrganizationMigratedToNewLocation(
            PlasticServer plasticServer)
        {
            mCache.RemoveFromCacheAndSaveToFile(plasticServer);
        }

        /// <summary>
        /// A cached region counts as a hit only if its WebServer is non-empty, and any other cache
        /// result falls through. Without a web API the method returns false with an empty error.
        /// Stored users are tried in order, and the first one to succeed is cached and wins. After
        /// those fail, the user is asked only if a GUI is installed. A failed attempt with the
        /// typed credentials returns false with a null region.
        /// </summary>
        public bool TryGetOrganizationRegion(
            PlasticServer server,
            out Credentials newCreds,
            out CloudOrganizationRegion region,
            out string error)
        {
            newCreds = null;
            error = string.Empty;

            if (mCache.TryResolveFromCache(server, out region) &&
                !string.IsNullOrEmpty(region.WebServer))
            {
                return true;
            }

            if (mWebApi == null)
                return false;

            List<UserPassword> userPasswords = UserPassword.GetFromProfiles(
                server,
                mClientConfig,
                mProfileManager,
                mBuildPlasticServer,
                mAuthTokenCache,
                mUserPasswordToCheckDuringCheckConnection);

            foreach (UserPassword userPassword in userPasswords)
            {
                if (!GetRegionFromApi(
                        mWebApi,
                        userPassword.User,
                        userPassword.Password,
                        server,
                        out region,
                        out error))
                {
                    continue;
                }

                mCache.AddToCacheAndSaveToFile(region);
                return true;
            }

            if (!PlasticMethodExceptionHandling.IsCredentialsHandlerInitialized())
                return false;

            string user;
            string passwd;
            Credentials credentials = PlasticMethodExceptionHandling.AskUserForCredentials(
                server,
                SEIDWorkingMode.SSOWorkingMode,
                AskCredentialsToUser.Reason.ResolveCloudRegion,
                mGetCredentials,
                out user,
                out passwd);

            if (credentials == null)
                return false;

            // When the prompt leaves the password empty, the password carried inside the returned
            // credentials is used instead.
            if (string.IsNullOrEmpty(passwd))
            {
                passwd = credentials.User.Password;
            }

            bool result = GetRegionFromApi(
                mWebApi, user, passwd, server, out region, out error);

            if (!result)
            {
                region = null;
                return false;
            }

            // The region is cached before SaveCredentials runs, so it stays cached even if
            // building newCreds yields null.
            mCache.AddToCacheAndSaveToFile(region);
            PlasticMethodExceptionHandling.SaveCredentials(
                credentials,
                user,
                passwd,
                server,
                mProfileManager,
                mAuthTokenCache,
                mGetCredentials,
                out newCreds);
            return true;
        }

        /// <summary>
        /// Same cache-then-web-API lookup as TryGetOrganizationRegion, but only with the given user
        /// and password. It never prompts and never saves a profile.
        /// </summary>
        public bool TryGetOrganizationRegionUsingCredentials(
            PlasticServer server,
            string user,
            string passwd,
            out CloudOrganizationRegion region,
            out string error)
        {
            error = string.Empty;
            if (mCache.TryResolveFromCache(server, out region) &&
                !string.IsNullOrEmpty(region.WebServer))
            {
                return true;
            }

            if (mWebApi == null)
                return false;

            if (!GetRegionFromApi(mWebApi, user, passwd, server, out region, out error))
                return false;

            mCache.AddToCacheAndSaveToFile(region);
            return true;
        }

        /// <summary>
        /// Any exception from the web API is logged and turned into a false result with a null
        /// region, so a failing user in the loop above just moves on to the next one.
        /// </summary>
        static bool GetRegionFromApi(
            IWebApi webApi,
            string user,
            string password,
            PlasticServer server,
            out CloudOrganizationRegion region,
            out string error)
        {
            error = string.Empty;

            try
            {
                if (!webApi.TryGetRegionForCloudServer(
                        user, password, server, out region, out error))
                {
                    return false;
                }

                return true;
            }
            catch (System.Exception e)
            {
                mLog.ErrorFormat(
                    "Error invoking web api to resolve the region of Cloud Server {0}. {1}",
                    server.OriginalUrl, e.Message);
                mLog.Debug(e.StackTrace);
                region = null;
                return false;
            }
        }

        public interface IWebApi
        {
            bool TryGetRegionForCloudServer(
                string user,
                string passwd,
                PlasticServer cloudServer,
                out CloudOrganizationRegion region,
                out string error);
        }

        readonly BuildPlasticServer mBuildPlasticServer;
        readonly ClientConfig mClientConfig;
        readonly ProfileManager mProfileManager;

        CloudOrganizationRegionCache mCache;
        IWebApi mWebApi = null;
        UserPassword mUserPasswordToCheckDuringCheckConnection;
        IAuthTokenCache mAuthTokenCache;
        IGetCredentials mGetCredentials;

        static readonly ILog mLog = LogManager.GetLogger("ResolveCloudServer");
    }
}
