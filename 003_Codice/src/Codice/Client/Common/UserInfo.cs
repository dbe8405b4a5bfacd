/*
 * Maps user and group names to SEIDs and back for each server, caches the results, and tracks the
 * current user. UserInfo is a process-wide instance built from client configuration or from a
 * supplied retriever. Each server gets its own Cache, created on first use. A lookup checks that
 * cache first, then Resolver, which answers the everybody and owner SEIDs itself and otherwise
 * asks a retriever: the configured one for the default server, or a new one for any other server.
 * A failed remote name lookup switches off resolution for that server, so later lookups return raw
 * SEID data until the caches are cleared by Reset or Configure.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.Common
{
    public class UserInfo
    {
        /// <summary>
        /// Backend that UserInfo asks for lookups. Callers index the result of GetNamesFromSEIDs in
        /// step with its input, so it must return one entry per SEID, in the same order.
        /// </summary>
        public interface IUserInfoRetriever
        {
            SEID GetCurrentUser();
            SEID GetSEIDFromName(string name, bool bGroup);
            string GetNameFromSEID(SEID seid);
            List<string> GetNamesFromSEIDs(List<SEID> seids);
            bool IsUserAdministrator(SEID seid);
            SEIDWorkingMode GetWorkingMode();
        }

        /// <summary>
        /// Per-server lookup state; every map and the flag are read and written only under
        /// mSyncLock. Users and groups are kept in separate name maps, so a user and a group with
        /// the same name do not overwrite each other.
        /// </summary>
        class Cache
        {
            internal bool IsUserResolutionEnabled()
            {
                lock (mSyncLock)
                {
                    return mIsUserResolutionEnabled;
                }
            }

            internal bool TryGetSeidFromName(string name, bool bIsGroup, out SEID seid)
            {
                lock (mSyncLock)
                {
                    if (bIsGroup)
                        return mSEIDCacheGroup.TryGetValue(name, out seid);

                    return mSEIDCacheUser.TryGetValue(name, out seid);
                }
            }

            internal bool TryGetNameFromSeid(SEID seid, out string name)
            {
                lock (mSyncLock)
                {
                    return mNamesCache.TryGetValue(seid, out name);
                }
            }

            /// <summary>
            /// A null SEID is ignored. Existing entries are overwritten. The map used is chosen by
            /// seid.IsGroup, not by the flag the caller passed when looking the name up.
            /// </summary>
            internal void SetSeid(string name, SEID seid)
            {
                if (seid == null)
                {
                    return;
                }

                lock (mSyncLock)
                {
                    mNamesCache[seid] = name;

                    if (seid.IsGroup)
                    {
                        mSEIDCacheGroup[name] = seid;
                        return;
                    }

                    mSEIDCacheUser[name] = seid;
                }
            }

            /// <summary>
            /// Stays off until Clear, so one failed lookup makes every later lookup on this server
            /// fall back to raw SEID data.
            /// </summary>
            internal void DisableUserResolution()
            {
                lock (mSyncLock)
                {
                    mIsUserResolutionEnabled = false;
                }
            }

            internal void Clear()
            {
                lock (mSyncLock)
                {
                    mSEIDCacheUser.Clear();
                    mSEIDCacheGroup.Clear();
                    mNamesCache.Clear();
                    // Clearing also switches resolution back on, giving the server a fresh try.
                    mIsUserResolutionEnabled = true;
                }
            }
            
            Dictionary<string, SEID> mSEIDCacheGroup =
                new Dictionary<string, SEID>();
            Dictionary<string, SEID> mSEIDCacheUser =
                new Dictionary<string, SEID>();
            Dictionary<SEID, string> mNamesCache =
                new Dictionary<SEID, string>();
            bool mIsUserResolutionEnabled = true;

            object mSyncLock = new object();
        }

        /// <summary>
        /// Stateless helpers that handle the fixed everybody and owner SEIDs locally before falling
        /// back to a retriever.
        /// </summary>
        static class Resolver
        {
            internal static string GetNameFromSeid(SEID seid, IUserInfoRetriever retriever)
            {
                if (seid == null)
                    return string.Empty;

                if (IsKnownSEID(seid))
                    return GetNameFromKnownSEID(seid);

                string name = retriever.GetNameFromSEID(seid);

                // An empty or null answer from the retriever falls back to the SEID's raw data, so
                // callers never get an empty name for a non-null SEID.
                if (string.IsNullOrEmpty(name))
                    name = seid.Data;

                return name;
            }

            internal static bool IsKnownSEID(SEID seid)
            {
                return seid.Equals(SEIDConsts.EVERYBODY_SEID) ||
                    seid.Equals(SEIDConsts.OWNER_SEID);
            }

            internal static string GetNameFromKnownSEID(SEID seid)
            {
                if (seid.Equals(SEIDConsts.EVERYBODY_SEID))
                    return SEIDConsts.EVERYBODY_SEID_SHORT_NAME;

                if (seid.Equals(SEIDConsts.OWNER_SEID))
                    return SEIDConsts.OWNER_SEID_NAME;

                return string.Empty;
            }

            internal static List<string> GetNamesFromSeids(
                List<SEID> seids, IUserInfoRetriever userInfoRetriever)
            {
                // Passes the list through without any known-SEID handling;
                // ResolveUserNamesOnServer and GetUncachedSeids remove those SEIDs before calling
                // this.
                return userInfoRetriever.GetNamesFromSEIDs(seids);
            }

            internal static SEID GetSeidFromName(
                string name, bool bIsGroup, IUserInfoRetriever retriever)
            {
                if (string.IsNullOrEmpty(name))
                    return null;

                // The match is exact and case-sensitive, so only the exact short name maps to the
                // fixed everybody SEID.
                if (name.Equals(SEIDConsts.EVERYBODY_SEID_SHORT_NAME))
                    return SEIDConsts.EVERYBODY_SEID;

                if (name.Equals(SEIDConsts.OWNER_SEID_NAME))
                    return SEIDConsts.OWNER_SEID;

                return retriever.GetSEIDFromName(name, bIsGroup);
            }
        }

        IUserInfoRetriever mRetriever;

        /// <summary>
        /// One Cache per server string, keyed exactly as given after an empty server is replaced by
        /// the default; GetCache guards this map with lock(this).
        /// </summary>
        Dictionary<string, Cache> mCaches = new Dictionary<string, Cache>();

        object mCurrentuserLock = new object();
        /// <summary>
        /// Fetched lazily by GetCurrentSEID and cleared by RecalculateCredentialsIfModeIsLdap; both
        /// run under mCurrentuserLock.
        /// </summary>
        SEID mCurrentUser = null;

        /// <summary>
        /// Batch size for CacheNamesFromSeidsOnServer; for example, 1201 uncached SEIDs are sent as
        /// batches of 500, 500 and 201.
        /// </summary>
        const int MAX_SEIDS_PER_CALL = 500;

        public static void Configure(SEIDWorkingMode workingMode)
        {
            Configure(UserInfoRetriever.CreateFromSecurityConfig(
                ClientConfig.Get().GetDefaultServer(), workingMode,
                ClientConfig.Get().GetSecurityConfig(), CmConnection.Get()));
        }

        public static void Configure(IUserInfoRetriever retriever)
        {
            // Resets first so the old instance's caches are emptied before the new instance
            // replaces it.
            Reset();
            mInstance = new UserInfo(retriever);
        }

        public static string GetSecurityConfigStr(
            SEIDWorkingMode mode, string user, string password)
        {
            // User/password mode stores the user and the ciphered password as "user:cipher"; LDAP
            // builds its own parameter string; the SSO, OIDC and SAML modes need only the user;
            // any other mode yields an empty string.
            if (mode == SEIDWorkingMode.UPWorkingMode)
            {
                return string.Format("{0}:{1}", user,
                    CryptoServices.GetCipherPassword(password));
            }

            if (mode == SEIDWorkingMode.LDAPWorkingMode)
            {
                Codice.CM.SEIDInfo.LdapParameters conf =
                    Codice.CM.SEIDInfo.LdapParameters.CreateLdapParametersWithClearPassword(user, password);

                return Codice.CM.SEIDInfo.ConvertLdapParameter.ToSecurityConfigString(conf);
            }

            if (mode == SEIDWorkingMode.SSOWorkingMode ||
                mode == SEIDWorkingMode.OIDCWorkingMode ||
                mode == SEIDWorkingMode.SAMLWorkingMode)
            {
                return user;
            }

            return string.Empty;
        }

        public static string GetSecurityConfigStrUsingToken(SEIDWorkingMode mode, string user, string token)
        {
            // Token logins are accepted for LDAP and the SSO-style modes only; user/password mode
            // rejects them with an exception.
            if (mode == SEIDWorkingMode.UPWorkingMode)
                throw new CmClientException("UPWorkingMode does not support tokens");

            if (mode == SEIDWorkingMode.LDAPWorkingMode)
            {
                Codice.CM.SEIDInfo.LdapParameters conf =
                    Codice.CM.SEIDInfo.LdapParameters.CreateLdapParametersWithToken(user, token);

                return Codice.CM.SEIDInfo.ConvertLdapParameter.ToSecurityConfigString(conf);
            }

            if (mode == SEIDWorkingMode.SSOWorkingMode ||
                mode == SEIDWorkingMode.OIDCWorkingMode ||
                mode == SEIDWorkingMode.SAMLWorkingMode)
            {
                return user;
            }

            return string.Empty;
        }

        // Cannot share current user info when the seid working mode or server changes
        public static SEID GetSeidFromConfiguration(string server, SEIDWorkingMode workingmode, string securityConfig, CmConnection cmConnection)
        {
            // Each call builds a new retriever and asks it directly, so neither the shared
            // instance nor any cache is used or filled.
            IUserInfoRetriever getSeidCurrentUserHandler = UserInfoRetriever.CreateFromSecurityConfig(server, workingmode, securityConfig, cmConnection);
            return getSeidCurrentUserHandler.GetCurrentUser();
        }

        public static UserInfo Get()
        {
            // Created on first use from the default server, working mode and security config in
            // client configuration.
            if (mInstance == null)
            {
                mInstance = new UserInfo(
                    UserInfoRetriever.CreateFromSecurityConfig(
                    ClientConfig.Get().GetDefaultServer(),
                    ClientConfig.Get().GetSEIDWorkingMode(),
                    ClientConfig.Get().GetSecurityConfig(),
                    CmConnection.Get()));
            }
            return mInstance;
        }

        public static UserInfo CreateForTesting(
            ClientConfig clientConfig,
            CmConnection conn)
        {
            // Returns a separate instance that is not stored in mInstance, so the shared instance
            // and its caches are left alone.
            return new UserInfo(UserInfoRetriever.CreateFromSecurityConfig(
                clientConfig.GetDefaultServer(),
                clientConfig.GetSEIDWorkingMode(),
                clientConfig.GetSecurityConfig(),
                conn));
        }

        public static void Reset()
        {
            if (mInstance != null)
            {
                mInstance.ClearAllCaches();
            }
            mInstance = null;
        }

        public string GetCurrentUserName()
        {
            // Uses the default server's name cache, so repeated calls after the first cost no
            // remote lookup.
            return GetNameFromSeidOnDefaultServer(GetCurrentSEID());
        }

        public bool IsCurrentUserAdministrator()
        {
            // Administrator checks are not cached; each call goes to the retriever, and only the
            // current SEID is reused.
            return mRetriever.IsUserAdministrator(GetCurrentSEID());
        }

        public bool IsUserAdministrator(SEID seid)
        {
            return mRetriever.IsUserAdministrator(seid);
        }

        public SEID GetCurrentSEID()
        {
            lock (mCurrentuserLock)
            {
                if (mCurrentUser == null)
                {
                    // The lock is held during the remote call, so concurrent first callers wait
                    // for a single retrieval rather than each fetching it.
                    int iTicks = System.Environment.TickCount;
                    mCurrentUser = mRetriever.GetCurrentUser();
                    mLog.DebugFormat(
                        "Time retrieving CurrentUser {0} ms",
                        System.Environment.TickCount - iTicks);
                }

                return mCurrentUser;
            }
        }

        public SEID GetSeidFromNameOnDefaultServer(string name, bool bIsGroup)
        {
            return GetSeidFromNameOnServer(
                ClientConfig.Get().GetDefaultServer(), name, bIsGroup);
        }

        /// <summary>
        /// Null results are not cached, so a name that failed to resolve is looked up again on the
        /// next call.
        /// </summary>
        public SEID GetSeidFromNameOnServer(string server, string name, bool bIsGroup)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            if (string.IsNullOrEmpty(server))
                server = ClientConfig.Get().GetDefaultServer();

            Cache cache = GetCache(server);

            SEID seid;
            if (cache.TryGetSeidFromName(name, bIsGroup, out seid))
                return seid;

            seid = Resolver.GetSeidFromName(name, bIsGroup,
                GetUserInfoRetrieverForUnknownWorkingMode(server));

            if (seid == null)
                return null;

            cache.SetSeid(name, seid);

            return seid;
        }

        public bool TryGetCachedSeidFromNameOnServer(
            string server, string name, bool bIsGroup, out SEID seid)
        {
            seid = null;

            // An empty name counts as resolved, with a null SEID, so callers do not go on to a
            // remote lookup.
            if (string.IsNullOrEmpty(name))
                return true;

            if (string.IsNullOrEmpty(server))
                server = ClientConfig.Get().GetDefaultServer();

            Cache cache = GetCache(server);
            return cache.TryGetSeidFromName(name, bIsGroup, out seid);
        }

        public string GetNameFromSeidOnDefaultServer(SEID seid)
        {
            return GetNameFromSeidOnServer(
                ClientConfig.Get().GetDefaultServer(), seid);
        }

        public bool TryGetNameFromSeidOnServer(string server, SEID seid, out string name)
        {
            // Any exception becomes a false result. The failed call has already switched off
            // resolution for that server, so later calls return the raw SEID data without trying
            // again.
            try
            {
                name = GetNameFromSeidOnServer(server, seid);
                return true;
            }
            catch
            {
                name = string.Empty;
                return false;
            }
        }

        public string GetNameFromSeidOnServer(string server, SEID seid)
        {
            if (seid == null)
                return string.Empty;

            if (string.IsNullOrEmpty(server))
                server = ClientConfig.Get().GetDefaultServer();

            Cache cache = GetCache(server);

            string name;
            if (cache.TryGetNameFromSeid(seid, out name))
                return name;

            // With resolution off, the raw data is returned but not cached, so Clear can later
            // bring back real names.
            if (!cache.IsUserResolutionEnabled())
                return seid.Data;

            try
            {
                IUserInfoRetriever retriever = 
                    GetUserInfoRetrieverForUnknownWorkingMode(server);

                name = Resolver.GetNameFromSeid(seid, retriever);
            }
            catch
            {
                // Switches resolution off before rethrowing, so one unreachable backend does not
                // cost a remote call on every later lookup.
                cache.DisableUserResolution();
                throw;
            }

            // Caches every result, including fixed-SEID names and raw-data fallbacks, so later
            // calls skip the Resolver.
            cache.SetSeid(name, seid);

            return name;
        }

        public List<ResolvedUser> ResolveUserNamesOnServer(string server, List<SEID> seids)
        {
            if (seids == null || seids.Count == 0)
                return new List<ResolvedUser>();

            if (string.IsNullOrEmpty(server))
                server = ClientConfig.Get().GetDefaultServer();

            Cache cache = GetCache(server);

            // process cache'able or known seids and collect unknown ones to call
            // 'GetNamesFromSeids' as less times as possible
            ResolvedUser[] resolvedUsers = new ResolvedUser[seids.Count];
            var unknowSeids = new List<SEID>();
            var unknowSeidsIndexes = new List<int>();

            // Each slot i of resolvedUsers matches seids[i], so the output keeps the input order.
            // For example, with [A, EVERYBODY, B] and A cached, only B is unknown, with index 2.
            for (int i = 0; i < seids.Count; i++)
            {
                SEID seid = seids[i];

                string name;
                if (cache.TryGetNameFromSeid(seid, out name))
                {
                    resolvedUsers[i] = new ResolvedUser(seid, name);
                    continue;
                }

                if (Resolver.IsKnownSEID(seid))
                {
                    resolvedUsers[i] = new ResolvedUser(seid, Resolver.GetNameFromKnownSEID(seid));
                    continue;
                }

                unknowSeids.Add(seid);
                unknowSeidsIndexes.Add(i);
            }

            if (unknowSeids.Count == 0)
                return new List<ResolvedUser>(resolvedUsers);

            // With resolution off, the unknown SEIDs are filled with their raw data and nothing is
            // cached.
            if (!cache.IsUserResolutionEnabled())
            {
                for (int i = 0; i < unknowSeids.Count; i++)
                {
                    resolvedUsers[unknowSeidsIndexes[i]] = new ResolvedUser(unknowSeids[i], unknowSeids[i].Data);
                }
                return new List<ResolvedUser>(resolvedUsers);
            }

            List<string> names;
            try
            {
                IUserInfoRetriever retriever =  GetUserInfoRetrieverForUnknownWorkingMode(server);
                // All unknown SEIDs go in a single call, with no batching; a failure switches off
                // resolution and rethrows.
                names = Resolver.GetNamesFromSeids(unknowSeids, retriever);
            }
            catch
            {
                cache.DisableUserResolution();
                throw;
            }

            // add to cache the newly collected names
            for (int i = 0; i < unknowSeids.Count; i++)
            {
                // names[i] is paired with unknowSeids[i] and written back to slot
                // unknowSeidsIndexes[i]; an empty name falls back to the raw data.
                string name = string.IsNullOrEmpty(names[i]) ?
                    unknowSeids[i].Data : names[i];

                resolvedUsers[unknowSeidsIndexes[i]] = new ResolvedUser(unknowSeids[i], name);
                cache.SetSeid(name, unknowSeids[i]);
            }

            return new List<ResolvedUser>(resolvedUsers);
        }

        public void CacheNamesFromSeidsOnServer(
            string server, IEnumerable<SEID> seids)
        {
            if (string.IsNullOrEmpty(server))
                server = ClientConfig.Get().GetDefaultServer();

            Cache cache = GetCache(server);

            // With resolution off, nothing could be resolved, so the method returns before any
            // work.
            if (!cache.IsUserResolutionEnabled())
                return;

            List<SEID> uncachedSeids = GetUncachedSeids(cache, seids);
            for (int i = 0; i < uncachedSeids.Count; i += MAX_SEIDS_PER_CALL)
            {
                List<SEID> partialSeids = uncachedSeids.GetRange(i,
                    Math.Min(MAX_SEIDS_PER_CALL, uncachedSeids.Count - i));

                // Stops at the first failed batch. Earlier batches stay cached, and unlike the
                // single-lookup paths, this failure does not switch off resolution.
                if (!TryCacheNamesFromSeids(server, partialSeids, cache))
                    return;
            }
        }

        public bool TryGetCachedNameFromSeidOnServer(
            string server, SEID seid, out string name)
        {
            // A null SEID counts as cached, with an empty name.
            if (seid == null)
            {
                name = string.Empty;
                return true;
            }

            if (string.IsNullOrEmpty(server))
                server = ClientConfig.Get().GetDefaultServer();

            Cache cache = GetCache(server);

            if (cache.TryGetNameFromSeid(seid, out name))
                return true;

            // The name is set to the raw data either way. True means that data is the final answer
            // because resolution is off; false tells the caller a real lookup is still needed.
            name = seid.Data;
            return !cache.IsUserResolutionEnabled();
        }

        internal Credentials GetCurrentCredentials()
        {
            return new Credentials(
                GetCurrentSEID(),
                mRetriever.GetWorkingMode());
        }

        internal Credentials RecalculateCredentialsIfModeIsLdap()
        {
            // Under the current-user lock, LDAP mode drops the stored user so
            // GetCurrentCredentials fetches it again. The nested GetCurrentSEID takes the same
            // lock again, which Monitor allows on the same thread.
            lock (mCurrentuserLock)
            {
                if (mRetriever.GetWorkingMode() == SEIDWorkingMode.LDAPWorkingMode)
                {
                    mCurrentUser = null;
                }

                return GetCurrentCredentials();
            }
        }

        static UserInfo mInstance = null;

        static readonly ILog mLog =
            LogManager.GetLogger("UserInfo");

        UserInfo(IUserInfoRetriever retriever)
        {
            mRetriever = retriever;
        }

        IUserInfoRetriever GetUserInfoRetrieverForUnknownWorkingMode(string server)
        {
            // Compares exactly with the default server. Any other server gets a newly created
            // retriever on every call, and that retriever is not kept.
            return server.Equals(ClientConfig.Get().GetDefaultServer()) ?
                mRetriever : UserInfoRetriever.CreateFromServer(server);
        }

        Cache GetCache(string server)
        {
            // Locks the instance so that two threads asking for a new server cannot both add a
            // Cache for it.
            lock (this)
            {
                Cache cache;
                if (mCaches.TryGetValue(server, out cache))
                    return cache;

                cache = new Cache();
                mCaches.Add(server, cache);
                return cache;
            }
        }

        void ClearAllCaches()
        {
            // Keeps the Cache objects in mCaches and only empties them, which also switches
            // resolution back on for each one.
            foreach (Cache cache in mCaches.Values)
                cache.Clear();
        }

        bool TryCacheNamesFromSeids(string server, List<SEID> seids, Cache cache)
        {
            List<string> names;

            try
            {
                names = Resolver.GetNamesFromSeids(seids,
                    GetUserInfoRetrieverForUnknownWorkingMode(server));
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("Couldn't resolve {0} user names in one call: {1}",
                    seids.Count, ex.Message);
                return false;
            }

            // Relies on the retriever returning names in the same order and count as seids; empty
            // names fall back to the raw data before caching.
            for (int i = 0; i < seids.Count; i++)
            {
                string name = string.IsNullOrEmpty(names[i]) ? 
                    seids[i].Data : names[i];

                cache.SetSeid(name, seids[i]);
            }

            return true;
        }

        static List<SEID> GetUncachedSeids(Cache cache, IEnumerable<SEID> seids)
        {
            // The HashSet drops duplicate SEIDs, so each one is sent at most once. SEIDs that are
            // null, have empty data, are fixed or are already cached are skipped. The order of the
            // result does not matter, since it is only used for caching.
            HashSet<SEID> result = new HashSet<SEID>();
            foreach (SEID seid in seids)
            {
                if (seid == null || string.IsNullOrEmpty(seid.Data))
                    continue;

                if (Resolver.IsKnownSEID(seid))
                    continue;

                string name;
                if (cache.TryGetNameFromSeid(seid, out name))
                    continue;

                result.Add(seid);
            }

            return new List<SEID>(result);
        }
    }
}
