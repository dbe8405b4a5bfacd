/*
 * Locks workspace items on a best-effort basis: when some items are out of date or already locked,
 * it drops them, records why, and retries the rest instead of failing the whole request. Both
 * entry points build a LockItemList grouped by mount while holding the tree reader lock.
 * CalculateMount fills a per-mount MountMappings that links item ids back to the caller's paths.
 * The shared TryToLock then turns each mount group into a LockInfo and locks it in a retry loop,
 * and the mappings let each skipped item be reported under its input path. If an exception
 * escapes, every group already locked is undone with RevertLocked before it propagates.
 */
namespace Codice.CM.WorkspaceServer.Lock
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;

    using Codice.Client.BaseCommands;
    using Codice.Client.Commands;
    using Codice.Client.Commands.Tree;
    using Codice.Client.Common;
    using Codice.Client.Common.EventTracking;
    using Codice.CM.Common;
    using Codice.CM.Common.Lock;
    using Codice.CM.Common.Mount;
    using Codice.CM.Interfaces;
    using Codice.CM.WorkspaceServer.Tree;
    using log4net;
    using Client = Codice.Client;

    internal static class ConditionalItemsLocker
    {
        /// <summary>
        /// Per-mount lookup tables. PathByItemId is filled while the lock list is built.
        /// ItemIdByGuid stays empty until the first already-locked error for that mount needs it.
        /// </summary>
        class MountMappings
        {
            /// <summary>
            /// Item id to the path exactly as the caller supplied it (a path or a node name); this
            /// is the key written into FailedLocksPaths.
            /// </summary>
            internal Dictionary<long, string> PathByItemId = new Dictionary<long, string>();
            /// <summary>
            /// Server object GUID to item id, so that lock listings, which identify items by GUID,
            /// can be matched against the items being locked.
            /// </summary>
            internal Dictionary<Guid, long> ItemIdByGuid = new Dictionary<Guid, long>();
        }

        /// <summary>
        /// Returns the groups the server accepted, plus each skipped input path with the exception
        /// that explains why it was skipped.
        /// </summary>
        internal static ConditionalLockResult TryToLock(
            WorkspaceInfo wkInfo,
            IList<string> paths)
        {
            // Shared between the build and lock phases so failures found during locking can be
            // mapped back to input paths.
            Dictionary<MountPointWithPath, MountMappings> mappingsByMount
                = new Dictionary<MountPointWithPath, MountMappings>();

            LockItemList lockItems = BuildLockItemList(wkInfo, paths, mappingsByMount);

            return TryToLock(wkInfo, lockItems, mappingsByMount);
        }

        /// <summary>
        /// Same flow as the path overload, except that each node's Name serves as the path and its
        /// RevInfo is passed to the lock item calculation.
        /// </summary>
        internal static ConditionalLockResult TryToLockCopiedItems(
            WorkspaceInfo wkInfo,
            List<Client.Commands.WkTree.WorkspaceTreeNode> wkNodes)
        {
            Dictionary<MountPointWithPath, MountMappings> mappingsByMount
                = new Dictionary<MountPointWithPath, MountMappings>();

            LockItemList lockItems = BuildLockItemListForCopiedItems(
                    wkInfo, wkNodes, mappingsByMount);

            return TryToLock(wkInfo, lockItems, mappingsByMount);
        }

        /// <summary>
        /// Paths for which TryCalculateLockRepItem returns false are skipped silently, so they
        /// appear neither in the locked groups nor in FailedLocksPaths.
        /// </summary>
        static LockItemList BuildLockItemList(
            WorkspaceInfo wkInfo,
            IList<string> paths,
            Dictionary<MountPointWithPath, MountMappings> mappingsByMount)
        {
            LockItemList result = new LockItemList();

            // Resolved lazily on the first path that yields a lock item, so an input with nothing
            // lockable never requests it.
            IMountPointResolver mountResolver = null;

            Codice.CM.WorkspaceServer.Tree.WorkspaceTree tree =
                Codice.CM.WorkspaceServer.Tree.WorkspaceTreeCache.GetWorkspaceTree(wkInfo);

            // Held across reading the changes tree and every calculation; the finally block
            // releases it even if a calculation throws.
            tree.AcquireReaderLock();

            try
            {
                // Read once under the reader lock and reused for every path.
                TreeChangedNode internalChanges =
                    tree.UnsafeGetInternalChangesTree(false);

                foreach (string path in paths)
                {
                    ExtendedLockRepItem lockItem;

                    if (!LockItemList.TryCalculateLockRepItem(
                            wkInfo, path,
                            null,
                            internalChanges, tree, true,
                            out lockItem))
                    {
                        continue;
                    }

                    if (mountResolver == null)
                        mountResolver = WorkspaceTreeHandler.Get().
                            GetMountPointResolver(wkInfo);

                    MountPointWithPath mount = CalculateMount(
                        path, lockItem, mountResolver, mappingsByMount);

                    result.Add(mount, lockItem);
                }

                return result;
            }
            finally
            {
                tree.ReleaseReaderLock();
            }
        }

        static LockItemList BuildLockItemListForCopiedItems(
            WorkspaceInfo wkInfo,
            List<Client.Commands.WkTree.WorkspaceTreeNode> wkNodes,
            Dictionary<MountPointWithPath, MountMappings> mappingsByMount)
        {
            LockItemList result = new LockItemList();

            IMountPointResolver mountResolver = null;

            Codice.CM.WorkspaceServer.Tree.WorkspaceTree tree =
                Codice.CM.WorkspaceServer.Tree.WorkspaceTreeCache.GetWorkspaceTree(wkInfo);

            tree.AcquireReaderLock();

            try
            {
                TreeChangedNode internalChanges =
                    tree.UnsafeGetInternalChangesTree(false);

                foreach (Client.Commands.WkTree.WorkspaceTreeNode wkNode in wkNodes)
                {
                    ExtendedLockRepItem lockItem;

                    if (!LockItemList.TryCalculateLockRepItem(
                            wkInfo, wkNode.Name,
                            wkNode.RevInfo,
                            internalChanges, tree, true,
                            out lockItem))
                    {
                        continue;
                    }

                    if (mountResolver == null)
                        mountResolver = WorkspaceTreeHandler.Get().
                            GetMountPointResolver(wkInfo);

                    // Identical to the path-based builder from here on, with the node name used as
                    // the reported path.
                    MountPointWithPath mount = CalculateMount(
                        wkNode.Name, lockItem, mountResolver, mappingsByMount);

                    result.Add(mount, lockItem);
                }

                return result;
            }
            finally
            {
                tree.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Finds the mount that owns the item's CmPath, creates that mount's MountMappings on first
        /// use, and records ItemId to path. If two inputs yield the same item id in one mount, the
        /// later path replaces the earlier one.
        /// </summary>
        static MountPointWithPath CalculateMount(
            string path,
            ExtendedLockRepItem lockItem,
            IMountPointResolver mountResolver,
            Dictionary<MountPointWithPath, MountMappings> mappingsByMount)
        {
            MountPointWithPath mount = mountResolver.
                GetMountPointFromPath(lockItem.CmPath);

            MountMappings mappings;

            if (!mappingsByMount.TryGetValue(mount, out mappings))
            {
                mappings = new MountMappings();
                mappingsByMount.Add(mount, mappings);
            }

            mappings.PathByItemId[lockItem.ItemId] = path;

            return mount;
        }

        /// <summary>
        /// Locks mount by mount. One xlink cache is shared by all mounts of the request. Mounts for
        /// which GetLockInfo returns null (no lock rule, excluded branch, nothing passes the path
        /// filter) are skipped and reported nowhere.
        /// </summary>
        static ConditionalLockResult TryToLock(
            WorkspaceInfo wkInfo,
            LockItemList localLockItems,
            Dictionary<MountPointWithPath, MountMappings> mappingsByMount)
        {
            ConditionalLockResult result = new ConditionalLockResult();
            HashSet<string> modifiableXlinkCache = new HashSet<string>();

            try
            {
                foreach (KeyValuePair<MountPointWithPath, Dictionary<long, ExtendedLockRepItem>> item in
                         localLockItems.Dictionary())
                {
                    ItemsLocker.LockInfo lockInfo = ItemsLocker.GetLockInfo(
                        wkInfo, item.Key, item.Value.Values,
                        modifiableXlinkCache);

                    if (lockInfo == null)
                        continue;

                    // The indexer works because both builders call CalculateMount for every item
                    // before adding it to the list, so every mount in the list has mappings.
                    TryToLock(wkInfo, lockInfo, mappingsByMount[item.Key], result);
                }
            }
            catch
            {
                // Undoes only the groups in LockedItems. A group whose lock call failed was never
                // added, so it is not undone here.
                ItemsLocker.RevertLocked(wkInfo.Id, result.LockedItems);
                throw;
            }

            return result;
        }

        /// <summary>
        /// Retry loop for one mount. On a recognised failure it removes the offending items,
        /// records them, and calls the server again with the rest. Example: with three items, one
        /// of them out of date, the first call fails, the filter leaves two, and the retry locks
        /// those two. The loop also ends without locking anything when filtering empties the array;
        /// that group is then not added to LockedItems.
        /// </summary>
        static void TryToLock(
            WorkspaceInfo wkInfo,
            ItemsLocker.LockInfo lockInfo,
            MountMappings mappings,
            ConditionalLockResult result)
        {
            while (lockInfo.LockItems.Length > 0)
            {
                try
                {
                    ItemsLocker.LockItems(wkInfo, lockInfo, LockOptions.None);

                    // Reached only on success, so LockedItems holds exactly the accepted groups
                    // with their final, possibly reduced, item arrays.
                    result.LockedItems.Add(lockInfo);
                }
                catch (CmException ex)
                {
                    // All three out-of-date variants are handled the same way; the exception is
                    // rethrown if the filter cannot remove anything.
                    if (ex.KeyMessage == "ITEM_LOCK_OUT_OF_DATE"
                        || ex.KeyMessage == "ITEM_SMART_LOCK_RETAINED_OUT_OF_DATE"
                        || ex.KeyMessage == "ITEM_SMART_LOCK_DIFFERENT_BRANCH_OUT_OF_DATE")
                    {
                        if (TryFilterOutOfDateItem(
                                ex, lockInfo, mappings.PathByItemId, result.FailedLocksPaths))
                        {
                            continue;
                        }

                        throw;
                    }

                    // Any other CmException, and any exception of another type, propagates
                    // unchanged.
                    if (ex.KeyMessage == "ITEMS_ALREADY_LOCKED")
                    {
                        if (TryFilterAlreadyLockedItems(ex, lockInfo, mappings, result.FailedLocksPaths))
                        {
                            continue;
                        }

                        throw;
                    }

                    throw;
                }

                // The lock succeeded, so the loop ends.
                break;
            }
        }

        /// <summary>
        /// Removes the items whose CmPath equals the path named in the exception. Returns false,
        /// which makes the caller rethrow, when no item matches or when a matching item has no
        /// recorded input path.
        /// </summary>
        static bool TryFilterOutOfDateItem(
            CmException outOfDateEx,
            ItemsLocker.LockInfo lockInfo,
            Dictionary<long, string> pathByItemId,
            Dictionary<string, CmException> failedLocksPaths)
        {
            // The first exception argument is cast to string and compared with each CmPath by
            // ordinal equality.
            string outOfDatePath = (string)outOfDateEx.GetExceptionArguments()[0];

            List<ExtendedLockRepItem> lockedItems = new List<ExtendedLockRepItem>(
                lockInfo.LockItems.Length);

            foreach (ExtendedLockRepItem lockItem in lockInfo.LockItems)
            {
                if (lockItem.CmPath != outOfDatePath)
                {
                    lockedItems.Add(lockItem);
                    continue;
                }

                if (!TryAddFailedLockPath(
                        outOfDateEx, lockItem, pathByItemId, failedLocksPaths))
                    return false;
            }

            // Nothing was removed, so a retry would resend the same items; returning false stops
            // an endless loop.
            if (lockedItems.Count == lockInfo.LockItems.Length)
                return false;

            // Replaces the array on the LockInfo itself, so the retry, and any later revert, use
            // the reduced set.
            lockInfo.LockItems = lockedItems.ToArray();

            return true;
        }

        /// <summary>
        /// The already-locked error does not name items by id here. The code therefore lists every
        /// active lock on the server, maps those locks to item ids through GUIDs, and removes every
        /// item it finds locked. Each removed item is recorded with a per-item error built from the
        /// server message.
        /// </summary>
        static bool TryFilterAlreadyLockedItems(
            CmException itemsAlreadyLockedEx,
            ItemsLocker.LockInfo lockInfo,
            MountMappings mappings,
            Dictionary<string, CmException> failedLocksPaths)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(lockInfo.RepInfo.Server);

            // Built once per mount from the current items. Later calls only see subsets of those
            // items, because filtering only removes items, so the map still covers them.
            if (mappings.ItemIdByGuid.Count == 0)
                FillItemGuidMapping(lockInfo, mappings.ItemIdByGuid, itemHandler);

            // Returns an empty set when the repository has no lock rule; nothing is then removed,
            // and the caller rethrows.
            Dictionary<long, object> alreadyLockedItemIds = GetLockedItemsIds(
                lockInfo.RepInfo, mappings.ItemIdByGuid, itemHandler);

            List<ExtendedLockRepItem> lockedItems = new List<ExtendedLockRepItem>(
                lockInfo.LockItems.Length);

            foreach (ExtendedLockRepItem lockItem in lockInfo.LockItems)
            {
                if (!alreadyLockedItemIds.ContainsKey(lockItem.ItemId))
                {
                    lockedItems.Add(lockItem);
                    continue;
                }

                if (!TryAddFailedLockPath(
                        BuildItemAlreadyLockedError(
                            itemsAlreadyLockedEx, lockItem.CmPath),
                        lockItem, mappings.PathByItemId, failedLocksPaths))
                {
                    return false;
                }
            }

            // Like the out-of-date filter, this fails when nothing was removed, so the caller
            // rethrows instead of sending the same items again.
            if (lockedItems.Count == lockInfo.LockItems.Length)
                return false;

            lockInfo.LockItems = lockedItems.ToArray();

            return true;
        }

        /// <summary>
        /// A missing path returns false, so the caller rethrows rather than drop an item it could
        /// not report.
        /// </summary>
        static bool TryAddFailedLockPath(
            CmException ex,
            ExtendedLockRepItem item,
            Dictionary<long, string> pathByItemId,
            Dictionary<string, CmException> failedLocksPaths)
        {
            string path;

            if (!pathByItemId.TryGetValue(item.ItemId, out path))
                return false;

            failedLocksPaths.Add(path, ex);
            return true;
        }

        /// <summary>
        /// Fetches the GUIDs for all item ids in a single server call and pairs them by index. This
        /// relies on one GUID coming back for each id, in the same order.
        /// </summary>
        static void FillItemGuidMapping(
            ItemsLocker.LockInfo lockInfo,
            Dictionary<Guid, long> itemIdByGuidMapping,
            IItemHandler itemHandler)
        {
            long[] itemIds = new long[lockInfo.LockItems.Length];
            int i = 0;

            foreach (ExtendedLockRepItem lockItem in lockInfo.LockItems)
                itemIds[i++] = lockItem.ItemId;

            Guid[] itemGuids = itemHandler.GetObjectGuids(lockInfo.RepInfo.Id, itemIds);

            for (i = 0; i < itemIds.Length; i++)
                itemIdByGuidMapping[itemGuids[i]] = itemIds[i];
        }

        /// <summary>
        /// Returns, as dictionary keys with null values, the ids of the mapped items that currently
        /// hold a lock. Locks on items outside the GUID map are ignored.
        /// </summary>
        static Dictionary<long, object> GetLockedItemsIds(
            RepositoryInfo repInfo,
            Dictionary<Guid, long> itemIdByGuidMapping,
            IItemHandler itemHandler)
        {
            Dictionary<long, object> result = new Dictionary<long, object>();

            LockRule lockRule = itemHandler.GetLockRule(repInfo.Name);

            if (lockRule == null)
                return result;

            ILockHandler lockHandler = CmConnection.Get().GetLockHandler(repInfo.Server);

            // Fetches every active lock from the server and filters the result locally.
            IList<LockInfo> allLocks = lockHandler.ListAllLocks(ListLockOptions.OnlyLocked);

            foreach (LockInfo lockInfo in allLocks)
            {
                long lockedItemId;

                if (!itemIdByGuidMapping.TryGetValue(
                        lockInfo.ItemGuid, out lockedItemId))
                {
                    continue;
                }

                result.Add(lockedItemId, null);
            }

            return result;
        }

        /// <summary>
        /// Scans the server message line by line for a line that starts with cmPath, ignoring case,
        /// and uses the trimmed rest of that line as the detail. Example: for cmPath "/a.txt", the
        /// line "/a.txt  busy" gives "busy". If no line matches, the detail is empty.
        /// </summary>
        static CmException BuildItemAlreadyLockedError(
            CmException itemsAlreadyLockedEx, string cmPath)
        {
            using (StringReader sr = new StringReader(itemsAlreadyLockedEx.Message))
            {
                string line = string.Empty;

                while ((line = sr.ReadLine()) != null)
                {
                    if (!line.StartsWith(cmPath, StringComparison.InvariantCultureIgnoreCase))
                        continue;

                    string alreadyLockErrMessage = line.Substring(cmPath.Length).Trim();

                    return new CmClientException(
                        "ITEM_ALREADY_LOCKED",
                        cmPath,
                        alreadyLockErrMessage);
                }
            }

            return new CmClientException(
                "ITEM_ALREADY_LOCKED", cmPath, string.Empty);
        }
    }
}
