/*
 * Resolves branch metadata by repository and branch id or GUID, keeping a per-repository cache so
 * that each branch is fetched from the server at most once per cache entry. A top-level
 * dictionary, locked on itself, maps each repository spec to a RepositoryBranchesCache holding an
 * id map, a GUID map and a set of ids the user was refused access to. Lookups check the cache
 * first, then ask the branch handler of the repository's server and store the answer, null
 * included. The handler source is a static override when set, otherwise the current connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;

namespace Codice.Client.Common
{
    public static class BranchExtensions
    {
        public static bool IsMainBranch(this BranchInfo branch)
        {
            return branch.GUID == WellKnownGuids.MainBranch;
        }

        public static string GetShortBranchName(this BranchInfo branch)
        {
            // A branch with no parent (ParentBranchId -1) is returned with its name unchanged;
            // only child branches go through the full-name shortening.
            if (branch.ParentBranchId == -1)
                return branch.BranchName;

            return GetBranchName.FromFullBranchName(branch.BranchName);
        }
    }

    public class BranchResolver : IBranchResolver,
        IBranchResolverWithPersmissionProtection
    {
         /// <summary>
         /// Fills the cache up front with one batched server request per repository; repositories
         /// whose id set is empty are skipped without a call.
         /// </summary>
         public static BranchResolver BuildPreCachedBranchResolver(
            Dictionary<RepositorySpec, HashSet<long>> branchIdsByRepository)
        {
            BranchResolver result = new BranchResolver();

            foreach (RepositorySpec repositorySpec in branchIdsByRepository.Keys)
            {
                List<long> branchIds = branchIdsByRepository[repositorySpec].ToList();

                if (branchIds.Count == 0)
                    continue;

                List<BranchInfo> ret = ResolveBranches(repositorySpec, branchIds);

                result.GetRepositoryCache(repositorySpec).AddBranches(ret);
            }

            return result;
        }

        public BranchInfo GetBranchInfo(RepositorySpec repSpec, long brId)
        {
            // A null spec or the id -1 means no branch, so null is returned without touching the
            // cache.
            if (repSpec == null || brId == -1)
                return null;

            RepositoryBranchesCache repCache = GetRepositoryCache(repSpec);

            return GetBranchInfo(repSpec, brId, repCache);
        }

        public BranchInfo GetBranchInfoWithPermissionProtection(
            RepositorySpec repSpec, long brId)
        {
            if (repSpec == null || brId == -1)
                return null;

            RepositoryBranchesCache repCache = GetRepositoryCache(repSpec);

            // Ids already refused are answered with null without another server round trip.
            if (repCache.ContainsBranchWithoutPermissions(brId))
                return null;

            try
            {
                return GetBranchInfo(repSpec, brId, repCache);
            }
            catch (CmSecurityException)
            {
                // A security failure is remembered for this id and turned into null; other
                // exceptions propagate.
                repCache.AddBranchWithoutPermissions(brId);
                return null;
            }
        }

        public BranchInfo GetBranchInfo(RepositorySpec repSpec, Guid brGuid)
        {
            if (repSpec == null || brGuid == Guid.Empty)
                return null;

            RepositoryBranchesCache repCache = GetRepositoryCache(repSpec);

            BranchInfo brInfo;

            // A GUID miss asks the server and stores the result under that GUID, even when it is
            // null, so an unknown GUID is not queried again.
            if (!repCache.TryGetBranchFromGuid(brGuid, out brInfo))
                brInfo = repCache.AddBranchByGuid(
                        brGuid, ResolveBranch(repSpec, brGuid));

            return brInfo;
        }

        public void SetBranchInfo(
            RepositorySpec repSpec,
            BranchInfo brInfo)
        {
            if (repSpec == null || brInfo == null)
                return;

            // Overwrites any cached entry for this id, and the GUID entry too, since AddBranchById
            // fills both maps.
            GetRepositoryCache(repSpec).AddBranchById(brInfo.Id, brInfo);
        }

        /// <summary>
        /// Drops every repository cache, including recorded permission refusals, so later lookups
        /// go back to the server.
        /// </summary>
        public void Clear()
        {
            lock (mCache)
            {
                mCache.Clear();
            }
        }

        internal static void SetBranchHandlerProvider(
            IBranchHandlerProvider branchHandlerProvider)
        {
            // Static, so the override applies to all BranchResolver instances until replaced; null
            // restores the connection default.
            mBranchHandlerProvider = branchHandlerProvider;
        }

        /// <summary>
        /// Lookup state for one repository. Every member takes mSyncLock, so single operations are
        /// atomic, but a miss followed by an add is two separate steps.
        /// </summary>
        class RepositoryBranchesCache
        {
            internal BranchInfo AddBranchById(long brId, BranchInfo brInfo)
            {
                lock (mSyncLock)
                {
                    // The id key is stored even for a null result, so a missing branch is cached.
                    // The GUID map is filled only when there is a branch to read the GUID from.
                    mIdCache[brId] = brInfo;

                    if (brInfo != null)
                        mGuidCache[brInfo.GUID] = brInfo;

                    return brInfo;
                }
            }

            internal BranchInfo AddBranchByGuid(Guid brGuid, BranchInfo brInfo)
            {
                lock (mSyncLock)
                {
                    mGuidCache[brGuid] = brInfo;

                    if (brInfo != null)
                        mIdCache[brInfo.Id] = brInfo;

                    return brInfo;
                }
            }

            internal void AddBranches(List<BranchInfo> branchInfos)
            {
                lock (mSyncLock)
                {
                    foreach (BranchInfo branchInfo in branchInfos)
                    {
                        mIdCache[branchInfo.Id] = branchInfo;
                        mGuidCache[branchInfo.GUID] = branchInfo;
                    }
                }
            }

            internal void AddBranchWithoutPermissions(long brId)
            {
                lock (mSyncLock)
                {
                    mBranchesWithoutPermissionsCache[brId] = null;
                }
            }

            internal bool ContainsBranchWithoutPermissions(long brId)
            {
                lock (mSyncLock)
                {
                    return mBranchesWithoutPermissionsCache.ContainsKey(brId);
                }
            }

            internal bool TryGetBranchFromId(long brId, out BranchInfo brInfo)
            {
                lock (mSyncLock)
                {
                    return mIdCache.TryGetValue(brId, out brInfo);
                }
            }

            internal bool TryGetBranchFromGuid(Guid brGuid, out BranchInfo brInfo)
            {
                lock (mSyncLock)
                {
                    return mGuidCache.TryGetValue(brGuid, out brInfo);
                }
            }

            readonly Dictionary<long, BranchInfo> mIdCache =
                new Dictionary<long, BranchInfo>();
            readonly Dictionary<Guid, BranchInfo> mGuidCache =
                new Dictionary<Guid, BranchInfo>();
            /// <summary>
            /// Used as a set: only keys matter, and values are always null.
            /// </summary>
            readonly Dictionary<long, object> mBranchesWithoutPermissionsCache =
                new Dictionary<long, object>();

            readonly object mSyncLock = new object();
        }

        static BranchInfo GetBranchInfo(RepositorySpec repSpec, long brId,
            RepositoryBranchesCache cache)
        {
            BranchInfo brInfo;

            // Shared by both id lookups. On a miss, the server answer is stored under the
            // requested id and mirrored into the GUID map when not null.
            if (!cache.TryGetBranchFromId(brId, out brInfo))
                brInfo = cache.AddBranchById(
                    brId, ResolveBranch(repSpec, brId));

            return brInfo;
        }

        static BranchInfo ResolveBranch(RepositorySpec repSpec, Guid brGuid)
        {
            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);
            return GetBranchHandlerProvider().GetBranchHandler(repInfo.Server).GetBranchInfo(repInfo.Id, brGuid);
        }

        static BranchInfo ResolveBranch(RepositorySpec repSpec, long brId)
        {
            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);
            return GetBranchHandlerProvider().GetBranchHandler(repInfo.Server).GetBranchInfo(repInfo.Id, brId);
        }

        static List<BranchInfo> ResolveBranches(RepositorySpec repSpec, List<long> branchIds)
        {
            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);
            return GetBranchHandlerProvider().GetBranchHandler(repInfo.Server).GetBranchInfos(repInfo.Id, branchIds);
        }

        static IBranchHandlerProvider GetBranchHandlerProvider()
        {
            return mBranchHandlerProvider == null ?
                CmConnection.Get() :
                mBranchHandlerProvider;
        }

        /// <summary>
        /// Creates the per-repository cache on first use under the top-level lock, so concurrent
        /// callers for the same spec get the same instance.
        /// </summary>
        RepositoryBranchesCache GetRepositoryCache(RepositorySpec repSpec)
        {
            lock (mCache)
            {
                RepositoryBranchesCache repositoryBranchesCache;

                if (!mCache.TryGetValue(repSpec, out repositoryBranchesCache))
                {
                    repositoryBranchesCache = new RepositoryBranchesCache();
                    mCache[repSpec] = repositoryBranchesCache;
                }

                return repositoryBranchesCache;
            }
        }

        readonly Dictionary<RepositorySpec, RepositoryBranchesCache> mCache =
            new Dictionary<RepositorySpec, RepositoryBranchesCache>();

        static IBranchHandlerProvider mBranchHandlerProvider;
    }
}
