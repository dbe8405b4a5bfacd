/*
 * Works out which pending merge links an undo checkout must also remove, grouped by mount point.
 * The changed-items tree is walked breadth-first, and each item is filed in a per-mount set as
 * Unco, Structure or Pending. An xlinked directory opens a child mount keyed by its GUID under its
 * parent mount. When nothing stays pending, or a recursive undo targets "/", every merge is
 * returned. Otherwise merges are visited deepest mount first, and a merge that is involved in an
 * xlinked mount marks its ancestor xlinks as Unco, so merges in outer mounts see that. A merge
 * whose changes mix undone and kept items makes the whole call throw
 * CannotPerformPartialUndoException.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer.DataStore.Merge;

using Codice.Client.Commands.Tree;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public static class UncoInvolvedMergesFinder
    {
        /// <summary>
        /// Returns an empty map when there are no paths or no merges. When the call reaches
        /// GetInvolvedMerges, mergeChanges is sorted in place, so the caller sees its order change.
        /// </summary>
        public static Dictionary<MountPointId, List<PendingMergeLink>> GetUncoInvolvedMerges(
            IList<string> uncoCmPaths,
            TreeChangedNode chgTree,
            bool bIsRecursive,
            List<MergeChangesInfo> mergeChanges,
            IGetWorkspaceXlink getWorkspaceXlink)
        {
            if (uncoCmPaths == null || uncoCmPaths.Count == 0)
                return new Dictionary<MountPointId, List<PendingMergeLink>>(0);

            if (mergeChanges.Count == 0)
                return new Dictionary<MountPointId, List<PendingMergeLink>>(0);

            Dictionary<string, object> indexedUncoPaths = BuildIndexedUncoPaths(uncoCmPaths);

            // A recursive undo from the workspace root covers every item, so the tree walk is
            // skipped.
            if (bIsRecursive && indexedUncoPaths.ContainsKey("/"))
                return GetAllPendingMergeLinks(mergeChanges);

            Dictionary<MountPointId, MountUncoInfo> itemsUncoStatusByMount =
                GetItemsUncoStatus(chgTree, indexedUncoPaths, bIsRecursive, getWorkspaceXlink);

            // Only pending items block a full undo; mounts holding Structure items still count as
            // fully undone.
            if (IsFullUnco(itemsUncoStatusByMount))
                return GetAllPendingMergeLinks(mergeChanges);

            return GetInvolvedMerges(mergeChanges, itemsUncoStatusByMount);
        }

        /// <summary>
        /// The dictionary uses the PathHelper comparer, so later membership tests follow its path
        /// rules. Repeated paths collapse into one key because the indexer overwrites.
        /// </summary>
        static Dictionary<string, object> BuildIndexedUncoPaths(IList<string> uncoCmPaths)
        {
            Dictionary<string, object> result =
                new Dictionary<string, object>(uncoCmPaths.Count, PathHelper.GetPathComparer());

            foreach (string uncoCmPath in uncoCmPaths)
                result[uncoCmPath] = null; // we're only interested in the keys. The values are just ... useless

            return result;
        }

        /// <summary>
        /// Groups merges by MountId and keeps the input order within each mount's list.
        /// </summary>
        static Dictionary<MountPointId, List<PendingMergeLink>> GetAllPendingMergeLinks(
            IList<MergeChangesInfo> merges)
        {
            Dictionary<MountPointId, List<PendingMergeLink>> result =
                new Dictionary<MountPointId, List<PendingMergeLink>>();

            foreach (MergeChangesInfo mergeInfo in merges)
            {
                List<PendingMergeLink> mountMerges;
                if (!result.TryGetValue(mergeInfo.MountId, out mountMerges))
                {
                    mountMerges = new List<PendingMergeLink>();
                    result.Add(mergeInfo.MountId, mountMerges);
                }

                mountMerges.Add(mergeInfo.Merge);
            }

            return result;
        }

        /// <summary>
        /// Walks chgTree breadth-first with a queue of DirInfo. It returns one MountUncoInfo for
        /// the workspace root and one for each xlinked child reached, keyed by
        /// MountPointId.BuildForXlink(xlink GUID, parent mount).
        /// </summary>
        static Dictionary<MountPointId, MountUncoInfo> GetItemsUncoStatus(
            TreeChangedNode chgTree,
            Dictionary<string, object> indexedUncoPaths,
            bool bIsRecursive,
            IGetWorkspaceXlink getWorkspaceXlink)
        {
            Dictionary<MountPointId, MountUncoInfo> uncoInfoByMount =
                new Dictionary<MountPointId, MountUncoInfo>();

            MountUncoInfo rootMountUncoInfo = new MountUncoInfo();
            uncoInfoByMount.Add(MountPointId.WORKSPACE_ROOT, rootMountUncoInfo);

            Queue<DirInfo> pendingDirs = new Queue<DirInfo>();
            pendingDirs.Enqueue(new DirInfo(
                MountPointId.WORKSPACE_ROOT,
                chgTree,
                "/",
                false,
                rootMountUncoInfo));

            while (pendingDirs.Count > 0)
            {
                DirInfo directoryInfo = pendingDirs.Dequeue();

                foreach (TreeChangedNode child in directoryInfo.ChgNode.Children)
                {
                    // Moved sources are skipped, so they land in no set and the merge checks treat
                    // them as unseen items.
                    if (child.MovedSrc)
                        continue;

                    // Below a recursive undo path every item is Unco whatever its path, so the
                    // path is left empty and stays empty for all descendants.
                    string childPath = directoryInfo.IsUnderRecursiveCheckoutPath ?
                        string.Empty : WorkspacePath.CombineCmPath(directoryInfo.Path, child.Name);

                    UncoStatus childUncoStatus = GetItemUncoStatus(
                        child, childPath, directoryInfo.IsUnderRecursiveCheckoutPath,
                        indexedUncoPaths, getWorkspaceXlink);

                    // A plain item is recorded by ItemId in the current mount, and its
                    // subdirectories stay in that mount.
                    if (!child.Xlinked)
                    {
                        directoryInfo.MountItems.AddItem(child.ItemId, childUncoStatus);

                        // Deleted nodes and nodes without children are not descended into.
                        if (child.Deleted || !child.HasChildren)
                        {
                            continue;
                        }

                        // The recursive flag passes down only when this directory is itself Unco
                        // and the undo is recursive. For example, undoing /src recursively makes
                        // /src/a.c Unco without a path lookup.
                        pendingDirs.Enqueue(new DirInfo(
                            directoryInfo.MountId,
                            child,
                            childPath,
                            childUncoStatus == UncoStatus.Unco && bIsRecursive,
                            directoryInfo.MountItems));
                        continue;
                    }

                    // xlinked
                    directoryInfo.MountItems.AddItem(child.Xlink.GUID, childUncoStatus);

                    // The xlink was just recorded in the parent mount under its GUID, and that
                    // entry is what IsEmptyMergeInvolved and SetParentXlinksAsUnco look up. Its
                    // contents go into this new set.
                    MountUncoInfo childMountUncoInfo = new MountUncoInfo();

                    MountPointId childMountId = MountPointId.BuildForXlink(
                        child.Xlink.GUID,
                        directoryInfo.MountId);

                    // Dictionary.Add throws ArgumentException if the same mount id is reached
                    // twice.
                    uncoInfoByMount.Add(childMountId, childMountUncoInfo);

                    // When revision info is present, the xlink's root item is also recorded inside
                    // the child mount with the same status.
                    if (child.RevInfo != null)
                        childMountUncoInfo.AddItem(child.RevInfo.ItemId, childUncoStatus);

                    if (child.Deleted || !child.HasChildren)
                    {
                        continue;
                    }

                    pendingDirs.Enqueue(new DirInfo(
                        childMountId,
                        child,
                        childPath,
                        childUncoStatus == UncoStatus.Unco && bIsRecursive,
                        childMountUncoInfo));
                }
            }

            return uncoInfoByMount;
        }

        /// <summary>
        /// Checks run in order and the first match wins. A listed path, or any item under a
        /// recursive undo, is Unco. A node whose Normal flag is false is Pending, and a Normal node
        /// that is not checked out is Structure. Among checked-out nodes, files, replaced
        /// directories, empty directories and xlinked directories reported as edited are Pending.
        /// </summary>
        static UncoStatus GetItemUncoStatus(
            TreeChangedNode child,
            string childPath,
            bool bIsUnderRecursiveCheckoutPath,
            Dictionary<string, object> indexedUncoPaths,
            IGetWorkspaceXlink getWorksapceXlink)
        {
            if (bIsUnderRecursiveCheckoutPath || indexedUncoPaths.ContainsKey(childPath))
                return UncoStatus.Unco;

            if (!child.Normal)
                return UncoStatus.Pending;

            if (!child.CheckedOut)
                return UncoStatus.Structure;

             // directory checked out
            if (!child.IsDirectory())
                return UncoStatus.Pending;

            // directory replaced in filesystem
            if (child.IsReplacedFsProtection)
                return UncoStatus.Pending;

            // empty checked out directory
            if (!child.HasChildren)
                return UncoStatus.Pending;

            // directory already shown as checked out xlink
            if (child.Xlinked && Codice.CM.Common.UndoCheckOut.IsXlinkEdited.Check(
                    childPath, child.Xlink, getWorksapceXlink))
                return UncoStatus.Pending;

            // Any other checked-out directory with children is treated the same as a node that is
            // not checked out.
            return UncoStatus.Structure;
        }

        /// <summary>
        /// True when no mount holds a pending item.
        /// </summary>
        static bool IsFullUnco(Dictionary<MountPointId, MountUncoInfo> uncoInfoByMount)
        {
            foreach (MountUncoInfo mountUncoResultHandler in uncoInfoByMount.Values)
            {
                if (mountUncoResultHandler.HasPendingItems())
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Merges are visited deepest mount first, so SetParentXlinksAsUnco marks outer xlinks
        /// before the merges of outer mounts are tested. For example, merges on root, xlink X and
        /// nested xlink X/Y have depths 0, 1 and 2, and are visited as X/Y, X, root. List.Sort is
        /// unstable, so merges at equal depth may swap order.
        /// </summary>
        static Dictionary<MountPointId, List<PendingMergeLink>> GetInvolvedMerges(
            List<MergeChangesInfo> merges,
            Dictionary<MountPointId, MountUncoInfo> uncoInfoByMount)
        {
            Dictionary<MountPointId, List<PendingMergeLink>> involvedMerges =
                new Dictionary<MountPointId, List<PendingMergeLink>>();

            if (merges.Count > 1)
                merges.Sort(new MergeChangesInfoReverseDeepSorter());

            foreach (MergeChangesInfo mergeInfo in merges)
            {
                if (!IsMergeInvolved(mergeInfo, uncoInfoByMount))
                    continue;

                // For a nested mount, the xlink leading to it is marked Unco in each ancestor
                // mount.
                if (!mergeInfo.MountId.IsRoot)
                {
                    // not root mount

                    SetParentXlinksAsUnco(mergeInfo.MountId, uncoInfoByMount);
                }

                AddInvolvedPendingMergeLink(mergeInfo.MountId, mergeInfo.Merge, involvedMerges);
            }

            return involvedMerges;
        }

        /// <summary>
        /// Merges on a mount the walk never reached are not involved. A merge counts as empty when
        /// it has no changes, or when none of its changed items was seen in its mount.
        /// </summary>
        static bool IsMergeInvolved(
            MergeChangesInfo mergeInfo,
            Dictionary<MountPointId, MountUncoInfo> uncoInfoByMount)
        {
            MountUncoInfo mountUncoInfo;
            if (!uncoInfoByMount.TryGetValue(mergeInfo.MountId, out mountUncoInfo))
                return false;

            if (IsEmptyMerge(mergeInfo, mountUncoInfo))
            {
                return IsEmptyMergeInvolved(mergeInfo.MountId, mountUncoInfo, uncoInfoByMount);
            }

            return IsNotEmptyMergeInvolved(mergeInfo, mountUncoInfo, uncoInfoByMount);
        }

        /// <summary>
        /// Seen means present in any of the mount's three sets.
        /// </summary>
        static bool IsEmptyMerge(
            MergeChangesInfo mergeInfo,
            MountUncoInfo mountUncoInfo)
        {
            if (mergeInfo.MergeChanges == null || mergeInfo.MergeChanges.Count == 0)
                return true;

            foreach (object changedItemId in mergeInfo.MergeChanges.Keys)
            {
                if (mountUncoInfo.IsChangedItem(changedItemId))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// An empty merge is involved when its mount keeps nothing pending. Failing that, it is
        /// involved only in an xlinked mount whose xlink is Unco in the parent mount, which
        /// SetParentXlinksAsUnco may already have set. A root mount with pending items is never
        /// involved.
        /// </summary>
        static bool IsEmptyMergeInvolved(
            MountPointId mergeMountId,
            MountUncoInfo mountUncoInfo,
            Dictionary<MountPointId, MountUncoInfo> uncoInfoByMount)
        {
            if (!mountUncoInfo.HasPendingItems())
                return true;

            if (mergeMountId.IsRoot)
                return false;

            MountUncoInfo parentMountUncoInfo;
            if (!uncoInfoByMount.TryGetValue(mergeMountId.Parent, out parentMountUncoInfo))
                return false;

            return parentMountUncoInfo.IsUncoItem(mergeMountId.Id);
        }

        /// <summary>
        /// bIs turns true when any changed item is Unco. bIsNot turns true when any is Pending, or
        /// when a Structure xlink (a GUID key) has a mount that keeps pending items. Unseen items
        /// and non-xlink Structure items affect neither flag. For example, {A: Unco, B: Structure}
        /// returns true, while {A: Unco, B: Pending} throws once both have been read.
        /// </summary>
        static bool IsNotEmptyMergeInvolved(
            MergeChangesInfo mergeInfo,
            MountUncoInfo mountUncoInfo,
            Dictionary<MountPointId, MountUncoInfo> uncoInfoByMount)
        {
            bool bIs = false;
            bool bIsNot = false;

            foreach (object changedItemId in mergeInfo.MergeChanges.Keys)
            {
                bIs |= mountUncoInfo.IsUncoItem(changedItemId);
                bIsNot |= mountUncoInfo.IsPendingItem(changedItemId);

                if (!bIsNot && mountUncoInfo.IsStructureItem(changedItemId)
                    && changedItemId is System.Guid)
                {
                    // a structural change on an xlink is treated as unco only
                    // when the whole xlinked mount is unco too
                    bIsNot = !IsStructureXlinkUnco(
                        MountPointId.BuildForXlink((System.Guid)changedItemId, mergeInfo.MountId),
                        uncoInfoByMount);
                }

                // One merge cannot be split between undone and kept changes, so the whole undo is
                // refused.
                if (bIs & bIsNot)
                    throw new CannotPerformPartialUndoException();
            }

            return bIs;
        }

        /// <summary>
        /// An xlink whose mount was not recorded counts as fully undone.
        /// </summary>
        static bool IsStructureXlinkUnco(
            MountPointId xlinkMountId,
            Dictionary<MountPointId, MountUncoInfo> uncoInfoByMount)
        {
            MountUncoInfo xlinkMountUncoInfo;
            if (!uncoInfoByMount.TryGetValue(xlinkMountId, out xlinkMountUncoInfo))
                return true;

            return !xlinkMountUncoInfo.HasPendingItems();
        }

        /// <summary>
        /// Walks from mountId up to the root, adding each child's Id as Unco in its parent mount.
        /// The walk stops early if a parent mount was not recorded. AddItem leaves the id in any
        /// Structure or Pending set it was already in.
        /// </summary>
        static void SetParentXlinksAsUnco(
            MountPointId mountId,
            Dictionary<MountPointId, MountUncoInfo> uncoInfoByMount)
        {
            MountPointId parentMountId = mountId;

            while (!parentMountId.IsRoot)
            {
                MountUncoInfo parentMountUncoInfo;
                if (!uncoInfoByMount.TryGetValue(parentMountId.Parent, out parentMountUncoInfo))
                    return;

                if (!parentMountUncoInfo.IsUncoItem(parentMountId.Id))
                    parentMountUncoInfo.AddItem(parentMountId.Id, UncoStatus.Unco);

                parentMountId = parentMountId.Parent;
            }
        }

        /// <summary>
        /// Creates the mount's list on first use and appends in visiting order, so deeper mounts
        /// are filled first.
        /// </summary>
        static void AddInvolvedPendingMergeLink(
            MountPointId mountId,
            PendingMergeLink merge,
            Dictionary<MountPointId, List<PendingMergeLink>> involvedMerges)
        {
            List<PendingMergeLink> involvedMount;
            if (!involvedMerges.TryGetValue(mountId, out involvedMount))
            {
                involvedMount = new List<PendingMergeLink>();
                involvedMerges.Add(mountId, involvedMount);
            }

            involvedMount.Add(merge);
        }

        /// <summary>
        /// One queued directory: its changed-tree node, its path (empty below a recursive undo),
        /// whether it lies below a recursive undo, and the set of its mount. For an xlinked
        /// directory, that set belongs to the new child mount.
        /// </summary>
        class DirInfo
        {
            internal readonly MountPointId MountId;
            internal readonly TreeChangedNode ChgNode;
            internal readonly string Path;
            internal readonly bool IsUnderRecursiveCheckoutPath;
            internal readonly MountUncoInfo MountItems;

            internal DirInfo(
                MountPointId mountId,
                TreeChangedNode chg,
                string path,
                bool bIsUnderRecursiveCo,
                MountUncoInfo mountItems)
            {
                MountId = mountId;
                ChgNode = chg;
                Path = path;
                IsUnderRecursiveCheckoutPath = bIsUnderRecursiveCo;
                MountItems = mountItems;
            }
        }

        /// <summary>
        /// Orders by mount depth, deepest first. Depth counts Parent steps to the root, so the root
        /// is 0. Equal references return 0 without walking.
        /// </summary>
        class MergeChangesInfoReverseDeepSorter : IComparer<MergeChangesInfo>
        {
            public int Compare(MergeChangesInfo x, MergeChangesInfo y)
            {
                if (x == y)
                    return 0;

                int xDeep = GetDeep(x.MountId);
                int yDeep = GetDeep(y.MountId);

                if (xDeep < yDeep)
                    return 1;

                if (xDeep > yDeep)
                    return -1;

                return 0;
            }

            static int GetDeep(MountPointId mountId)
            {
                int nDeep = 0;

                while (!mountId.IsRoot)
                {
                    nDeep++;
                    mountId = mountId.Parent;
                }

                return nDeep;
            }
        }


        /// <summary>
        /// Unco means being undone; Structure neither undoes nor blocks anything. Pending keeps
        /// changes, which blocks a full undo and conflicts with Unco items in the same merge.
        /// </summary>
        enum UncoStatus : byte
        {
            Unco = 0,

            Structure = 1,

            Pending = 2,
        }

        /// <summary>
        /// Holds three sets of keys for one mount: ItemId for items and the GUID for xlinks. Only
        /// the keys matter, since values are always null. AddItem never removes a key from another
        /// set, so one key can sit in several sets.
        /// </summary>
        class MountUncoInfo
        {
            internal void AddItem(object itemId, UncoStatus status)
            {
                switch (status)
                {
                    case UncoStatus.Pending:
                        mPendingItems[itemId] = null;
                        break;
                    case UncoStatus.Structure:
                        mStructureItems[itemId] = null;
                        break;
                    case UncoStatus.Unco:
                        mUncoItems[itemId] = null;
                        break;
                    default:
                        // Reached only for a value cast to UncoStatus outside the three named
                        // members.
                        throw new System.NotSupportedException("Not supported status " + status.ToString());
                }
            }

            internal bool IsUncoItem(object itemId)
            {
                return mUncoItems.ContainsKey(itemId);
            }

            internal bool IsStructureItem(object itemId)
            {
                return mStructureItems.ContainsKey(itemId);
            }

            internal bool IsPendingItem(object itemId)
            {
                return mPendingItems.ContainsKey(itemId);
            }

            internal bool IsChangedItem(object itemId)
            {
                return mUncoItems.ContainsKey(itemId) ||
                    mPendingItems.ContainsKey(itemId) ||
                    mStructureItems.ContainsKey(itemId);
            }

            internal bool HasPendingItems()
            {
                return mPendingItems.Count > 0;
            }

            Dictionary<object, object> mUncoItems = new Dictionary<object, object>();
            Dictionary<object, object> mStructureItems = new Dictionary<object, object>();
            Dictionary<object, object> mPendingItems = new Dictionary<object, object>();
        }

        public interface IXlinkEditionChecker
        {
            bool IsXlinkEdited(TreeChangedNode xlinkChg);
        }
    }
}
