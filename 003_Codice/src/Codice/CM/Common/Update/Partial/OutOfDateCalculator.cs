/*
 * Works out which items of a partial workspace are out of date against a head tree. It walks the
 * loaded local tree breadth-first, finds each node's head counterpart by item id, and records
 * deletes, content and permission changes, moves, xlink changes, file conflicts and new items into
 * an OutOfDateItems result. Per-item problems go to an error list. A cache of the workspace's
 * local changes decides when a server change cannot be applied over a local one: the item then
 * becomes an error or, for files in incoming-changes mode, a conflict whose item id is added to
 * InvolvedChangedItems. Xlinks open a new mount, and after the walk each mount's deletes are
 * reversed and its moves and deletes filtered.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Partial;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.LogWrapper;

namespace Codice.CM.Common.Update.Partial
{
    public static class OutOfDateCalculator
    {
        /// <summary>
        /// Flags may be combined and are tested with IsOptionSet. IsFullUpdate searches for new
        /// items in every directory instead of only fully checked ones. IsIncomingChanges turns a
        /// file changed both locally and on the server into a conflict rather than an error. The
        /// two Stop flags end the walk as soon as the result holds an out-of-date item or a
        /// conflict.
        /// </summary>
        [Flags]
        public enum Options
        {
            None = 0,
            IsFullUpdate = 1 << 0,
            IsIncomingChanges = 1 << 1,
            StopIfOutOfDateItemsFound = 1 << 2,
            StopIfConflictsFound = 1 << 3,
        }

        /// <summary>
        /// Per-mount sets of item ids of locally changed items that an incoming change also
        /// touches, filled during the walk and queried by callers afterwards.
        /// </summary>
        public class InvolvedChangedItems
        {
            /// <summary>
            /// Sums the set sizes over all mounts, so an id recorded under two different mounts
            /// counts twice.
            /// </summary>
            public int Count()
            {
                int result = 0;
                foreach (HashSet<object> items in mItems.Values)
                    result += items.Count;
                return result;
            }

            /// <summary>
            /// Returns false both when the mount has no entry and when the id is missing from that
            /// mount's set.
            /// </summary>
            public bool Contains(
                MountPointId mountId, 
                object itemId) 
            {
                HashSet<object> items; 
                if (!mItems.TryGetValue(mountId, out items))
                    return false;

                return items.Contains(itemId);
            }

            /// <summary>
            /// Builds a new instance that holds, for each mount present here, only the ids also
            /// selected for that mount. Mounts without a selection set are dropped, while a mount
            /// whose intersection is empty is kept with an empty set. Example: {1,2,3} under mount
            /// M and a selection of {2,5} for M gives {2} under M.
            /// </summary>
            public InvolvedChangedItems GetForSelectedItems(
                SelectedItemsCache selectedItems)
            {
                InvolvedChangedItems result = new InvolvedChangedItems();
                if (mItems.Count == 0)
                    return result;

                foreach (KeyValuePair<MountPointId, HashSet<object>> item in mItems)
                {
                    HashSet<object> selectedItemsByMount = selectedItems.GetSelectedItemsByMount(item.Key);
                    if (selectedItemsByMount == null)
                        continue;

                    // Copying first keeps IntersectWith from shrinking this instance's own set.
                    HashSet<object> intersectedSelectecItems = new HashSet<object>(item.Value);
                    intersectedSelectecItems.IntersectWith(selectedItemsByMount);
                    result.mItems.Add(item.Key, intersectedSelectecItems);
                }

                return result;
            }

            /// <summary>
            /// Creates the mount's set on first use; adding the same id twice leaves a single
            /// entry.
            /// </summary>
            internal void Add(MountPointId mountId, object itemId)
            {
                HashSet<object> items;
                if (!mItems.TryGetValue(mountId, out items))
                {
                    items = new HashSet<object>();  
                    mItems.Add(mountId, items);
                }

                items.Add(itemId);
            }

            /// <summary>
            /// Keyed by mount id; every stored set is created by Add or GetForSelectedItems.
            /// </summary>
            Dictionary<MountPointId, HashSet<object>> mItems = 
                new Dictionary<MountPointId, HashSet<object>>();
        }

        /// <summary>
        /// Decides whether a head-tree location that differs from the workspace can be reported as
        /// a move for the item.
        /// </summary>
        private static class CanApplyMoveOperation
        {
            /// <summary>
            /// Returns false without an error when the item already sits at the head location. It
            /// returns false with an error when the destination name is taken by a local change, or
            /// when the item has a local change that is neither normal nor copied. In every other
            /// case it returns true.
            /// </summary>
            internal static bool IsApplicable(
                MountPointId mountId,
                long itemId,
                string currentName, long currentParentItemId,
                long dstParentItemId, string dstName,
                ChangedCache<WorkspaceTreeChangedNode> changedCache,
                InvolvedChangedItems involvedChangedItems,
                StringComparison pathComparison,
                out string error)
            {
                error = null;

                // Nothing to move: the workspace already has the item at its head parent and name,
                // either directly or through a local move whose source matches head.
                if (HasSameParentAndNameInHeadAndWorkspace(
                        mountId,
                        itemId, 
                        currentName, currentParentItemId,
                        dstParentItemId, dstName,
                        changedCache))
                {
                    return false;
                }

                WorkspaceTreeChangedNode changedNode;
                // A local change already occupies the destination name under the head parent, so
                // moving the item there would collide; the message names that change's workspace
                // path.
                if (changedCache.IsNameUsedByChanged(
                        dstName, mountId, dstParentItemId, pathComparison, out changedNode))
                {
                    error = CommonLocalization.GetString(
                        CommonLocalization.Name.ItemPathAlreadyUsedByChange, 
                        changedCache.GetRelativeWkPath(changedNode));
                    return false;
                }

                WorkspaceTreeChangedNode nodeChange = changedCache.GetChangedNode(
                    mountId, itemId);
                // With no local change on the item, the move can be applied as it is.
                if (nodeChange == null)
                    return true;

                if (nodeChange.Normal || nodeChange.Copied)
                    return true;

                // Any other kind of local change on the item blocks the move.
                error = CommonLocalization.GetString(
                    CommonLocalization.Name.MoveItemAlreadyChanged,
                    changedCache.GetRelativeWkPath(nodeChange));
                return false;
            }

            /// <summary>
            /// Parameters arrive as local name and parent first, then head parent and name.
            /// Example: local parent 7 with name a.txt against head parent 7 with name a.txt
            /// returns true at once. If instead the node is the destination of a local move from
            /// parent 7 named a.txt, it also returns true, because the pre-move location matches
            /// head.
            /// </summary>
            static bool HasSameParentAndNameInHeadAndWorkspace(
                MountPointId mountId,
                long itemId,
                string localName, long localParentItemId,
                long headParentItemId, string headName, 
                ChangedCache<WorkspaceTreeChangedNode> changedCache)
            {
                if (localParentItemId.Equals(headParentItemId) && localName == headName) 
                    return true;

                WorkspaceTreeChangedNode localChangedNode = changedCache.GetChangedNode(
                    mountId, itemId);
                if (localChangedNode == null || !localChangedNode.MovedDst)
                    return false;

                // The move source node carries the item's location before the local move.
                WorkspaceTreeChangedNode movedSrc = (WorkspaceTreeChangedNode)localChangedNode.GetMoveReference();
                if (movedSrc == null)
                    return false;

                WorkspaceTreeChangedNode movedSrcParent;
                // Without the source parent's revision its item id cannot be compared, so the item
                // is not treated as matching head.
                if (!changedCache.TryGetParentChangedNode(movedSrc, out movedSrcParent) || movedSrcParent.RevInfo == null)
                {
                    return false; 
                }

                return movedSrcParent.RevInfo.ItemId.Equals(headParentItemId) 
                    && movedSrc.Name == headName; 
            }
        }

        /// <summary>
        /// A server delete can be applied only to items with no local change; otherwise the error
        /// message reports the local change type.
        /// </summary>
        static class CanApplyDeleteOperation
        {
            internal static bool IsApplicable(
                MountPointId mountId,
                long itemId,
                ChangedCache<WorkspaceTreeChangedNode> changedCache,
                out string error)
            {
                error = null;

                string changeType;
                if (!changedCache.IsChanged(mountId, itemId, out changeType))
                    return true; 

                error = CommonLocalization.GetString(
                    CommonLocalization.Name.UnloadItemAlreadyChanged, 
                    changeType);
                return false;
            }
        }

        /// <summary>
        /// Only the yes/no answer survives, because errors and involved items go into throwaway
        /// collections created here.
        /// </summary>
        public static bool HasOutOfDateItems(
            string workspacePath,
            RepositorySpec repositorySpec,
            TreeNode localTree,
            TreeNode headTree,
            WorkspaceTreeChangedNode changedTree,
            List<FullyCheckedDirectory> fullyCheckedDirs,
            Options options,
            StringComparison pathComparison,
            StringComparer pathSorter)
        {
            // We need to make sure we apply this option to be efficient 
            // This can check when an out of date occurs
            options |= Options.StopIfOutOfDateItemsFound;

            OutOfDateItems outOfDateItems = CalculateOutOfDateItems(
                workspacePath, 
                repositorySpec,
                localTree,
                headTree,
                changedTree,
                fullyCheckedDirs,
                new List<ErrorMessage>(),
                new InvolvedChangedItems(),
                options,
                pathComparison,
                pathSorter);

            return outOfDateItems.HasOutOfDateItems();
        }

        /// <summary>
        /// Entry point for the workspace root: it builds the root mount point from the repository
        /// spec and delegates, so all result paths are relative to that mount.
        /// </summary>
        public static OutOfDateItems CalculateOutOfDateItems(
            string workspacePath,
            RepositorySpec repositorySpec,
            TreeNode localTree,
            TreeNode headTree,
            WorkspaceTreeChangedNode changedTree,
            List<FullyCheckedDirectory> fullyCheckedDirs,
            List<ErrorMessage> errors,
            InvolvedChangedItems involvedChangedItems,
            Options options,
            StringComparison pathComparison,
            StringComparer pathSorter)
        {
            MountPointWithPath mount = MountPointWithPath.BuildWorkspaceRootMountPoint(
                repositorySpec);

            return CalculateOutOfDateItemsForMount(
                mount, 
                workspacePath, 
                localTree, 
                headTree,
                changedTree, 
                fullyCheckedDirs,
                errors,
                involvedChangedItems,
                options, 
                pathComparison,
                pathSorter);
        }

        /// <summary>
        /// Builds the lookup caches, runs the walk from path "/", then post-processes each mount's
        /// lists in the order given by pathSorter.
        /// </summary>
        public static OutOfDateItems CalculateOutOfDateItemsForMount(
            MountPointWithPath mount,
            string workspacePath,
            TreeNode localTree,
            TreeNode headTree,
            WorkspaceTreeChangedNode changedTree,
            List<FullyCheckedDirectory> fullyCheckedDirs,
            List<ErrorMessage> errors,
            InvolvedChangedItems involvedChangedItems,
            Options options,
            StringComparison pathComparison,
            StringComparer pathSorter)
        {
            LazyTreeNodeCache localTreeCache = new LazyTreeNodeCache(mount.Id, localTree);
            TreeNodeCache headTreeCache = TreeNodeCache.Build(mount.Id, headTree);

            // The changed cache is keyed at the workspace root mount whatever mount is passed in,
            // and receives the directory separator taken from workspacePath.
            ChangedCache<WorkspaceTreeChangedNode> changedCache =
                ChangedCache<WorkspaceTreeChangedNode>.Build(
                    MountPointId.WORKSPACE_ROOT,
                    changedTree,
                    GetDirectorySeparator.FromPath(workspacePath));

            OutOfDateItems result = CalculateOutOfDateItems(
                mount, workspacePath, "/",
                localTree, localTreeCache, fullyCheckedDirs, errors,
                headTreeCache, 
                changedCache,
                involvedChangedItems,
                options, pathComparison);

            foreach (OutOfDateItemsByMount ies in result.GetOutOfDateItemsByMountList(pathSorter))
            {
                // Deletes were appended in breadth-first order, with parents ahead of their
                // descendants; reversing puts deeper items first.
                ies.Deleted.Reverse();

                List<DiffMoved> filteredDiffMoves;
                // Moves are filtered against the local tree and the added items. The extra move
                // list this step outputs then drives the filtering of the deletes, so the two
                // steps must stay in this order.
                ies.Moved = OutOfDateItemsFilter.FilterMoves(
                    ies.Mount.Id,
                    localTreeCache,
                    ies.Moved,
                    ies.Added,
                    out filteredDiffMoves);

                ies.Deleted = OutOfDateItemsFilter.FilterDeletesForFilteredMoves(
                    ies.Mount.Id, localTreeCache, 
                    filteredDiffMoves, ies.Deleted);
            }

            return result;
        }

        /// <summary>
        /// Runs one walk with a fresh result, its own new-item searcher and its own
        /// fully-checked-directory cache, then logs the elapsed milliseconds at debug level.
        /// </summary>
        static OutOfDateItems CalculateOutOfDateItems(
            MountPointWithPath mount,
            string workspacePath,
            string itemRelativeCmPath,
            TreeNode localTree, LazyTreeNodeCache localTreeCache,
            List<FullyCheckedDirectory> fullyCheckedDirs,
            List<ErrorMessage> errors,
            TreeNodeCache headTreeCache,
            ChangedCache<WorkspaceTreeChangedNode> changedCache,
            InvolvedChangedItems involvedChangedItems,
            Options options,
            StringComparison pathComparison)
        {
            // TickCount is in milliseconds; the unchecked int subtraction below still gives the
            // right span across a single wraparound.
            int startTime = System.Environment.TickCount;
            OutOfDateItems result = new OutOfDateItems();

            WalkOutOfDateItems(
                mount, itemRelativeCmPath,
                localTree, 
                workspacePath,
                new SearchNewItemsInsideDirectory(
                    workspacePath, localTreeCache, changedCache, 
                    errors, pathComparison),
                new FullyCheckedDirectoriesCache(fullyCheckedDirs),
                headTreeCache,
                changedCache,
                options,
                pathComparison,
                result,
                involvedChangedItems,
                errors);

            mLog.DebugFormat("OutOfDateCalculator.CalculateOutOfDateItems in {0} ms",
                System.Environment.TickCount - startTime);

            return result;
        }

        /// <summary>
        /// Compares the start node and then visits its descendants breadth-first through a queue of
        /// DirInfo entries. Each child is reported under its parent's mount but looked up under its
        /// own mount, and the two differ only for xlinks. The Stop options are checked after every
        /// comparison, so an early exit leaves the rest of the queue unprocessed.
        /// </summary>
        static void WalkOutOfDateItems(
            MountPointWithPath mount,
            string itemRelativeCmPath,
            TreeNode localTree, 
            string workspacePath,
            SearchNewItemsInsideDirectory newItemsSearcher,
            FullyCheckedDirectoriesCache fullyCheckedDirsCache,       
            TreeNodeCache headTreeCache,
            ChangedCache<WorkspaceTreeChangedNode> changedCache,
            Options options,
            StringComparison pathComparison,
            OutOfDateItems outOfDateItems,
            InvolvedChangedItems involvedChangedItems,
            List<ErrorMessage> errors)
        {
            // The start node has no parent in the walk, so localParent is null and IsMoved returns
            // false for it.
            FindDifferences(
                mount, itemRelativeCmPath, mount,
                localTree, null,
                workspacePath,
                newItemsSearcher,
                fullyCheckedDirsCache,
                headTreeCache,
                changedCache,
                options,
                pathComparison,
                outOfDateItems,
                involvedChangedItems,
                errors);

            if (IsOptionSet(options, Options.StopIfOutOfDateItemsFound) 
                && outOfDateItems.HasOutOfDateItems())
            {
                return;
            }

            if (IsOptionSet(options, Options.StopIfConflictsFound) 
                && outOfDateItems.HasConflicts())
            {
                return;
            }

            if (!localTree.HasChildren)
                return;

            Queue<DirInfo> dirToCheck =
                new Queue<DirInfo>();

            // The start node is queued with path "/" whatever itemRelativeCmPath holds, so child
            // paths are built from the mount root.
            dirToCheck.Enqueue(new DirInfo(mount, localTree, "/"));

            while (dirToCheck.Count > 0)
            {
                DirInfo currentDir = dirToCheck.Dequeue();

                foreach (TreeNode childNode in currentDir.Node.Children)
                {
                    string childRelativeCmPath = CmPath.Combine(
                        currentDir.RelativeCmPath, childNode.Name);
                    // Stays the same reference as the parent mount unless the child is an xlink;
                    // the ReferenceEquals check further down relies on this.
                    MountPointWithPath childMount = currentDir.Mount;

                    if (XlinkTreeNode.IsXlinkNode(childNode))
                    {
                        XlinkTreeNode localNode = (XlinkTreeNode)childNode;

                        // An xlink starts a new mount point, located at the xlink's path under the
                        // parent mount.
                        childMount = BuildXlinkMountPointWithPath.Build(
                            localNode.Xlink,
                            childRelativeCmPath,
                            currentDir.Mount);

                        // An xlink whose head counterpart has no revision is reported as an error
                        // and is neither compared nor descended into.
                        if (IsUnresolvedXlink(
                                childMount.Id,
                                localNode,
                                currentDir.Mount.Id,
                                currentDir.Node,
                                headTreeCache))
                        {
                            errors.Add(BuildErrorMessage(
                                GetClientFullPath.Get(workspacePath, childMount.MountPath),
                                CommonLocalization.Name.GameuiOutOfDateUnresolvedXlink,
                                childMount.MountPath));
                            continue;
                        }
                    }

                    // The node is reported under the parent's mount and path, while childMount is
                    // used for head and change lookups. For an xlink, this means the xlink node
                    // itself is looked up under the xlink's own mount.
                    FindDifferences(
                        currentDir.Mount, childRelativeCmPath, 
                        childMount, childNode, 
                        currentDir.Node,
                        workspacePath,
                        newItemsSearcher,
                        fullyCheckedDirsCache,
                        headTreeCache,
                        changedCache,
                        options,
                        pathComparison,
                        outOfDateItems,
                        involvedChangedItems,
                        errors);

                    // Checked after every child so HasOutOfDateItems can stop at the first hit.
                    if (IsOptionSet(options, Options.StopIfOutOfDateItemsFound)
                        && outOfDateItems.HasOutOfDateItems())
                    {
                        return;
                    }

                    if (IsOptionSet(options, Options.StopIfConflictsFound)
                        && outOfDateItems.HasConflicts())
                    {
                        return;
                    }

                    if (!childNode.HasChildren)
                        continue;

                    // Entering an xlink: paths below it restart at the root of the new mount.
                    if (!ReferenceEquals(childMount, currentDir.Mount))
                        childRelativeCmPath = "/"; 

                    // Children are queued even when this node was just reported deleted, so a
                    // deleted subtree is reported item by item.
                    dirToCheck.Enqueue(
                        new DirInfo(childMount, childNode, childRelativeCmPath));
                }
            }
        }

        /// <summary>
        /// True only when the head tree has a counterpart for the xlink and that counterpart lacks
        /// revision info. A missing counterpart returns false, and FindDifferences then handles the
        /// node like any other.
        /// </summary>
        static bool IsUnresolvedXlink(
            MountPointId locaNodeMountId,
            XlinkTreeNode localNode, 
            MountPointId localParentMountId,
            TreeNode localParentNode,
            TreeNodeCache headTreeCache)
        {
            TreeNode headXlinkNode = GetHeadXlinkNode(
                locaNodeMountId, localNode, localParentMountId, localParentNode, headTreeCache);

            if (headXlinkNode == null)
                return false;

            return headXlinkNode.RevInfo == null;
        }

        /// <summary>
        /// Compares one local node with its head counterpart, found by item id under
        /// localNodeMount, and records findings under outOfDateItemsMount. Cases go in order: local
        /// adds are skipped and nodes missing from head become deletes. Xlinks are then checked for
        /// changed targets. Any other node may get a move, after which files are checked for
        /// content or permission changes, and directories for permission changes and new children.
        /// </summary>
        static void FindDifferences(
            MountPointWithPath outOfDateItemsMount,
            string itemRelativeCmPath,
            MountPointWithPath localNodeMount,
            TreeNode localNode, TreeNode localParent, 
            string workspacePath,
            SearchNewItemsInsideDirectory newItemsSearcher,
            FullyCheckedDirectoriesCache fullyCheckedDirsCache,
            TreeNodeCache headTreeCache,
            ChangedCache<WorkspaceTreeChangedNode> changedCache,
            Options options,
            StringComparison pathComparison,
            OutOfDateItems outOfDateItems,
            InvolvedChangedItems involvedChangedItems,
            List<ErrorMessage> errors)
        {
            // Items added locally do not exist in head yet, so there is nothing to compare.
            if (IsLocalAdd(localNode))
                return;

            TreeNode headNode;
            // No counterpart in head, or no revision locally: the node is a candidate server
            // delete.
            if (!TryGetHeadNodeForItem(localNodeMount.Id, localNode, headTreeCache, out headNode))
            {
                if (IsCopiedFromShelve(localNodeMount.Id, localNode, changedCache))
                    return;

                // Deletes over locally changed items are not recorded; CanApplyDeleted adds an
                // error instead.
                if (!CanApplyDeleted(
                    outOfDateItemsMount, itemRelativeCmPath, 
                    localNodeMount.Id, localNode, workspacePath, 
                    errors, changedCache))
                {
                    return;
                }

                outOfDateItems.AddDeleted(
                    outOfDateItemsMount,
                    BuildDeleteDiff(localNode, localParent, itemRelativeCmPath));
                return;
            }

            if (XlinkTreeNode.IsXlinkNode(localNode))
            {
                // Compares the local and head xlink definitions; a permission difference on its
                // own also produces a changed entry.
                bool bIsXlinkChangedOnServer = XlinkChangedChecker.IsChanged(
                    ((XlinkTreeNode)localNode).Xlink,
                    XlinkTreeNode.GetXlink(headNode));

                if (bIsXlinkChangedOnServer || 
                    localNode.ItemFSProtection != headNode.ItemFSProtection)
                {
                    outOfDateItems.AddChanged(
                        outOfDateItemsMount,
                        BuildXlinkChangedDiff(
                            localNode, localParent, 
                            headNode, itemRelativeCmPath, 
                            bIsXlinkChangedOnServer));
                }

                // New items inside the xlink are searched only in a full update or when the xlink
                // node is a fully checked directory.
                if (localNode.RevInfo == null ||
                    (!IsOptionSet(options, Options.IsFullUpdate) &&
                     !fullyCheckedDirsCache.IsFullyCheckedDirectory(
                        localNodeMount.Id, localNode.RevInfo.ItemId)))
                {
                    return;
                }

                // The search runs in the xlink's own mount starting at "/", whereas the directory
                // case below uses the parent mount and the item's path.
                newItemsSearcher.AddNewItems(
                    localNodeMount,
                    localNode,
                    headNode, "/", outOfDateItems);
                return;
            }

            // A move is recorded when the head parent or name differs and no local change blocks
            // it. Processing then continues, so a moved file can also receive a content or
            // permission entry.
            if (IsMoved(
                    outOfDateItemsMount, itemRelativeCmPath, 
                    localNodeMount.Id, localNode, localParent, headNode, 
                    workspacePath, errors, headTreeCache, changedCache, 
                    involvedChangedItems,
                    pathComparison))
            {
                outOfDateItems.AddMoved(
                    outOfDateItemsMount,
                    BuildMoveDiff(
                        localNode, localParent, 
                        headNode, itemRelativeCmPath, 
                        headTreeCache));
            }

            if (!localNode.IsDirectory())
            {
                RevisionInfo baseRev;
                if (!IsFileContentChangedOnServer(
                        outOfDateItemsMount, itemRelativeCmPath,
                        localNodeMount.Id, localNode, headNode, 
                        workspacePath, errors, changedCache,
                        involvedChangedItems,
                        IsOptionSet(options, Options.IsIncomingChanges),
                        out baseRev))
                {
                    // Content is unchanged or blocked, but a permission change on its own may
                    // still be reported.
                    if (!IsFileFsProtectionChangedOnServer(
                        localNodeMount.Id,
                        localNode, headNode, changedCache))
                    {
                        return;
                    }

                    // Marks the locally changed item as involved with this incoming change.
                    if (changedCache.IsChanged(localNodeMount.Id, localNode.RevInfo.ItemId))
                        involvedChangedItems.Add(localNodeMount.Id, localNode.RevInfo.ItemId);

                    // if it has a content change too,  it will be a conflict and catched in ELSE bellow
                    outOfDateItems.AddChanged(
                        outOfDateItemsMount, 
                        BuildChangedFsProtectionOnly(
                            localNode, localParent, 
                            headNode, itemRelativeCmPath));

                    return;
                }

                // No base revision: the server change is recorded as a plain change.
                if (baseRev == null)
                {
                    if (changedCache.IsChanged(localNodeMount.Id, localNode.RevInfo.ItemId))
                        involvedChangedItems.Add(localNodeMount.Id, localNode.RevInfo.ItemId);

                    outOfDateItems.AddChanged(
                        outOfDateItemsMount, 
                        BuildFileChangedDiff(
                            localNode, localParent, headNode, 
                            itemRelativeCmPath));
                    return;
                }

                // A base revision comes back only in incoming-changes mode for a locally changed
                // file, so the head and base revisions form a conflict. Example: a change entry on
                // revision 10 and a head revision of 12 give a conflict between 12 and base 10.
                outOfDateItems.AddFileConflict(
                    outOfDateItemsMount, 
                    headNode.RevInfo, baseRev, 
                    outOfDateItemsMount.GetFullCmPath(itemRelativeCmPath));

                return;
            }

            // Directories report permission differences here; content has no meaning for them.
            if (localNode.ItemFSProtection != headNode.ItemFSProtection)
            {
                outOfDateItems.AddChanged(
                    outOfDateItemsMount, 
                    BuildChangedFsProtectionOnly(localNode, localParent, headNode, itemRelativeCmPath));
            }

            // New children are searched only in a full update or in fully checked directories, and
            // a directory without a revision is never searched.
            if (localNode.RevInfo == null ||
                (!IsOptionSet(options, Options.IsFullUpdate) &&
                 !fullyCheckedDirsCache.IsFullyCheckedDirectory(
                    localNodeMount.Id, localNode.RevInfo.ItemId)))
            {
                return;
            }

            newItemsSearcher.AddNewItems(
                outOfDateItemsMount,
                localNode, headNode, 
                itemRelativeCmPath, outOfDateItems);
        }

        /// <summary>
        /// True when the local node's changeset is zero or negative and its change entry is a
        /// simple copy with branch id -1; FindDifferences then skips the node instead of reporting
        /// a delete. A node without a revision, or with a positive changeset, returns false at
        /// once.
        /// </summary>
        static bool IsCopiedFromShelve(
            MountPointId mountId,
            TreeNode localNode,
            ChangedCache<WorkspaceTreeChangedNode> changedCache)
        {
            if (localNode.RevInfo == null || localNode.RevInfo.Changeset > 0)
                return false;

            WorkspaceTreeChangedNode node = changedCache.GetChangedNode(
                mountId, localNode.RevInfo.ItemId);

            if (node == null)
                return false;

            return node.RevInfo.BranchId == -1 && node.SimpleCopied;
        }

        /// <summary>
        /// Finds the head node for a local xlink. It first tries the xlink node's item id under its
        /// own mount, then scans the children of the head parent, found by the local parent's item
        /// id, for an xlink with the same GUID. Returns null when neither succeeds, or when the
        /// parent has no revision or its head counterpart has no children.
        /// </summary>
        static TreeNode GetHeadXlinkNode(
            MountPointId localNodeMountId,
            XlinkTreeNode localNode,
            MountPointId localParentMountId,
            TreeNode localParentNode,
            TreeNodeCache headTreeCache)
        {
            if (localNode.RevInfo != null)
            {
                TreeNode nodeFromGuid;
                if (headTreeCache.TryGetNode(
                        localNodeMountId, localNode.RevInfo.ItemId, out nodeFromGuid))
                {
                    return nodeFromGuid;
                }
            }

            if (localParentNode.RevInfo == null)
                return null;

            TreeNode headParentNode;
            if (!headTreeCache.TryGetNode(
                    localParentMountId, localParentNode.RevInfo.ItemId, out headParentNode)
                    || !headParentNode.HasChildren)
            {
                return null;
            }

            if (headParentNode == null || !headParentNode.HasChildren)
                return null;

            foreach (TreeNode childNode in headParentNode.Children)
            {
                if (!XlinkTreeNode.IsXlinkNode(childNode))
                    continue;

                if (((XlinkTreeNode)childNode).Xlink.GUID == localNode.Xlink.GUID)
                    return childNode;
            }

            return null;
        }

        /// <summary>
        /// Returns true only when the node has a revision and no local change; a blocking change
        /// adds an error at the item's full client path.
        /// </summary>
        static bool CanApplyDeleted(
            MountPointWithPath outOfDateItemsMount,
            string itemRelativeCmPath,
            MountPointId localNodeMountId,
            TreeNode localNode, 
            string workspacePath,
            List<ErrorMessage> errors,
            ChangedCache<WorkspaceTreeChangedNode> changedCache)
        {
            if (localNode.RevInfo == null)
                return false;

            string error;
            if (CanApplyDeleteOperation.IsApplicable(
                    localNodeMountId, localNode.RevInfo.ItemId, changedCache, out error))
            {
                return true;
            }

            if (error == null)
                return false; 

            errors.Add(
                new ErrorMessage(
                    GetClientFullPath.Get(
                        workspacePath, outOfDateItemsMount.GetFullCmPath(itemRelativeCmPath)), 
                    error));
            return false;
        }

        /// <summary>
        /// Returns true when head has a newer content revision to bring in, and sets baseRev only
        /// when the result should be a conflict. Example: local revision 10, head 12 and no local
        /// change give true with baseRev null. Add a checked-out change in incoming-changes mode
        /// and the result is true with baseRev set to the change's revision. Without that mode, the
        /// same case adds ItemAlreadyChanged and returns false.
        /// </summary>
        static bool IsFileContentChangedOnServer(
            MountPointWithPath outOfDateItemsMount,
            string itemRelativeCmPath,
            MountPointId localNodeMountId,
            TreeNode localNode, 
            TreeNode headNode,
            string workspacePath,
            List<ErrorMessage> errors,
            ChangedCache<WorkspaceTreeChangedNode> changedCache,
            InvolvedChangedItems involvedChangedItems,
            bool bIsIncomingChanges,
            out RevisionInfo baseRev)
        {
            baseRev = null;

            // Same revision id on both sides: there is nothing to update.
            if (AreSameRevision(localNode.RevInfo, headNode.RevInfo))
                return false;

            WorkspaceTreeChangedNode nodeChange = changedCache.GetChangedNode(
                localNodeMountId,
                localNode.RevInfo.ItemId);

            // Not changed locally, so the server change can be applied directly.
            if (nodeChange == null)
                return true; 

            // The local change is already at the head revision.
            if (AreSameRevision(nodeChange.RevInfo, headNode.RevInfo))
                return false;

            // A local replace whose replaced revision is the head one: nothing to bring in.
            if (nodeChange.Replaced && AreSameRevision(nodeChange.ReplacedRevInfo, headNode.RevInfo))
            {
                return false;
            }

            // When item is moved, file content change is computed with the currently selected item, 
            // not the old path. Unless it is CO we can safely compute a DiffChanged with
            // the current -SELECTED- items to compute conflicts correctly
            if (nodeChange.Moved && !nodeChange.CheckedOut) 
                return true; 

            // Both sides changed the content, so a conflict base is recorded instead of an error.
            if (bIsIncomingChanges)
            {
                involvedChangedItems.Add(localNodeMountId, nodeChange.ItemId);
                baseRev = nodeChange.RevInfo;
                return true;
            }

            // Outside incoming-changes mode, the local change blocks the item and is reported as
            // an error.
            errors.Add(BuildErrorMessage(
                GetClientFullPath.Get(
                    workspacePath, outOfDateItemsMount.GetFullCmPath(itemRelativeCmPath)), 
                CommonLocalization.Name.ItemAlreadyChanged, 
                changedCache.GetRelativeWkPath(nodeChange)));
            return false;
        }

        /// <summary>
        /// Mirrors IsFileContentChangedOnServer for permissions, except that a blocking local
        /// change yields false without any error.
        /// </summary>
        static bool IsFileFsProtectionChangedOnServer(
            MountPointId localNodeMountId,
            TreeNode localNode,
            TreeNode headNode,
            ChangedCache<WorkspaceTreeChangedNode> changedCache)
        {
            if (localNode.ItemFSProtection == headNode.ItemFSProtection)
                return false;

            WorkspaceTreeChangedNode nodeChange = changedCache.GetChangedNode(
                localNodeMountId, localNode.RevInfo.ItemId);

            if (nodeChange == null)
                return true;

            // The local change already has the head permissions.
            if (nodeChange.ItemFSProtection == headNode.ItemFSProtection)
                return false;

            if (nodeChange.IsReplacedFsProtection &&
                nodeChange.ReplacedFsProtection == headNode.ItemFSProtection)
            {
                return false;
            }

            // See more detailed comment in IsFileContentChangedOnServer
            if (nodeChange.Moved && !nodeChange.CheckedOut) 
                return true; 

            return false;  // it is ok to have changes in the server
        }

        /// <summary>
        /// Returns true when the item should be reported as moved; a blocking local change adds an
        /// error and returns false. The start node, which has no parent in the walk, is never a
        /// move.
        /// </summary>
        static bool IsMoved(
            MountPointWithPath localParentMount,
            string itemRelativeCmPath,
            MountPointId localNodeMountId,
            TreeNode localNode, TreeNode localParent,
            TreeNode headNode,
            string workspacePath,
            List<ErrorMessage> errors,
            TreeNodeCache headTreeCache,
            ChangedCache<WorkspaceTreeChangedNode> changedCache,
            InvolvedChangedItems involvedChangedItems,
            StringComparison pathComparison)
        {
            if (localParent == null)
                return false;

            TreeNode headParent;
            // The head parent supplies the destination parent item id.
            headTreeCache.TryGetParent(headNode, out headParent);

            string error;
            if (CanApplyMoveOperation.IsApplicable(
                    localNodeMountId, 
                    localNode.RevInfo.ItemId, localNode.Name,
                    localParent.RevInfo.ItemId,
                    headParent.RevInfo.ItemId, headNode.Name,
                    changedCache,
                    involvedChangedItems,
                    pathComparison,
                    out error))
            {
                return true;
            }

            if (error == null)
                return false; 

            errors.Add(
                new ErrorMessage(
                    GetClientFullPath.Get(
                        workspacePath, localParentMount.GetFullCmPath(itemRelativeCmPath)), 
                    error));
            return false;
        }

        /// <summary>
        /// Formats the localized message with messagePath and pairs it with the client path.
        /// </summary>
        static ErrorMessage BuildErrorMessage(
            string wkPath, CommonLocalization.Name key, string messagePath)
        {
            return new ErrorMessage(
                wkPath, CommonLocalization.GetString(key, messagePath));
        }

        /// <summary>
        /// A node without a revision returns false with a null head node.
        /// </summary>
        static bool TryGetHeadNodeForItem(
            MountPointId localNodeMountId,
            TreeNode localNode,
            TreeNodeCache headTreeCache,
            out TreeNode headNode)
        {
            if (localNode.RevInfo == null)
            {
                headNode = null;
                return false;
            }

            return headTreeCache.TryGetNode(localNodeMountId, localNode.RevInfo.ItemId, out headNode);
        }

        /// <summary>
        /// Locally added items carry negative item ids. Example: item id -3 is a local add, whereas
        /// 0, any positive id, or a node without a revision is not.
        /// </summary>
        static bool IsLocalAdd(TreeNode node)
        {
            return node.RevInfo != null && node.RevInfo.ItemId < 0; 
        }

        /// <summary>
        /// Compares revision ids only. A missing revision on either side counts as different, so
        /// callers treat it as a change.
        /// </summary>
        static bool AreSameRevision(RevisionInfo localRev, RevisionInfo headRev)
        {
            if (localRev == null || headRev == null)
                return false;

            return localRev.Id == headRev.Id;
        }

        /// <summary>
        /// Deleted entries carry the local revision and permissions, since the item has no head
        /// counterpart; xlinks keep their xlink definition.
        /// </summary>
        static DiffChanged BuildDeleteDiff(TreeNode localNode, TreeNode localParent, string cmPath)
        {
            if (XlinkTreeNode.IsXlinkNode(localNode))
            {
                DiffXlinkChanged result = new DiffXlinkChanged(
                    ((XlinkTreeNode)localNode).Xlink,
                    localNode.ItemFSProtection,
                    cmPath,
                    localParent.RevInfo.ItemId,
                    Difference.DiffNodeStatus.Deleted);

                result.SetRevisionInfo(localNode.RevInfo);
                return result;
            }

            return new DiffChanged(
                localNode.RevInfo, localNode.ItemFSProtection,
                cmPath, localParent.RevInfo.ItemId, Difference.DiffNodeStatus.Deleted);
        }

        /// <summary>
        /// Head revision and permissions become the new values, while the local ones are kept as
        /// the previous state.
        /// </summary>
        static DiffChanged BuildFileChangedDiff(TreeNode localNode, TreeNode localParent, 
            TreeNode headNode, string cmPath)
        {
            return new DiffChanged(
                headNode.RevInfo, headNode.ItemFSProtection,
                cmPath, localParent.RevInfo.ItemId, Difference.DiffNodeStatus.Changed,
                localNode.RevInfo, localNode.ItemFSProtection);
        }

        /// <summary>
        /// When the xlink target changed on the server, the diff holds the head xlink and revision,
        /// with the local xlink as previous. For a permission-only change, it holds the local xlink
        /// and revision with no previous xlink. In both cases permissions go from the local value
        /// to the head value.
        /// </summary>
        static DiffChanged BuildXlinkChangedDiff(
            TreeNode localNode,
            TreeNode localParent, TreeNode headNode, 
            string cmPath,
            bool bIsXlinkChangedOnServer)
        {
            DiffXlinkChanged result = new DiffXlinkChanged(
                    bIsXlinkChangedOnServer ? XlinkTreeNode.GetXlink(headNode) : XlinkTreeNode.GetXlink(localNode),
                    headNode.ItemFSProtection,
                    cmPath,
                    localParent.RevInfo.ItemId,
                    Difference.DiffNodeStatus.Changed,
                    bIsXlinkChangedOnServer ? XlinkTreeNode.GetXlink(localNode) : null,
                    localNode.ItemFSProtection);

            result.SetRevisionInfo(bIsXlinkChangedOnServer ? headNode.RevInfo : localNode.RevInfo);
            return result;
        }

        /// <summary>
        /// The source is the item's current mount-relative path and local parent; the destination
        /// is head's mount-relative path and head parent.
        /// </summary>
        static DiffMoved BuildMoveDiff(TreeNode localNode, 
            TreeNode localParent, TreeNode headNode, 
            string sourcePath, TreeNodeCache headTreeCache)
        {
            TreeNode headDestParent;
            headTreeCache.TryGetParent(headNode, out headDestParent);

            string whPath = headTreeCache.GetMountRelativeCmPath(headNode);

            return new DiffMoved(
                localNode.RevInfo, 
                localNode.ItemFSProtection,
                sourcePath,
                localParent.RevInfo.ItemId,
                whPath,
                                headDestParent.RevInfo.ItemId);
        }

        /// <summary>
        /// Keeps the local revision, since content is unchanged, and records only the permission
        /// change from local to head.
        /// </summary>
        static DiffChanged BuildChangedFsProtectionOnly(
            TreeNode localNode,
            TreeNode localParent, 
            TreeNode headNode, 
            string cmPath)
        {
            return new DiffChanged(
                localNode.RevInfo, 
                headNode.ItemFSProtection,
                cmPath, localParent.RevInfo.ItemId, Difference.DiffNodeStatus.Changed,
                null,
                localNode.ItemFSProtection);
        }

        /// <summary>
        /// True only when every bit of optionToCheck is set. Example: options 9 (IsFullUpdate plus
        /// StopIfConflictsFound) checked against 8 gives 9 &amp; 8 = 8, so true; against 4 it gives
        /// 0, so false. Checking None always returns true.
        /// </summary>
        public static bool IsOptionSet(Options options, Options optionToCheck)
        {
            return ((options & optionToCheck) == optionToCheck);
        }

        /// <summary>
        /// Queue entry for the breadth-first walk: a directory node, the mount it belongs to, and
        /// its path relative to that mount's root.
        /// </summary>
        struct DirInfo
        {
            internal DirInfo(MountPointWithPath mount, TreeNode node, string relativeCmPath)
            {
                Mount = mount;
                Node = node;
                RelativeCmPath = relativeCmPath;
            }

            internal readonly MountPointWithPath Mount;
            internal readonly TreeNode Node;
            internal readonly string RelativeCmPath;
        }

        /// <summary>
        /// Logger used for the timing message of each walk.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Update");
    }
}
