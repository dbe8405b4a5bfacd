/*
 * Chooses how to turn a sign-in state Guid into Credentials once the browser step is done. In
 * cloud SSO mode it asks the web API for an OAuth token bound to that state, which may take
 * several calls before one exists. In OIDC and SAML mode it answers at once. Any other mode gets
 * null from Build.
 */
using System;
using Codice.Client.Common.WebApi;
using Codice.Client.Common.WebApi.Responses;
using Codice.CM.Common;

namespace Codice.Client.Common.Authentication
{
    public static class GetCredentialsFromState
    {
        public static IGetCredentialsFromState Build(
            string server,
            Guid state,
            SEIDWorkingMode workingMode,
            IPlasticWebRestApi restApi)
        {
            switch (workingMode)
            {
                case SEIDWorkingMode.SSOWorkingMode:
                    return new GetCloudCredentialsFromState(server, state, restApi);
                case SEIDWorkingMode.OIDCWorkingMode:
                case SEIDWorkingMode.SAMLWorkingMode:
                    return new GetOnPremCredentialsFromState(server, state, workingMode);
                default:
                    return null;
            }
        }

        class GetCloudCredentialsFromState : IGetCredentialsFromState
        {
            readonly string mServer;
            readonly Guid mState;
            readonly IPlasticWebRestApi mRestApi;

            internal GetCloudCredentialsFromState(
                string server,
                Guid state,
                IPlasticWebRestApi restApi)
            {
                mServer = server;
                mState = state;
                mRestApi = restApi;
            }

            /// <summary>
            /// Returns false, leaving credentials null, while the response is missing, carries an
            /// error or has no access token, so the caller can poll again. On success the user and
            /// token become an SSO-mode SEID.
            /// </summary>
            bool IGetCredentialsFromState.TryGetFromState(out Credentials credentials)
            {
                credentials = null;

                OAuthTokenResponse response = mRestApi.GetOAuthToken(
                    mServer, mState.ToString());

                if (response == null || response.Error != null ||
                    string.IsNullOrEmpty(response.AccessToken))
                    return false;

                credentials = new Credentials(
                    new SEID(response.User, false, response.AccessToken),
                    SEIDWorkingMode.SSOWorkingMode);
                return true;
            }
        }

        class GetOnPremCredentialsFromState : IGetCredentialsFromState
        {
            readonly string mServer;
            readonly Guid mState;
            readonly SEIDWorkingMode mSeidWorkingMode;

            internal GetOnPremCredentialsFromState(
                string server,
                Guid state,
                SEIDWorkingMode seidWorkingMode)
            {
                mServer = server;
                mState = state;
                mSeidWorkingMode = seidWorkingMode;
            }

            /// <summary>
            /// Never fails and never contacts the server, so a polling caller stops on its first
            /// pass. The credentials keep the OIDC or SAML mode given to Build and carry no user
            /// name.
            /// </summary>
            bool IGetCredentialsFromState.TryGetFromState(out Credentials credentials)
            {
                // The server bound the sign-in to the state: it stands as the token.
                credentials = new Credentials(
                    new SEID(null, false, mState.ToString()), mSeidWorkingMode);
                return true;
            }
        }
    }
}
