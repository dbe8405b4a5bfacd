// STAND-IN for the web services that the clients call: the browser sign-in and its token poll,
// the cloud organizations of a user, an organization's region (the host:port of its repository
// server), the last version and the events upload. It listens on 127.0.0.1 only. Paths and
// fields are the ones PlasticWebApiUris / PlasticWebRestApi / GetOrganizationInfo build and read;
// every answer is computed from the request and the start arguments.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using Codice.Client.Common.WebApi.Responses;
using Codice.CM.Common.WebApi.Responses;
using CodiceApp.EventTracking;

namespace WebServices
{
    public class WebServicesHost
    {
        public static WebServicesHost Start(WebServicesArguments args)
        {
            WebServicesHost result = new WebServicesHost(args);
            result.mApp.StartAsync().GetAwaiter().GetResult();
            result.BaseUri = new Uri(result.mApp.Urls.First());
            return result;
        }

        public void Stop()
        {
            mApp.StopAsync().GetAwaiter().GetResult();
        }

        public Uri BaseUri { get; private set; }

        WebServicesHost(WebServicesArguments args)
        {
            mArgs = args;

            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, args.Port));
            mApp = builder.Build();

            mApp.Use(async (context, next) =>
            {
                await next();
                Console.WriteLine("{0} {1} -> {2}",
                    context.Request.Method, context.Request.Path, context.Response.StatusCode);
            });

            mApp.MapGet("/api/oauth/{provider}/authorize/session/{id}", SignInPage);
            mApp.MapPost("/api/oauth/{provider}/authorize/session/{id}", SignIn);
            mApp.MapGet("/api/oauth/token/session/{id}", GetToken);
            mApp.MapGet("/api/cloud/organizations", GetOrganizations);
            mApp.MapGet("/api/plastic-webservices/v1/organizations/{organization}", GetOrganization);
            mApp.MapGet("/api/lastversion/after/{version}/for/{edition}/{platform}", GetLastVersion);
            mApp.MapPut("/event", PutEvents);
        }

        IResult SignInPage(string provider, string id)
        {
            return Results.Content(
                "<html><body><form method=\"post\">User: <input name=\"user\"/>" +
                "<button type=\"submit\">Sign in</button></form></body></html>",
                "text/html");
        }

        IResult SignIn(string id, HttpRequest request)
        {
            string user = request.Form["user"];

            if (user == null || !mArgs.Tokens.ContainsKey(user))
                return Results.Content("Unknown user: " + user, "text/plain", null, 403);

            mSignedInSessions[id] = user;
            return Results.Content("Signed in as " + user + ". You can close this page.", "text/plain");
        }

        IResult GetToken(string id)
        {
            string user;
            if (!mSignedInSessions.TryRemove(id, out user))
            {
                return Json(new OAuthTokenResponse
                {
                    Error = new ErrorResponse.ErrorFields
                    {
                        ErrorCode = "InvalidSessionId",
                        Message = "Nobody has signed in with session " + id + " yet."
                    }
                });
            }

            string token = mArgs.Tokens[user];
            return Json(new OAuthTokenResponse
            {
                User = user,
                AccessToken = token,
                AuthAccessToken = token
            });
        }

        IResult GetOrganizations(HttpRequest request)
        {
            if (GetCallingUser(request) == null)
                return Results.Unauthorized();

            return Json(new OrganizationsResponse
            {
                Organizations = mArgs.Regions.Keys.ToList()
            });
        }

        IResult GetOrganization(string organization, HttpRequest request)
        {
            if (GetCallingUser(request) == null)
                return Results.Unauthorized();

            string server;
            if (!mArgs.Regions.TryGetValue(organization, out server))
                return Results.NotFound();

            return Json(new UnityOrganizationResponse
            {
                GenesisOrganizationId = "genesis-" + organization,
                DisplayName = organization,
                Slug = organization,
                Status = "active",
                Type = OrganizationsResponse.OrganizationInformation.ORGANIZATION_TYPE_UNITY,
                Region = new UnityOrganizationResponse.RegionInfo
                {
                    Name = "local",
                    PlasticUrl = server,
                    HttpUrl = BuildBaseUrl(request),
                    Version = 1
                }
            });
        }

        IResult GetLastVersion(string version, string edition, string platform, HttpRequest request)
        {
            Version current;
            Version last;
            if (!Version.TryParse(version, out current) ||
                !Version.TryParse(mArgs.LastVersion, out last) ||
                last <= current)
            {
                return Json(new NewVersionResponse());
            }

            string baseUrl = BuildBaseUrl(request);
            return Json(new NewVersionResponse
            {
                Version = mArgs.LastVersion,
                ReleaseDate = mStartTime,
                VersionsBehind = 1,
                ReleaseName = mArgs.LastVersion,
                DownloadLink = string.Format("{0}/download/{1}/{2}/{3}",
                    baseUrl, mArgs.LastVersion, edition, platform),
                ReleaseNotesLink = string.Format("{0}/releasenotes/{1}", baseUrl, mArgs.LastVersion)
            });
        }

        IResult PutEvents(HttpRequest request)
        {
            if (GetCallingUser(request) == null)
            {
                return Json(new RegisterEventsResponse
                {
                    ErrorCodeValue = (int)RegisterEventsResponse.ErrorCode.InvalidSessionToken,
                    Message = "Unknown user or token."
                });
            }

            MemoryStream body = new MemoryStream();
            request.Body.CopyToAsync(body).GetAwaiter().GetResult();
            body.Position = 0;

            RegisterEventsResponse result = new RegisterEventsResponse();
            using (BinaryReader reader = new BinaryReader(body))
            {
                while (body.Position < body.Length)
                {
                    if (EventModelSerialization.Deserialize(reader).IsAchievement)
                        result.RegisteredAchievements++;
                    else
                        result.RegisteredEvents++;
                }
            }

            return Json(result);
        }

        /// <summary>
        /// The user of a "Basic user:token" or "Bearer token" header whose token is the one that
        /// the sign-in gave to that user; null for anyone else.
        /// </summary>
        string GetCallingUser(HttpRequest request)
        {
            string header = request.Headers.Authorization;
            if (string.IsNullOrEmpty(header))
                return null;

            if (header.StartsWith("Bearer "))
            {
                string token = header.Substring("Bearer ".Length);
                return mArgs.Tokens.FirstOrDefault(pair => pair.Value == token).Key;
            }

            if (!header.StartsWith("Basic "))
                return null;

            string[] userToken = Encoding.UTF8.GetString(
                Convert.FromBase64String(header.Substring("Basic ".Length))).Split(':', 2);

            string knownToken;
            if (userToken.Length == 2 &&
                mArgs.Tokens.TryGetValue(userToken[0], out knownToken) &&
                knownToken == userToken[1])
                return userToken[0];

            return null;
        }

        static string BuildBaseUrl(HttpRequest request)
        {
            return request.Scheme + "://" + request.Host;
        }

        static IResult Json(object value)
        {
            return Results.Content(
                JsonConvert.SerializeObject(value, mJsonSettings), "application/json");
        }

        readonly WebServicesArguments mArgs;
        readonly WebApplication mApp;
        readonly DateTime mStartTime = DateTime.UtcNow;
        readonly ConcurrentDictionary<string, string> mSignedInSessions =
            new ConcurrentDictionary<string, string>();

        static readonly JsonSerializerSettings mJsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore
        };
    }
}
