/*
 * Fetches an organization's details from a web API with one blocking GET request and reports the
 * outcome as a bool plus an error string instead of throwing. Credentials become a Bearer header
 * when no user is given and a Basic header otherwise. Success needs a 2xx status, a non-empty body
 * and a deserialized object whose Region is set. For other failing responses, the error text is
 * pulled from the JSON detail or title field.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

using Codice.CM.Common.WebApi.Responses;

namespace Codice.CM.Common.WebApi
{
    public static class GetOrganizationInfo
    {
        /// <summary>
        /// Maps the camel-case JSON property names onto the response's Pascal-case properties, and
        /// is shared so it is built only once.
        /// </summary>
        static readonly JsonSerializerOptions mJsonOptions = new ()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        public static bool TryGet(
            string user,
            string passwordOrToken,
            string organization,
            string baseUrl,
            HttpClient httpClient,
            out UnityOrganizationResponse unityOrganization,
            out string error)
        {
            unityOrganization = null;
            error = string.Empty;

            // Rejects only when both are empty; a token with no user goes on as a Bearer token.
            if (string.IsNullOrEmpty(user) && string.IsNullOrEmpty(passwordOrToken))
            {
                error = INVALID_CREDENTIALS_ERROR;
                return false;
            }

            try
            {
                // Trimming avoids a double slash: a base ending in '/' with organization acme
                // yields the base, then /api/plastic-webservices/v1/organizations/acme.
                string url = baseUrl.TrimEnd('/') + ORGANIZATIONS_PATH + organization;

                using (HttpRequestMessage request = new (HttpMethod.Get, url))
                {
                    request.Headers.Authorization = BuildAuthHeader(user, passwordOrToken);

                    // Blocks on the asynchronous send so the method stays synchronous; network
                    // failures surface as exceptions handled by the catch below.
                    using (HttpResponseMessage response =
                        httpClient.SendAsync(request).GetAwaiter().GetResult())
                    {
                        // Not found returns false with error left empty, unlike the credential
                        // failures just below.
                        if (response.StatusCode == HttpStatusCode.NotFound)
                            return false;

                        if (response.StatusCode == HttpStatusCode.Unauthorized ||
                            response.StatusCode == HttpStatusCode.Forbidden)
                        {
                            error = INVALID_CREDENTIALS_ERROR;
                            return false;
                        }

                        string body = ReadBody(response);

                        if (string.IsNullOrEmpty(body))
                            return false;

                        // A non-success status that still has a body falls through to extracting
                        // the server's message.
                        if (response.IsSuccessStatusCode)
                            return TryGetUnityOrganization(body, out unityOrganization);

                        error = GetErrorMessage(body);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from building the request, sending, reading or deserializing
                // becomes the error text.
                error = e.Message;
                return false;
            }
        }

        static AuthenticationHeaderValue BuildAuthHeader(string user, string passwordOrToken)
        {
            if (string.IsNullOrEmpty(user))
                return new AuthenticationHeaderValue("Bearer", passwordOrToken);

            return new AuthenticationHeaderValue(
                "Basic",
                BuildWebApiBasicCredentials.FromUserPassword(user, passwordOrToken));
        }

        static string ReadBody(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().
                GetAwaiter().GetResult();
        }

        static bool TryGetUnityOrganization(
            string body,
            out UnityOrganizationResponse unityOrg)
        {
            unityOrg = DeserializeUnityOrganization(body);

            if (unityOrg == null)
                return false;

            // An organization without region information counts as a failure, and the out value is
            // reset to null so callers never see a partial object.
            if (unityOrg.Region == null)
            {
                unityOrg = null;
                return false;
            }

            return true;
        }

        static UnityOrganizationResponse DeserializeUnityOrganization(string json)
        {
            return JsonSerializer
                .Deserialize<UnityOrganizationResponse>(json, mJsonOptions);
        }

        /// <summary>
        /// Prefers detail over title. A body that is not valid JSON or not an object, or that has
        /// neither field as a string, yields an empty string.
        /// </summary>
        static string GetErrorMessage(string json)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    JsonElement root = doc.RootElement;

                    return GetString(root, "detail")
                           ?? GetString(root, "title")
                           ?? string.Empty;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        static string GetString(JsonElement root, string name)
        {
            return root.TryGetProperty(name, out JsonElement prop) &&
                   prop.ValueKind == JsonValueKind.String
                ? prop.GetString()
                : null;
        }

        const string ORGANIZATIONS_PATH =
            "/api/plastic-webservices/v1/organizations/";
        const string INVALID_CREDENTIALS_ERROR =
            "Invalid username or password";
    }
}
