/*
 * Decides, during changed-tree cleaning, whether each checked-out file stays checked out and sorts
 * it into one of three lock lists; UpdateLocks later applies them. With keep-locks set, existing
 * items are re-locked at their new revision and added items are newly locked; without it, existing
 * items are unlocked and added items are not recorded. Each list is cleared after it has been
 * sent.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Mount;
using Codice.CM.WorkspaceServer.Lock;
using Codice.Client.Commands.Tree;

namespace Codice.CM.WorkspaceServer.Tree.GameUI.Checkin.Updater
{
    internal class CheckinLocksUpdater
        : ChangesCleaner<TreeChangedNode>.ICheckinLocksUpdater
    {
        internal CheckinLocksUpdater(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            BranchInfo checkinBranch,
            IResultFinder resultFinder,
            bool bKeepLocks)
        {
            mWkInfo = wkInfo;
            mMount = mount;
            mResultRevFinder = resultFinder;
            mbKeepLocks = bKeepLocks;
            mCheckinBranch = checkinBranch;
            mItemsToLock = new LockItemList();
            mItemsToKeepLocked = new LockItemList();
            mItemsToUnlock = new LockItemList();
        }

        public bool KeepFileCheckedOut(TreeChangedNode chg)
        {
            // Directories and files that are not checked out are neither kept nor recorded.
            if (chg.IsDirectory() || !chg.CheckedOut)
                return false;

            RevisionInfo resultRevision;

            // The revision created by the checkin is preferred; items missing from the result fall
            // back to their current revision.
            if (!mResultRevFinder.TryGetResultRevision(
                chg.RevInfo.ItemId, out resultRevision))
            {
                resultRevision = chg.RevInfo;
            }

            ExtendedLockRepItem extendedItem =
                new ExtendedLockRepItem(resultRevision.ItemId, resultRevision.Id, -1, chg.GetCmPath());

            // Outcomes: existing with keep-locks goes to keep-locked, returns true; existing
            // without goes to unlock, returns false; added with keep-locks goes to lock, returns
            // true; added without returns false, unrecorded.
            if (!chg.Added)
            {
                if (mbKeepLocks)
                {
                    mItemsToKeepLocked.Add(mMount, extendedItem);
                    return true;
                }

                mItemsToUnlock.Add(mMount, extendedItem);
                return false;
            }

            if (!mbKeepLocks)
                return false;

            mItemsToLock.Add(mMount, extendedItem);
            return true;
        }

        internal void UpdateLocks(bool bAfterCheckin)
        {
            // Only the lists matching the flag can have been filled, so each mode applies just its
            // own lists.
            if (mbKeepLocks)
            {
                DoLocks();
                DoUpdateLocks();
                return;
            }

            DoUnlocks(bAfterCheckin);
        }

        void DoUnlocks(bool bAfterCheckin)
        {
            // Only the entries for this mount are sent; a list without entries for it is left
            // untouched.
            if (mItemsToUnlock.Dictionary().Count == 0)
                return;

            ICollection<ExtendedLockRepItem> itemsToUnlock;
            if (!mItemsToUnlock.TryGetMountPointLocks(mMount, out itemsToUnlock))
                return;

            // Unlocking right after a checkin uses the checkin edit type; otherwise the locks are
            // released.
            EditLockType unlockType = bAfterCheckin ?
                EditLockType.Checkin : EditLockType.Release;

            EditLocks.EditLockedItems(
                mWkInfo,
                mMount,
                mCheckinBranch,
                itemsToUnlock,
                unlockType);

            mItemsToUnlock.Dictionary().Clear();
        }

        void DoLocks()
        {
            if (mItemsToLock.Dictionary().Count == 0)
                return;

            ItemsLocker locker = new ItemsLocker(mWkInfo);
            // Added items receive new locks through ItemsLocker.
            locker.LockItems(mItemsToLock);

            mItemsToLock.Dictionary().Clear();
        }

        void DoUpdateLocks()
        {
            if (mItemsToKeepLocked.Dictionary().Count == 0)
                return;

            ICollection<ExtendedLockRepItem> itemsToKeepLocked;
            if (!mItemsToKeepLocked.TryGetMountPointLocks(mMount, out itemsToKeepLocked))
                return;

            // Kept locks move to the revision produced by the checkin.
            EditLocks.EditLockedItems(
                mWkInfo,
                mMount,
                mCheckinBranch,
                itemsToKeepLocked,
                EditLockType.UpdateLockedRevision);

            mItemsToKeepLocked.Dictionary().Clear();
        }

        WorkspaceInfo mWkInfo;

        MountPointWithPath mMount;
        IResultFinder mResultRevFinder;

        bool mbKeepLocks;
        BranchInfo mCheckinBranch;
        LockItemList mItemsToLock;
        LockItemList mItemsToKeepLocked;
        LockItemList mItemsToUnlock;
    }
}
