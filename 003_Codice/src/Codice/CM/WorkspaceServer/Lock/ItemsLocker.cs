/*
 * Locks items in the workspace's repositories on an all-or-nothing basis. The instance entry
 * points build a LockItemList from checked-out, non-checked-out or copied paths. GetLockInfos
 * turns each mount group into a LockInfo, dropping mounts that have no lock rule, whose branch is
 * excluded, or with nothing matching the rule. DoLock then locks the groups in order and undoes
 * the earlier ones if a later one fails. The static GetLockInfo, LockItems and RevertLocked are
 * shared with the conditional locker.
 */
namespace Codice.CM.WorkspaceServer.Lock
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    using Codice.Client.Commands;
    using Codice.Client.Common;
    using Codice.Client.Common.EventTracking;
    using Codice.CM.Common;
    using Codice.CM.Common.Lock;
    using Codice.CM.Common.Mount;
    using Codice.CM.Interfaces;
    using Codice.CM.WorkspaceServer.Tree;

    public class ItemsLocker
    {
        /// <summary>
        /// The workspace used by every instance entry point.
        /// </summary>
        WorkspaceInfo mWkInfo;

        internal ItemsLocker(WorkspaceInfo wkInfo)
        {
            mWkInfo = wkInfo;
        }

        internal void LockCheckedoutItems(string[] paths)
        {
            LockItemList lockItems = LockItemList.BuildFromCheckedOutItems(mWkInfo, paths);
            LockItems(lockItems);
        }

        internal void LockNonCheckedOutItems(string[] paths)
        {
            LockItemList lockItems = LockItemList.BuildFromNonCheckedOutItems(mWkInfo, paths);
            LockItems(lockItems);
        }

        internal void LockCopiedItems(IList<string> paths, IList<RevisionInfo> revInfos)
        {
            LockItemList lockItems = LockItemList.BuildFromCopiedItems(mWkInfo, paths, revInfos);
            LockItems(lockItems);
        }

        internal void LockItems(LockItemList localLockItems)
        {
            List<LockInfo> lockInfos = GetLockInfos(localLockItems);

            DoLock(lockInfos);
        }

        /// <summary>
        /// Locks one conflicting file with LockOptions.FileConflict. The item id comes from the
        /// source revision, and the destination and source revision ids fill the item's two
        /// revision fields. It is a single group, so nothing is reverted on failure.
        /// </summary>
        internal void LockFileConflict(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            string wkPath,
            RevisionInfo srcRevInfo,
            RevisionInfo dstRevInfo,
            HashSet<string> modifiableXlinkCache)
        {
            string cmPath = mount.GetRelativeCmPath(wkPath);

            ExtendedLockRepItem lockRepItem = new ExtendedLockRepItem(
                srcRevInfo.ItemId, dstRevInfo.Id, srcRevInfo.Id, cmPath);

            LockInfo lockInfo = GetLockInfo(
                wkInfo, mount,
                new List<ExtendedLockRepItem> { lockRepItem },
                modifiableXlinkCache);

            // GetLockInfo returns null when nothing needs locking.
            if (lockInfo == null)
                return;

            LockItems(wkInfo, lockInfo, LockOptions.FileConflict);
        }

        /// <summary>
        /// Returns null when the list is empty, the repository has no lock rule, the working branch
        /// is excluded by that rule, or no item passes the rule's path filter. An unresolvable
        /// repository fails the assertion.
        /// </summary>
        internal static LockInfo GetLockInfo(
            WorkspaceInfo wkInfo,
            MountPointWithPath mountPoint,
            ICollection<ExtendedLockRepItem> locks,
            HashSet<string> modifiableXlinkCache)
        {
            if (locks.Count == 0)
                return null;

            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(
                mountPoint.RepSpec);
            CmAssert.AssertIsNotNull(repInfo, "DoLockItems: Could not get RepInfo");

            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);
            LockRule lockRule = itemHandler.GetLockRule(repInfo.Name);

            if (lockRule == null)
                return null;

            BranchInfo branchInfo = CheckoutBranchSolver.Get(wkInfo).
                GetWorkingBranchWithBranchExpansionByMount(mountPoint);

            if (LockExcludeBranches.IsExcludedBranch(branchInfo, lockRule))
                return null;

            // Make paths relative to the mount point
            ServerPathConverter.ConvertLocalPathsToServerPaths(wkInfo, mountPoint, locks);

            List<ExtendedLockRepItem> filteredLocks = LockItemsFilterer.FilterByPath(
                lockRule, locks);

            if (filteredLocks.Count == 0)
                return null;

            // Only the first filtered item is checked against the modifiable-xlink rule, using the
            // cache the caller shares across mounts.
            CheckIsUnderModifiableXlink(wkInfo, filteredLocks[0], modifiableXlinkCache);

            // A branch id of -1 is sent when no working branch was resolved.
            long branchId = branchInfo != null ? branchInfo.Id : -1L;
            LockInfo lockInfo = new LockInfo(repInfo, branchId, filteredLocks.ToArray());

            return lockInfo;
        }

        /// <summary>
        /// Undoes each group by calling EditLockedItems with EditLockType.Undo on the group's
        /// current items, in list order.
        /// </summary>
        internal static void RevertLocked(Guid wkGuid, List<LockInfo> lockInfosOk)
        {
            foreach (LockInfo lockInfo in lockInfosOk)
            {
                IItemHandler itemHandler = CmConnection.Get().GetItemHandler(lockInfo.RepInfo.Server);
                itemHandler.EditLockedItems(
                    lockInfo.RepInfo.Id,
                    lockInfo.BranchId,
                    ExtendedLockRepItemConverter.ConvertExtendedLockRepItemToLockRepItem(lockInfo.LockItems),
                    wkGuid,
                    EditLockType.Undo);
            }
        }

        /// <summary>
        /// Tries the extended lock call first. On a not-supported-method error it falls back to the
        /// plain call with converted items, unless some item is copied; in that case it raises
        /// LOCK_COPIED_ITEMS_NOT_SUPPORTED, naming the server.
        /// </summary>
        internal static void LockItems(
            WorkspaceInfo wkInfo,
            LockInfo lockInfo,
            LockOptions options)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(lockInfo.RepInfo.Server);

            ExtendedLockRepSource lockInfo2 = new ExtendedLockRepSource();
            lockInfo2.BranchId = lockInfo.BranchId;
            lockInfo2.WorkspaceName = wkInfo.Name;
            lockInfo2.WorkspaceGuid = wkInfo.Id;
            lockInfo2.LockItems = lockInfo.LockItems;

            // Recorded before the server call, so an attempt is tracked even when the lock fails.
            TrackFeatureUseEvent.For(lockInfo.RepInfo.GetRepSpec(), "lock");

            try
            {
                try
                {
                    itemHandler.LockExtendedItems(lockInfo.RepInfo.Id, lockInfo2, options);
                }
                catch (Exception ex)
                {
                    if (!NotSupportedMethod.IsNotSupportedMethodError(ex))
                        throw;

                    if (ExtendedLockRepItemConverter.ContainsCopiedItems(lockInfo2.LockItems))
                        throw new CmClientException(
                            "LOCK_COPIED_ITEMS_NOT_SUPPORTED",
                            ResolveServer.ToDisplayString(lockInfo.RepInfo.Server));

                    itemHandler.LockItems(lockInfo.RepInfo.Id,
                        ExtendedLockRepItemConverter.ConvertExtendedLockRepSourceToLockRepSource(lockInfo2));
                }
            }
            catch (CmException ex)
            {
                // Rewrites the first argument of the same exception object in place, so callers
                // catching it see the edited listing text.
                if (ex.KeyMessage == "ITEMS_ALREADY_LOCKED")
                {
                    ex.GetExceptionArguments()[0] =
                        RemoveWkIdFromWkName((string)ex.GetExceptionArguments()[0]);
                }

                throw;
            }
        }

        /// <summary>
        /// For each non-empty line, removes the text from the first colon after "(wk:" up to "
        /// owner:". Example: "f (wk:w:9 owner:u)" becomes "f (wk:w owner:u)". Empty lines are kept.
        /// Each line is rewritten with AppendLine, so the result always ends with a newline. Each
        /// non-empty line must contain both markers.
        /// </summary>
        public static string RemoveWkIdFromWkName(string locksMessage)
        {
            StringBuilder sb = new StringBuilder();

            using (StringReader sr = new StringReader(locksMessage))
            {
                string line = string.Empty;

                while ((line = sr.ReadLine()) != null)
                {
                    if (line == string.Empty)
                    {
                        sb.AppendLine(line);
                        continue;
                    }

                    int startIndex = line.IndexOf("(wk:") + "(wk:".Length;
                    int ownerIndex = line.IndexOf(" owner:");
                    int idx = line.IndexOf(':', startIndex, ownerIndex - startIndex);

                    if (idx > -1)
                        line = line.Remove(idx, ownerIndex - idx);

                    sb.AppendLine(line);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the text between the last "owner:" and the last ")" after it. Example: "x
        /// owner:u1)" gives "u1".
        /// </summary>
        public static string ExtractSeidInfoFromLockMessage(string lockMessage)
        {
            string owner = "owner:";
            int startPositionOfSeid = lockMessage.LastIndexOf(owner) + owner.Length;
            string substr = lockMessage.Substring(startPositionOfSeid);
            int endPositionOfSeid = substr.LastIndexOf(")");
            return substr.Substring(0, endPositionOfSeid);
        }

        /// <summary>
        /// One xlink cache serves every mount of the request.
        /// </summary>
        List<LockInfo> GetLockInfos(LockItemList localLockItems)
        {
            List<LockInfo> lockInfos = new List<LockInfo>();
            HashSet<string> modifiableXlinkCache = new HashSet<string>();

            foreach (KeyValuePair<MountPointWithPath, Dictionary<long, ExtendedLockRepItem>> item in localLockItems.Dictionary())
            {
                LockInfo lockInfo = GetLockInfo(mWkInfo, item.Key, item.Value.Values, modifiableXlinkCache);

                if (lockInfo == null)
                    continue;

                lockInfos.Add(lockInfo);
            }

            return lockInfos;
        }

        /// <summary>
        /// The failing group is never added to lockInfosOk, so only groups the server accepted are
        /// undone before the rethrow.
        /// </summary>
        void DoLock(List<LockInfo> lockInfos)
        {
            List<LockInfo> lockInfosOk = new List<LockInfo>();

            try
            {
                foreach (LockInfo lockInfo in lockInfos)
                {
                    LockItems(mWkInfo, lockInfo, LockOptions.None);
                    lockInfosOk.Add(lockInfo);
                }
            }
            catch
            {
                RevertLocked(mWkInfo.Id, lockInfosOk);
                throw;
            }
        }

        /// <summary>
        /// Converts the item's CmPath back into a workspace path under the client path and runs the
        /// xlink check on that path.
        /// </summary>
        static void CheckIsUnderModifiableXlink(
            WorkspaceInfo wkInfo,
            ExtendedLockRepItem filteredLock,
            HashSet<string> modifiableXlinkCache)
        {
            WorkspaceTreeOperations wkTreeOp = new WorkspaceTreeOperations(wkInfo);

            string wkPath = WorkspacePath.GetWorkspacePathFromCmPath(
                wkInfo.ClientPath,
                filteredLock.CmPath,
                Path.DirectorySeparatorChar);

            wkTreeOp.CheckIsUnderModifiableXlink(wkPath, modifiableXlinkCache);
        }

        /// <summary>
        /// One lock request: a repository, a branch id and an item array. LockItems is mutable; the
        /// conditional locker replaces it when it filters items.
        /// </summary>
        internal class LockInfo
        {
            internal RepositoryInfo RepInfo;
            internal long BranchId;
            internal ExtendedLockRepItem[] LockItems;

            internal LockInfo(
                RepositoryInfo repInfo,
                long branchId,
                ExtendedLockRepItem[] lockItems)
            {
                RepInfo = repInfo;
                BranchId = branchId;
                LockItems = lockItems;
            }
        }
    }
}
