// STAND-IN: the lock calls of the item handler of the stand-in repository server
// (stubs/RepositoryServer): a checkout of a file that the lock rules name locks it for its
// workspace (cm lock create locks items for a branch, retained), and the client edits the locks
// after a checkin, an undo or cm lock unlock. A lock applies to /main (its destination): a
// checkin there ends it, a checkin on another branch retains it for that branch until it is
// released or removed.
using System;
using System.Collections.Generic;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Stubs.RepositoryServer
{
    partial class ItemHandler
    {
        public void LockExtendedItems(
            uint orgId, RepId repId, ExtendedLockRepSource lockSource, LockOptions options,
            Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                bool bCustom = (options & LockOptions.CustomCreation) != 0;
                StringBuilder lockedByOthers = new StringBuilder();
                List<LockInfo> newLocks = new List<LockInfo>();
                foreach (ExtendedLockRepItem item in lockSource.LockItems)
                {
                    LockInfo current = rep.Locks.Find(l => l.ItemId == item.ItemId);
                    if (current != null && IsHeldBy(current, lockSource))
                        continue;
                    if (current != null)
                    {
                        lockedByOthers.AppendFormat("\n{0} (wk:{1}:{2} owner:{3})",
                            current.CmPath, current.WkName, current.WkGuid, current.SEIDData);
                        continue;
                    }
                    if (!bCustom)
                        CheckLatest(rep, lockSource.BranchId, item);
                    newLocks.Add(NewLock(rep, lockSource, item, bCustom, user));
                }

                if (lockedByOthers.Length > 0)
                    throw new CmException("ITEMS_ALREADY_LOCKED", lockedByOthers.ToString());
                rep.Locks.AddRange(newLocks);
            }
        }

        public void EditLockedItems(
            uint orgId, RepId repId, long brId, LockRepItem[] lockItems, Guid wkGuid,
            EditLockType editLockType, Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                foreach (LockRepItem item in lockItems)
                {
                    // By workspace, else by holder branch (any, with -1: cm lock unlock).
                    LockInfo current = rep.Locks.Find(l => l.ItemId == item.ItemId &&
                        (wkGuid != Guid.Empty ? l.WkGuid == wkGuid : brId == -1 || l.HolderBranchId == brId));
                    if (current == null)
                        continue;

                    rep.Locks.Remove(current);
                    LockInfo edited = Edit(current, brId, item, editLockType);
                    if (edited != null)
                        rep.Locks.Add(edited);
                }
            }
        }

        // The lock as it is after the edit; null when it ends.
        static LockInfo Edit(LockInfo current, long brId, LockRepItem item, EditLockType type)
        {
            switch (type)
            {
                case EditLockType.Checkin:
                    if (brId == current.DestinationBranchId)
                        return null;
                    return CopyLock(current, LockInfo.LockStatus.Retained, brId,
                        item.RevId >= 0 ? item.RevId : current.HolderRevisionId);
                case EditLockType.UpdateLockedRevision:
                    return CopyLock(current, current.Status, current.HolderBranchId, item.RevId);
                case EditLockType.Release:
                    if (current.Status == LockInfo.LockStatus.Retained ||
                        current.HolderBranchId == current.DestinationBranchId)
                        return null;
                    return CopyLock(current, LockInfo.LockStatus.Retained,
                        current.HolderBranchId, current.HolderRevisionId);
                default:
                    return null;
            }
        }

        // Locking on /main needs the head revision of the item there.
        static void CheckLatest(RepositoryData rep, long branchId, ExtendedLockRepItem item)
        {
            TreeNode node, parent;
            if (branchId == rep.MainBranch.Id && TreePaths.FindItem(rep.GetTree(
                    rep.MainBranch.Changeset), item.ItemId, out node, out parent) != null &&
                node.RevInfo.Id != item.LoadedRevId)
                throw new CmException("ITEM_LOCK_OUT_OF_DATE", item.CmPath);
        }

        // The same workspace, or the branch that retains it.
        static bool IsHeldBy(LockInfo current, ExtendedLockRepSource lockSource)
        {
            if (lockSource.WorkspaceGuid != Guid.Empty && current.WkGuid == lockSource.WorkspaceGuid)
                return true;
            return current.Status == LockInfo.LockStatus.Retained &&
                current.HolderBranchId == lockSource.BranchId;
        }

        static LockInfo NewLock(RepositoryData rep, ExtendedLockRepSource lockSource,
            ExtendedLockRepItem item, bool bCustom, SEID user)
        {
            long revId = item.LoadedRevId;
            string path = item.CmPath;
            if (bCustom)
            {
                BranchInfo branch = rep.FindBranch(lockSource.BranchId);
                TreeNode node, parent;
                path = TreePaths.FindItem(rep.GetTree(branch.Changeset), item.ItemId, out node, out parent);
                if (path == null)
                    throw new CmException("ITEM_NOT_FOUND", item.ItemId.ToString());
                revId = node.RevInfo.Id;
            }

            ItemInfo itemInfo;
            rep.Items.TryGetValue(item.ItemId, out itemInfo);
            // The destination branch is always the main branch in this stub. The real server uses
            // the destination branch that the lock rule names.
            return new LockInfo(rep.Info.Id, item.ItemId, itemInfo == null ? Guid.Empty : itemInfo.GUID,
                rep.MainBranch.Id, revId, lockSource.BranchId, revId,
                bCustom ? LockInfo.LockStatus.Retained : LockInfo.LockStatus.Locked, path,
                user.Data, lockSource.WorkspaceName, lockSource.WorkspaceGuid, DateTime.UtcNow.Ticks);
        }

        static LockInfo CopyLock(LockInfo l, LockInfo.LockStatus status, long holderBranchId, long holderRevId)
        {
            return new LockInfo(l.RepId, l.ItemId, l.ItemGuid, l.DestinationBranchId,
                l.DestinationRevisionId, holderBranchId, holderRevId, status, l.CmPath,
                l.SEIDData, l.WkName, l.WkGuid, DateTime.UtcNow.Ticks);
        }
    }
}
