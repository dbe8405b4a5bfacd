/*
 * Client for the REST services whose URIs come from PlasticWebApiUris. Each operation builds its
 * endpoint first and then sends it through Internal.MakeApiRequest, which issues an HttpWebRequest
 * with an optional Authorization header and a JSON body and deserializes the JSON reply with
 * Newtonsoft.Json. Failures surface in three ways: most IPlasticWebRestApi methods catch any
 * exception and return a response whose Error is a logged ClientError, GetNewVersion returns null
 * instead, the token-exchange, organization and subscription methods rethrow with the server's
 * problem-details text, and PutEvents returns false. Besides the URI resolver, the instance state
 * is the token stored by SetToken and a lazily created HttpClient.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

using Codice.CM.Common;
using Codice.Client.Common.WebApi.Responses;
using Codice.Client.Common.WebApi.Requests;
using Codice.Client.Common.WebApi;
using CodiceApp.EventTracking;

namespace Codice.Client.Common.WebApi
{
    /// <summary>
    /// PlasticWebRestApi is a client to access resources exposed by either the Cloud or an on-premise Cloud Edition server.
    /// Clients must use the Error property of the response models, when non-null,
    /// to know that the request failed.
    /// </summary>
    public class PlasticWebRestApi : IPlasticWebRestApi, EventSender.IRestApi, IUnityServicesRestApi
    {
        /// <summary>
        /// Set through SetToken and read by GetDatacenters, IsValidOrganization, CreateOrganization
        /// and GetCloudOrganizationHelpActions; when it is null or empty, those calls use the
        /// default-user token from CmConnection instead. Volatile, so a token set on one thread is
        /// seen by requests made on another.
        /// </summary>
        private volatile string mTokenForGettingCloudOrganizationsAndDatacenters;
        private readonly PlasticWebApiUris mWebApiUris;
        /// <summary>
        /// Created on the first PutEvents call and reused afterwards; all other requests go through
        /// HttpWebRequest.
        /// </summary>
        private HttpClient mHttpClient;

        public PlasticWebRestApi()
            : this(PlasticWebApiUris.BuildDefault())
        {
        }

        public PlasticWebRestApi(PlasticWebApiUris webApiUris)
        {
            mWebApiUris = webApiUris;
        }

        void IPlasticWebRestApi.SetToken(string token)
        {
            mTokenForGettingCloudOrganizationsAndDatacenters = token;
        }

        ErrorResponse IPlasticWebRestApi.SignUp(SignUpRequest signupRequest)
        {
            // The endpoint is built outside the try, so an exception while building it reaches the
            // caller instead of becoming an ErrorResponse. Sign-up sends no Authorization header.
            Uri endpoint = mWebApiUris.GetFullUri("api/authentication/signup");

            try
            {
                return Internal.MakeApiRequest<SignUpRequest, ErrorResponse>(
                    endpoint,
                    HttpMethod.Post,
                    null,
                    signupRequest);
            }
            catch (Exception ex)
            {
                return new ErrorResponse
                {
                    Error = BuildLoggedErrorFields(ex, endpoint)
                };
            }
        }

        OrganizationsResponse IPlasticWebRestApi.GetCloudServers(string token)
        {
            Uri endpoint = mWebApiUris.GetFullUri("/api/cloud/organizations");

            try
            {
                var response = Internal.MakeApiRequest<OrganizationsResponse>(
                    endpoint,
                    HttpMethod.Get,
                    BuildBasicAuthHeader(token));

                // A server-side error is returned untouched, and CloudServers is filled only on
                // success. If the reply body is empty the response is null, so this access throws
                // and the catch reports it as a ClientError.
                if (response.Error != null)
                    return response;

                var cloudAlias = ((IPlasticWebRestApi)this).GetDefaultCloudAlias();

                // Each organization name is qualified with the default cloud alias through
                // CloudServer.BuildFullyQualifiedName.
                response.CloudServers = response.Organizations.Select(org =>
                    CloudServer.BuildFullyQualifiedName(org, cloudAlias))
                    .ToList();

                return response;
            }
            catch (Exception ex)
            {
                return new OrganizationsResponse
                {
                    Error = BuildLoggedErrorFields(ex, endpoint)
                };
            }
        }

        EmailResponse IPlasticWebRestApi.SendOrganizationsEmail(SendOrganizationEmailRequest sendEmailRequest)
        {
            Uri endpoint = mWebApiUris.GetFullUri("/api/cloud/send-organizations-email");

            try
            {
                // Authenticates as the default user, not with the token stored by SetToken.
                return Internal.MakeApiRequest<SendOrganizationEmailRequest, EmailResponse>(
                    endpoint,
                    HttpMethod.Post,
                    BuildBasicAuthHeader(CmConnection.Get().BuildWebApiTokenForCloudEditionDefaultUser()),
                    sendEmailRequest);
            }
            catch (Exception ex)
            {
                return new EmailResponse
                {
                    Error = BuildLoggedErrorFields(ex, endpoint)
                };
            }
        }

        AvailableRegionsResponse IPlasticWebRestApi.GetDatacenters()
        {
            Uri endpoint = mWebApiUris.GetFullUri("/api/cloud/datacenters");
            try
            {
                // Read once into a local, so the check and the use see the same value of the
                // volatile field.
                string authToken = mTokenForGettingCloudOrganizationsAndDatacenters;
                if (String.IsNullOrEmpty(authToken))
                    authToken = CmConnection.Get().BuildWebApiTokenForCloudEditionDefaultUser();

                return Internal.MakeApiRequest<AvailableRegionsResponse>(
                    endpoint,
                    HttpMethod.Get,
                    BuildBasicAuthHeader(authToken));
            }
            catch (Exception ex)
            {
                return new AvailableRegionsResponse
                {
                    Error = BuildLoggedErrorFields(ex, endpoint)
                };
            }
        }

        SsoProvidersResponse IPlasticWebRestApi.GetSSOProviders(string cloudServer)
        {
            // Parsed outside the try, so a failure here propagates to the caller. The organization
            // comes from the server string and the endpoint from its cloud alias, and no
            // Authorization header is sent.
            PlasticPipe.PlasticServer server = CmConnection.Get().GetBuildPlasticServer().FromString(cloudServer);
            Uri endpoint = mWebApiUris.GetFullUriForCloudAlias(
                server.CloudAlias,
                "/api/cloud/organizations/{0}/sso-providers",
                server.Organization);

            try
            {
                var response = Internal.MakeApiRequest<SsoProvidersResponse>(
                    endpoint,
                    HttpMethod.Get,
                    null);

                return response;
            }
            catch (Exception ex)
            {
                return new SsoProvidersResponse
                {
                    Error = BuildLoggedErrorFields(ex, endpoint)
                };
            }
        }

        IsValidOrganizationNameResponse IPlasticWebRestApi.IsValidOrganization(string organizationName)
        {
            Uri endpoint = mWebApiUris.GetFullUri(
                "/api/cloud/organizations/{0}/is-valid",
                organizationName);

            try
            {
                string authToken = mTokenForGettingCloudOrganizationsAndDatacenters;
                if (String.IsNullOrEmpty(authToken))
                    authToken = CmConnection.Get().BuildWebApiTokenForCloudEditionDefaultUser();

                return Internal.MakeApiRequest<IsValidOrganizationNameResponse>(
                    endpoint,
                    HttpMethod.Get,
                    BuildBasicAuthHeader(authToken));
            }
            catch (Exception ex)
            {
                return new IsValidOrganizationNameResponse
                {
                    Error = BuildLoggedErrorFields(ex, endpoint)
                };
            }
        }

        ErrorResponse IPlasticWebRestApi.CreateOrganization(CreateOrganizationRequest createOrganizationRequest)
        {
            Uri endpoint = mWebApiUris.GetFullUri("/api/cloud/organizations");
            try
            {
                string authToken = mTokenForGettingCloudOrganizationsAndDatacenters;
                if (String.IsNullOrEmpty(authToken))
                    authToken = CmConnection.Get().BuildWebApiTokenForCloudEditionDefaultUser();

                return Internal.MakeApiRequest<CreateOrganizationRequest, ErrorResponse>(
                    endpoint,
                    HttpMethod.Post,
                    BuildBasicAuthHeader(authToken),
                    createOrganizationRequest);
            }
            catch (Exception ex)
            {
                return new ErrorResponse
                {
                    Error = BuildLoggedErrorFields(ex, endpoint)
                };
            }
        }

        CloudOrganizationHelpActionsResponse IPlasticWebRestApi.GetCloudOrganizationHelpActions(
            string cloudServer,
            string applicationName,
            string clientVersion,
            string platform)
        {
            PlasticPipe.PlasticServer server = CmConnection.Get().GetBuildPlasticServer().FromString(cloudServer);
            // The application, version and platform values fill query parameters; BuildUri escapes
            // each one, so spaces or ampersands stay inside their own parameter.
            Uri endpoint = mWebApiUris.GetFullUriForCloudAlias(
                server.CloudAlias,
                "/api/cloud/organizations/{0}/help-actions?application={1}&version={2}&platform={3}",
                server.Organization,
                applicationName,
                clientVersion,
                platform);
            try
            {
                string authToken = mTokenForGettingCloudOrganizationsAndDatacenters;
                if (String.IsNullOrEmpty(authToken))
                    authToken = CmConnection.Get().BuildWebApiTokenForCloudEditionDefaultUser();

                return Internal.MakeApiRequest<CloudOrganizationHelpActionsResponse>(
                    endpoint,
                    HttpMethod.Get,
                    BuildBasicAuthHeader(authToken));
            }
            catch (Exception ex)
            {
                return new CloudOrganizationHelpActionsResponse
                {
                    Error = BuildLoggedErrorFields(ex, endpoint)
                };
            }
        }

        WelcomePageResponse IPlasticWebRestApi.GetWelcomePage(string cloudServer)
        {
            PlasticPipe.PlasticServer server = CmConnection.Get().GetBuildPlasticServer().FromString(cloudServer);
            Uri endpoint = mWebApiUris.GetFullUriForCloudAlias(
                server.CloudAlias,
                "/api/cloud/organizations/{0}/welcome-page",
                server.Organization);

            try
            {
                return Internal.MakeApiRequest<WelcomePageResponse>(
                    endpoint,
                    HttpMethod.Get,
                    BuildBasicAuthHeader(CmConnection.Get().BuildWebApiTokenForCloudEditionDefaultUser()));
            }
            catch (Exception ex)
            {
                return new WelcomePageResponse
                {
                    Error = BuildLoggedErrorFields(ex, endpoint)
                };
            }
        }

        OAuthTokenResponse IPlasticWebRestApi.GetOAuthToken(string cloudServer, string sessionId)
        {
            // Unlike the organization calls, this resolves through GetFullUriForCloudServer, so a
            // non-cloud server string falls back to the default endpoint.
            Uri endpoint = mWebApiUris.GetFullUriForCloudServer(
                cloudServer,
                "api/oauth/token/session/{0}",
                sessionId);

            try
            {
                return Internal.MakeApiRequest<OAuthTokenResponse>(
                    endpoint,
                    HttpMethod.Get,
                    null);
            }
            catch (Exception ex)
            {
                return new OAuthTokenResponse
                {
                    Error = BuildLoggedErrorFields(ex, endpoint)
                };
            }
        }

        NewVersionResponse IPlasticWebRestApi.GetNewVersion(string currentVersion, Edition edition)
        {
            Uri endpoint = mWebApiUris.GetFullUri(
                "/api/lastversion/after/{0}/for/{1}/{2}",
                currentVersion,
                WebApiEndpoints.LastVersion.GetEditionString(edition),
                WebApiEndpoints.LastVersion.GetPlatformString());

            try
            {
                return Internal.MakeApiRequest<NewVersionResponse>(
                    endpoint,
                    HttpMethod.Get,
                    null);
            }
            catch (Exception ex)
            {
                // Failures are logged and reported as null rather than as an error response, so
                // callers must check for null.
                mLog.ErrorFormat("Unable to retrieve new versions from '{0}': {1}",
                    endpoint, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Sends a plain GET to the given absolute URI with no headers and no error handling. The
        /// caller receives the open WebResponse and is responsible for disposing it, and a
        /// non-success status throws WebException out of GetResponse.
        /// </summary>
        WebResponse IPlasticWebRestApi.GetWebResponse(string uri)
        {
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(new Uri(uri));
            return request.GetResponse();
        }

        bool EventSender.IRestApi.PutEvents(Stream eventsStream)
        {
            // The events base URI is the third configured entry.
            Uri endpoint = mWebApiUris.GetEventsUri("/event");
            try
            {
                if (mHttpClient == null)
                    mHttpClient = new HttpClient();

                // Each default-user token is tried in order until one is accepted; an empty list
                // returns false without sending anything.
                List<string> authTokens = CmConnection.Get().BuildWebApiTokensForCloudEditionDefaultUser();
                foreach (string authToken in authTokens)
                {
                    RegisterEventsResponse response = SendFile<RegisterEventsResponse>(
                            mHttpClient,
                            endpoint,
                            HttpMethod.Put,
                            BuildBasicAuthHeader(authToken),
                            eventsStream);

                    if (IsSuccessResponse(response))
                    {
                        return true;
                    }

                    // The previous attempt consumed the stream, so the next token can only be
                    // tried if the stream can be rewound. A non-seekable stream allows a single
                    // attempt.
                    if (eventsStream.CanSeek)
                    {
                        // We need to restart the reading of the stream in case
                        // we have a new token to try.
                        eventsStream.Position = 0;
                    }
                    else
                    {
                        mLog.Debug("The events stream is not seekable cannot retry the operation again");
                        return false;
                    }
                }

                mLog.Debug("Could not find a valid token to send events");
                return false;
            }
            catch (Exception ex)
            {
                // An exception from any attempt, such as a network failure, ends the loop without
                // trying the remaining tokens.
                LogException(ex, endpoint);
                return false;
            }
        }

        /// <summary>
        /// Null covers an empty reply body. Only the Ok code counts as success; any other code is
        /// logged with its numeric value and its name.
        /// </summary>
        static bool IsSuccessResponse(RegisterEventsResponse response)
        {
            if (response == null)
            {
                mLog.Debug("Could not send events. No response from server");
                return false;
            }

            if (response.Error == RegisterEventsResponse.ErrorCode.Ok)
            {
                return true;
            }

            mLog.DebugFormat("Could not send event. Server returned error code {0} ({1}): {2}", 
                response.ErrorCodeValue, response.Error, response.Message);
            return false;
        }

        UnityJWTTokenResponse IUnityServicesRestApi.CreateUnityJWTToken(UnityJWTTokenRequest unityJWTTokenRequest)
        {
            var endpoint = mWebApiUris.GetUnityServicesUri("api/auth/v1/genesis-token-exchange/unity");
            try
            {
                return Internal.MakeApiRequest<UnityJWTTokenRequest, UnityJWTTokenResponse>(
                    endpoint,
                    HttpMethod.Post,
                    null,
                    unityJWTTokenRequest);
            }
            catch (WebException requestEx)
            {
                // Only WebException is handled here; HttpWebRequest throws it for non-success
                // statuses, and its error body may hold a problem-details object. Detail is
                // preferred over Title, so an empty Detail with Title "Forbidden" throws an
                // exception with message "Forbidden". When both are empty, or the body cannot be
                // read, the original WebException is rethrown.
                if (TryGetProblemDetailsFromError(requestEx, out ProblemDetailsResponse details))
                {
                    if (string.IsNullOrEmpty(details.Detail) && string.IsNullOrEmpty(details.Title))
                        throw;

                    throw new Exception(string.IsNullOrEmpty(details.Detail) ? details.Title : details.Detail);
                }

                throw;
            }
        }

        UnityOrganizationsResponse IUnityServicesRestApi.GetUnityOrganizations(string unityJWTToken)
        {
            var endpoint = mWebApiUris.GetUnityServicesUri("api/unity/legacy/v1/users/me/organizations");

            try
            {
                return Internal.MakeApiRequest<UnityOrganizationsResponse>(
                    endpoint,
                    HttpMethod.Get,
                    BuildBearerAuthHeader(unityJWTToken));
            }
            catch (WebException requestEx)
            {
                if (TryGetProblemDetailsFromError(requestEx, out ProblemDetailsResponse details))
                {
                    if (string.IsNullOrEmpty(details.Detail) && string.IsNullOrEmpty(details.Title))
                        throw;

                    throw new Exception(string.IsNullOrEmpty(details.Detail) ? details.Title : details.Detail);
                }

                throw;
            }
        }

        void IUnityServicesRestApi.CreateSubscription(
            string unityJWTToken,
            string unityOrganizationGenesisId,
            CreateUnitySubscriptionRequest createUnitySubscriptionRequest)
        {
            var endpoint = mWebApiUris.GetUnityServicesUri("api/plastic/v1/unity-organizations/{0}/subscriptions", unityOrganizationGenesisId);

            try
            {
                // Uses object as the response type and discards the result; success is signalled
                // only by not throwing.
                Internal.MakeApiRequest<CreateUnitySubscriptionRequest, object>(
                    endpoint,
                    HttpMethod.Post,
                    BuildBearerAuthHeader(unityJWTToken),
                    createUnitySubscriptionRequest);
            }
            catch (WebException requestEx)
            {
                if (TryGetProblemDetailsFromError(requestEx, out ProblemDetailsResponse details))
                {
                    if (string.IsNullOrEmpty(details.Detail) && string.IsNullOrEmpty(details.Title))
                        throw;

                    throw new Exception(string.IsNullOrEmpty(details.Detail) ? details.Title : details.Detail);
                }

                throw;
            }
        }

        /// <summary>
        /// Also answers the interface call made in GetCloudServers; returns the alias of the first
        /// configured endpoint.
        /// </summary>
        public string GetDefaultCloudAlias()
        {
            return mWebApiUris.GetDefaultCloudAlias();
        }

        /// <summary>
        /// Sends the stream as the request body and blocks on both asynchronous calls. The body is
        /// deserialized whatever the status code, so an error reply in the expected JSON shape
        /// still reports its code. An empty body yields null, which IsSuccessResponse treats as
        /// failure.
        /// </summary>
        static T SendFile<T>(
            HttpClient httpClient,
            Uri endpoint,
            HttpMethod httpMethod,
            AuthenticationHeaderValue authHeaderValue,
            Stream stream)
        {
            HttpRequestMessage httpRequestMessage = new HttpRequestMessage(httpMethod, endpoint);
            httpRequestMessage.Headers.Authorization = authHeaderValue;
            StreamContent streamContent = new StreamContent(stream);
            httpRequestMessage.Content = streamContent;
            HttpResponseMessage httpResponseMessage =
                httpClient.SendAsync(httpRequestMessage).GetAwaiter().GetResult();

            string jsonResponse =
                httpResponseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();

            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(jsonResponse);
        }

        /// <summary>
        /// Reads the error body of a failed request. When the exception carries no response, as
        /// with a connection failure, the null access throws, the catch logs it and returns false,
        /// and the caller rethrows the original exception.
        /// </summary>
        static bool TryGetProblemDetailsFromError(WebException requestEx, out ProblemDetailsResponse details)
        {
            details = null;
            try
            {
                using (var stream = requestEx.Response.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        var contentError = reader.ReadToEnd();
                        if (string.IsNullOrEmpty(contentError))
                            return false;

                        details = Newtonsoft.Json.JsonConvert.DeserializeObject<ProblemDetailsResponse>(contentError);
                        return details != null;
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.Debug("Request error response cannot be read. Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The token follows the scheme exactly as given, with no encoding here, so callers must
        /// pass a value already in Basic form.
        /// </summary>
        static AuthenticationHeaderValue BuildBasicAuthHeader(string authToken)
        {
            return new AuthenticationHeaderValue("Basic", authToken);
        }

        static AuthenticationHeaderValue BuildBearerAuthHeader(string authToken)
        {
            return new AuthenticationHeaderValue("Bearer", authToken);
        }

        /// <summary>
        /// Logs the exception and wraps its message under the fixed code ClientError, which marks
        /// failures raised on the client side while sending or reading the request.
        /// </summary>
        static ErrorResponse.ErrorFields BuildLoggedErrorFields(Exception ex, Uri endpoint)
        {
            LogException(ex, endpoint);
            return new ErrorResponse.ErrorFields { ErrorCode = "ClientError", Message = ex.Message };
        }

        static void LogException(Exception ex, Uri endpoint)
        {
            mLog.ErrorFormat("There was an error while calling '{0}': {1}", endpoint, ex.Message);
            mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
        }

        static class Internal
        {
            /// <summary>
            /// Overload for requests without a body: with object as the body type and a null body,
            /// WriteBody is skipped, so no content type is set and no request stream is opened.
            /// </summary>
            internal static TRes MakeApiRequest<TRes>(
                Uri endpoint,
                HttpMethod httpMethod,
                AuthenticationHeaderValue authHeaderValue)
            {
                return MakeApiRequest<object, TRes>(endpoint, httpMethod, authHeaderValue, null);
            }

            internal static TRes MakeApiRequest<TReq, TRes>(
                Uri endpoint,
                HttpMethod httpMethod,
                AuthenticationHeaderValue authHeaderValue,
                TReq body)
            {
                // Method and headers are set before WriteBody because HttpWebRequest rejects
                // header changes once writing to the request stream has started.
                HttpWebRequest request = WebRequest.CreateHttp(endpoint);
                request.Method = httpMethod.Method;

                if (authHeaderValue != null)
                    AddTokenHeader(request.Headers, authHeaderValue);

                if (body != null)
                    WriteBody(request, body);

                return GetResponse<TRes>(request);
            }

            static void WriteBody<TReq>(WebRequest request, TReq body)
            {
                request.ContentType = "application/json";

                // Disposing the writer flushes the JSON and closes the request stream, which has
                // to happen before GetResponse is called.
                using (Stream stream = request.GetRequestStream())
                {
                    using (var streamWriter = new StreamWriter(stream))
                    {
                        streamWriter.Write(Newtonsoft.Json.JsonConvert.SerializeObject(body));
                    }
                }
            }

            /// <summary>
            /// A non-success status makes GetResponse throw WebException, which the service methods
            /// inspect. An empty body returns default(TRes), which is null for the response
            /// classes, so callers can receive null rather than an empty object.
            /// </summary>
            static TRes GetResponse<TRes>(WebRequest request)
            {
                using (WebResponse response = request.GetResponse())
                {
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        string jsonResponse = reader.ReadToEnd();
                        if (string.IsNullOrEmpty(jsonResponse))
                            return default(TRes);

                        return Newtonsoft.Json.JsonConvert.DeserializeObject<TRes>(jsonResponse);
                    }
                }
            }

            static void AddTokenHeader(
                WebHeaderCollection headers,
                AuthenticationHeaderValue value)
            {
                // AuthenticationHeaderValue.ToString joins the scheme and the parameter with a
                // space, for example "Bearer abc".
                headers.Add("Authorization", value.ToString());
            }
        }

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("PlasticWebRestApi");
    }
}
