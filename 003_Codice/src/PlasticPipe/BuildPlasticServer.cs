/*
 * Turns server strings into PlasticServer descriptors. FromString first looks the exact string up
 * in a per-builder cache. On a miss it splits off the protocol, strips any path and organization,
 * and classifies what is left as host:port, a cloud alias or the "local" keyword.
 * ParseHostWithPort, ParseCloudAlias and ParseLocalOnlyServerAlias resolve those three forms, and
 * IsCloudHost then marks cloud hosts and defaults their protocol to ssl. Every result, including
 * Invalid when no host comes out, is stored in the cache under the input string. The alternative
 * cloud server set through SetAlternativeCloudServer is consulted by IsCloudHost during later
 * parses.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace PlasticPipe
{
    public class BuildPlasticServer
    {
        /// <summary>
        /// Memo of parsed servers keyed by the exact input string. All dictionary access happens
        /// under a lock on the dictionary itself, and a null dictionary means caching is switched
        /// off.
        /// </summary>
        public class PlasticServerCache
        {
            internal bool TryGet(
                string server,
                out PlasticServer result)
            {
                result = null;

                // Null only after DisableForTesting; then every lookup misses and FromString
                // reparses each time.
                if (mCachedServers == null)
                {
                    return false;
                }

                lock (mCachedServers)
                {
                    return mCachedServers.TryGetValue(
                        server, out result);
                }
            }

            internal void Set(string url, PlasticServer value)
            {
                if (mCachedServers == null)
                    return;

                lock(mCachedServers)
                {
                    // The first value stored for a url wins and later Set calls for that key leave
                    // it unchanged, so two threads parsing the same string do not make
                    // Dictionary.Add throw on a duplicate key.
                    if (mCachedServers.ContainsKey(url))
                        return;

                    mCachedServers.Add(url, value);
                }
            }

            public void DisableForTesting()
            {
                // Turns both TryGet and Set into no-ops for the rest of this cache's life, since
                // nothing recreates the dictionary.
                mCachedServers = null;
            }

            //url, value (host, port)
            Dictionary<string, PlasticServer> mCachedServers =
                new Dictionary<string, PlasticServer>();
        }

        public void SetAlternativeCloudServer(string alternativeCloudServerUrl)
        {
            // The alternative server is itself parsed by FromString and so is stored in the cache;
            // a string without a port or a recognised alias becomes Invalid, which IsCloudHost
            // then ignores.
            mAlternativeCloudServer = FromString(alternativeCloudServerUrl);
        }

        public PlasticServer FromString(string url)
        {
            if (url == null)
                return PlasticServer.Invalid;

            PlasticServer result;
            if (mPlasticServerCache.TryGet(url, out result))
                return result;

            string originalUrl = url;

            // Null when the string has no "://" separator, e.g. "myhost:8087"; ParseHost may still
            // set it through the ref argument.
            string protocol = ParseProcotol(url);
            string host;
            int port;
            string org;
            string cloudAlias;
            bool bIsLocalOnly;

            ParseHost(url, mAlternativeCloudServer, ref protocol,
                out host, out port, out org, out cloudAlias, out bIsLocalOnly);

            // An empty host covers every unrecognised form, such as a bare "myhost" with no port
            // or "myhost:abc"; Invalid is cached as well, so repeated bad input is not reparsed.
            if (string.IsNullOrEmpty(host))
            {
                mPlasticServerCache.Set(url, PlasticServer.Invalid);
                return PlasticServer.Invalid;
            }

            // Reached for plain host:port input that names neither a cloud nor the local server,
            // e.g. "myhost:8087" gets protocol "plastic".
            if (string.IsNullOrEmpty(protocol))
                protocol = "plastic";

            result = new PlasticServer(
                originalUrl, protocol, host, port, org, cloudAlias,
                bIsLocalOnly, GetFullFormedUrl(protocol, host, port));

            mPlasticServerCache.Set(url, result);

            return result;
        }

        public bool IsCloudUrl(string url)
        {
            PlasticServer plasticServer = FromString(url);
            // Invalid is a single shared instance, so a reference comparison is enough here.
            if (plasticServer == PlasticServer.Invalid)
                return false;

            return plasticServer.IsCloud;
        }

        static void ParseHost(
            string url,
            PlasticServer alternativeCloudServer,
            ref string protocol,
            out string host,
            out int port,
            out string organization,
            out string cloudAlias,
            out bool bIsLocalOnly)
        {
            string withoutProtocol = SafeExtractProtocol(url, protocol);

            string serverPart = SafeExtractUri(withoutProtocol);

            organization = ServerOrganizationParser.GetOrganizationFromServer(serverPart);

            if (!string.IsNullOrEmpty(organization))
            {
                serverPart = ServerOrganizationParser.GetServerWithoutOrganization(serverPart);
            }

            // The outputs are reset here because none of the three branches below may run; host
            // then stays empty and FromString returns Invalid.
            host = string.Empty;
            cloudAlias = string.Empty;
            port = 0;
            bIsLocalOnly = false;
            string cloudAliasFound = string.Empty;

            // A colon means an explicit port and is checked first, so a cloud name or "local"
            // written with a port is parsed as a plain host and is recognised as cloud only by the
            // second IsCloudHost check below.
            if (serverPart.Contains(":"))
            {
                ParseHostWithPort(
                    serverPart, out host, out port);
            }
            else if (IsCloudHost(serverPart, alternativeCloudServer, out cloudAliasFound))
            {
                ParseCloudAlias(out host, out port, ref protocol);
            }
            else if (IsLocalOnlyServer(serverPart))
            {
                ParseLocalOnlyServerAlias(out host, out port, out protocol, out bIsLocalOnly);
            }

            // cloudAliasFound is string.Empty when the colon branch ran and null when IsCloudHost
            // failed; either way cloudAlias stays empty.
            if (!string.IsNullOrEmpty(cloudAliasFound))
                cloudAlias = cloudAliasFound;

            if (string.IsNullOrEmpty(host))
                return;

            // This second check on the resolved host catches cloud host names given with an
            // explicit port; it supplies ssl only when no protocol was given and overwrites the
            // alias only on a match.
            if (IsCloudHost(host, alternativeCloudServer, out cloudAliasFound))
            {
                if (string.IsNullOrEmpty(protocol))
                        protocol = "ssl";

                if (!string.IsNullOrEmpty(cloudAliasFound))
                    cloudAlias = cloudAliasFound;
            }
        }

        static string SafeExtractUri(string serverPart)
        {
            string serverUri = serverPart;

            // Only a slash after the first character cuts the string; a leading slash (index 0) or
            // no slash leaves it whole.
            int separatorIdx = serverPart.IndexOf('/');

            if (separatorIdx > 0)
                serverUri = serverPart.Substring(0, separatorIdx);

            return serverUri;
        }

        static void ParseHostWithPort(
             string hostPart, out string host, out int port)
        {
            // "myhost:8087" splits into "myhost" and "8087"; if the second part is not an integer,
            // TryParse leaves port 0 and host stays empty, which makes the whole parse Invalid.
            // Parts after the second are ignored.
            string[] serverParts = hostPart.Split(':');

            host = string.Empty;

            if (!int.TryParse(serverParts[1], out port))
                return;

            host = serverParts[0];
        }

        static void ParseCloudAlias(
            out string host, out int port, ref string protocol)
        {
            // A placeholder host and port -1 are stored; because -1 marks the port as not given,
            // PlasticServer.SetHostAndPortForCloudServer can later replace both.
            host = UNRESOLVED_CLOUD_REGION_HOST_NAME;
            port = -1;

            // Only "sudt" and "ssl" are kept; any other protocol, null included, becomes "ssl".
            if (protocol != "sudt"
                && protocol != "ssl")
            {
                protocol = "ssl";
            }
        }

        static void ParseLocalOnlyServerAlias(
            out string host, out int port, out string protocol, out bool bIsLocalOnly)
        {
            // The "local" keyword maps to a fixed loopback address and port and always uses
            // "plastic", overriding any protocol in the input.
            host = LOCAL_ONLY_SERVER_HOST_NAME;
            port = LOCAL_ONLY_SERVER_PORT;
            bIsLocalOnly = true;
            protocol = "plastic";
        }

        internal static string SafeExtractProtocol(string url, string protocol)
        {
            // Protocol is null when ParseProcotol found no separator, so the whole string is the
            // server part.
            if (protocol == null) return url;

            //if the server string does not start with the protocol
            //it may be 127.0.0.1:8084 for example, so no protocol may be specified
            if (!url.StartsWith(protocol)) return url;

            return url.Substring(protocol.Length + ProtocolSeparator.Length);
        }

        static bool IsCloudHost(
            string host,
            PlasticServer alternativeCloudServer,
            out string cloudAlias)
        {
            if (string.IsNullOrEmpty(host))
            {
                cloudAlias = null;
                return false;
            }

            // Registered aliases are compared case-insensitively, but the alias is returned in its
            // registered spelling.
            foreach (string registeredCloudAlias in CloudServer.Aliases)
            {
                if (!host.Equals(registeredCloudAlias, StringComparison.InvariantCultureIgnoreCase))
                {
                    continue;
                }

                cloudAlias = registeredCloudAlias;
                return true;
            }

            // The two fixed cloud host names and the alternative server's host all report the
            // generic alias "cloud".
            if (host.Equals(CLOUD_HOST_NAME, StringComparison.InvariantCultureIgnoreCase)
                || host.Equals(CLOUD_AZURE_HOST_NAME, StringComparison.InvariantCultureIgnoreCase))
            {
                cloudAlias = "cloud";
                return true;
            }

            if (alternativeCloudServer != PlasticServer.Invalid
                && host.Equals(alternativeCloudServer.Host, StringComparison.OrdinalIgnoreCase))
            {
                cloudAlias = "cloud";
                return true;
            }

            cloudAlias = null;
            return false;
        }

        internal static string ParseProcotol(string url)
        {
            string[] parts = url.Split(new string[] { ProtocolSeparator },
                StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length < 2) return null;

            return parts[0];
        }

        internal static bool IsLocalOnlyServer(string host)
        {
            if (string.IsNullOrEmpty(host))
                return false;

            return host.Equals("local", StringComparison.InvariantCultureIgnoreCase);
        }

        static string GetFullFormedUrl(string protocol, string host, int port)
        {
            return string.Format("{0}{1}{2}:{3}",
                protocol, ProtocolSeparator, host, port);
        }

        /// <summary>
        /// Each builder has its own cache, so results are shared only between calls on the same
        /// instance.
        /// </summary>
        PlasticServerCache mPlasticServerCache = new PlasticServerCache();
        /// <summary>
        /// While Invalid, no alternative cloud host is recognised.
        /// </summary>
        PlasticServer mAlternativeCloudServer = PlasticServer.Invalid;

        const string CLOUD_HOST_NAME = "hosted.vendor.example";
        public const string UNRESOLVED_CLOUD_REGION_HOST_NAME = "pending-region.vendor.example";
        const string CLOUD_AZURE_HOST_NAME = "primary-host.vendor.example";

        internal const string ProtocolSeparator = "://";

        const string LOCAL_ONLY_SERVER_HOST_NAME = "127.0.0.1";
        const int LOCAL_ONLY_SERVER_PORT = 8084;
    }
}
