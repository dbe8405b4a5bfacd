/*
 * Checks that a Unity organization, a BELBENEX organization name and a datacenter were all given,
 * then uses a ThreadWaiter to confirm the name with the web API, create the subscription and save
 * the SSO profile and token for the new cloud server. Validation failures are reported at once
 * through INotify.ValidationFailed, and no waiter is started. The work delegate and the completion
 * delegate share the name-check response, and the completion delegate turns the outcome into
 * exactly one call: Error, OrganizationUnavailable or Success.
 */
using Codice.Client.Common.EventTracking;
using Codice.Client.Common.Threading;
using Codice.Client.Common.WebApi;
using Codice.Client.Common.WebApi.Requests;
using Codice.Client.Common.WebApi.Responses;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.WebApi;

using PlasticGui;
using PlasticGui.Configuration.TeamEdition;

namespace VcsTray.CloudDrive.Welcome.Operations
{
    /// <summary>
    /// Validates the inputs, then creates a Unity subscription together with a new BELBENEX
    /// organization. On success it stores the profile and token for the new cloud server.
    /// </summary>
    internal static class CreateUGOSubscription
    {
        /// <summary>
        /// Immutable input for Run; the constructor stores each argument unchanged, with no checks.
        /// </summary>
        internal class Data
        {
            internal readonly string User;
            internal readonly string PlasticToken;
            internal readonly string UnityJWTToken;
            internal readonly string UnityOrganizationGenesisId;
            internal readonly string BELBENEXOrganizationName;
            internal readonly string BELBENEXDatacenter;

            internal Data(
                string user,
                string plasticToken,
                string unityJWTToken,
                string unityOrganizationGenesisId,
                string belbenexOrganizationName,
                string belbenexDatacenter)
            {
                User = user;
                PlasticToken = plasticToken;
                UnityJWTToken = unityJWTToken;
                UnityOrganizationGenesisId = unityOrganizationGenesisId;
                BELBENEXOrganizationName = belbenexOrganizationName;
                BELBENEXDatacenter = belbenexDatacenter;
            }
        }

        /// <summary>
        /// Holds one message per invalid field; a field stays null when its input passed, so the
        /// panel can mark only the fields that failed.
        /// </summary>
        internal class ValidationResult
        {
            internal string UnityOrganizationError;
            internal string OrganizationError;
            internal string DatacenterError;
        }

        /// <summary>
        /// Callbacks through which Run reports its outcome; Run makes exactly one of these calls
        /// per invocation.
        /// </summary>
        internal interface INotify
        {
            void Success(
                string organization);

            void ValidationFailed(
                ValidationResult validationResult);

            void OrganizationUnavailable();

            void Error(string message);
        }

        /// <summary>
        /// Validates first, then shows progress and runs the remote calls in the waiter's first
        /// delegate; the second delegate hides progress and reports the result.
        /// </summary>
        internal static void Run(
            IPlasticWebRestApi plasticWebRestApi,
            IUnityServicesRestApi unityServicesRestApi,
            Data data,
            IProgressControls progressControls,
            INotify notify)
        {
            ValidationResult validationResult;

            // ValidateData checks every field before returning, so the user sees all missing
            // inputs at once rather than only the first.
            if (!ValidateData.IsValid(
                data.UnityOrganizationGenesisId,
                data.BELBENEXOrganizationName,
                data.BELBENEXDatacenter,
                out validationResult))
            {
                notify.ValidationFailed(validationResult);
                return;
            }

            // The server name is built from the requested organization name before anything exists
            // remotely; the later profile, token and credential calls all use this same value.
            string cloudServer = CloudServer.BuildFullyQualifiedName(
                data.BELBENEXOrganizationName,
                plasticWebRestApi.GetDefaultCloudAlias());

            TrackFeatureUseEvent.For(
                GetCloudOrganization.FromUserAndOrganization(data.User, data.BELBENEXOrganizationName),
                "create ugo subscription");

            progressControls.ShowProgress(
                PlasticLocalization.GetString(PlasticLocalization.Name.CreatingOrganizationProgress,
                cloudServer));

            // Set inside the work delegate and read in the completion delegate; it stays null if
            // IsValidOrganizationName throws.
            IsValidOrganizationNameResponse isValidOrganizationResponse = null;

            IThreadWaiter waiter = ThreadWaiter.GetWaiter();
            waiter.Execute(
                () =>
                {
                    isValidOrganizationResponse = IsValidOrganizationName(
                        data.BELBENEXOrganizationName,
                        data.User,
                        data.PlasticToken,
                        plasticWebRestApi);

                    // When the name check reports an error, nothing is created or saved; the
                    // completion delegate turns that error into a notification. Only the Error
                    // field is checked here.
                    if (isValidOrganizationResponse.Error != null)
                        return;

                    unityServicesRestApi.CreateSubscription(
                        data.UnityJWTToken,
                        data.UnityOrganizationGenesisId,
                        new CreateUnitySubscriptionRequest()
                        {
                            IsUGOSubscription = true,
                            BELBENEXOrganizationName = data.BELBENEXOrganizationName,
                            BELBENEXDatacenter = data.BELBENEXDatacenter
                        });

                    // The profile, the token and the credential removal run only after
                    // CreateSubscription has returned without throwing, so a failed subscription
                    // leaves no stored profile for the new server.
                    ProfilesConfig.SaveProfile(
                        cloudServer,
                        SEIDWorkingMode.SSOWorkingMode,
                        data.User,
                        data.PlasticToken);

                    Plastic.API.SaveToken(
                        cloudServer,
                        data.User,
                        data.PlasticToken,
                        data.User);

                    CmConnection.Get().RemoveCredentials(cloudServer);
                },
                () =>
                {
                    progressControls.HideProgress();

                    // This check must come first: if the name check threw,
                    // isValidOrganizationResponse is still null and reading its Error would throw.
                    if (waiter.Exception != null)
                    {
                        notify.Error(ExceptionsHandler.GetCorrectExceptionMessage(
                            waiter.Exception));
                        return;
                    }

                    if (isValidOrganizationResponse.Error != null)
                    {
                        // The "OrganizationAlreadyExists" error code gets its own callback so the
                        // panel can ask for another name; any other error code is shown as a plain
                        // message.
                        if (isValidOrganizationResponse.Error.ErrorCode ==
                            "OrganizationAlreadyExists")
                        {
                            notify.OrganizationUnavailable();
                            return;
                        }
                        notify.Error(isValidOrganizationResponse.Error.Message);
                        return;
                    }
                    notify.Success(data.BELBENEXOrganizationName);
                });
        }

        /// <summary>
        /// Sets basic credentials built from the user and Plastic token only for the duration of
        /// one IsValidOrganization call.
        /// </summary>
        static IsValidOrganizationNameResponse IsValidOrganizationName(
            string organizationName,
            string user,
            string accessToken,
            IPlasticWebRestApi plasticWebRestApi)
        {
            try
            {
                plasticWebRestApi.SetToken(
                    BuildWebApiBasicCredentials.FromUserPassword(user, accessToken));

                return plasticWebRestApi.IsValidOrganization(organizationName);
            }
            finally
            {
                // Runs even when the request throws, so the shared web API client is not left
                // holding this user's credentials for later calls.
                plasticWebRestApi.SetToken(null);
            }
        }

        static class ValidateData
        {
            internal static bool IsValid(
                string unityOrganizationGenesisId,
                string organizationName,
                string datacenter,
                out ValidationResult errors)
            {
                // A fresh result is always returned, even when every field is valid, so callers
                // never receive a null out value.
                errors = new ValidationResult();

                bool bIsValid = true;

                // For example, with an empty organization name and a null datacenter,
                // OrganizationError and DatacenterError are both set, UnityOrganizationError stays
                // null and the method returns false.
                if (string.IsNullOrEmpty(unityOrganizationGenesisId))
                {
                    errors.UnityOrganizationError = "Please select Unity organization";
                    bIsValid = false;
                }

                if (string.IsNullOrEmpty(organizationName))
                {
                    errors.OrganizationError = PlasticLocalization.GetString(
                        PlasticLocalization.Name.OrganizationValidationFails);
                    bIsValid = false;
                }

                if (string.IsNullOrEmpty(datacenter))
                {
                    errors.DatacenterError = PlasticLocalization.GetString(
                        PlasticLocalization.Name.DatacenterValidationFails);
                    bIsValid = false;
                }

                return bIsValid;
            }
        }
    }
}
