/*
 * Resolves a Unity organization slug to its genesis organization id by turning the slug into a
 * "slug@unity" server and querying the injected IWebApi. When the caller supplies credentials, the
 * lookup is a single call. Otherwise the user is prompted for SSO credentials, and after a
 * successful lookup those credentials are stored, both as recent entries and as saved credentials,
 * for the "id@cloud" server. Any exception from the web API becomes a logged false result.
 */
using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Common.WebApi;
using Codice.CM.Common.WebApi.Responses;
using Codice.Client.Common.WebApi;
using System;
using PlasticPipe;

namespace Codice.Client.Common.Connection
{
    public class GetUnityOrganizationInfo : IUnityOrgResolver
    {
        public interface IWebApi
        {
            bool TryGetRegionForUnityOrganization(
                string user, string passwd, PlasticServer cloudServer, out string genesisOrganizationId);
        }

        public GetUnityOrganizationInfo(
            IWebApi webApi,
            ProfileManager profileManager,
            BuildPlasticServer buildPlasticServer,
            GetCredentials.IAuthTokenCache authTokenCache,
            GetCredentials.IGetCredentials getCredentials)
        {
            mWebApi = webApi;
            mProfileManager = profileManager;
            mBuildPlasticServer = buildPlasticServer;
            mAuthTokenCache = authTokenCache;
            mGetCredentials = getCredentials;
        }

        bool IUnityOrgResolver.TryGetIdFromSlug(
            string slug, out string genesisOrgId)
        {
            PlasticServer server = mBuildPlasticServer.FromString(
                $"{slug}@unity");

            return AskForCredentials(server, out genesisOrgId);
        }

        /// <summary>
        /// Nothing is prompted or saved on this path; the token or password goes straight to the
        /// web API.
        /// </summary>
        bool IUnityOrgResolver.TryGetIdFromSlugUsingCredentials(
            string slug, string username, string tokenOrPassword, out string genesisOrgId)
        {
            PlasticServer server = mBuildPlasticServer.FromString(
                $"{slug}@unity");

            return GetRegionFromApi(mWebApi, username, tokenOrPassword, server, out genesisOrgId);
        }

        /// <summary>
        /// Returns false without prompting when no credentials handler is set up. Credentials are
        /// saved only after the id is known, because the server they are saved against is built
        /// from that id.
        /// </summary>
        bool AskForCredentials(PlasticServer server, out string genesisOrganizationId)
        {
            genesisOrganizationId = null;
            if (!PlasticMethodExceptionHandling.IsCredentialsHandlerInitialized())
                return false;

            string user;
            string password;

            Credentials credentials = PlasticMethodExceptionHandling.AskUserForCredentials(
                server, SEIDWorkingMode.SSOWorkingMode,
                AskCredentialsToUser.Reason.ResolveCloudRegion, mGetCredentials,
                out user, out password);

            if (credentials == null)
                return false;

            bool result = GetRegionFromApi(
                mWebApi, user, password, server, out genesisOrganizationId);

            if (!result)
                return false;

            // For example, an id of 123 gives the server string "123@cloud".
            PlasticServer genesisServer = mBuildPlasticServer.FromString(
                $"{genesisOrganizationId}@cloud");

            PlasticMethodExceptionHandling.SaveRecentCredentialsEnteredByTheUser(
                genesisServer, credentials, user, password);

            // The refreshed credentials from SaveCredentials are not used; success depends only on
            // the id lookup.
            Credentials newCredentials;
            PlasticMethodExceptionHandling.SaveCredentials(
                credentials, user, password, genesisServer,
                mProfileManager, mAuthTokenCache, mGetCredentials,
                out newCredentials);

            return true;
        }

        /// <summary>
        /// Catches every exception, logs its message and stack trace, and reports failure with a
        /// null id.
        /// </summary>
        static bool GetRegionFromApi(
            IWebApi webApi, string user, string password,
            PlasticServer server, out string genesisOrganizationId)
        {
            try
            {
                return webApi.TryGetRegionForUnityOrganization(
                    user, password, server, out genesisOrganizationId);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Error invoking web api to resolve the region of Unity Organization {0}. {1}",
                    server.OriginalUrl, e.Message);
                mLog.Debug(e.StackTrace);
                genesisOrganizationId = null;
                return false;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("GetUnityOrganizationInfo");

        readonly IWebApi mWebApi;
        readonly ProfileManager mProfileManager;
        readonly BuildPlasticServer mBuildPlasticServer;

        readonly GetCredentials.IAuthTokenCache mAuthTokenCache;
        readonly GetCredentials.IGetCredentials mGetCredentials;
    }
}
