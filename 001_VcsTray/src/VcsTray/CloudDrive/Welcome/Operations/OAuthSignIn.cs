/*
 * Signs a user in through a browser-based OAuth flow, then works out which cloud server or next
 * step to offer. A new session id is placed in the authorization URL opened in the browser. The
 * token endpoint is polled for that session on a modal waiter until it stops answering
 * "InvalidSessionId" or Cancel is called. Then, on a second waiter, the user's organizations are
 * fetched, and a profile and token are saved for each cloud server. The first server with
 * workspace shares becomes the default. Every outcome is reported through INotify: success, cancel
 * or error, subscription needed, organization choice needed, or workspace creation needed.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.Client.Common;
using Codice.Client.Common.Threading;
using Codice.Client.Common.WebApi;
using Codice.Client.Common.WebApi.Responses;
using Codice.CM.Common.WebApi;

namespace VcsTray.CloudDrive.Welcome.Operations;

public class OAuthSignIn
{
    public void ForWorkspaces(
        IPlasticWebRestApi restApi,
        PlasticGui.IProgressControls progressControls,
        INotify notify,
        CmConnection cmConnection,
        IOpenBrowser browser)
    {
        // The new GUID ties the browser login to the polling below, because both use the same
        // session id.
        string sessionId = Guid.NewGuid().ToString();

        var plasticWebApiUris = PlasticWebApiUris.BuildDefault();
        // An empty server string is passed here and to the token polling below.
        Uri loginUrl = plasticWebApiUris.GetFullUriForCloudServer(
            string.Empty,
            "api/oauth/{0}/authorize/session/{1}",
            new string[] { "unityid", sessionId });

        browser.TryOpen(loginUrl.AbsoluteUri);

        WaitForLoginValidation(
            restApi, sessionId, progressControls, notify,
            string.Empty, new SaveConfiguration(), cmConnection);
    }

    /// <summary>
    /// Sets the stop flag under mSyncLock. The polling loop reads the flag under the same lock and
    /// ends at its next check, which is at most CHECK_INTERVAL_MS away.
    /// </summary>
    public void Cancel()
    {
        lock (mSyncLock)
        {
            mbStop = true;
        }
    }

    void WaitForLoginValidation(
        IPlasticWebRestApi restApi,
        string sessionId,
        PlasticGui.IProgressControls progressControls,
        INotify notify,
        string cloudServer,
        ISaveConfiguration saveConfiguration,
        CmConnection cmConnection)
    {
        progressControls.ShowProgress(
            PlasticGui.PlasticLocalization.GetString(
                PlasticGui.PlasticLocalization.Name.LoginUnityAuthenticating));

        OAuthTokenResponse response = null;

        IThreadWaiter waiter = ThreadWaiter.GetModalWaiter();
        waiter.Execute(
            /*threadOperationDelegate*/ delegate
            {
                // Polls until the response has no error or has an error code other than
                // "InvalidSessionId". Only that code keeps the loop waiting for the browser login
                // to finish.
                while (true)
                {
                    response = restApi.GetOAuthToken(cloudServer, sessionId);
                    if (response.Error == null ||
                        response.Error.ErrorCode != "InvalidSessionId")
                        return;

                    lock (mSyncLock)
                    {
                        if (mbStop)
                            return;

                        // Monitor.Wait releases mSyncLock while it waits, which lets Cancel take
                        // the lock meanwhile. After the wait the flag is checked only if Wait
                        // returned true; otherwise the loop polls again.
                        if (Monitor.Wait(mSyncLock, CHECK_INTERVAL_MS))
                            if (mbStop)
                                return;
                    }
                }
            },
            /*afterOperationDelegate*/ delegate
            {
                progressControls.HideProgress();

                // Cancellation is checked before the exception and the response error, so a
                // cancelled login is reported as a cancel even though the last polled response may
                // still carry the session error.
                lock (mSyncLock)
                {
                    if (mbStop)
                    {
                        notify.Cancel(string.Empty);
                        return;
                    }
                }

                // The exception check comes before any use of response, which may still be null if
                // the first poll threw.
                if (waiter.Exception != null)
                {
                    ExceptionsHandler.DisplayException(waiter.Exception);
                    return;
                }

                if (response.Error != null)
                {
                    notify.Cancel(response.Error.Message);
                    return;
                }

                // Runs only after a token response without an error.
                GetCloudDriveWorkspaces(
                    response,
                    restApi,
                    progressControls,
                    notify,
                    saveConfiguration,
                    cmConnection);
            });
    }

    /// <summary>
    /// Loads the signed-in user's cloud servers and organizations on a background waiter, saves
    /// credentials for every cloud server and looks for a default server. It then picks one INotify
    /// outcome. The worker delegate fills defaultServer, resolvedOrganizations and progressText,
    /// and the after-operation delegate reads them to decide what to report.
    /// </summary>
    static void GetCloudDriveWorkspaces(
        OAuthTokenResponse oAuthTokenResponse,
        IPlasticWebRestApi restApi,
        PlasticGui.IProgressControls progressControls,
        INotify notify,
        ISaveConfiguration saveConfiguration,
        CmConnection cmConnection)
    {
        string progressText = PlasticGui.PlasticLocalization.GetString(
            PlasticGui.PlasticLocalization.Name.LoginGettingAccountInformation);
        progressControls.ShowProgress(progressText);

        OrganizationsResponse organizationsResponse = null;
        string defaultServer = null;
        List<string> resolvedOrganizations = null;

        IThreadWaiter waiter = ThreadWaiter.GetWaiter();

        waiter.Execute(
            /*threadOperationDelegate*/ delegate
            {
                organizationsResponse = GetUserOrganizations(
                    oAuthTokenResponse.User,
                    oAuthTokenResponse.AccessToken,
                    restApi);

                // On an error response or an empty organization list nothing is saved; the
                // after-operation delegate turns these cases into Cancel or
                // CreateUGOSubscriptionNeeded.
                if (organizationsResponse.Error != null)
                    return;

                if (organizationsResponse.Organizations.Count == 0)
                    return;

                PlasticGui.UpdateCloudOrganizationSlugs.For(
                    PlasticGui.Plastic.API,
                    organizationsResponse);

                // Profiles and tokens are written for every returned cloud server before the
                // default is chosen, so any of them can be used later.
                SaveAuthenticationInfoForCloudServers(
                    oAuthTokenResponse.User,
                    oAuthTokenResponse.AccessToken,
                    organizationsResponse.CloudServers,
                    saveConfiguration);

                // Only changes the text; the UI delegate shows it the next time the waiter calls
                // that delegate.
                progressText =  PlasticGui.PlasticLocalization.GetString(
                    PlasticGui.PlasticLocalization.Name.LoginSearchingFirstCloudWorkspace);

                // When a server with workspace shares is found, it is saved to the client config
                // and reported as Success; the organization list is not built in that case.
                if (TryGetFirstCloudServerWithCloudWorkspace(
                        organizationsResponse.CloudServers,
                        cmConnection,
                        out defaultServer))
                {
                    saveConfiguration.WriteToClientConf(
                        defaultServer,
                        oAuthTokenResponse.User);

                    return;
                }

                if (defaultServer != null)
                    return;

                progressText = PlasticGui.PlasticLocalization.GetString(
                    PlasticGui.PlasticLocalization.Name.LoginPreparingCreateWorkspace);

                resolvedOrganizations = PlasticGui.CloudDrive.Workspaces.
                    FillOrganizationsAndProjects.GetOrganizations(
                        PlasticGui.Plastic.API, organizationsResponse);
            },
            /*afterOperationDelegate*/ delegate
            {
                progressControls.HideProgress();

                // The exception is checked first, because organizationsResponse is still null when
                // GetUserOrganizations threw.
                if (waiter.Exception != null)
                {
                    notify.Cancel(waiter.Exception.Message);
                    return;
                }

                if (defaultServer != null)
                {
                    notify.Success(defaultServer);
                    return;
                }

                if (organizationsResponse.Error != null)
                {
                    notify.Cancel(organizationsResponse.Error.Message);
                    return;
                }

                // An empty organization list leads to subscription creation and passes on all
                // three tokens from the OAuth response.
                if (organizationsResponse.Organizations.Count == 0)
                {
                    notify.CreateUGOSubscriptionNeeded(
                        oAuthTokenResponse.User,
                        oAuthTokenResponse.AccessToken,
                        oAuthTokenResponse.AuthAccessToken);
                    return;
                }

                // More than one organization lets the user choose. Exactly one organization goes
                // straight to workspace creation with the first resolved entry.
                if (organizationsResponse.Organizations.Count > 1)
                {
                    notify.SelectOrganizationNeeded(
                        oAuthTokenResponse.User,
                        resolvedOrganizations);
                    return;
                }

                notify.CreateWorkspaceNeeded(
                    oAuthTokenResponse.User,
                    resolvedOrganizations[0]);
            },
            /*uiOperationDelegate*/ delegate
            {
                progressControls.ShowProgress(progressText);
            });
    }

    /// <summary>
    /// The user name and the OAuth access token are sent as basic credentials, with the token in
    /// the password position.
    /// </summary>
    static OrganizationsResponse GetUserOrganizations(
        string user,
        string accesToken,
        IPlasticWebRestApi restApi)
    {
        var credentials = BuildWebApiBasicCredentials.FromUserPassword(user, accesToken);
        return restApi.GetCloudServers(credentials);
    }

    /// <summary>
    /// Checks servers in list order and stops at the first one whose workspace share list for the
    /// calling user is not empty. For servers [s1, s2] where only s2 has shares, it returns true
    /// with s2. When none has shares, it returns false and defaultServer stays null.
    /// </summary>
    static bool TryGetFirstCloudServerWithCloudWorkspace(
        List<string> cloudServers,
        CmConnection cmConnection,
        out string defaultServer)
    {
        defaultServer = null;

        foreach (var cloudServer in cloudServers)
        {
            var wkShares = cmConnection.GetCloudWorkspaceHandler(
                cloudServer).GetWorkspaceSharesForCallingUser();

            if (wkShares.Count == 0)
                continue;

            defaultServer = cloudServer;
            return true;
        }

        return false;
    }

    static void SaveAuthenticationInfoForCloudServers(
        string user,
        string accessToken,
        IList<string> cloudServers,
        ISaveConfiguration saveConfiguration)
    {
        foreach (var cloudServer in cloudServers)
        {
            saveConfiguration.WriteToProfilesConf(cloudServer, user);
            saveConfiguration.WriteToTokensConf(cloudServer, user, accessToken);
        }
    }

    public class Browser : OAuthSignIn.IOpenBrowser
    {
        void OAuthSignIn.IOpenBrowser.TryOpen(string url)
        {
            Codice.Utils.OpenBrowser.TryOpen(url);
        }
    }

    public interface INotify
    {
        void CreateUGOSubscriptionNeeded(
            string user, string accessToken, string authAccessToken);

        void CreateWorkspaceNeeded(string user, string organization);

        void SelectOrganizationNeeded(string user, List<string> organizations);

        void Success(string cloudServer);

        void Cancel(string errorMessage);
    }

    public interface IOpenBrowser
    {
        void TryOpen(string url);
    }

    /// <summary>
    /// Longest wait between two token polls, and so the longest delay before Cancel takes effect.
    /// </summary>
    const int CHECK_INTERVAL_MS = 1000;

    /// <summary>
    /// Once set, the flag is never cleared here, so the instance stays stopped for later sign-ins.
    /// </summary>
    bool mbStop = false;

    object mSyncLock = new object();
}
