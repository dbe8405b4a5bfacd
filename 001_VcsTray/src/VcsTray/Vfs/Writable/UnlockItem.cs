/*
 * Releases item locks on the server, either for one item as an undo or for batches grouped by
 * mount as a checkin. Both paths load the repository's lock rule from the item handler of its
 * server. They stop early when there is no rule, when the rule excludes the branch, or when no
 * path matches the rule's lockable patterns.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Lock;
using Codice.CM.Interfaces;
using Codice.Client.Common;

namespace VcsTray.Vfs.Writable
{
    internal class UnlockItem : IUnlockItem
    {
        void IUnlockItem.UnlockItem(
            Guid wkId, RepositorySpec repSpec, string repCmPath, long itemId,
            BranchInfo currentBranch)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repSpec.Server);
            LockRule lockRule = itemHandler.GetLockRule(repSpec.Name);

            if (lockRule == null)
                return;

            if (LockExcludeBranches.IsExcludedBranch(currentBranch, lockRule))
                return;

            LockedFilesFilter lockedFilesFilter = new LockedFilesFilter(lockRule.Rules);

            if (!lockedFilesFilter.IsLockable(repCmPath))
                return;

            RepositoryInfo repInfo = RepositorySpecResolverProvider
                .Get()
                .GetRepInfo(repSpec);

            LockRepItem[] items = new LockRepItem[]
            {
                new LockRepItem(itemId, repCmPath)
            };

            // When there is no branch, -1 is sent as the branch id.
            long brId = (currentBranch != null) ? currentBranch.Id : -1;

            // This uses EditLockType.Undo, while UnlockMountCandidates uses Checkin for its
            // batches.
            itemHandler.EditLockedItems(repInfo.Id, brId, items, wkId, EditLockType.Undo);
        }

        void IUnlockItem.UnlockItems(
            Guid wkId, List<MountUnlockCandidates> candidates)
        {
            if (candidates == null)
                return;

            // Each mount is handled separately, with its own server, rule and branch.
            foreach (MountUnlockCandidates candidate in candidates)
                UnlockMountCandidates(wkId, candidate);
        }

        static void UnlockMountCandidates(
            Guid wkId, MountUnlockCandidates candidates)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(candidates.RepSpec.Server);
            LockRule lockRule = itemHandler.GetLockRule(candidates.RepSpec.Name);

            if (lockRule == null)
                return;

            if (LockExcludeBranches.IsExcludedBranch(
                candidates.Branch, lockRule))
                return;

            LockRepItem[] locks = GetLocks(
                candidates.Items, new LockedFilesFilter(lockRule.Rules));

            // No call is made when the filter keeps no item.
            if (locks.Length == 0)
                return;

            RepositoryInfo repInfo = RepositorySpecResolverProvider
                .Get()
                .GetRepInfo(candidates.RepSpec);

            long brId = (candidates.Branch != null) ? candidates.Branch.Id : -1;

            itemHandler.EditLockedItems(repInfo.Id, brId, locks, wkId, EditLockType.Checkin);
        }

        /// <summary>
        /// Keeps the items whose path the filter accepts, in their original order.
        /// </summary>
        static LockRepItem[] GetLocks(
            List<LockRepItem> items, LockedFilesFilter filter)
        {
            List<LockRepItem> locks = new List<LockRepItem>();

            foreach (LockRepItem item in items)
            {
                if (filter.IsLockable(item.CmPath))
                    locks.Add(item);
            }

            return locks.ToArray();
        }
    }
}
