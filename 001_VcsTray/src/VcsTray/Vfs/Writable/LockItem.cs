/*
 * Locks a single revision on the server when the repository has a lock rule that applies to it.
 * Lock asks the server for the rule and returns without locking when there is no rule, the branch
 * is excluded, or the path relative to the mount is not lockable. Otherwise it sends a one-item
 * lock request tagged with the branch and workspace. TryLockItem uses the extended lock call and
 * falls back to the older one only when the server reports that method as unsupported.
 */
using Codice.CM.Common;
using Codice.CM.Common.Lock;
using Codice.CM.Common.Mount;
using Codice.Client.Common;
using Codice.CM.Interfaces;
using Codice.CM.WorkspaceServer.Lock;
using System;

namespace VcsTray.Vfs.Writable
{
    internal class LockItem : ILockItem
    {
        void ILockItem.Lock(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            RevisionInfo revInfo,
            string cmPath,
            BranchInfo coBranch)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(
                mount.RepSpec.Server);

            LockRule rule = itemHandler.GetLockRule(mount.RepSpec.Name);

            // No lock rule for this repository: nothing is locked.
            if (rule == null)
                return;

            if (LockExcludeBranches.IsExcludedBranch(coBranch, rule))
                return;

            ExtendedLockRepItem lockRepItem = new ExtendedLockRepItem(
                revInfo.ItemId, revInfo.Id,
                -1, mount.GetRelativeCmPath(cmPath));

            var filter = new LockedFilesFilter(rule.Rules);

            // The filter patterns are matched against the path relative to the mount, not the full
            // workspace path.
            if (!filter.IsLockable(lockRepItem.CmPath))
                return;

            var lockSource = new ExtendedLockRepSource();
            lockSource.BranchId = coBranch.Id;
            lockSource.WorkspaceName = wkInfo.Name;
            lockSource.WorkspaceGuid = wkInfo.Id;
            lockSource.LockItems = new ExtendedLockRepItem[] { lockRepItem };

            TryLockItem(
                itemHandler,
                RepositorySpecResolverProvider.Get().GetRepInfo(mount.RepSpec),
                lockSource);
        }

        /// <summary>
        /// Errors other than a not-supported-method error propagate to the caller. The older call
        /// is not used for copied items, so a request containing them fails with
        /// LOCK_COPIED_ITEMS_NOT_SUPPORTED instead of falling back.
        /// </summary>
        private static void TryLockItem(
            IItemHandler itemHandler,
            RepositoryInfo repInfo,
            ExtendedLockRepSource lockSource)
        {
            try
            {
                itemHandler.LockExtendedItems(
                    repInfo.Id,
                    lockSource,
                    LockOptions.None);
                return;
            }
            catch (Exception ex)
            {
                if (!NotSupportedMethod.IsNotSupportedMethodError(ex))
                    throw;
            }

            if (ExtendedLockRepItemConverter.ContainsCopiedItems(lockSource.LockItems))
                throw new Exception("LOCK_COPIED_ITEMS_NOT_SUPPORTED");

            // Call the older method if the ExtendedLockRepSource is not supported by the server
            itemHandler.LockItems(
                repInfo.Id,
                ExtendedLockRepItemConverter.ConvertExtendedLockRepSourceToLockRepSource(lockSource));
        }
    }
}
