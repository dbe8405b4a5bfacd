/*
 * Sends lock edits to the server for a workspace's items, either after a checkin or when checkouts
 * are undone. Each path builds a LockItemList grouped by mount, fetches the repository's lock
 * rule, stops when there is no rule or the branch is excluded, filters the items by the rule's
 * paths and calls the item handler's EditLockedItems. The undo paths first resolve each mount's
 * working branch through GetBranchesForLockItemList, while the checkin path uses the branch it is
 * given.
 */
using Codice.CM.Common;
using Codice.CM.Common.Lock;
using Codice.CM.Common.Mount;
using Codice.CM.Interfaces;
using Codice.Client.BaseCommands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.CM.WorkspaceServer.Tree;
using Codice.LogWrapper;
using System.Collections.Generic;

namespace Codice.CM.WorkspaceServer.Lock
{
    internal class EditLocks
    {
        internal EditLocks(WorkspaceInfo wkInfo)
        {
            mWkInfo = wkInfo;
        }        

        /// <summary>
        /// Does nothing when there are no server checkouts, no lock rule for the repository or the
        /// branch is excluded; otherwise all lockable checkouts are attached to this mount and sent
        /// as a Checkin edit.
        /// </summary>
        internal void UnlockItemsAfterCheckin(MountPointWithPath mountPoint, BranchInfo branch,
            List<TreeChangedNode> serverCheckouts, WorkspaceTreeNode[] ciNodes)
        {
            CmAssert.CheckForNullParam(mountPoint);

            if (serverCheckouts == null || serverCheckouts.Count == 0)
                return;

            RepositoryInfo rInfo = RepositorySpecResolverProvider.Get().GetRepInfo(mountPoint.RepSpec);
            CmAssert.AssertIsNotNull(rInfo, "UnlockItems: Could not get RepInfo");

            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(rInfo.Server);

            LockRule rule = itemHandler.GetLockRule(rInfo.Name);

            if (rule == null)
                return;

            if (LockExcludeBranches.IsExcludedBranch(branch, rule))
                return;

            LockItemList lockList = LockItemList.Build(mountPoint, serverCheckouts, ciNodes);

            ICollection<ExtendedLockRepItem> locks;

            // The list has no entry for this mount when none of the checkouts was lockable.
            if (!lockList.TryGetMountPointLocks(mountPoint, out locks))
                return;

            DoEditLockedItems(mountPoint, branch.Id,
                locks, itemHandler, rule, mWkInfo.Id, EditLockType.Checkin);
        }
       
        /// <summary>
        /// The overloads below differ only in how the LockItemList is built; all end in
        /// UnlockItems(LockItemList) and send Undo edits.
        /// </summary>
        internal void UnlockItems(IList<TreeChangedNode> checkouts)
        {
            if (checkouts == null || checkouts.Count == 0)
                return;
            
            LockItemList lockList = LockItemList.Build(mWkInfo, checkouts);

            UnlockItems(lockList);
        }

        /// <summary>
        /// paths and revInfos are parallel: revInfos[i] describes paths[i].
        /// </summary>
        internal void UnlockItems(IList<string> paths, IList<RevisionInfo> revInfos)
        {
            LockItemList localLockItemlist = LockItemList.Build(
                mWkInfo, paths, revInfos);

            UnlockItems(localLockItemlist);
        }

        internal void UnlockMountItems(
            MountPointWithPath mount, IList<string> paths, IList<RevisionInfo> revInfos)
        {
            LockItemList localLockItemlist = LockItemList.Build(
                mWkInfo, mount, paths, revInfos);

            UnlockItems(localLockItemlist);
        }

        /// <summary>
        /// Resolves every mount's working branch first, so the per-mount loop needs no further
        /// lookups.
        /// </summary>
        internal void UnlockItems(LockItemList localLockItemlist)
        {
            Dictionary<MountPointId, BranchInfo> branches =
                GetBranchesForLockItemList(mWkInfo, localLockItemlist);

            UnlockItems(mWkInfo, localLockItemlist, branches);
        }

        internal static void UnlockItems(WorkspaceInfo wkInfo,
            LockItemList localLockItemlist, Dictionary<MountPointId, BranchInfo> branches)
        {
            foreach (KeyValuePair<MountPointWithPath, Dictionary<long, ExtendedLockRepItem>> entry
                in localLockItemlist.Dictionary())
            {
                BranchInfo branch;
                // A missing branch leaves null, which EditLockedItems sends as branch id -1.
                branches.TryGetValue(entry.Key.Id, out branch);

                EditLockedItems(wkInfo, entry.Key, branch,
                    entry.Value.Values, EditLockType.Undo);
            }
        }

        /// <summary>
        /// Returns an entry for every mount of the list, keyed by mount id, with null where the
        /// branch could not be read for security reasons.
        /// </summary>
        internal static Dictionary<MountPointId, BranchInfo> GetBranchesForLockItemList(WorkspaceInfo wkInfo, LockItemList lockItemList)
        {
            Dictionary<MountPointId, BranchInfo> branches =
                new Dictionary<MountPointId, BranchInfo>();

            foreach (MountPointWithPath mountPoint in lockItemList.Dictionary().Keys)
            {
                BranchInfo brInfo;
                try
                {
                    brInfo = WorkspaceTreeHandler.Get().TryGetWorkingBranch(wkInfo, mountPoint);
                }
                catch (InvalidMountPointException)
                {
                    //We are using the non updated mount points. Reload the mount point and retry.
                    MountPointWithPath realMount = WorkspaceTreeHandler.Get()
                        .GetMountPointFromId(wkInfo, mountPoint.Id, false);
                    // The cached mount may be stale, so it is reloaded by id and the lookup
                    // retried; if the id no longer exists the original exception propagates.
                    if (realMount == null)
                        throw;

                    brInfo = WorkspaceTreeHandler.Get().TryGetWorkingBranch(wkInfo, realMount);
                }
                catch (CmSecurityException e)
                {
                    // A permission failure is logged and recorded as a null branch so the other
                    // mounts still get their branches.
                    mLog.ErrorFormat("The branch for mountpoint '{0}' couldn't be retrieved. Error: {1}", mountPoint.MountPath, e.Message);
                    brInfo = null;
                }

                // Stored under the original mount's id even when the branch came from the reloaded
                // mount, so callers find it by the key they hold.
                branches.Add(mountPoint.Id, brInfo);
            }
            return branches;
        }

        /// <summary>
        /// Steps run in order: cheap checks first, then path conversion, which rewrites the items
        /// in place to mount-relative paths, then the server call.
        /// </summary>
        internal static void EditLockedItems(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            BranchInfo branch,
            ICollection<ExtendedLockRepItem> items,
            EditLockType editLockType)
        {
            if (items.Count == 0)
                return;

            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(
                mount.RepSpec.Server);

            //*************** filtering fase
            LockRule rule = itemHandler.GetLockRule(mount.RepSpec.Name);

            if (rule == null)
                return;

            // Checked before the paths are converted, so an excluded branch leaves the items
            // untouched.
            if (LockExcludeBranches.IsExcludedBranch(branch, rule))
                return;

            // converting paths

            ServerPathConverter.ConvertLocalPathsToServerPaths(wkInfo, mount, items);

            // send data to server

            long branchId = branch != null ? branch.Id : -1;

            DoEditLockedItems(mount,
                branchId, items,
                itemHandler, rule, wkInfo.Id,
                editLockType);
        }

        /// <summary>
        /// Filters by the lock rule's path rules and skips the server call entirely when nothing is
        /// left.
        /// </summary>
        static void DoEditLockedItems(
            MountPointWithPath mountPoint, long brId,
            ICollection<ExtendedLockRepItem> locks, IItemHandler itemHandler, 
            LockRule lockRule, System.Guid wkId, EditLockType editLockType)
        {
            RepositoryInfo rInfo = RepositorySpecResolverProvider.Get().GetRepInfo(mountPoint.RepSpec);
            CmAssert.AssertIsNotNull(rInfo, "DoUnlockItems: Could not get RepInfo");

            List<ExtendedLockRepItem> itemsToSend =
                LockItemsFilterer.FilterByPath(lockRule, locks);

            if (itemsToSend.Count == 0)
                return;

            itemHandler.EditLockedItems(rInfo.Id, brId,
                ExtendedLockRepItemConverter.ConvertExtendedLockRepItemToLockRepItem(itemsToSend),
                wkId, editLockType);
        }

        WorkspaceInfo mWkInfo;

        static readonly ILog mLog = LogManager.GetLogger("ItemsUnlocker");
    }
}
