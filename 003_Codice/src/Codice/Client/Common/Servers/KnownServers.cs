/*
 * Gathers the server names the client offers by merging recently used servers, persisted profiles,
 * the plastic.servers file, a local entry, the configured default server and, on cloud edition,
 * servers fetched once from the web API. Every merge goes through CombineServers, which keeps the
 * first list's order and appends only names not already present, compared case-insensitively with
 * the invariant culture. Earlier sources therefore win on both order and spelling. Recently used
 * entries live in a config file pruned to 30 days, and cloud results are cached in static state
 * guarded by a lock.
 */
using System.Collections.Generic;

using Codice.Client.Common.WebApi;
using Codice.Client.Common.WebApi.Responses;

namespace Codice.Client.Common.Servers
{
    public static class KnownServers
    {
        ///<summary>
        /// For testing only.
        ///</summary>
        public static void InitRecentlyUsedForTesting(string recentlyUsedPath)
        {
            RecentlyUsed.InitForTesting(recentlyUsedPath);
        }

        public static bool NeedsToQueryCloudServer()
        {
            // True only on cloud edition before the cloud cache is filled, either by a query or by
            // InitializeForWindows; a failed query still fills the cache with an empty list.
            return EditionToken.IsCloudEdition() && !ServersFromCloud.IsInitialized;
        }

        public static List<string> Get(
            IPlasticWebRestApi restApi,
            ProfileManager profileManager)
        {
            // Recent servers come first, newest first, followed by every other known server not
            // already listed.
            return CombineServers.Combine(
                RecentlyUsed.GetList(),
                GetAllKnownServers(restApi, profileManager));
        }

        public static List<string> GetCombined(
            List<string> extraServers,
            IPlasticWebRestApi restApi,
            ProfileManager profileManager)
        {
            List<string> knownServers = CombineServers.Combine(
                RecentlyUsed.GetList(),
                GetAllKnownServers(restApi, profileManager));

            // Extra servers go last, and only when no known server already matches them ignoring
            // case.
            return CombineServers.Combine(knownServers, extraServers);
        }

        public static List<string> GetCombinedServersForRepositoryList(
            List<string> extraServers,
            IPlasticWebRestApi restApi,
            ProfileManager profileManager)
        {
            // Returns the same list as GetServersForRepositoryList with the extra servers
            // appended, so profile servers and recently used ones are left out.
            return CombineServers.Combine(
                GetServersForRepositoryList(restApi, profileManager),
                extraServers);
        }

        public static void AddRecent(string server)
        {
            // Loading drops entries older than the age limit, so saving rewrites the file without
            // them; the new use is stamped with the current local time, of which only the day is
            // written.
            RecentlyUsedServers recentlyUsed =
                RecentlyUsed.GetRecentlyUsedServers();

            recentlyUsed.AddRecent(server, System.DateTime.Now);

            RecentlyUsedServersSerializer.Save(
                recentlyUsed.Get(),
                RecentlyUsed.GetFile());
        }

        public static List<string> GetServersForRepositoryList(
            IPlasticWebRestApi restApi,
            ProfileManager profileManager)
        {
            // Passing an empty profile list means only stored, local, default and cloud servers
            // are returned.
            return GetServers(restApi, new List<string>(0));
        }

        static List<string> GetAllKnownServers(IPlasticWebRestApi restApi, ProfileManager profileManager)
        {
            return GetServers(restApi, ServersFromProfiles.GetAll(profileManager));
        }

        static List<string> GetServers(IPlasticWebRestApi restApi, List<string> fromProfiles)
        {
            // Worked example: profiles [b, c] and stored [a, B] combine to [b, c, a]. Dvcs edition
            // then adds local, and a default server d is put in front, giving [d, b, c, a, local].
            // A default that is already in the list, such as a, is not moved to the front.
            List<string> storedServers = PlasticServersFile.GetServers();

            List<string> all = CombineServers.Combine(fromProfiles, storedServers);

            if (!ServerList.ContainsIgnoringCase(all, "local") && EditionToken.IsDvcsEdition())
                all.Add("local");

            // ClientConfig.Get is reached only once IsConfigured is true; unconfigured clients
            // also skip the cloud servers.
            if (!ClientConfig.IsConfigured())
                return all;

            CombineServers.InsertFirst(ClientConfig.Get().GetDefaultServer(), all);

            if (!EditionToken.IsCloudEdition())
                return all;

            // The cloud list starts with local, which Combine drops when it is already present,
            // and the cloud names land after all the others.
            return CombineServers.Combine(all, ServersFromCloud.GetServers(
                restApi,
                CmConnection.Get().BuildWebApiTokenForCloudEditionDefaultUser()));
        }

        static class RecentlyUsed
        {
            /// <summary>
            /// Sorted newest first, with ties falling back to the server name.
            /// </summary>
            internal static List<RecentlyUsedServers.Recent> GetList()
            {
                List<RecentlyUsedServers.Recent> result =
                    GetRecentlyUsedServers().Get();

                result.Sort(new RecentlyUsedServerComparer());

                return result;
            }

            internal static RecentlyUsedServers GetRecentlyUsedServers()
            {
                RecentlyUsedServers result = new RecentlyUsedServers();

                // TimeSpan.Days truncates, so an entry is kept until its age reaches 31 whole
                // days. For example, a date saved 30 days ago, read as midnight and checked at
                // noon, is 30.5 days old; Days is 30, so the entry is kept.
                result.Init(RecentlyUsedServersSerializer.Load(
                    GetFile(),
                    recent => (System.DateTime.Now - recent.LastUse).Days <= AGE_LIMIT_IN_DAYS));

                return result;
            }

            internal static string GetFile()
            {
                // A path set by InitForTesting is static and stays in effect for the rest of the
                // process.
                if (mPath != null)
                    return mPath;

                return Codice.Utils.ConfigFileLocation.GetConfigFilePath(RECENTLY_USED_SERVERS_FILE);
            }

            internal static void InitForTesting(string path)
            {
                mPath = path;
            }

            class RecentlyUsedServerComparer : IComparer<RecentlyUsedServers.Recent>
            {
                /// <summary>
                /// A later LastUse sorts first; equal dates are ordered by string.CompareTo on the
                /// server name, which is culture-sensitive.
                /// </summary>
                int IComparer<RecentlyUsedServers.Recent>.Compare(
                    RecentlyUsedServers.Recent x, RecentlyUsedServers.Recent y)
                {
                    if (x.LastUse > y.LastUse)
                        return -1;

                    if (x.LastUse < y.LastUse)
                        return 1;

                    return x.Server.CompareTo(y.Server);
                }
            }

            const string RECENTLY_USED_SERVERS_FILE = "recentservers.conf";
            const int AGE_LIMIT_IN_DAYS = 30;
            static string mPath;
        }

        public static class CombineServers
        {
            public static List<string> CombineForTesting(
                List<RecentlyUsedServers.Recent> recentServers,
                List<string> storedServers)
            {
                return Combine(recentServers, storedServers);
            }

            public static List<string> CombineForTesting(
                List<string> listA, List<string> listB)
            {
                return Combine(listA, listB);
            }

            public static void InsertFirstForTesting(
                string server, List<string> servers)
            {
                InsertFirst(server, servers);
            }

            /// <summary>
            /// Recent servers are copied in their given order, even if they repeat; a stored server
            /// is appended only when no entry matches it ignoring case.
            /// </summary>
            internal static List<string> Combine(
                List<RecentlyUsedServers.Recent> recentServers,
                List<string> storedServers)
            {
                List<string> result = new List<string>();

                foreach (RecentlyUsedServers.Recent recent in recentServers)
                    result.Add(recent.Server);

                foreach(string server in storedServers)
                {
                    if (!ServerList.ContainsIgnoringCase(result, server))
                        result.Add(server);
                }

                return result;
            }

            internal static List<string> Combine(List<string> listA, List<string> listB)
            {
                // Copying listA keeps its order and any duplicates it already holds. Items of
                // listB are checked against the growing result, so duplicates within listB are
                // dropped too; for example, [A, b] and [a, c, C] give [A, b, c].
                List<string> result = new List<string>(listA);

                foreach (string server in listB)
                {
                    if (!ServerList.ContainsIgnoringCase(result, server))
                        result.Add(server);
                }

                return result;
            }

            /// <summary>
            /// Changes the given list in place; a server already present in any casing is left
            /// where it is.
            /// </summary>
            internal static void InsertFirst(string server, List<string> servers)
            {
                if (ServerList.ContainsIgnoringCase(servers, server))
                    return;

                servers.Insert(0, server);
            }
        }

        internal static class ServersFromProfiles
        {
            /// <summary>
            /// Keeps the first casing of each profile server in profile order and drops later
            /// case-insensitive repeats.
            /// </summary>
            internal static List<string> GetAll(ProfileManager profileManager)
            {
                List<string> result = new List<string>();

                List<ServerProfile> serverProfiles =
                    profileManager.GetPersistentProfiles();

                if (serverProfiles.Count == 0)
                    return result;

                foreach (ServerProfile profile in serverProfiles)
                {
                    string server = profile.Server;

                    if (ServerList.ContainsIgnoringCase(result, server))
                        continue;

                    result.Add(server);
                }

                return result;
            }
        }

        static class ServerList
        {
            internal static bool ContainsIgnoringCase(
                List<string> list, string server)
            {
                // Linear scan using invariant-culture, case-insensitive equality, the rule every
                // merge in this class relies on.
                foreach(string serverInList in list)
                {
                    if (string.Equals(serverInList, server,
                        System.StringComparison.InvariantCultureIgnoreCase))
                        return true;
                }

                return false;
            }
        }

        static class PlasticServersFile
        {
            internal static List<string> GetServers()
            {
                List<string> result = new List<string>();

                // A missing file gives an empty list. Each line is trimmed, lines starting with //
                // are skipped, and case-insensitive repeats keep their first spelling.
                string path = Codice.Utils.ConfigFileLocation.GetConfigFilePath(SERVERS_FILE);

                if (!System.IO.File.Exists(path))
                    return result;

                using (System.IO.StreamReader sr =
                    new System.IO.StreamReader(path))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        line = line.Trim();

                        if (line.StartsWith("//"))
                            continue;

                        if (ServerList.ContainsIgnoringCase(result, line))
                            continue;

                        result.Add(line);
                    }

                    return result;
                }
            }

            const string SERVERS_FILE = "plastic.servers";
        }

        public static class ServersFromCloud
        {
            /// <summary>
            /// True once the cache holds any list, even an empty one left by a failed query.
            /// </summary>
            internal static bool IsInitialized
            {
                get
                {
                    lock (mLock)
                    {
                        return mCachedList != null;
                    }
                }
            }

            /// <summary>
            /// Seeds the cache with just the given server, so later lookups never query the web API
            /// until ResetForTesting clears it.
            /// </summary>
            public static void InitializeForWindows(string defaultCloudServer)
            {
                lock (mLock)
                {
                    mCachedList = new List<string>();
                    mCachedList.Add(defaultCloudServer);
                }
            }

            public static void ResetForTesting()
            {
                lock (mLock)
                {
                    mCachedList = null;
                }
            }

            internal static List<string> GetServers(
                IPlasticWebRestApi restApi,
                string webApiToken)
            {
                List<string> result = new List<string>();

                // local leads the cloud list, so it is offered even when the query returns
                // nothing.
                result.Add("local");

                result.AddRange(GetCachedCloudServers(
                    restApi, webApiToken));

                return result;
            }

            static List<string> GetCachedCloudServers(
                IPlasticWebRestApi restApi,
                string webApiToken)
            {
                // The lock makes concurrent first callers wait for a single query. Whatever comes
                // back, including an empty list after an error, is cached for the life of the
                // process, and the cached list itself is returned, not a copy.
                lock (mLock)
                {
                    if (mCachedList != null)
                        return mCachedList;

                    mCachedList = TryGetCloudServers(restApi, webApiToken);
                    return mCachedList;
                }
            }

            static List<string> TryGetCloudServers(
                IPlasticWebRestApi restApi, string webApiToken)
            {
                try
                {
                    // Any exception is logged and becomes an empty list, which is then cached like
                    // a real answer.
                    return GetCloudServers(restApi, webApiToken);
                }
                catch (System.Exception ex)
                {
                    mLog.ErrorFormat(
                        "There was an error retrieving Cloud organizations: {0}",
                        ex.Message);

                    mLog.DebugFormat("StackTrace:{0}{1}",
                        System.Environment.NewLine,
                        ex.StackTrace);

                    return new List<string>(0);
                }
            }

            static List<string> GetCloudServers(
                IPlasticWebRestApi restApi, string webApiToken)
            {
                OrganizationsResponse response = restApi.GetCloudServers(webApiToken);

                List<string> result = new List<string>();

                // An error in the response gives an empty list without logging.
                if (response.Error != null)
                    return result;

                return response.CloudServers;
            }

            static readonly Codice.LogWrapper.ILog mLog =
              Codice.LogWrapper.LogManager.GetLogger("KnownServers.CloudEdition");

            /// <summary>
            /// Guards every read and write of mCachedList.
            /// </summary>
            static object mLock = new object();
            static List<string> mCachedList = null;
        }
    }
}
