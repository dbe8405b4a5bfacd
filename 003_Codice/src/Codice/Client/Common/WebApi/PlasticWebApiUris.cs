/*
 * Resolves the REST endpoints that the web API client calls. Alias and base-URI pairs are read
 * from a user configuration file. When that file is absent, empty or unreadable, a built-in list
 * is used instead. An optional companion file maps whole request URIs to replacements. Both are
 * loaded once in the constructor and kept in readonly fields. Every getter passes a base URI, a
 * path template and escaped arguments through BuildUri, which fills the template and applies any
 * redirection.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Codice.Client.Common.WebApi
{
    public class PlasticWebApiUris
    {
        /// <summary>
        /// Pairs a cloud alias with the base URI that requests for that alias are resolved against;
        /// both fields are set once in the constructor.
        /// </summary>
        public class EndpointUri
        {
            public readonly string CloudAlias;
            public readonly Uri RestBaseUri;

            public EndpointUri(string cloudAlias, Uri restBaseUri)
            {
                CloudAlias = cloudAlias;
                RestBaseUri = restBaseUri;
            }

            /// <summary>
            /// Returns null when the file does not exist or when reading it throws, and an empty
            /// list when no line yields an entry, as with a file of only blank and comment lines;
            /// GetUrisToUse falls back to the defaults in both cases. A URI that cannot be parsed
            /// throws inside ParseLine, so the catch drops every entry of the file, not only that
            /// line.
            /// </summary>
            public static List<EndpointUri> ReadFromFile(string filePath)
            {
                if (!File.Exists(filePath))
                    return null;

                var uris = new List<EndpointUri>();

                try
                {
                    using (FileStream fs = File.OpenRead(filePath))
                    {
                        using (StreamReader sr = new StreamReader(fs))
                        {
                            string line;
                            while ((line = sr.ReadLine()) != null)
                            {
                                var uriInfo = ParseLine(line);
                                if (uriInfo != null)
                                    uris.Add(uriInfo);
                            }
                        }
                    }

                    return uris;
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Cannot read URIs specified at '{0}'. {1}", filePath, ex.Message);
                    mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                    return null;
                }
            }

            static EndpointUri ParseLine(string line)
            {
                if (line == null)
                    return null;

                line = line.Trim();

                if (string.IsNullOrEmpty(line))
                    return null;

                // Checked after trimming, so an indented line that starts with // is still a
                // comment.
                if (line.StartsWith(COMMENT_PREFIX))
                    return null;

                if (line.IndexOf(LINE_SEPARATOR) < 0)
                    return new EndpointUri(DEFAULT_CLOUD_ALIAS, new Uri(line));

                string[] parts = line.Split(LINE_SEPARATOR);
                if (parts.Length != 2)
                {
                    mLog.DebugFormat("Malformed line in webapi.conf: '{0}'", line);
                    return null;
                }

                return new EndpointUri(parts[0], new Uri(parts[1]));
            }

            private const char LINE_SEPARATOR = ';';
            private const string COMMENT_PREFIX = "//";
            private const string DEFAULT_CLOUD_ALIAS = "cloud";
        }

        /// <summary>
        /// The getters read entries by position, matching the order of DEFAULT_URIS: index 0 is the
        /// default cloud endpoint, 2 events, 3 the services endpoint and 4 the last cloud endpoint.
        /// A user file therefore needs at least five entries in that order, or those getters throw
        /// from the list indexer.
        /// </summary>
        private readonly List<EndpointUri> mUrisToUse;
        /// <summary>
        /// Null when the redirections file is absent or unreadable, and BuildUri then fills
        /// templates directly.
        /// </summary>
        private readonly Dictionary<Uri, Uri> mRedirections;

        /// <summary>
        /// Index 1 is reached only through alias lookup; the other entries are also read by
        /// position.
        /// </summary>
        private static readonly List<EndpointUri> DEFAULT_URIS = new List<EndpointUri>
        {
            new EndpointUri("cloud", new Uri("https://www.scmhub.example")),
            new EndpointUri("cloud.cn", new Uri("https://cn.scmhub.example")),
            new EndpointUri(EVENTS_ALIAS, new Uri("https://events.scmhub.example")),
            new EndpointUri(UNITY_SERVICES_ALIAS, new Uri("https://services.enginecorp.example")),
            new EndpointUri(UNITY_CLOUD_ALIAS, new Uri("https://cloud.enginecorp.example")),
        };

        private const string EVENTS_ALIAS = "events";
        private const string UNITY_SERVICES_ALIAS = "unityservices";
        private const string UNITY_CLOUD_ALIAS = "unitycloud";
        private const string USER_DEFINED_URIS_FILE = "webapi.conf";
        private const string COMMENT_PREFIX = "//";
        private const string REDIRECTION_SEPARATOR = "->";

        /// <summary>
        /// Reads the user file from the standard configuration location, with DEFAULT_URIS as the
        /// fallback.
        /// </summary>
        public static PlasticWebApiUris BuildDefault()
        {
            return new PlasticWebApiUris(
                Codice.Utils.ConfigFileLocation.GetConfigFilePath(USER_DEFINED_URIS_FILE),
                DEFAULT_URIS);
        }

        public PlasticWebApiUris(string configFilePath, List<EndpointUri> defaultUris)
        {
            mUrisToUse = GetUrisToUse(configFilePath, defaultUris);
            // The redirections file sits next to the URI file: for ".../webapi.conf" it is
            // ".../webapi.conf.redirections".
            mRedirections = GetRedirections(configFilePath + ".redirections");
        }

        /// <summary>
        /// Uses the first configured entry, which is also the fallback for aliases that are not
        /// found.
        /// </summary>
        public Uri GetFullUri(string partialUri, params string[] args)
        {
            return BuildUri(mUrisToUse[0].RestBaseUri, partialUri, mRedirections, args);
        }

        public string GetPlasticCloudUriString(string partialUri)
        {
            return BuildUri(mUrisToUse[0].RestBaseUri, partialUri, mRedirections).OriginalString;
        }

        public Uri GetEventsUri(string partialUri, params string[] args)
        {
            return BuildUri(mUrisToUse[2].RestBaseUri, partialUri, mRedirections, args);
        }

        public Uri GetUnityServicesUri(string partialUri, params string[] args)
        {
            return BuildUri(mUrisToUse[3].RestBaseUri, partialUri, mRedirections, args);
        }

        public string GetUnityServicesBaseUrl()
        {
            return mUrisToUse[3].RestBaseUri.OriginalString;
        }

        public string GetUnityCloudUriString(string partialUri)
        {
            return BuildUri(mUrisToUse[4].RestBaseUri, partialUri, mRedirections).OriginalString;
        }

        /// <summary>
        /// A server string that cannot be parsed, or that names a non-cloud server, gets the
        /// default endpoint; a cloud server is routed by its alias.
        /// </summary>
        public Uri GetFullUriForCloudServer(string cloudServer, string partialUri, params string[] args)
        {
            var buildPlasticServer = new PlasticPipe.BuildPlasticServer();
            PlasticPipe.PlasticServer server = buildPlasticServer.FromString(cloudServer);

            if (server == null || !server.IsCloud)
                return GetFullUri(partialUri, args);

            return GetFullUriForCloudAlias(server.CloudAlias, partialUri, args);
        }

        public Uri GetFullUriForCloudAlias(string cloudAlias, string partialUri, params string[] args)
        {
            return BuildUri(
                FindBaseUriForCloudAlias(mUrisToUse, cloudAlias),
                partialUri,
                mRedirections,
                args);
        }

        public string GetDefaultCloudAlias()
        {
            return mUrisToUse[0].CloudAlias;
        }

        /// <summary>
        /// Each argument is percent-escaped before it goes into the template, so "a b/c" becomes
        /// "a%20b%2Fc" and cannot add path segments or query parameters. Resolution follows
        /// standard relative-URI rules: a template starting with "/" replaces the base URI's path,
        /// while one without it resolves against the base's last segment.
        /// </summary>
        static Uri BuildUri(
            Uri baseUri,
            string partialUri,
            Dictionary<Uri, Uri> redirections,
            params string[] args)
        {
            string[] escapedArgs = new string[args.Length];
            for (int i = 0; i < args.Length; i++)
                escapedArgs[i] = Uri.EscapeDataString(args[i]);

            // With redirections loaded, formatting moves into ApplyRedirection so that the lookup
            // can use the unformatted template.
            if (redirections != null)
                return ApplyRedirection(baseUri, partialUri, redirections, escapedArgs);

            string modifiedPartialUri = string.Format(partialUri, escapedArgs);
            return new Uri(baseUri, modifiedPartialUri);
        }

        static Uri ApplyRedirection(
            Uri baseUri,
            string partialUri,
            Dictionary<Uri, Uri> redirections,
            string[] requestParams)
        {
            // The lookup key is built from the template with its placeholders still in it.
            // Redirection entries must be written in that form, and a target may carry the same
            // placeholders, which are filled afterwards.
            var resultUri = new Uri(baseUri, partialUri);

            if (redirections.ContainsKey(resultUri))
                resultUri = redirections[resultUri];

            return new Uri(
                string.Format(resultUri.OriginalString, requestParams),
                UriKind.Absolute);
        }

        /// <summary>
        /// Matching ignores case and returns the first hit, so with two entries for one alias the
        /// earlier one wins. No match logs a warning and uses the first entry.
        /// </summary>
        static Uri FindBaseUriForCloudAlias(List<EndpointUri> uris, string cloudAlias)
        {
            foreach (EndpointUri uri in uris)
            {
                if (string.Compare(
                    uri.CloudAlias,
                    cloudAlias,
                    StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    return uri.RestBaseUri;
                }
            }

            mLog.WarnFormat(
                "Didn't find a valid REST endpoint for cloud alias '{0}'. Defaulting to '{1}'",
                cloudAlias,
                uris[0].RestBaseUri);

            return uris[0].RestBaseUri;
        }

        /// <summary>
        /// A missing or failing file (null) is logged at debug level and an empty result at warning
        /// level; both fall back to the defaults.
        /// </summary>
        static List<EndpointUri> GetUrisToUse(
            string configFilePath,
            List<EndpointUri> defaultUris)
        {
            List<EndpointUri> uris = EndpointUri.ReadFromFile(configFilePath);

            if (uris == null)
            {
                mLog.DebugFormat(
                    "No user defined URIs in '{0}'. Will use default URIs.",
                    configFilePath);

                return defaultUris;
            }

            if (uris.Count == 0)
            {
                mLog.WarnFormat(
                    "User defined URIs using '{0}', but the file is empty or could not be parsed! Will use default URIs!",
                    configFilePath);

                return defaultUris;
            }

            return uris;
        }

        /// <summary>
        /// Each non-comment line reads "from -&gt; to", split on the literal "-&gt;" with both
        /// sides trimmed. Lines without exactly one separator are skipped, and a repeated source
        /// URI keeps its last target because the indexer overwrites. An unparsable URI throws and
        /// drops the whole file, returning null so that no redirection applies.
        /// </summary>
        static Dictionary<Uri, Uri> GetRedirections(string filePath)
        {
            if (!File.Exists(filePath))
                return null;

            var result = new Dictionary<Uri, Uri>();

            try
            {
                using (FileStream fs = File.OpenRead(filePath))
                {
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        string line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            line = line.Trim();

                            if (string.IsNullOrEmpty(line) || line.StartsWith(COMMENT_PREFIX))
                                continue;

                            string[] parts = line.Split(
                                new[] { REDIRECTION_SEPARATOR },
                                StringSplitOptions.None);

                            if (parts.Length != 2)
                            {
                                mLog.DebugFormat("Malformed line in redirections file: '{0}'", line);
                                continue;
                            }

                            var fromUri = new Uri(parts[0].Trim());
                            var toUri = new Uri(parts[1].Trim());
                            result[fromUri] = toUri;
                        }
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Cannot read redirections specified at '{0}'. {1}", filePath, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("RestApi");
    }
}
