/*
 * Contract for Unity services: create a JWT token first, then pass it to list organizations or to
 * create a subscription in one of them.
 */
using Codice.Client.Common.WebApi.Requests;
using Codice.Client.Common.WebApi.Responses;

namespace Codice.Client.Common.WebApi
{
    public interface IUnityServicesRestApi
    {
        UnityJWTTokenResponse CreateUnityJWTToken(UnityJWTTokenRequest unityJWTTokenRequest);
        UnityOrganizationsResponse GetUnityOrganizations(string unityJWTToken);
        void CreateSubscription(
            string unityJWTToken,
            string unityOrganizationGenesisId,
            CreateUnitySubscriptionRequest createUnitySubscriptionRequest);
    }
}
