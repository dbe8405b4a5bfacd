/*
 * Holds the parsed pieces of one server string as produced by BuildPlasticServer.FromString, with
 * a shared Invalid instance for strings that could not be parsed. Most fields are readonly; only
 * host and port can change later, through SetHostAndPortForCloudServer. EqualsTo compares cloud
 * servers by organization and alias alone, and other servers by protocol, organization, local-only
 * flag, host and port.
 */
using System;

namespace PlasticPipe
{
    public class PlasticServer
    {
        /// <summary>
        /// Compared by reference elsewhere; its empty host and port -1 give no usable address.
        /// </summary>
        public static readonly PlasticServer Invalid = new PlasticServer(
            "invalid", string.Empty, string.Empty, -1, string.Empty,
            string.Empty, false, string.Empty);

        public readonly string OriginalUrl;
        public readonly string Protocol;
        public readonly string Organization;
        public readonly string CloudAlias;
        public readonly bool IsLocalOnly;
        public readonly string FullFormedUrl;

        string mHost;
        public string Host { get { return mHost; } }

        int mPort;
        public int Port { get { return mPort; } }

        public bool IsCloud { get { return !string.IsNullOrEmpty(CloudAlias); } }

        /// <summary>
        /// True whenever the constructor received a port other than -1, which includes explicit
        /// ports and the local-only port; in BuildPlasticServer only the cloud-alias path passes
        /// -1.
        /// </summary>
        readonly bool mbPortDefinedInOriginalUrl = false;

        internal PlasticServer(
            string originalUrl, string protocol, string host, int port,
            string organization, string cloudAlias, bool bIsLocalOnly,
            string fullFormedUrl)
        {
            OriginalUrl = originalUrl;
            Protocol = protocol;
            mHost = host;
            mPort = port;
            Organization = organization;
            CloudAlias = cloudAlias;
            IsLocalOnly = bIsLocalOnly;
            FullFormedUrl = fullFormedUrl;

            mbPortDefinedInOriginalUrl = port == -1 ? false : true;
        }

        public bool EqualsTo(PlasticServer server)
        {
            if (server == Invalid ||
                server == null) return false;

            if (server == Invalid) return false;

            // Cloud servers match on organization and alias whatever host or port they resolved
            // to; when only the argument is cloud, the full comparison below applies.
            if (IsCloud && !server.IsCloud) return false;

            if (IsCloud)
            {
                return IsSameOrganization(Organization, server.Organization) &&
                    IsSameCloudAlias(CloudAlias, server.CloudAlias);
            }

            return Protocol == server.Protocol &&
                IsSameOrganization(Organization, server.Organization) &&
                IsLocalOnly == server.IsLocalOnly &&
                Host.Equals(server.Host, StringComparison.OrdinalIgnoreCase) &&
                Port == server.Port;
        }

        public static bool IsSameOrganization(string organization1, string organization2)
        {
            // Null and empty organizations count as the same, so (null, "") is true; otherwise the
            // comparison is ordinal and case-insensitive.
            if (string.IsNullOrEmpty(organization1))
                return string.IsNullOrEmpty(organization2);

            return organization1.Equals(organization2, 
                StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSameCloudAlias(string alias1, string alias2)
        {
            if (string.IsNullOrEmpty(alias1))
                return string.IsNullOrEmpty(alias2);

            return alias1.Equals(alias2,
                StringComparison.OrdinalIgnoreCase);
        }

        public string GetString()
        {
            string result = Protocol + "://" + Host;
            // Port -1 from an unresolved cloud alias is omitted, so this can differ from
            // FullFormedUrl, which always includes the port.
            if (Port != -1) result += ":" + Port;
            return result;
        }

        public override string ToString()
        {
            return OriginalUrl;
        }

        public static PlasticServer ParseForTesting(string server)
        {
            // A fresh builder means an empty cache and no alternative cloud server.
            return new BuildPlasticServer().FromString(server);
        }

        public void SetHostAndPortForCloudServer(string host, int port)
        {
            mHost = host;

            // A port given in the string wins: a cloud alias parsed with port -1 takes the new
            // port, while "cloud:8087" keeps 8087 and only its host changes.
            if (!mbPortDefinedInOriginalUrl)
                mPort = port;
        }

        public bool IsLocalhost()
        {
            if (IsLocalOnly)
                return true;

            if (mHost == null)
                return false;

            // Matches the loopback names as text only; no name resolution is done.
            return mHost.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || mHost.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
                || mHost.Equals("::1", StringComparison.OrdinalIgnoreCase);
        }
    }
}
