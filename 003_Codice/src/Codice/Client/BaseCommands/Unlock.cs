/*
 * Releases or removes item locks in two ways. SmartUnlock sends edit-lock requests to a
 * repository's item handler. It makes either one call for a given branch and list of item ids, or,
 * starting from LockInfo entries, one call per holder branch after grouping the items by that
 * branch. LegacyUnlock parses guid strings and drops duplicates. For a user who is not an
 * administrator, it checks the server's full lock list to make sure every guid locked by someone
 * is locked by the caller, and then unlocks them all in one call.
 */
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.Utils;

using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands
{
    public static class SmartUnlock
    {
        public static void Unlock(
            RepositoryInfo repInfo,
            long brId,
            List<long> locks,
            bool bRemoveLock)
        {
            // When bRemoveLock is true the lock is removed; otherwise it is only released.
            EditLockType lockType = bRemoveLock ?
                EditLockType.Remove : EditLockType.Release;

            CmConnection.Get().GetItemHandler(repInfo.Server).EditLockedItems(
                repInfo.Id,
                brId,
                BuildLockRepItemsFromIds(locks),
                System.Guid.Empty,
                lockType);
        }

        public static void Unlock(
            RepositorySpec repSpec,
            List<LockInfo> locks,
            bool bRemoveLock)
        {
            EditLockType lockType = bRemoveLock ?
                EditLockType.Remove : EditLockType.Release;

            // An empty locks list yields no groups and so sends no requests. The repository is
            // still resolved, and an unknown repository still throws.
            Dictionary<long, List<long>> csetIdByBrId =
                GetItemIdsByHolderBranch(locks);

            RepositoryInfo repInfo =
                RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);

            if (repInfo == null)
                throw new CmException(
                    "REP_NOT_FOUND", repSpec.ToDisplayString());

            IItemHandler handler =
                CmConnection.Get().GetItemHandler(repInfo.Server);

            // One EditLockedItems call is made per holder branch. For example, locks on items 5
            // and 7 in branch 3 and on item 9 in branch 4 produce two calls, with [5,7] and [9].
            // If a call throws, the branches already sent stay processed.
            foreach (KeyValuePair<long, List<long>> c in csetIdByBrId)
            {
                handler.EditLockedItems(
                    repInfo.Id,
                    c.Key,
                    BuildLockRepItemsFromIds(c.Value),
                    System.Guid.Empty,
                    lockType);
            }
        }

        /// <summary>
        /// Each id becomes a LockRepItem with an empty string, and the array keeps the order of the
        /// list.
        /// </summary>
        static Codice.CM.Common.LockRepItem[] BuildLockRepItemsFromIds(List<long> itemIds)
        {
            Codice.CM.Common.LockRepItem[] lockRepItems =
                new Codice.CM.Common.LockRepItem[itemIds.Count];

            for (int i = 0; i < itemIds.Count; i++)
            {
                lockRepItems[i] = new Codice.CM.Common.LockRepItem(itemIds[i], string.Empty);
            }

            return lockRepItems;
        }

        /// <summary>
        /// Items keep their input order within each branch. Duplicate item ids are kept as they
        /// are, not merged.
        /// </summary>
        static Dictionary<long, List<long>> GetItemIdsByHolderBranch(
            List<LockInfo> locks)
        {
            Dictionary<long, List<long>> itemIdsByHolderBranch =
                new Dictionary<long, List<long>>();

            foreach (LockInfo lockInfo in locks)
            {
                List<long> itemIds;
                if (!itemIdsByHolderBranch.TryGetValue(
                    lockInfo.HolderBranchId, out itemIds))
                {
                    itemIds = new List<long>();
                    itemIdsByHolderBranch.Add(lockInfo.HolderBranchId, itemIds);
                }

                itemIds.Add(lockInfo.ItemId);
            }

            return itemIdsByHolderBranch;
        }
    }

    public static class LegacyUnlock
    {
        public static void Unlock(
            List<string> guids,
            SEID seid,
            string repServer)
        {
            List<System.Guid> cmGuids = new List<System.Guid>();

            foreach (string guid in guids)
            {
                // The Guid constructor throws on a malformed string, so one bad entry stops the
                // whole unlock before any server call is made.
                System.Guid cmGuid = new System.Guid(guid);

                // Guids are compared by value, so the same guid written in different string
                // formats collapses to one entry.
                if (cmGuids.Contains(cmGuid))
                    continue;

                cmGuids.Add(cmGuid);
            }

            Unlock(cmGuids, seid, repServer);
        }

        static void Unlock(List<System.Guid> guids, SEID seid, string repServer)
        {
            // With nothing to unlock, no handler is requested and the server is not contacted.
            if (guids.Count == 0)
                return;

            ILockHandler LockHandler = Client.Common.CmConnection.Get().GetLockHandler(repServer);

            // Administrators skip the ownership check. Everyone else first causes a listing of all
            // locks on the server.
            if (!IsAdministrator(seid, repServer))
            {
                System.Collections.Generic.IList<LockInfo> lockInfos =
                    LockHandler.ListAllLocks(ListLockOptions.All);
                CheckLocksOwnership(guids, seid.Data, lockInfos);
            }

            LockItem[] cmGuids = BuildLockItems(guids);

            LockHandler.UnLock(cmGuids);
        }

        static LockItem[] BuildLockItems(List<System.Guid> guids)
        {
            LockItem[] cmGuids = new LockItem[guids.Count];
            for (int i = 0; i < cmGuids.Length; i++)
            {
                cmGuids[i] = new LockItem(guids[i], string.Empty);
            }

            return cmGuids;
        }

        static bool IsAdministrator(
            SEID seid,
            string repServerSpec)
        {
            return Client.Common.CmConnection.Get()
                .GetSecurityHandler(repServerSpec).IsAdministrator(seid);
        }

        /// <summary>
        /// Rejects only guids that are currently locked by someone other than the caller. A guid
        /// missing from the lock list passes, and so does a lock whose SEID data matches the
        /// caller's. If any guid is rejected, one exception lists them all, each on its own
        /// tab-indented line, and nothing is unlocked.
        /// </summary>
        static void CheckLocksOwnership(
            List<System.Guid> guids,
            string seidData,
            System.Collections.Generic.IList<LockInfo> locks)
        {
            Dictionary<System.Guid, string> cmLocks =
                new Dictionary<System.Guid, string>();

            // Because the indexer assigns, if two locks share an item guid, the last one listed
            // decides the owner.
            foreach (LockInfo lockInfo in locks)
                cmLocks[lockInfo.ItemGuid] = lockInfo.SEIDData;

            System.Collections.Generic.List<System.Guid> guidsNotOwned
                = new System.Collections.Generic.List<System.Guid>();

            foreach (System.Guid guid in guids)
            {
                string lockSeidData;
                if (!cmLocks.TryGetValue(guid, out lockSeidData))
                    continue;

                // string.Equals compares ordinally and is case-sensitive, and seidData must not be
                // null here or this call throws.
                if (seidData.Equals(lockSeidData))
                    continue;

                guidsNotOwned.Add(guid);
            }

            if (guidsNotOwned.Count == 0)
                return;

            string newline = System.Environment.NewLine + "\t";
            string guidsString = newline + string.Join(
                newline, guidsNotOwned.ConvertAll(x => x.ToString()).ToArray());

            throw new System.Exception(
                string.Format(
                    Codice.Client.BaseCommands.BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.CannotUnlockItems),
                    guidsString));
        }
    }
}
