/*
 * Exchanges an auth access token for a JWT token and fetches the Unity organizations with it,
 * sorted by name, inside a ThreadWaiter. The completion delegate hides progress and reports either
 * the exception message or the token and list through INotify.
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
    internal static class GetUnityOrganizations
    {
        internal interface INotify
        {
            void Success(
                string unityJWTToken,
                List<UnityOrganizationsResponse.Organization> unityOrganizations);

            void Error(string message);
        }

        /// <summary>
        /// The progress text is fixed for the whole run, so unlike the subscription panel loader no
        /// progress delegate is passed to Execute.
        /// </summary>
        internal static void Run(
            IUnityServicesRestApi restApi,
            string authAccessToken,
            IProgressControls progressControls,
            INotify notify)
        {
            progressControls.ShowProgress("Getting Unity organizations ...");

            UnityJWTTokenResponse unityJWTTokenResponse = null;
            UnityOrganizationsResponse unityOrganizationsResponse = null;

            IThreadWaiter waiter = ThreadWaiter.GetWaiter();
            waiter.Execute(
                () =>
                {
                    UnityJWTTokenRequest request = new UnityJWTTokenRequest();
                    request.Token = authAccessToken;
                    unityJWTTokenResponse = restApi.CreateUnityJWTToken(request);

                    unityOrganizationsResponse =
                        restApi.GetUnityOrganizations(unityJWTTokenResponse.Token);

                    // The list is sorted in place on the response object, and that same sorted
                    // list is handed to Success.
                    unityOrganizationsResponse.Organizations.Sort(new UnityOrganizationByNameComparer());
                },
                () =>
                {
                    progressControls.HideProgress();

                    // Any failure in either REST call, including a null response, ends here as a
                    // single Error notification.
                    if (waiter.Exception != null)
                    {
                        notify.Error(ExceptionsHandler.GetCorrectExceptionMessage(
                            waiter.Exception));
                        return;
                    }

                    notify.Success(
                        unityJWTTokenResponse.Token,
                        unityOrganizationsResponse.Organizations);
                });
        }
    }
}
