/*
 * Looks up where a cloud organization is hosted, and the id of a Unity organization, through HTTP
 * web APIs. Region lookups for the alias "cloud.cn" go to a per-alias endpoint using a hand-built
 * GET request with Basic authentication. Every other alias, and the Unity organization query, go
 * through GetOrganizationInfo.TryGet against the Unity services base URL, using one HttpClient
 * shared by all instances. Both region paths map their response into a CloudOrganizationRegion
 * whose Organization is the server's original URL.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.CloudRegion;
using Codice.CM.Common.WebApi;
using Codice.CM.Common.WebApi.Responses;
using Codice.Client.Common.WebApi;

using Newtonsoft.Json;

using PlasticPipe;

namespace Codice.Client.Common.Connection
{
    class GetCloudRegionWebApi : ResolveCloudServer.IWebApi, GetUnityOrganizationInfo.IWebApi
    {
        /// <summary>
        /// Built once per instance; it supplies both the Unity services base URL and the per-alias
        /// URIs used by the China path.
        /// </summary>
        readonly PlasticWebApiUris mWebApiUris = PlasticWebApiUris.BuildDefault();

        bool ResolveCloudServer.IWebApi.TryGetRegionForCloudServer(
            string user, string passwd, PlasticServer server,
            out CloudOrganizationRegion region, out string error)
        {
            // The comparison is ordinal and case-insensitive, so "CLOUD.CN" also takes the China
            // path; any other alias falls through to the global lookup.
            if (server.CloudAlias.Equals("cloud.cn",
                    StringComparison.OrdinalIgnoreCase))
                return TryGetChinaRegion(user, passwd, server, out region, out error);

            return TryGetGlobalRegion(user, passwd, server, out region, out error);
        }

        bool GetUnityOrganizationInfo.IWebApi.TryGetRegionForUnityOrganization(
            string user, string passwd, PlasticServer server, out string genesisOrganizationId)
        {
            genesisOrganizationId = null;

            UnityOrganizationResponse response;
            string error;
            if (!GetOrganizationInfo.TryGet(
                    user,
                    passwd,
                    server.Organization,
                    mWebApiUris.GetUnityServicesBaseUrl(),
                    mHttpClient,
                    out response,
                    out error))
                return false;

            // A successful call that carries no id still counts as failure, and the out value
            // stays null.
            if (string.IsNullOrEmpty(response.GenesisOrganizationId))
                return false;

            genesisOrganizationId = response.GenesisOrganizationId;
            return true;
        }

        bool TryGetChinaRegion(
            string user, string passwd, PlasticServer server,
            out CloudOrganizationRegion region, out string error)
        {
            region = null;
            // Starts empty rather than null, so a caller still gets a non-null error on the
            // empty-body failure below, which sets no message.
            error = string.Empty;

            Uri serverUrl = mWebApiUris.GetFullUriForCloudAlias(
                server.CloudAlias, "/api/cloud/organizations/{0}/region",
                server.Organization);

            var request = System.Net.WebRequest.CreateHttp(serverUrl);
            request.Method = "GET";

            // The Authorization header is added only when the helper returns non-empty
            // credentials; otherwise the request is sent without it.
            string credentials = BuildWebApiBasicCredentials.FromUserPassword(user, passwd);
            if (!string.IsNullOrEmpty(credentials))
                request.Headers.Add("Authorization", "Basic " + credentials);

            // Sets an explicit zero length, since this GET sends no body.
            request.ContentLength = 0;

            // HttpWebRequest.GetResponse throws a WebException on HTTP error statuses and network
            // failures. Nothing here catches it, so such errors reach the caller as exceptions
            // rather than as a false return with a message.
            using (System.Net.WebResponse webResponse = request.GetResponse())
            {
                using (var reader = new StreamReader(webResponse.GetResponseStream()))
                {
                    string body = reader.ReadToEnd();

                    if (string.IsNullOrEmpty(body))
                        return false;

                    var response = JsonConvert.DeserializeObject<CloudOrganizationRegionResponse>(
                        body);

                    // An error object in the JSON takes precedence over any region fields sent
                    // with it, and its message is the only error text this path produces.
                    if (response.Error != null)
                    {
                        error = response.Error.Message;
                        return false;
                    }

                    region = new CloudOrganizationRegion()
                    {
                        Organization = server.OriginalUrl,
                        Server = response.Server,
                        WebServer = response.WebServer,
                        Version = response.Version,
                        IsEncrypted = response.IsEncrypted
                    };
                }
            }
            return true;
        }

        bool TryGetGlobalRegion(
           string user, string passwd, PlasticServer server,
           out CloudOrganizationRegion region, out string error)
        {
            region = null;

            UnityOrganizationResponse response;
            if (!GetOrganizationInfo.TryGet(
                    user,
                    passwd,
                    server.Organization,
                    mWebApiUris.GetUnityServicesBaseUrl(),
                    mHttpClient,
                    out response,
                    out error))
                return false;

            // The host fields come from the nested Region object, but IsEncrypted is read from the
            // top-level response.
            region = new CloudOrganizationRegion()
            {
                Organization = server.OriginalUrl,
                Server = response.Region.PlasticUrl,
                WebServer = response.Region.HttpUrl,
                Version = response.Region.Version,
                IsEncrypted = response.IsEncrypted
            };

            return true;
        }

        /// <summary>
        /// Static, so every instance reuses one HttpClient; it is passed to
        /// GetOrganizationInfo.TryGet on both the Unity-id path and the global-region path.
        /// </summary>
        static readonly System.Net.Http.HttpClient mHttpClient = new System.Net.Http.HttpClient();
    }
}
