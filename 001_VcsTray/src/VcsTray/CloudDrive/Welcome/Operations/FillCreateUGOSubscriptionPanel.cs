/*
 * Gathers everything the subscription creation panel needs through one ThreadWaiter: a JWT token
 * from an auth access token, the Unity organizations sorted by name, the available datacenters,
 * and a proposed organization name not yet in use. The work delegate fills shared locals and
 * updates the progress text, which the third delegate displays. The completion delegate reports
 * either an error or all the gathered values through one Success call.
 */
using System.Collections.Generic;

using Codice.Client.Common.Threading;
using Codice.Client.Common.WebApi;
using Codice.Client.Common.WebApi.Requests;
using Codice.Client.Common.WebApi.Responses;
using Codice.CM.Common.WebApi;

using PlasticGui;

namespace VcsTray.CloudDrive.Welcome.Operations
{
    internal static class FillCreateUGOSubscriptionPanel
    {
        internal interface INotify
        {
            void Success(
                string unityJWTToken,
                List<UnityOrganizationsResponse.Organization> unityOrganizations,
                string proposedOrganizationName,
                List<AvailableRegion> datacenters,
                int defaultDatacenter);

            void Error(string message);
        }

        /// <summary>
        /// accessToken is used for basic credentials against the Plastic web API, while
        /// authAccessToken is exchanged for the Unity JWT token.
        /// </summary>
        internal static void Run(
            string user,
            string accessToken,
            string authAccessToken,
            IPlasticWebRestApi plasticWebRestApi,
            IUnityServicesRestApi unityServicesRestApi,
            IProgressControls progressControls,
            INotify notify)
        {
            string progressText = "Getting Unity organizations ...";

            progressControls.ShowProgress(progressText);

            UnityJWTTokenResponse unityJWTTokenResponse = null;
            UnityOrganizationsResponse unityOrganizationsResponse = null;
            AvailableRegionsResponse datacentersResponse = null;
            string proposedOrganizationName = null;

            IThreadWaiter waiter = ThreadWaiter.GetWaiter();
            waiter.Execute(
                () =>
                {
                    UnityJWTTokenRequest request = new UnityJWTTokenRequest();
                    request.Token = authAccessToken;
                    unityJWTTokenResponse = unityServicesRestApi.CreateUnityJWTToken(request);

                    unityOrganizationsResponse =
                        unityServicesRestApi.GetUnityOrganizations(unityJWTTokenResponse.Token);

                    // Sorting happens before the proposed name is chosen, so the proposal comes
                    // from the first organization in comparer order.
                    unityOrganizationsResponse.Organizations.Sort(new UnityOrganizationByNameComparer());

                    progressText = PlasticLocalization.GetString(PlasticLocalization.Name.GettingDatacenters);

                    datacentersResponse = GetAvailableDatacenters(
                        user,
                        accessToken,
                        plasticWebRestApi);

                    // With no organizations, the proposal falls back to "new_organization".
                    proposedOrganizationName = unityOrganizationsResponse.Organizations.Count > 0 ?
                        unityOrganizationsResponse.Organizations[0].Name : "new_organization";

                    proposedOrganizationName = GetNonExistingOrganizationName(
                        proposedOrganizationName,
                        user,
                        accessToken,
                        plasticWebRestApi);
                },
                () =>
                {
                    progressControls.HideProgress();

                    if (waiter.Exception != null)
                    {
                        notify.Error(ExceptionsHandler.GetCorrectExceptionMessage(
                            waiter.Exception));
                        return;
                    }

                    // The datacenters response can carry an Error without throwing, so it is
                    // checked separately after the exception case.
                    if (datacentersResponse.Error != null)
                    {
                        notify.Error(datacentersResponse.Error.Message);
                        return;
                    }

                    notify.Success(
                        unityJWTTokenResponse.Token,
                        unityOrganizationsResponse.Organizations,
                        proposedOrganizationName,
                        datacentersResponse.RegionDetails,
                        datacentersResponse.DefaultRegionIndex);
                },
                () =>
                {
                    progressControls.ShowProgress(progressText);
                });
        }

        /// <summary>
        /// Sets credentials only for the GetDatacenters call and clears them in finally, even on
        /// failure.
        /// </summary>
        static AvailableRegionsResponse GetAvailableDatacenters(
            string user,
            string accessToken,
            IPlasticWebRestApi plasticWebRestApi)
        {
            try
            {
                plasticWebRestApi.SetToken(
                    BuildWebApiBasicCredentials.FromUserPassword(user, accessToken));

                return plasticWebRestApi.GetDatacenters();
            }
            finally
            {
                plasticWebRestApi.SetToken(null);
            }
        }

        /// <summary>
        /// Tries the proposed name, then appends _2, _3 and so on, calling IsValidOrganization
        /// until a name is accepted or the retry counter reaches 5.
        /// </summary>
        static string GetNonExistingOrganizationName(
            string proposedOrganizationName,
            string user,
            string accessToken,
            IPlasticWebRestApi plasticWebRestApi)
        {
            try
            {
                plasticWebRestApi.SetToken(
                    BuildWebApiBasicCredentials.FromUserPassword(user, accessToken));

                string candidateOrganizationName = proposedOrganizationName;

                int i = 2;
                int e = 0;
                // IsValidOrganization runs before e < 5 is tested, so up to six names are checked.
                // For "acme": acme, acme_2 … acme_6. After the sixth check the loop ends and
                // returns acme_6 whatever that check returned.
                while (!plasticWebRestApi.IsValidOrganization(
                    candidateOrganizationName).IsValidOrganizationName && e < 5)
                {
                    candidateOrganizationName = proposedOrganizationName + "_" + i;
                    i++;
                    e++;
                }

                return candidateOrganizationName;
            }
            finally
            {
                plasticWebRestApi.SetToken(null);
            }
        }
    }
}
