using Codice.Client.Common.Threading;
using Codice.Client.Common.WebApi;
using Codice.Client.Common.WebApi.Responses;
using Codice.CM.Common.WebApi;

using PlasticGui;

namespace VcsTray.CloudDrive.Welcome.Operations
{
    /// <summary>
    /// Asks the web API whether an organization name is free, with the user's token set only
    /// for that call. The answer names the organization it is about, so a caller can drop answers
    /// for text that has changed since.
    /// </summary>
    internal static class IsValidOrganization
    {
        internal interface INotify
        {
            void OrganizationAvailable(string organizationName);
            void OrganizationUnavailable(string organizationName);
            void ValidationFailed(string validationResult);
            void Error(string organizationName, string message);
        }

        internal static void Run(
            string organizationName,
            string user,
            string accessToken,
            IPlasticWebRestApi restApi,
            INotify notify)
        {
            // A null or empty name is rejected locally without any web call. ValidationFailed
            // carries no organization name, so the caller cannot match it to a particular text.
            if (string.IsNullOrEmpty(organizationName))
            {
                notify.ValidationFailed(PlasticLocalization.GetString(
                    PlasticLocalization.Name.OrganizationValidationFails));
                return;
            }

            IsValidOrganizationNameResponse response = null;

            IThreadWaiter waiter = ThreadWaiter.GetWaiter();
            waiter.Execute(
                () =>
                {
                    try
                    {
                        // The token is set only around this one request. The finally block clears
                        // it even when the request throws, so later calls on the same restApi
                        // instance do not carry these credentials.
                        restApi.SetToken(
                            BuildWebApiBasicCredentials.FromUserPassword(user, accessToken));

                        response = restApi.IsValidOrganization(organizationName);
                    }
                    finally
                    {
                        restApi.SetToken(null);
                    }
                },
                () =>
                {
                    // If the request threw, response is still null, so the exception is checked
                    // first.
                    if (waiter.Exception != null)
                    {
                        notify.Error(organizationName,
                            ExceptionsHandler.GetCorrectExceptionMessage(waiter.Exception));
                        return;
                    }

                    if (response.Error != null)
                    {
                        // This one server error code means the name is taken. It is reported as
                        // unavailable, not as an error; every other error code goes to Error with
                        // the server's message.
                        if (response.Error.ErrorCode == ORGANIZATION_ALREADY_EXISTS)
                        {
                            notify.OrganizationUnavailable(organizationName);
                            return;
                        }

                        notify.Error(organizationName, response.Error.Message);
                        return;
                    }

                    // A response with no error can still reject the name, and that case is also
                    // reported as unavailable.
                    if (!response.IsValidOrganizationName)
                    {
                        notify.OrganizationUnavailable(organizationName);
                        return;
                    }

                    notify.OrganizationAvailable(organizationName);
                });
        }

        const string ORGANIZATION_ALREADY_EXISTS = "OrganizationAlreadyExists";
    }
}
