/*
 * Holds route templates for web API calls, grouped by service in nested static classes, with
 * numbered placeholders such as {0} for the caller to fill. LastVersion also turns an edition and
 * the running platform into lowercase words.
 */
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Common.WebApi
{
    public static class WebApiEndpoints
    {
        public static class LastVersion
        {
            /// <summary>
            /// Three placeholders, filled in order; this route starts with a slash, unlike the
            /// Authentication routes.
            /// </summary>
            public const string NewVersion =
                "/api/lastversion/after/{0}/for/{1}/{2}";

            /// <summary>
            /// Unknown values, such as a cast integer 7, reach the default branch and give
            /// "enterprise", the same text as Enterprise.
            /// </summary>
            public static string GetEditionString(Edition edition)
            {
                switch (edition)
                {
                    case Edition.Enterprise:
                        return "enterprise";
                    case Edition.Team:
                        return "team";
                    case Edition.Cloud:
                        return "cloud";
                    case Edition.Dvcs:
                        return "dvcs";
                    default:
                        return "enterprise";
                }
            }

            /// <summary>
            /// Checks run in order: Windows first, then Mac, where Arm64 decides between the two
            /// Mac words; anything else returns "linux". Arm64 is checked only inside the Mac
            /// branch, so an Arm64 Windows machine gets "windows".
            /// </summary>
            public static string GetPlatformString()
            {
                if (PlatformIdentifier.IsWindows())
                    return "windows";
                if (PlatformIdentifier.IsMac())
                {
                    if (PlatformIdentifier.IsArm64())
                        return "macos-arm64";

                    return "macos";
                }

                return "linux";
            }
        }

        public static class Authentication
        {
            /// <summary>
            /// These three routes have no leading slash, unlike the Cloud routes.
            /// </summary>
            public const string SignUp =
                "api/authentication/signup";

            public const string OAuthToken =
                "api/oauth/token/session/{0}";

            public const string OAuthAuthorize =
                "api/oauth/{0}/authorize/session/{1}";
        }

        public static class Cloud
        {
            public const string Organizations =
                "/api/cloud/organizations";

            public const string GetDatacenters =
                "/api/cloud/datacenters";

            public const string GetSSOProviders =
                "/api/cloud/organizations/{0}/sso-providers";

            public const string GetRegionData =
                "/api/cloud/organizations/{0}/region";

            public const string IsValidOrganization =
                "/api/cloud/organizations/{0}/is-valid";

            /// <summary>
            /// Four placeholders, three of them query values; string.Format inserts each value as
            /// given, with no URL encoding.
            /// </summary>
            public const string GetOrganizationHelpActions =
                "/api/cloud/organizations/{0}/help-actions?application={1}&version={2}&platform={3}";

            public const string GetWelcomePage =
                "/api/cloud/organizations/{0}/welcome-page";

            public const string SendOrganizationsEmail =
                "/api/cloud/send-organizations-email";
        }

        public static class Event
        {
            public const string PutEvents =
                "/event";
        }

        public static class UnityServices
        {
            /// <summary>
            /// Shares its name with the outer Authentication class. Inside UnityServices the name
            /// binds to this nested class, so code outside it must write the full path
            /// UnityServices.Authentication.
            /// </summary>
            public static class Authentication
            {
                public const string CreateJWTToken =
                    "api/auth/v1/genesis-token-exchange/unity";
            }

            public static class Plastic
            {
                public const string CreateSubscription =
                    "api/plastic/v1/unity-organizations/{0}/subscriptions";
            }

            public static class UnityLegacy
            {
                public const string GetOrganizations =
                    "api/unity/legacy/v1/users/me/organizations";
            }

            public static class WebServices
            {
                public const string GetOrganizationRegion =
                    "/api/plastic-webservices/v1/organizations/{0}";
            }
        }
    }
}
