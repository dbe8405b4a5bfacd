/*
 * Builds the organization record (name, server type, user) that tracked events carry, from a
 * repository spec, the configured default server, a server profile or explicit values. For a
 * repository spec, the server string is parsed with the connection's BuildPlasticServer. A cloud
 * server gives its organization directly. A local-only server in the cloud edition falls back to
 * the repository's replication sources, and a cloud server is accepted only when
 * GetCloudServer.IfUnique finds that all sources agree. The user name comes from the profile
 * matched to the server, or from the client's default profile when none matches.
 */
using Codice.Client.Common;
using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Interfaces;

using PlasticPipe;

using CodiceApp.EventTracking;

namespace Codice.Client.Common.EventTracking
{
    public static class GetCloudOrganization
    {
        /// <summary>
        /// Finds the cloud server a local repository replicates from, so a local-only server can
        /// still be linked to a cloud organization.
        /// </summary>
        public class CloudServerReplicationSourceFinder
        {
            /// <summary>
            /// Returns null when the repository has no replication sources, when the sources do not
            /// all resolve to one cloud server, or when any step throws.
            /// </summary>
            internal static PlasticServer FromReplicationSources(
                RepositorySpec repSpec,
                BuildPlasticServer buildPlasticServer)
            {
                try
                {
                    // The query below takes the repository's id rather than the spec, so the spec
                    // is resolved to its repository info first.
                    RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);

                    Query query = new Query();
                    query.ObjectType = EnumQueryObjectType.ReplicationSource;
                    IItemHandler cmConnectionHandler = CmConnection.Get().GetItemHandler(repSpec.Server);
                    // The result is cast with "as", so a result that is not a list becomes null
                    // and is handled like an empty list.
                    System.Collections.IList replSourceList = cmConnectionHandler.ExecuteSimpleQuery(repInfo.Id, query) as System.Collections.IList;
                    if (replSourceList == null || replSourceList.Count == 0)
                        return null;

                    System.Collections.Generic.List<string> replSourceServers = new System.Collections.Generic.List<string>();
                    foreach (Codice.CM.Common.Replication.ReplicationSourceInfo info in replSourceList)
                    {
                        // Sources without a server are skipped. If every source is skipped, the
                        // list stays empty and IfUnique returns null.
                        if (string.IsNullOrEmpty(info.Server))
                            continue;
                        replSourceServers.Add(info.Server);
                    }

                    return GetCloudServer.IfUnique(replSourceServers, buildPlasticServer);
                }
                catch (System.Exception ex)
                {
                    // Errors are swallowed and turned into null, so the caller sees "no
                    // organization" rather than an exception. The stack trace is logged only at
                    // debug level.
                    mLog.ErrorFormat("Cannot get replication source for event trackin. Error:{0}", ex.Message);
                    mLog.DebugFormat("Stack trace:{0}{1}", System.Environment.NewLine, ex.StackTrace);
                    return null;
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order: a cloud server answers directly, any other server leaves
        /// unless this is the cloud edition and the server is local-only, and only then are
        /// replication sources queried. Every path that finds no organization returns null.
        /// </summary>
        public static EventCloudOrganizationInfo FromRepSpec(RepositorySpec repSpec)
        {
            mLog.DebugFormat("Resolving cloud organization for rep '{0}'", repSpec);

            PlasticServer realServer = CmConnection.Get().GetBuildPlasticServer().FromString(repSpec.Server);

            // For a cloud server, the organization is read from the parsed server string and no
            // repository query is made.
            if (realServer.IsCloud)
            {
                if (string.IsNullOrEmpty(realServer.Organization))
                {
                    mLog.DebugFormat("No cloud organization retrieved for rep '{0}'", repSpec);
                    return null;
                }

                mLog.DebugFormat("Found organization '{0}'", realServer.Organization);

                return new EventCloudOrganizationInfo
                {
                    Name = realServer.Organization,
                    ServerType = EventCloudOrganizationInfo.GetServerType(realServer.IsCloud),
                    User = GetUserFromProfiles(repSpec.Server, CmConnection.Get().GetProfileManager())
                };
            }

            // For example, a non-cloud edition, or a cloud edition pointing at a server that is
            // not local-only, returns null here.
            if (!EditionToken.IsCloudEdition() || !realServer.IsLocalOnly)
            {
                mLog.DebugFormat("Rep '{0}' is not a local server. Organization can't be retrieved.", repSpec);
                return null;
            }

            mLog.Debug("Trying to get organization from replication sources");
            PlasticServer cloudServer = CloudServerReplicationSourceFinder
                .FromReplicationSources(
                    repSpec,
                    CmConnection.Get().GetBuildPlasticServer());

            if (cloudServer == null)
            {
                mLog.Debug("No server guessed from replication sources. Organization can't be retrieved.");
                return null;
            }

            mLog.DebugFormat("Guessed server '{0}' from replication sources", cloudServer);

            if (string.IsNullOrEmpty(cloudServer.Organization))
            {
                mLog.DebugFormat("No cloud organization retrieved for rep '{0}'", cloudServer);
                return null;
            }

            mLog.DebugFormat("Found organization '{0}'", cloudServer.Organization);

            // The name comes from the replication source's cloud server, but ServerType is taken
            // from realServer, which is not cloud on this path because cloud servers returned
            // earlier.
            return new EventCloudOrganizationInfo
            {
                Name = cloudServer.Organization,
                ServerType = EventCloudOrganizationInfo.GetServerType(realServer.IsCloud),
                User = GetUserFromProfiles(repSpec.Server, CmConnection.Get().GetProfileManager())
            };
        }

        /// <summary>
        /// Returns null when no default server is configured, or when neither a matching profile
        /// nor a default profile exists. ServerType is always the literal "cloud".
        /// </summary>
        public static EventCloudOrganizationInfo FromDefaultServer()
        {
            string defaultServer = ClientConfig.Get().GetDefaultServer();

            if (string.IsNullOrEmpty(defaultServer))
                return null;

            PlasticServer realServer = CmConnection.Get().GetBuildPlasticServer().FromString(defaultServer);

            // If the default server does not parse to a valid cloud server, the raw default server
            // string is used as the organization name.
            string organizationName = realServer != PlasticServer.Invalid && realServer.IsCloud ?
                realServer.Organization : defaultServer;

            ServerProfile profile =
                CmConnection.Get().GetProfileManager().GetProfileForServer(defaultServer) ??
                ClientConfig.Get().GetDefaultProfile();

            if (profile == null) return null;

            return new EventCloudOrganizationInfo
            {
                Name = organizationName,
                ServerType = "cloud",
                User = GetUserFromServerProfile(profile)
            };
        }

        /// <summary>
        /// Unlike the overload below, this one looks up the profile from the server string, with a
        /// fallback to the default profile.
        /// </summary>
        public static EventCloudOrganizationInfo FromOrganizationInfo(
            string organizationName,
            string server,
            bool isCloudServer)
        {
            return new EventCloudOrganizationInfo
            {
                Name = organizationName,
                ServerType = EventCloudOrganizationInfo.GetServerType(isCloudServer),
                User = GetUserFromProfiles(server, CmConnection.Get().GetProfileManager())
            };
        }

        public static EventCloudOrganizationInfo FromOrganizationInfo(
            string organizationName,
            ServerProfile profile,
            bool isCloudServer)
        {
            return new EventCloudOrganizationInfo
            {
                Name = organizationName,
                ServerType = EventCloudOrganizationInfo.GetServerType(isCloudServer),
                User = GetUserFromServerProfile(profile)
            };
        }

        /// <summary>
        /// The organization string passes through CloudServer.GetOrganizationName, and the server
        /// type is always cloud.
        /// </summary>
        public static EventCloudOrganizationInfo FromUserAndOrganization(
            string user,
            string organization)
        {
            return new EventCloudOrganizationInfo
            {
                Name = CloudServer.GetOrganizationName(organization),
                ServerType = EventCloudOrganizationInfo.GetServerType(true),
                User = user
            };
        }

        /// <summary>
        /// Returns null for a null profile. Otherwise the name follows GetOrganizationName's
        /// precedence.
        /// </summary>
        public static EventCloudOrganizationInfo FromServerProfile(
            ServerProfile profile,
            string defaultCloudServer)
        {
            if (profile == null)
                return null;

            return new EventCloudOrganizationInfo
            {
                Name = GetOrganizationName(defaultCloudServer, profile.Server),
                ServerType = EventCloudOrganizationInfo.GetServerType(true),
                User = GetUserFromServerProfile(profile)
            };
        }

        /// <summary>
        /// A non-empty defaultCloudServer wins unchanged. If it is empty, the name is derived from
        /// the profile's server. If both are empty, the result is an empty string.
        /// </summary>
        static string GetOrganizationName(string defaultCloudServer, string profileServer)
        {
            if (!string.IsNullOrEmpty(defaultCloudServer))
                return defaultCloudServer;

            if (!string.IsNullOrEmpty(profileServer))
                return CloudServer.GetOrganizationName(profileServer);

            return string.Empty;
        }

        static string GetUserFromProfiles(
            string server,
            ProfileManager profileManager)
        {
            return GetUserFromServerProfile(GetProfile(server, profileManager));
        }

        /// <summary>
        /// Expects a non-null profile, because its working mode, security config and server are
        /// read directly.
        /// </summary>
        static string GetUserFromServerProfile(ServerProfile profile)
        {
            return new UserNameResolver().GetUserName(
                profile.WorkingMode,
                profile.SecurityConfig,
                profile.Server);
        }

        /// <summary>
        /// A profile registered for the server takes priority. Otherwise the client's default
        /// profile is used, which may itself be null.
        /// </summary>
        static ServerProfile GetProfile(
            string server,
            ProfileManager profileManager)
        {
            ServerProfile profile = profileManager.GetProfileForServer(server);

            if (profile != null)
                return profile;

            return ClientConfig.Get().GetDefaultProfile();
        }

        static readonly ILog mLog = LogManager.GetLogger("GetCloudOrganization");
    }
}
