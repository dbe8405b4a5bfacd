/*
 * Turns a server's sign-in setup into AuthProvider entries the user can choose from.
 * GetAuthProviders.Build picks one IGetAuthProviders strategy by working mode. The cloud strategy
 * asks the web API for the organization's SSO providers. The OIDC and SAML strategies ask the
 * on-premise server, through IGetOnPremSignInInfo, for a single sign-in URL. The same state Guid
 * goes into every sign-in request, so GetCredentialsFromState can later look up the result by that
 * Guid.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.Client.Common.WebApi;
using Codice.Client.Common.WebApi.Responses;
using Codice.CM.Common;

namespace Codice.Client.Common.Authentication
{
    /// <summary>
    /// Immutable description of one sign-in option: the server or organization it belongs to, its
    /// kind, a display name and the URL to open in a browser. SignInUrl is null for cloud Email
    /// providers.
    /// </summary>
    public class AuthProvider
    {
        /// <summary>
        /// Cloud providers map onto Email, UnityId, Google and SSO. On-premise OIDC uses OpenID and
        /// SAML uses SSO. Nothing in this file produces BasicOnPremise.
        /// </summary>
        public enum ProviderType { Email, UnityId, Google, SSO, OpenID, BasicOnPremise }

        public readonly string Server;
        public readonly ProviderType Type;
        public readonly string ProviderName;
        public readonly Uri SignInUrl;

        public AuthProvider(string server, ProviderType type, string providerName, Uri signInUrl)
        {
            Server = server;
            Type = type;
            ProviderName = providerName;
            SignInUrl = signInUrl;
        }
    }

    public static class GetAuthProviders
    {
        /// <summary>
        /// Returns null for any working mode other than SSO, OIDC and SAML, so callers must check
        /// the result before calling Get. restApi is used only by the cloud strategy, and
        /// getOnPremSignInInfo only by the on-premise ones.
        /// </summary>
        public static IGetAuthProviders Build(
            string server,
            Guid state,
            SEIDWorkingMode workingMode,
            IPlasticWebRestApi restApi,
            IGetOnPremSignInInfo getOnPremSignInInfo)
        {
            switch (workingMode)
            {
                case SEIDWorkingMode.SSOWorkingMode:
                    return new GetCloudAuthProviders(server, state, restApi);
                case SEIDWorkingMode.OIDCWorkingMode:
                    return new GetOnPremOidcAuthProviders(server, state, getOnPremSignInInfo);
                case SEIDWorkingMode.SAMLWorkingMode:
                    return new GetOnPremSamlAuthProviders(server, state, getOnPremSignInInfo);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds the Unity ID option directly, without querying the server. The organization is
        /// used as Server, and the fixed action "unityid" serves both as display name and in the
        /// sign-in URL.
        /// </summary>
        public static AuthProvider GetUnityIdAuthProvider(string organization, Guid state)
        {
            return new AuthProvider(
                organization,
                AuthProvider.ProviderType.UnityId,
                "unityid",
                GetCloudAuthProviders.BuildSignInUrl(organization, state, "unityid"));
        }

        class GetCloudAuthProviders : IGetAuthProviders
        {
            /// <summary>
            /// Relative path template: {0} is the provider's URL action and {1} the state Guid. For
            /// example, action "unityid" gives api/oauth/unityid/authorize/session/ followed by the
            /// Guid.
            /// </summary>
            const string WEBAPI_AUTHORIZE_SSO_URI = "api/oauth/{0}/authorize/session/{1}";

            readonly string mServer;
            readonly Guid mState;
            readonly IPlasticWebRestApi mRestApi;

            internal GetCloudAuthProviders(
                string server,
                Guid state,
                IPlasticWebRestApi restApi)
            {
                mServer = server;
                mState = state;
                mRestApi = restApi;
            }

            /// <summary>
            /// Throws with the server's error message when the response carries one, and with a
            /// localized message when the organization has no providers, so an empty list is never
            /// returned. Each provider becomes one AuthProvider, in response order.
            /// </summary>
            List<AuthProvider> IGetAuthProviders.Get()
            {
                SsoProvidersResponse providersResponse =
                    mRestApi.GetSSOProviders(mServer);

                if (providersResponse.Error != null)
                    throw new Exception(providersResponse.Error.Message);

                if (providersResponse.SSOProviders.Count == 0)
                {
                    throw new Exception(
                        ClientCommonLocalization.GetString(
                            ClientCommonLocalization.Name.NoProvidersForOrganization));
                }

                return providersResponse.SSOProviders.Select(
                    provider => BuildProviderInfo(
                        mServer, mState, provider))
                    .ToList();
            }

            /// <summary>
            /// Email providers get a null SignInUrl because no browser URL is built for them. Every
            /// other provider gets a URL built from its UrlAction.
            /// </summary>
            static AuthProvider BuildProviderInfo(
                string cloudServer,
                Guid state,
                SsoProvider provider)
            {
                return new AuthProvider(
                    cloudServer,
                    GetAuthType(provider.Type),
                    provider.DisplayName,
                    provider.Type == SsoProvider.KnownType.Email ? null :
                        BuildSignInUrl(cloudServer, state, provider.UrlAction));
            }

            internal static Uri BuildSignInUrl(
                string cloudServer, Guid state, string urlAction)
            {
                // Hands the template and its two values, action first and state second, to
                // PlasticWebApiUris, which builds the full URI for the given cloud server.
                return PlasticWebApiUris.BuildDefault()
                    .GetFullUriForCloudServer(cloudServer, WEBAPI_AUTHORIZE_SSO_URI,
                        new string[] { urlAction, state.ToString() });
            }

            /// <summary>
            /// Only the four cloud kinds are mapped. Any other kind throws NotSupportedException,
            /// which aborts the whole Get call rather than skipping that one provider.
            /// </summary>
            static AuthProvider.ProviderType GetAuthType(SsoProvider.KnownType type)
            {
                switch (type)
                {
                    case SsoProvider.KnownType.Email: return AuthProvider.ProviderType.Email;
                    case SsoProvider.KnownType.Google: return AuthProvider.ProviderType.Google;
                    case SsoProvider.KnownType.UnityId: return AuthProvider.ProviderType.UnityId;
                    case SsoProvider.KnownType.SSO: return AuthProvider.ProviderType.SSO;
                    default: throw new NotSupportedException("Not supported provider type " + type.ToString());
                }
            }
        }

        class GetOnPremOidcAuthProviders : IGetAuthProviders
        {
            readonly string mServer;
            readonly Guid mState;
            readonly IGetOnPremSignInInfo mGetOnPremSignInInfo;

            internal GetOnPremOidcAuthProviders(
                string server,
                Guid state,
                IGetOnPremSignInInfo getOnPremSignInInfo)
            {
                mServer = server;
                mState = state;
                mGetOnPremSignInInfo = getOnPremSignInInfo;
            }

            /// <summary>
            /// Yields one OpenID provider whose name and URL come from the server. new Uri throws
            /// if the returned SignInUrl is null or is not an absolute URI.
            /// </summary>
            List<AuthProvider> IGetAuthProviders.Get()
            {
                OidcSignInInfo oidcSignInInfo =
                    mGetOnPremSignInInfo.GetForOidc(mServer, mState);

                return new List<AuthProvider>{ new AuthProvider(
                    mServer,
                    AuthProvider.ProviderType.OpenID,
                    oidcSignInInfo.ProviderName,
                    new Uri(oidcSignInInfo.SignInUrl))
                };
            }
        }

        class GetOnPremSamlAuthProviders : IGetAuthProviders
        {
            readonly string mServer;
            readonly Guid mState;
            readonly IGetOnPremSignInInfo mGetOnPremSignInInfo;

            internal GetOnPremSamlAuthProviders(
                string server,
                Guid state,
                IGetOnPremSignInInfo getOnPremSignInInfo)
            {
                mServer = server;
                mState = state;
                mGetOnPremSignInInfo = getOnPremSignInInfo;
            }

            /// <summary>
            /// Same single-entry shape as the OIDC case, but typed SSO, with the fixed name "saml"
            /// and the server's SignOnUrl.
            /// </summary>
            List<AuthProvider> IGetAuthProviders.Get()
            {
                SamlSignOnInfo samlSignOnInfo =
                    mGetOnPremSignInInfo.GetForSaml(mServer, mState);

                return new List<AuthProvider>{ new AuthProvider(
                    mServer,
                    AuthProvider.ProviderType.SSO,
                    "saml",
                    new Uri(samlSignOnInfo.SignOnUrl))
                };
            }
        }

        /// <summary>
        /// Default IGetOnPremSignInInfo: forwards both requests, with server and state, to the
        /// connection returned by CmConnection.Get().
        /// </summary>
        public class GetOnPremSignInInfo : IGetOnPremSignInInfo
        {
            public OidcSignInInfo GetForOidc(string server, Guid state)
            {
                return CmConnection.Get().
                    GetOidcSignInUrlFromServer(server, state);
            }

            public SamlSignOnInfo GetForSaml(string server, Guid state)
            {
                return CmConnection.Get().
                    GetSamlSignOnInfoFromServer(server, state);
            }
        }
    }
}
