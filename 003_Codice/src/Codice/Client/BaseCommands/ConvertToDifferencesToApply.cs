/*
 * Turns a workspace's pending local changes into ordered Difference lists, one per mount point,
 * ready to be applied. GetSortedToApply groups the changes by owning mount, sorting the mounts
 * when there are several. SortMount splits each group into added, deleted, moved and changed
 * entries and converts each kind. Adds and move destinations share a cache from new CM paths to
 * item ids plus a local item id sequencer, so later entries can resolve parents created earlier.
 * Deletes, content changes and move sources share a second cache of existing parent ids. A
 * dependency checker orders adds, deletes and moves, and content changes are appended after that
 * ordered block.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;

using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public static class ConvertToDifferencesToApply
    {
        /// <summary>
        /// Pairs one mount point with the differences to apply inside it, already in application
        /// order.
        /// </summary>
        public struct MountDifferences
        {
            public readonly MountPointWithPath Mount;
            public readonly List<Difference> Diffs;

            internal MountDifferences (
                MountPointWithPath mount,
                List<Difference> diffs)
            {
                Mount = mount;
                Diffs = diffs;
            }
        }

        /// <summary>
        /// Returns one entry per distinct mount that owns at least one change, so an empty change
        /// list yields an empty result. The finally block runs even when a conversion throws, so
        /// the item finder is always invalidated once this returns or fails.
        /// </summary>
        public static List<MountDifferences> GetSortedToApply(
            WorkspaceInfo wkInfo,
            List<ChangeInfo> changes,
            bool bNeedAddMoveDestinationParents,
            IWorkspaceTreeHandler treeHandler)
        {
            try
            {
                Dictionary<MountPointWithPath, List<ChangeInfo>> changesetByMount = GroupChangesetByMount(changes);

                List<MountPointWithPath> mounts = new List<MountPointWithPath>(changesetByMount.Keys);

                // Mounts are ordered through the path sorter so the result lists mounts in a
                // stable, path-based order; a single mount needs no sorting.
                if (mounts.Count > 1)
                    mounts.Sort(new MountPointCmPathComparer(PathHelper.GetPathSorter()));

                List<MountDifferences> result = new List<MountDifferences>(mounts.Count);

                foreach (MountPointWithPath mount in mounts)
                {
                    result.Add(new MountDifferences(mount, SortMount(
                        wkInfo, mount, changesetByMount[mount],
                        bNeedAddMoveDestinationParents, treeHandler)));
                }

                return result;
            }
            finally
            {
                //immediately update to avoid being stale. We're going to modify
                //the workspace, so everything will change.
                treeHandler.InvalidateItemFinder(wkInfo);
            }
        }

        /// <summary>
        /// Xlink changes are bucketed under XlinkParentMount rather than their own Mount, so the
        /// xlink entry is converted together with the mount that contains it. Whether two changes
        /// share a bucket depends on the dictionary's key equality for MountPointWithPath.
        /// </summary>
        static Dictionary<MountPointWithPath, List<ChangeInfo>> GroupChangesetByMount(
            List<ChangeInfo> changes)
        {
            Dictionary<MountPointWithPath, List<ChangeInfo>> result =
                new Dictionary<MountPointWithPath, List<ChangeInfo>>();

            foreach (ChangeInfo change in changes)
            {
                MountPointWithPath parentMount =
                    change.IsXlink ? change.XlinkParentMount : change.Mount;

                List<ChangeInfo> mountChanges;
                if (!result.TryGetValue(parentMount, out mountChanges))
                {
                    mountChanges = new List<ChangeInfo>();
                    result.Add(parentMount, mountChanges);
                }

                mountChanges.Add(change);
            }

            return result;
        }

        /// <summary>
        /// Converts one mount's changes in a fixed order: classify, index moved directories,
        /// convert adds, then deletes and content changes, then moves, and finally sort. Moves must
        /// run after adds and changes because ConvertMove appends extra entries to both lists.
        /// </summary>
        static List<Difference> SortMount(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            List<ChangeInfo> localChanges,
            bool bNeedAddMoveDestinationParents,
            IWorkspaceTreeHandler treeHandler)
        {
            List<ChangeInfo> addedChanges = new List<ChangeInfo>();
            List<ChangeInfo> deletedChanges = new List<ChangeInfo>();
            List<ChangeInfo> movedChanges = new List<ChangeInfo>();
            List<ChangeInfo> changedChanges = new List<ChangeInfo>();

            ClassifyChanges(
                localChanges, addedChanges, deletedChanges, movedChanges, changedChanges);

            // Maps CM paths of directories that will exist after applying (added, moved-to or
            // created as missing parents) to their item ids, using the platform path comparer for
            // key matching.
            Dictionary<string, long> newPathsItemIdCache =
                new Dictionary<string, long>(PathHelper.GetPathComparer());

            // we need to force a refresh on the local workspace sequence. We used this sequence in previous changes,
            // and it's going to be used in any other op we do on the workspace. We neeed to keep it shared.
            LocalItemIdSequencer nextPrivateItemId = null;
            // The sequencer is only fetched when something may need a new item id; with only
            // deletes and content changes it stays null and is never read.
            if (addedChanges.Count > 0 || movedChanges.Count > 0)
                nextPrivateItemId = treeHandler.GetInternalWorkspaceLocalItemIdSequencer(wkInfo);

            //let's index the destination paths so movement parent determination can be easy
            IndexDestinationCmPathForMovedDirs(wkInfo.ClientPath, movedChanges, newPathsItemIdCache);

            int iT1 = Environment.TickCount;

            List<DiffChanged> adds = ConvertAddedChangesIntoDifferences(
                wkInfo, mount, addedChanges, newPathsItemIdCache, treeHandler, nextPrivateItemId);

            // Shared by deletes, content changes and move sources, so repeated siblings under one
            // parent trigger only one tree lookup.
            Dictionary<string, long> existingPathsItemIdCache =
                new Dictionary<string, long>(PathHelper.GetPathComparer());

            List<DiffChanged> deletes = ConvertDeletedChangesIntoDifferences(
                wkInfo, mount, deletedChanges, existingPathsItemIdCache, treeHandler);

            List<Difference> changes = ConvertChangedChangesIntoDifferences(
                wkInfo, mount, changedChanges, existingPathsItemIdCache, treeHandler);

            List<DiffMoved> moves = new List<DiffMoved>(movedChanges.Count);

            ConvertMovedChangesIntoDifferences(
                wkInfo, mount, movedChanges, moves, adds, changes,
                newPathsItemIdCache, existingPathsItemIdCache, bNeedAddMoveDestinationParents,
                treeHandler, nextPrivateItemId);

            mLog.InfoFormat("Convert changes in {0} ms", Environment.TickCount - iT1);

            int iT2 = Environment.TickCount;

            List<Difference> sortedChanges = SortDiffs(
                wkInfo, mount,
                Codice.Client.BaseCommands.Merge.MergePathResolverBuilder.BuildPathResolver(
                    wkInfo, mount, treeHandler),
                treeHandler,
                adds,
                deletes,
                moves);

            mLog.InfoFormat("Sort changes in {0} ms", Environment.TickCount - iT2);

            // Content changes go after every sorted add, delete and move, so each one is applied
            // at a path the structural operations have already produced.
            List<Difference> changesToApply = new List<Difference>(sortedChanges.Count + changes.Count);

            changesToApply.AddRange(sortedChanges);
            changesToApply.AddRange(changes);

            return changesToApply;
        }

        /// <summary>
        /// Precedence is ignored, private, locally deleted, locally moved, then changed; each
        /// change lands in at most one list. For example, a change flagged both moved and changed
        /// only goes to movedChanges, and ConvertMove emits its content change. Changes with none
        /// of these flags are dropped.
        /// </summary>
        static void ClassifyChanges(
            List<ChangeInfo> changes,
            List<ChangeInfo> addedChanges,
            List<ChangeInfo> deletedChanges,
            List<ChangeInfo> movedChanges,
            List<ChangeInfo> changedChanges)
        {
            foreach (ChangeInfo change in changes)
            {
                if (IsIgnored(change))
                    continue;

                if (IsPrivate(change))
                {
                    addedChanges.Add(change);
                    continue;
                }

                if (IsLocallyDeleted(change))
                {
                    deletedChanges.Add(change);
                    continue;
                }

                if (IsLocallyMoved(change))
                {
                    movedChanges.Add(change);
                    continue;
                }

                if (IsChanged(change))
                    changedChanges.Add(change);
            }
        }

        /// <summary>
        /// Returns an empty list without touching the sequencer when there are no adds.
        /// </summary>
        static List<DiffChanged> ConvertAddedChangesIntoDifferences(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            List<ChangeInfo> addedChanges,
            Dictionary<string, long> newPathsItemIdCache,
            IWorkspaceTreeHandler treeHandler,
            LocalItemIdSequencer nextPrivateItemId)
        {
            List<DiffChanged> adds = new List<DiffChanged>(addedChanges.Count);

            if (addedChanges.Count == 0)
                return adds;

            // Sorts the caller's list in place. Each ConvertPrivate call registers directories in
            // newPathsItemIdCache, so the conversion order decides whether an entry's parent is
            // already cached when it is reached.
            if (addedChanges.Count > 1)
                addedChanges.Sort(new WkStatus.Printers.ChangePathComparer());

            foreach (ChangeInfo added in addedChanges)
            {
                ConvertPrivate(
                    wkInfo, mount, added, adds, newPathsItemIdCache, treeHandler, nextPrivateItemId);
            }

            return adds;
        }

        static List<DiffChanged> ConvertDeletedChangesIntoDifferences(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            List<ChangeInfo> deletedChanges,
            Dictionary<string, long> existingPathsItemIdCache,
            IWorkspaceTreeHandler treeHandler)
        {
            // Deletes get no missing-parent handling; their parent ids come from the existing tree
            // through existingPathsItemIdCache.
            List<DiffChanged> result = new List<DiffChanged>(deletedChanges.Count);

            // Resolved in one batch; the loop below assumes the returned list has the same length
            // and order as deletedChanges.
            List<string> cmPaths = GetExistingCmPathsFromChangeInfos(
                wkInfo, mount, deletedChanges, treeHandler);

            for (int i = 0; i < deletedChanges.Count; i++)
            {
                result.Add(ConvertDelete(
                    wkInfo, mount, cmPaths[i], deletedChanges[i], existingPathsItemIdCache, treeHandler));
            }

            return result;
        }

        static List<Difference> ConvertChangedChangesIntoDifferences(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            List<ChangeInfo> changedChanges,
            Dictionary<string, long> existingPathsItemIdCache,
            IWorkspaceTreeHandler treeHandler)
        {
            List<Difference> result = new List<Difference>(changedChanges.Count);

            // Same batched lookup as deletes, indexed in parallel with changedChanges.
            List<string> cmPaths = GetExistingCmPathsFromChangeInfos(
                wkInfo, mount, changedChanges, treeHandler);

            for (int i = 0; i < changedChanges.Count; i++)
            {
                result.Add(ConvertChange(
                    wkInfo, mount, cmPaths[i], changedChanges[i], existingPathsItemIdCache, treeHandler));
            }

            return result;
        }

        static void ConvertMovedChangesIntoDifferences(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            List<ChangeInfo> movedChanges,
            List<DiffMoved> moves,
            List<DiffChanged> adds,
            List<Difference> changes,
            Dictionary<string, long> newPathsItemIdCache,
            Dictionary<string, long> existingPathsItemIdCache,
            bool bNeedAddMoveDestinationParents,
            IWorkspaceTreeHandler treeHandler,
            LocalItemIdSequencer nextPrivateItemId)
        {
            foreach (ChangeInfo moved in movedChanges)
            {
                ConvertMove(
                    wkInfo,
                    mount,
                    moved,
                    moves,
                    adds,
                    changes,
                    newPathsItemIdCache,
                    existingPathsItemIdCache,
                    bNeedAddMoveDestinationParents,
                    treeHandler,
                    nextPrivateItemId);
            }
        }

        /// <summary>
        /// Only directories are indexed because only a directory can be the parent of another new
        /// path; its item id is kept because a move does not change identity.
        /// </summary>
        static void IndexDestinationCmPathForMovedDirs(
            string wkPath,
            List<ChangeInfo> movedChanges,
            Dictionary<string, long> newPathsItemIdCache)
        {
            foreach (ChangeInfo moved in movedChanges)
            {
                if (!moved.IsDirectory)
                    continue;

                // The indexer overwrites rather than adds, so two moved directories mapping to the
                // same CM path leave the last one's id.
                newPathsItemIdCache[WorkspacePath.ClientToCM(moved.Path, wkPath)] = moved.RevInfo.ItemId;
            }
        }

        static DiffChanged ConvertDelete(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            string cmPath,
            ChangeInfo deleted,
            Dictionary<string, long> existingPathsItemIdCache,
            IWorkspaceTreeHandler treeHandler)
        {
            // Xlinks are described by their ClientXLink rather than a RevInfo, so they become
            // DiffXlinkChanged entries.
            if (deleted.IsXlink)
            {
                return new DiffXlinkChanged(
                    deleted.ClientXLink,
                    -1,
                    mount.GetRelativeCmPath(cmPath),
                    GetParentItemIdFromCmPath(
                        wkInfo, cmPath, existingPathsItemIdCache, treeHandler),
                    Difference.DiffNodeStatus.Deleted);
            }

            return new DiffChanged(
                deleted.RevInfo,
                -1,
                mount.GetRelativeCmPath(cmPath),
                GetParentItemIdFromCmPath(
                    wkInfo, cmPath, existingPathsItemIdCache, treeHandler),
                Difference.DiffNodeStatus.Deleted);
        }

        static DiffChanged ConvertChange(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            string cmPath,
            ChangeInfo changed,
            Dictionary<string, long> existingPathsItemIdCache,
            IWorkspaceTreeHandler treeHandler)
        {
            return new DiffChanged(
                changed.RevInfo,
                -1,
                mount.GetRelativeCmPath(cmPath),
                GetParentItemIdFromCmPath(
                    wkInfo, cmPath, existingPathsItemIdCache, treeHandler),
                Difference.DiffNodeStatus.Changed);
        }

        /// <summary>
        /// Builds a DiffMoved from the item's old CM path to its new one, optionally creating
        /// missing destination parents first. The destination parent id comes from
        /// newPathsItemIdCache when the parent is new or moved, otherwise from the tree; the source
        /// parent id comes from the existing tree.
        /// </summary>
        static void ConvertMove(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            ChangeInfo moved,
            List<DiffMoved> moves,
            List<DiffChanged> adds,
            List<Difference> changes,
            Dictionary<string, long> newPathsItemIdCache,
            Dictionary<string, long> existingPathsItemIdCache,
            bool bNeedAddMoveDestinationParents,
            IWorkspaceTreeHandler treeHandler,
            LocalItemIdSequencer nextPrivateItemId)
        {
            string srcCmPath = WorkspacePath.ClientToCM(moved.OldPath, wkInfo.ClientPath);
            string dstCmPath = WorkspacePath.ClientToCM(moved.Path, wkInfo.ClientPath);

            // Parent of the destination; for example destination /a/b/f.txt gives /a/b, which is
            // both the start of the missing-parent walk and the key for the parent id lookup.
            string dstParentCmPath = MergePathOperations.GetParent(dstCmPath);

            if (bNeedAddMoveDestinationParents)
            {
                AddMissingParents(
                    wkInfo, mount, dstParentCmPath, adds,
                    newPathsItemIdCache, treeHandler, nextPrivateItemId);
            }

            string relativeDstCmPath = mount.GetRelativeCmPath(dstCmPath);

            long parentItemId = GetParentItemIdForNewPaths(
                wkInfo,
                dstParentCmPath,
                newPathsItemIdCache,
                treeHandler);

            // add the diffchanged before the moved so the file is picked up by the move and renamed properly
            if (!moved.RevInfo.CheckedOut && !moved.IsDirectory && moved.SimilarityPerUnit < 1f)
            {
                changes.Add(new DiffChanged(
                    moved.RevInfo,
                    -1,
                    relativeDstCmPath,
                    parentItemId,
                    Difference.DiffNodeStatus.Changed));
            }

            // OldPath may no longer point at this item in the tree, so the source path is checked
            // against the item id and, if invalid, replaced by the item's current CM path.
            srcCmPath = GetValidCmPath(wkInfo, mount, srcCmPath, moved.RevInfo.ItemId, treeHandler);

            moves.Add(new DiffMoved(
                moved.RevInfo,
                -1,
                mount.GetRelativeCmPath(srcCmPath),
                GetParentItemIdFromCmPath(
                    wkInfo, srcCmPath, existingPathsItemIdCache, treeHandler),
                relativeDstCmPath,
                parentItemId));
        }

        /// <summary>
        /// Walks upward from parentCmPath while each ancestor is neither cached as new nor present
        /// in the tree, then creates them top-down. Example: for /a/b/c where only /a exists,
        /// /a/b/c and /a/b are pushed; /a/b is popped first, takes its parent id from the tree node
        /// /a, and is cached, so /a/b/c then finds its parent in the cache.
        /// </summary>
        static void AddMissingParents(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            string parentCmPath,
            List<DiffChanged> adds,
            Dictionary<string, long> newPathsItemIdCache,
            IWorkspaceTreeHandler treeHandler,
            LocalItemIdSequencer nextPrivateItemId)
        {
            // A stack reverses the upward walk so each new directory's parent is created and
            // cached before its child asks for it.
            Stack<string> missingParents = new Stack<string>();

            while (IsMissingParent(wkInfo, parentCmPath, newPathsItemIdCache, treeHandler))
            {
                missingParents.Push(parentCmPath);

                parentCmPath = MergePathOperations.GetParent(parentCmPath);
            }

            while (missingParents.Count > 0)
            {
                string missingParent = missingParents.Pop();

                RevisionInfo revInfo = BuildFakePrivateRevision(
                    nextPrivateItemId, EnumRevisionType.enDirectory);

                // Cached before building the DiffChanged so the next popped child resolves this
                // directory through GetParentItemIdForNewPaths.
                newPathsItemIdCache.Add(missingParent, revInfo.ItemId);

                adds.Add(new DiffChanged(
                    revInfo,
                    -1,
                    mount.GetRelativeCmPath(missingParent),
                    GetParentItemIdForNewPaths(
                        wkInfo,
                        MergePathOperations.GetParent(missingParent),
                        newPathsItemIdCache,
                        treeHandler),
                        Difference.DiffNodeStatus.Added));
            }
        }

        /// <summary>
        /// A path counts as missing only when it is absent from the new-paths cache and the tree
        /// has no node for it; the cache is checked first to avoid taking the tree lock.
        /// </summary>
        static bool IsMissingParent(
            WorkspaceInfo wkInfo,
            string dstParentCmPath,
            Dictionary<string, long> newPathsItemIdCache,
            IWorkspaceTreeHandler treeHandler)
        {
            if (newPathsItemIdCache.ContainsKey(dstParentCmPath))
                return false;

            // UnsafeGetInternalNodeFromCmPath is only called between AcquireReaderLock and
            // ReleaseReaderLock, and the finally block releases the lock even if the lookup
            // throws.
            treeHandler.AcquireReaderLock(wkInfo);

            try
            {
                return treeHandler.UnsafeGetInternalNodeFromCmPath(
                    wkInfo, dstParentCmPath) == null;
            }
            finally
            {
                treeHandler.ReleaseReaderLock(wkInfo);
            }
        }

        /// <summary>
        /// Turns one private item into an Added difference with a freshly allocated item id,
        /// creating any missing parent directories first.
        /// </summary>
        static void ConvertPrivate(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            ChangeInfo added,
            List<DiffChanged> adds,
            Dictionary<string, long> newPathsItemIdCache,
            IWorkspaceTreeHandler treeHandler,
            LocalItemIdSequencer nextPrivateItemId)
        {
            string addedCmPath = WorkspacePath.ClientToCM(
                added.Path, wkInfo.ClientPath);

            // The item's own id is taken from the sequencer before any missing parents are
            // created, so those parents receive the later ids.
            RevisionInfo revInfo = BuildFakePrivateRevision(nextPrivateItemId, added.DataType);

            // Directories are registered so later adds and moves beneath them find their parent
            // id; xlinked directories are not registered here.
            if (added.IsDirectory && !added.IsXlink)
                newPathsItemIdCache.Add(addedCmPath, revInfo.ItemId);

            string parentCmPath = MergePathOperations.GetParent(addedCmPath);

            // private changes might be added as &new/zgenerated/. There might be missing parents
            AddMissingParents(
                wkInfo, mount, parentCmPath, adds, newPathsItemIdCache, treeHandler, nextPrivateItemId);

            adds.Add(new DiffChanged(
                revInfo,
                -1,
                mount.GetRelativeCmPath(addedCmPath),
                GetParentItemIdForNewPaths(
                    wkInfo, parentCmPath, newPathsItemIdCache, treeHandler),
                Difference.DiffNodeStatus.Added));
        }

        /// <summary>
        /// Builds a revision with no server counterpart: revision id, parent id and changeset are
        /// set to -1 and only the item id and type are meaningful. The item id comes from the
        /// sequencer shared with the rest of the workspace, so a null sequencer must never reach
        /// this method.
        /// </summary>
        static RevisionInfo BuildFakePrivateRevision(
            LocalItemIdSequencer nextPrivateItemId, EnumRevisionType revisionType)
        {
            RevisionInfo revInfo = new RevisionInfo();

            revInfo.ItemId = nextPrivateItemId.GeItemId();
            revInfo.Type = revisionType;
            revInfo.Id = -1L;
            revInfo.ParentId = -1L;
            revInfo.Changeset = -1L;

            return revInfo;
        }

        /// <summary>
        /// The cache is keyed by the parent path, but on a miss the node for cmPath itself is
        /// looked up and its Parent's item id taken, so the item must still exist at cmPath in the
        /// tree. The result is cached so siblings skip the locked lookup.
        /// </summary>
        static long GetParentItemIdFromCmPath(
            WorkspaceInfo wkInfo,
            string cmPath, 
            Dictionary<string, long> existingPathsItemIdCache,
            IWorkspaceTreeHandler treeHandler)
        {
            string parentCmPath = MergePathOperations.GetParent(cmPath);

            long parentItemId;
            if (existingPathsItemIdCache.TryGetValue(parentCmPath, out parentItemId))
                return parentItemId;

            treeHandler.AcquireReaderLock(wkInfo);

            try
            {
                parentItemId = treeHandler.UnsafeGetInternalNodeFromCmPath(
                    wkInfo, cmPath).Parent.RevInfo.ItemId;

                existingPathsItemIdCache.Add(parentCmPath, parentItemId);

                return parentItemId;
            }
            finally
            {
                treeHandler.ReleaseReaderLock(wkInfo);
            }
        }

        /// <summary>
        /// Unlike the existing-paths variant, this looks up the parent path directly and does not
        /// cache tree results; only paths registered by adds, moves or missing parents are served
        /// from the cache.
        /// </summary>
        static long GetParentItemIdForNewPaths(
            WorkspaceInfo wkInfo,
            string parentCmPath, 
            Dictionary<string, long> newPathsCache,
            IWorkspaceTreeHandler treeHandler)
        {
            long newPathItemId;

            if (newPathsCache.TryGetValue(parentCmPath, out newPathItemId))
                return newPathItemId;

            treeHandler.AcquireReaderLock(wkInfo);

            try
            {
                return treeHandler.UnsafeGetInternalNodeFromCmPath(
                    wkInfo, parentCmPath).RevInfo.ItemId;
            }
            finally
            {
                treeHandler.ReleaseReaderLock(wkInfo);
            }
        }

        static string GetValidCmPath(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            string cmPath,
            object itemId,
            IWorkspaceTreeHandler treeHandler)
        {
            // itemId is an object because callers may pass either an item id or an xlink GUID.
            if (treeHandler.IsValidCmPathForItem(wkInfo, mount.Id, cmPath, itemId))
                return cmPath;

            return treeHandler.GetItemCmPath(wkInfo, mount, itemId);
        }

        /// <summary>
        /// Builds two parallel lists, CM paths and identifiers, where xlinks are identified by
        /// their GUID and other items by their item id; the handler returns one valid CM path per
        /// input, in input order.
        /// </summary>
        static List<string> GetExistingCmPathsFromChangeInfos(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            List<ChangeInfo> changes,
            IWorkspaceTreeHandler treeHandler)
        {
            return treeHandler.GetValidCmPathsForItems(
                wkInfo, mount,
                changes.Select(c => WorkspacePath.ClientToCM(c.Path, wkInfo.ClientPath)).ToList(),
                changes.Select(c => c.IsXlink ? (object)c.ClientXLink.GUID : c.RevInfo.ItemId).ToList());
        }

        /// <summary>
        /// Only adds, deletes and moves are ordered here; content changes never reach the
        /// dependency checker.
        /// </summary>
        static List<Difference> SortDiffs(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            MergePathResolver pathResolver,
            IWorkspaceTreeHandler treeHandler,
            List<DiffChanged> adds,
            List<DiffChanged> deletes,
            List<DiffMoved> moves)
        {
            Codice.Client.BaseCommands.Merge.WorkspaceDependenciesChecker checker =
                new Codice.Client.BaseCommands.Merge.WorkspaceDependenciesChecker(wkInfo, mount, pathResolver, treeHandler);

            return checker.GetSortedOperations(adds, deletes, moves);
        }

        /// <summary>
        /// The classification predicates test whether the change's flag set contains the given
        /// change type, so one change may satisfy several of them; ClassifyChanges decides which
        /// one wins.
        /// </summary>
        static bool IsIgnored(ChangeInfo change)
        {
            return change.ChangeTypes.ContainsAny(ChangeTypes.Ignored);
        }

        static bool IsPrivate(ChangeInfo change)
        {
            return change.ChangeTypes.ContainsAny(ChangeTypes.Private);
        }

        static bool IsLocallyDeleted(ChangeInfo change)
        {
            return change.ChangeTypes.ContainsAny(ChangeTypes.LocallyDeleted);
        }

        static bool IsLocallyMoved(ChangeInfo change)
        {
            return change.ChangeTypes.ContainsAny(ChangeTypes.LocallyMoved);
        }

        static bool IsChanged(ChangeInfo change)
        {
            return change.ChangeTypes.ContainsAny(ChangeTypes.Changed);
        }

        static ILog mLog = LogManager.GetLogger("LocalChangesApplier");
    }
}
