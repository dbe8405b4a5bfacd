/*
 * Looks up lock data for revisions in two phases: callers first queue every item id per
 * repository, then ask for each item's lock. On the first lookup all queued ids become object
 * GUIDs, with one server call per repository. Each server's lock list is fetched once and indexed
 * by item GUID. Lock rules, item handlers, lock lists and GUID maps are all cached for the
 * resolver's lifetime, so lock changes made on the server afterwards are not seen by the same
 * instance.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Fileinfo
{
    internal class LockInfoResolver
    {
        /// <summary>
        /// Null revisions and negative item ids are not queued. Ids must be queued before the first
        /// GetLockInfo call, because GUIDs are resolved only once.
        /// </summary>
        internal void AddRevisionToCheck(RepositorySpec repSpec, RevisionInfo revInfo)
        {
            if (!IsValidItem(revInfo))
                return;

            List<long> itemsToCheckOnRepo;
            if (!mItemsToResolve.TryGetValue(repSpec, out itemsToCheckOnRepo))
            {
                itemsToCheckOnRepo = new List<long>();
                mItemsToResolve[repSpec] = itemsToCheckOnRepo;
            }

            itemsToCheckOnRepo.Add(revInfo.ItemId);
        }

        /// <summary>
        /// Returns null when the repository has no lock rule, before any GUID resolution happens.
        /// An item whose id was never queued is looked up with Guid.Empty as its key.
        /// </summary>
        internal LockInfo GetLockInfo(
            RepositorySpec repSpec, RevisionInfo revInfo)
        {
            if (!IsValidItem(revInfo))
                return null;

            Dictionary<Guid, LockInfo> locksForRepSpec = GetLocksForRepSpec(repSpec);
            if (locksForRepSpec == null)
                return null;

            if (!AreGuidResolved())
                ResolveItemsToGuids();

            Guid seid = GetGuidFromItemId(repSpec, revInfo.ItemId);

            LockInfo result;
            if (locksForRepSpec.TryGetValue(seid, out result))
                return result;

            return null;
        }

        /// <summary>
        /// A null lock rule is cached too, so a repository without locking is asked only once. The
        /// lock list is cached per server rather than per repository, so repositories on one server
        /// share it. A null or empty list is cached as an empty map.
        /// </summary>
        Dictionary<Guid, LockInfo> GetLocksForRepSpec(RepositorySpec repSpec)
        {
            LockRule lockRule;
            if (!mLockServerCache.TryGetValue(repSpec, out lockRule))
            {
                IItemHandler itemHandler = GetItemHandler(repSpec.Server);
                lockRule = itemHandler.GetLockRule(repSpec.Name);
                mLockServerCache.Add(repSpec, lockRule);
            }

            if (lockRule == null)
                return null;

            string server = repSpec.Server;

            Dictionary<Guid, LockInfo> result;
            if (mLockItemsCache.TryGetValue(server, out result))
                return result;

            ILockHandler lockHandler = CmConnection.Get().GetLockHandler(server);

            IList<LockInfo> locks = lockHandler.ListAllLocks(ListLockOptions.All);

            result = new Dictionary<Guid, LockInfo>();

            mLockItemsCache.Add(server, result);

            if (locks == null || locks.Count == 0)
                return result;

            // If two locks share an item GUID, the last one listed wins.
            foreach (LockInfo lockInfo in locks)
                result[lockInfo.ItemGuid] = lockInfo;

            return result;
        }

        bool AreGuidResolved()
        {
            return bGuidsAlreadyResolved;
        }

        /// <summary>
        /// Relies on the returned GUID array lining up with the requested ids by position: ids [10,
        /// 20] with GUIDs [g1, g2] give 10→g1 and 20→g2. The resolved flag is set only after every
        /// repository succeeds.
        /// </summary>
        void ResolveItemsToGuids()
        {
            foreach (RepositorySpec repSpec in mItemsToResolve.Keys)
            {
                List<long> itemsToResolve = mItemsToResolve[repSpec];

                IItemHandler itemHandler = GetItemHandler(repSpec.Server);

                RepositoryInfo repInfo =
                    RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);

                Guid[] seids = itemHandler.GetObjectGuids(repInfo.Id, itemsToResolve.ToArray());

                Dictionary<long, Guid> cacheItems = new Dictionary<long, Guid>();
                mItemGuidCache[repSpec] = cacheItems;

                for (int i = 0; i < itemsToResolve.Count; i++)
                    cacheItems[itemsToResolve[i]] = seids[i];
            }

            bGuidsAlreadyResolved = true;
        }

        Guid GetGuidFromItemId(RepositorySpec repSpec, long itemId)
        {
            Dictionary<long, Guid> itemToGuidMap;
            if (!mItemGuidCache.TryGetValue(repSpec, out itemToGuidMap))
                return Guid.Empty;

            Guid seid;
            if (itemToGuidMap.TryGetValue(itemId, out seid))
                return seid;

            return Guid.Empty;
        }

        IItemHandler GetItemHandler(string server)
        {
            IItemHandler result;
            if (!mItemHandlerCache.TryGetValue(server, out result))
            {
                result = CmConnection.Get().GetItemHandler(server);
                mItemHandlerCache.Add(server, result);
            }
            return result;
        }

        bool IsValidItem(RevisionInfo revInfo)
        {
            if (revInfo == null)
                return false;

            if (revInfo.ItemId < 0)
                return false;

            return true;
        }

        bool bGuidsAlreadyResolved = false;

        Dictionary<string, IItemHandler> mItemHandlerCache = new Dictionary<string, IItemHandler>();
        Dictionary<RepositorySpec, LockRule> mLockServerCache = new Dictionary<RepositorySpec, LockRule>();

        Dictionary<string, Dictionary<Guid, LockInfo>>
            mLockItemsCache = new Dictionary<string, Dictionary<Guid, LockInfo>>();

        Dictionary<RepositorySpec, List<long>> mItemsToResolve =
            new Dictionary<RepositorySpec, List<long>>();

        Dictionary<RepositorySpec, Dictionary<long, Guid>> mItemGuidCache =
            new Dictionary<RepositorySpec, Dictionary<long, Guid>>();
    }
}
