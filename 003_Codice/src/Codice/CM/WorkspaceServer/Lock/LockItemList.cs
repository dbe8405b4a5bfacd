/*
 * Collects the items to lock or unlock, grouped by mount point and then by item id, from several
 * kinds of input: client paths, parallel path and revision lists, copied items and checked-out
 * tree nodes. Each builder turns its input into ExtendedLockRepItem entries and adds them through
 * Add, which keeps one entry per item id per mount and rejects added items and items reached
 * through two paths. Builders that read the workspace tree hold its reader lock for the whole
 * scan, and builders that resolve mounts fetch the resolver only once a lockable item is found.
 */
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer.Tree;
using Codice.LogWrapper;
using System.Collections.Generic;

namespace Codice.CM.WorkspaceServer.Lock
{
    internal class LockItemList
    {
        /// <summary>
        /// Looks paths up in the changes tree first, so checked-out and copied items take their
        /// revision from there.
        /// </summary>
        internal static LockItemList BuildFromCheckedOutItems(
            WorkspaceInfo wkInfo, string[] paths)
        {
            return BuildFromItemPaths(wkInfo, paths, true);
        }

        /// <summary>
        /// Passes no changes tree, so every path is resolved from the workspace tree alone.
        /// </summary>
        internal static LockItemList BuildFromNonCheckedOutItems(
            WorkspaceInfo wkInfo, string[] paths)
        {
            return BuildFromItemPaths(wkInfo, paths, false);
        }

        static LockItemList BuildFromItemPaths(
            WorkspaceInfo wkInfo, string[] paths, bool bFromCheckedOut)
        {
            LockItemList list = new LockItemList();
            IMountPointResolver mpResolver = null;

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);
            // The reader lock guards the Unsafe accessors used below and is released in finally
            // even when a lookup or Add throws.
            wkTree.AcquireReaderLock();

            try
            {
                TreeChangedNode chTree = null;

                if (bFromCheckedOut)
                    chTree = wkTree.UnsafeGetInternalChangesTree(false);

                foreach (string path in paths)
                {
                    ExtendedLockRepItem lockEntry;
                    // Paths that are not lockable, such as directories or added items, are skipped
                    // silently.
                    if (!TryCalculateLockRepItem(wkInfo, path, null,
                        chTree, wkTree, false, out lockEntry))
                    {
                        continue;
                    }

                    // The resolver is fetched only once a lockable item exists, so input where
                    // every path is skipped never touches it.
                    if (mpResolver == null)
                        mpResolver = WorkspaceTreeHandler.Get().GetMountPointResolver(wkInfo);

                    list.Add(
                        mpResolver.GetMountPointFromPath(lockEntry.CmPath),
                        lockEntry);
                }

                return list;
            }
            finally
            {
                wkTree.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// revInfos must hold at least paths.Count entries, with revInfos[i] describing paths[i].
        /// Each lockable item is keyed under the mount resolved from its cm path, with no loaded
        /// revision (-1).
        /// </summary>
        internal static LockItemList Build(
            WorkspaceInfo wkInfo, IList<string> paths, IList<RevisionInfo> revInfos)
        {
            LockItemList list = new LockItemList();
            IMountPointResolver mpResolver = null;

            for (int i = 0; i < paths.Count; i++)
            {
                RevisionInfo revInfo = revInfos[i];

                if (!IsLockable(revInfo))
                    continue;

                if (mpResolver == null)
                    mpResolver = WorkspaceTreeHandler.Get().GetMountPointResolver(wkInfo);

                // Converting to a workspace-relative cm path lets the resolver pick the mount that
                // contains it.
                string cmPath = WorkspacePath.ClientToCM(
                    paths[i], wkInfo.ClientPath);

                list.Add(
                    mpResolver.GetMountPointFromPath(
                        cmPath),
                        new ExtendedLockRepItem(revInfo.ItemId, revInfo.Id, -1, cmPath));
            }

            return list;
        }

        /// <summary>
        /// Same as the previous builder, but attaches every item to the given mount without
        /// resolving.
        /// </summary>
        internal static LockItemList Build(
            WorkspaceInfo wkInfo, MountPointWithPath mount,
            IList<string> paths, IList<RevisionInfo> revInfos)
        {
            LockItemList list = new LockItemList();

            for (int i = 0; i < paths.Count; i++)
            {
                RevisionInfo revInfo = revInfos[i];

                if (!IsLockable(revInfo))
                    continue;

                string cmPath = WorkspacePath.ClientToCM(
                    paths[i], wkInfo.ClientPath);

                list.Add(
                    mount,
                    new ExtendedLockRepItem(
                        revInfo.ItemId, revInfo.Id, -1, cmPath));
            }

            return list;
        }

        /// <summary>
        /// Unlike BuildFromItemPaths, the changes tree is always read, checked-out items are
        /// skipped and the copied revision supplies the loaded revision.
        /// </summary>
        internal static LockItemList BuildFromCopiedItems(
            WorkspaceInfo wkInfo,
            IList<string> paths, IList<RevisionInfo> revInfos)
        {
            LockItemList list = new LockItemList();
            IMountPointResolver mpResolver = null;

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);
            wkTree.AcquireReaderLock();

            try
            {
                TreeChangedNode chTree =
                    wkTree.UnsafeGetInternalChangesTree(false);

                for (int i = 0; i < paths.Count; i++)
                {
                    ExtendedLockRepItem lockEntry;

                    if (!TryCalculateLockRepItem(
                        wkInfo, paths[i], revInfos[i],
                        chTree, wkTree, true, out lockEntry))
                    {
                        continue;
                    }

                    if (mpResolver == null)
                        mpResolver = WorkspaceTreeHandler.Get().GetMountPointResolver(wkInfo);

                    list.Add(
                        mpResolver.GetMountPointFromPath(lockEntry.CmPath),
                        lockEntry);
                }

                return list;
            }
            finally
            {
                wkTree.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Builds the checkin list for one mount: each item's revision comes from the checked-in
        /// nodes when they hold its item id, else from the checkout itself. Example: a checkout of
        /// item 7 at revision 10, with ciNodes holding item 7 at revision 12, yields revision 12.
        /// </summary>
        internal static LockItemList Build(
            MountPointWithPath mountPoint,
            List<TreeChangedNode> checkouts, WorkspaceTreeNode[] ciNodes)
        {
            Dictionary<long, long> itemIdRevIdCache = null;

            LockItemList list = new LockItemList();

            foreach (TreeChangedNode node in checkouts)
            {
                if (!IsLockable(node.RevInfo))
                    continue;

                if (itemIdRevIdCache == null)
                    itemIdRevIdCache = BuildItemIdRevIdCacheForFiles(ciNodes);

                long revId;
                if (!itemIdRevIdCache.TryGetValue(node.RevInfo.ItemId,
                    out revId))
                    revId = node.RevInfo.Id;

                list.Add(mountPoint,
                    new ExtendedLockRepItem(
                        node.RevInfo.ItemId, revId,
                        -1,
                        node.GetCmPath()));
            }

            return list;
        }

        /// <summary>
        /// Null or empty input gives an empty list without touching the resolver.
        /// </summary>
        internal static LockItemList Build(
            WorkspaceInfo wkInfo, IList<TreeChangedNode> checkouts)
        {
            LockItemList list = new LockItemList();

            if (checkouts == null || checkouts.Count == 0)
                return list;

            IMountPointResolver mpResolver = null;

            foreach (TreeChangedNode node in checkouts)
            {
                if (!IsLockable(node.RevInfo))
                    continue;

                if (mpResolver == null)
                    mpResolver = WorkspaceTreeHandler.Get().GetMountPointResolver(wkInfo);

                string cmPath = node.GetCmPath();

                list.Add(
                    mpResolver.GetMountPointFromPath(cmPath),
                    new ExtendedLockRepItem(
                        node.RevInfo.ItemId,
                        node.RevInfo.Id,
                        -1,
                        cmPath));
            }

            return list;
        }

        /// <summary>
        /// Lockable means a known revision that is neither a directory nor checked out.
        /// </summary>
        internal static bool IsLockable(RevisionInfo revInfo)
        {
            return
                revInfo != null &&
                revInfo.Type != EnumRevisionType.enDirectory &&
                !revInfo.CheckedOut;
        }

        /// <summary>
        /// Returns the internal map itself, so changes made through it affect this list.
        /// </summary>
        internal Dictionary<MountPointWithPath,
            Dictionary<long, ExtendedLockRepItem>> Dictionary()
        {
            return mList;
        }

        internal bool TryGetMountPointLocks(
            MountPointWithPath mountPoint, out ICollection<ExtendedLockRepItem> lockItems)
        {
            Dictionary<long, ExtendedLockRepItem> locks;

            if (mList.TryGetValue(mountPoint, out locks))
            {
                // The collection is a live view of the inner dictionary.
                lockItems = locks.Values;
                return true;
            }

            lockItems = null;
            return false;
        }

        /// <summary>
        /// A repeat of an item id at the same path is dropped; at another path it throws, as does a
        /// candidate with neither item id nor loaded revision.
        /// </summary>
        internal void Add(MountPointWithPath mountPoint, ExtendedLockRepItem lockItem)
        {
            Dictionary<long, ExtendedLockRepItem> lockItems;
            if (!mList.TryGetValue(mountPoint, out lockItems))
            {
                lockItems = new Dictionary<long, ExtendedLockRepItem>();
                mList[mountPoint] = lockItems;
            }

            if (!IsNeeded(lockItem, lockItems))
                return;

            lockItems.Add(lockItem.ItemId, lockItem);
        }

         /// <summary>
        /// bSkipCheckedout is used to filter out checked out items when is a copy operation.
        /// The main reason to do this is save time. Checked out items are actually calculated. 
        /// And checked out file items aren't lockable.
        /// Copied items also require revId to be calculated.
        /// The calculation is done in several steps: 
        /// checked out node => unchanged tree => ancestors unchanged tree => checked out ancestors. 
        /// This can be expensive when for example they are the result of a find merge 
        /// (checked out items on the main branch that have altered a small part of unchanged items)
        /// where the part that has changed is a tiny part of the whole tree
        /// (it calculates the checked out ancestor of everything in the unchanged tree to find if it's checked out)
        /// </summary>        
        internal static bool TryCalculateLockRepItem(
            WorkspaceInfo wkInfo, string path, RevisionInfo copiedRev,
            TreeChangedNode changedTree, WorkspaceTree wkTree, bool bSkipCheckedout,
            out ExtendedLockRepItem lockItem)
        {
            lockItem = null;

            // A copied revision that is a directory or checked out disqualifies the item before
            // any lookup.
            if (copiedRev != null && !IsLockable(copiedRev))
                return false;

            string cmPath = WorkspacePath.ClientToCM(
                path, wkInfo.ClientPath);

            TreeChangedNode changedNode = GetChangedNode(changedTree, cmPath);

            RevisionInfo revInfo;

            if (changedNode != null)
            {
                // Directories and items added in the workspace are never locked through this path.
                if (changedNode.IsDirectory() || changedNode.Added)
                    return false;

                if (bSkipCheckedout && changedNode.CheckedOut)
                    return false;

                // For a copied node the loaded revision comes from copiedRev, else from the
                // revision it replaced, else -1. Example: no copiedRev and a ReplacedRevInfo with
                // Id 30 give loaded revision 30.
                if (changedNode.Copied)
                {
                    long loadedRev = copiedRev != null
                        ? copiedRev.Id
                        : changedNode.ReplacedRevInfo != null
                            ? changedNode.ReplacedRevInfo.Id
                            : -1;

                    lockItem = new ExtendedLockRepItem(
                        changedNode.RevInfo.ItemId, changedNode.RevInfo.Id,
                        loadedRev,
                        cmPath);

                    return true;
                }

                if (changedNode.CheckedOut)
                {
                    lockItem = new ExtendedLockRepItem(
                        changedNode.RevInfo.ItemId,
                        changedNode.RevInfo.Id,
                        copiedRev == null ? -1 : copiedRev.Id,
                        cmPath);

                    return true;
                }
            }

            // Reached when the path has no changed node, or its node is neither copied nor checked
            // out; this lookup uses the client path, not cmPath.
            revInfo = GetRevionInfoFromWorkspaceTree(wkTree, path);
            if (revInfo != null)
            {
                if (!IsLockable(revInfo))
                    return false;

                lockItem = new ExtendedLockRepItem(
                    revInfo.ItemId, revInfo.Id,
                    copiedRev == null ? -1 : copiedRev.Id,
                    cmPath);

                return true;
            }

            // An item missing from the workspace tree is lockable only as a copy. Example: a
            // copiedRev with item id 5 and id 40 yields item 5, revision -1, loaded revision 40.
            if (copiedRev == null)
                return false;

            lockItem = new ExtendedLockRepItem(
                copiedRev.ItemId,
                -1,
                copiedRev.Id,
                cmPath);

            return true;
        }

        /// <summary>
        /// Returns true when the item id is new for this mount and false for a repeat at the same
        /// path. Example: item 9 at /a followed by item 9 at /a is dropped, while item 9 at /b
        /// throws TRYING_TO_LOCK_TWICE.
        /// </summary>
        static bool IsNeeded(
            ExtendedLockRepItem candidate, Dictionary<long, ExtendedLockRepItem> lockItems)
        {
            // A negative item id together with a negative loaded revision marks an added item with
            // no copy source, which cannot be locked.
            if (candidate.ItemId < 0 && candidate.LoadedRevId < 0)
                throw BuildAddedLockError(candidate);

            ExtendedLockRepItem previous;
            if (!lockItems.TryGetValue(candidate.ItemId, out previous))
                return true;

            if (previous.CmPath == candidate.CmPath)
                return false;

            throw BuildItemLoadedTwiceError(
                previous, candidate);
        }

        /// <summary>
        /// Null when there is no changes tree or the path does not resolve to a changed node.
        /// </summary>
        static TreeChangedNode GetChangedNode(
            TreeChangedNode changedTree, string cmPath)
        {
            if (changedTree == null)
                return null;

            return TreeWalker.GetNodeForPath(cmPath, changedTree) as TreeChangedNode;
        }

        /// <summary>
        /// Maps item id to revision id for every non-directory node with revision info; a repeated
        /// item id makes Dictionary.Add throw.
        /// </summary>
        static Dictionary<long, long> BuildItemIdRevIdCacheForFiles(
            WorkspaceTreeNode[] nodes)
        {
            Dictionary<long, long> cache = new Dictionary<long, long>();

            foreach (WorkspaceTreeNode node in nodes)
            {
                if (node.RevInfo == null ||
                    node.RevInfo.Type.Equals(EnumRevisionType.enDirectory))
                {
                    continue;
                }
                cache.Add(node.RevInfo.ItemId, node.RevInfo.Id);
            }
            return cache;
        }

        /// <summary>
        /// Uses the Unsafe accessor, so the caller must hold the tree's reader lock, as both
        /// builders here do.
        /// </summary>
        static RevisionInfo GetRevionInfoFromWorkspaceTree(
            WorkspaceTree wkTree, string path)
        {
            WorkspaceTreeNode node = wkTree.UnsafeGetInternalNode(path);

            return node == null ? null : node.RevInfo;
        }

        static CmClientException BuildAddedLockError(ExtendedLockRepItem lockItem)
        {
            return new CmClientException("ADDED_ITEM_CANNOT_BE_LOCKED",
                new object[] { lockItem.CmPath });
        }

        static CmException BuildItemLoadedTwiceError(
            ExtendedLockRepItem entry1, ExtendedLockRepItem entry2)
        {
            return new CmException(
                "TRYING_TO_LOCK_TWICE",
                new object[] { entry1.ItemId, entry1.CmPath, entry2.CmPath });
        }

        /// <summary>
        /// Mount point, then item id, to the lock entry; one entry per item id per mount.
        /// </summary>
        Dictionary<MountPointWithPath,
            Dictionary<long, ExtendedLockRepItem>> mList =
                new Dictionary<MountPointWithPath,
                    Dictionary<long, ExtendedLockRepItem>>();
    }
}
