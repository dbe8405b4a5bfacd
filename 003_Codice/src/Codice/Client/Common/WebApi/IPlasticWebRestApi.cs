/*
 * Contract of the client for the web REST service. It covers sign-up, cloud organizations and
 * their servers, datacenters, SSO providers, OAuth tokens, the welcome page and new-version
 * checks. Most calls take a request object or plain strings and return a typed response.
 * GetWebResponse returns the raw response of any URI.
 */
using System.Net;
using Codice.CM.Common;
using Codice.Client.Common.WebApi.Requests;
using Codice.Client.Common.WebApi.Responses;

namespace Codice.Client.Common.WebApi
{
    public interface IPlasticWebRestApi
    {
        void SetToken(string token);
        ErrorResponse SignUp(SignUpRequest signupRequest);
        OrganizationsResponse GetCloudServers(string token);
        EmailResponse SendOrganizationsEmail(SendOrganizationEmailRequest sendEmailRequest);
        AvailableRegionsResponse GetDatacenters();
        SsoProvidersResponse GetSSOProviders(string cloudServer);
        IsValidOrganizationNameResponse IsValidOrganization(string organizationName);
        ErrorResponse CreateOrganization(CreateOrganizationRequest createOrganizationRequest);
        CloudOrganizationHelpActionsResponse GetCloudOrganizationHelpActions(string cloudServer, string applicationName, string clientVersion, string platform);
        WelcomePageResponse GetWelcomePage(string cloudServer);
        OAuthTokenResponse GetOAuthToken(string cloudServer, string sessionId);
        NewVersionResponse GetNewVersion(string currentVersion, Edition edition);
        WebResponse GetWebResponse(string uri);
        string GetDefaultCloudAlias();
    }
}
