/*
 * Prunes from a changed tree the checked-out nodes whose data matches what they would check in,
 * and records each pruned change through ISameDataInfoFiller. FilterSameData tests the root first
 * and then walks the tree breadth-first. During the walk it tracks each node's mount id, entering
 * a new xlink mount at xlinked nodes, and stores every child's parent in a ParentNodeCache. When
 * IsSameData holds, FilterSameDataNode either clears CheckedOut or removes the leaf and climbs
 * through the parents that become empty. A null result at any point means the whole tree was
 * removed.
 */
using System.Collections.Generic;

using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial.SameData
{
    public static class SameDataFilter
    {
        public static T FilterSameData<T, X>(T chgTree, Dictionary<MountPointId, X> wkXlinkByMountId, ISameDataInfoFiller<T> infoFiller, IGetDownloadedContentHash<T> getDownloadedContentHash)
            where T : ChangedNode
            where X : Xlink
        {
            // A null tree gives null back.
            if (chgTree == null)
                return null;

            if (IsSameData(MountPointId.WORKSPACE_ROOT, chgTree, wkXlinkByMountId, getDownloadedContentHash))
            {
                // The root pass needs no parent cache: FilterSameDataNode returns for the root
                // (null for a Normal childless root, the tree otherwise) before it ever looks up a
                // parent.
                chgTree = FilterSameDataNode(MountPointId.WORKSPACE_ROOT, chgTree, chgTree, infoFiller, null);
                if (chgTree == null)
                    return null;
            }

            if (!chgTree.HasChildren)
                return chgTree;

            ParentNodeCache<T> parentCache = new ParentNodeCache<T>();
            Queue<NodeWithMountId<T>> pendingNodesToProcess = new Queue<NodeWithMountId<T>>();

            pendingNodesToProcess.Enqueue(new NodeWithMountId<T>(MountPointId.WORKSPACE_ROOT, chgTree));

            while (pendingNodesToProcess.Count > 0)
            {
                NodeWithMountId<T> nodeToProcess = pendingNodesToProcess.Dequeue();

                // Children are visited from last to first, so removing the current child leaves
                // the indexes of the children still to visit unchanged.
                for (int i = nodeToProcess.Node.ChildrenCount - 1; i >= 0; i--)
                {
                    T child = (T)nodeToProcess.Node.GetChild(i);
                    // The parent is recorded before filtering so that FilterSameDataNode can climb
                    // from this child.
                    parentCache.SetNodeParent(child, nodeToProcess.Node);

                    // An xlinked child opens a mount id built from its xlink GUID under the
                    // parent's mount; any other child inherits the parent's mount.
                    MountPointId childMountId = child.Xlinked ?
                        MountPointId.BuildForXlink(child.Xlink.GUID, nodeToProcess.MountId) :
                        nodeToProcess.MountId;

                    if (IsSameData(childMountId, child, wkXlinkByMountId, getDownloadedContentHash))
                    {
                        chgTree = FilterSameDataNode(childMountId, child, chgTree, infoFiller, parentCache);
                        if (chgTree == null)
                            return null;
                    }

                    // Only nodes that still have children are queued; removed nodes are always
                    // leaves, so they are never queued.
                    if (!child.HasChildren)
                        continue;

                    pendingNodesToProcess.Enqueue(new NodeWithMountId<T>(childMountId, child));
                }
            }

            return chgTree;
        }

        static bool IsSameData<T, X>(
            MountPointId mountId,
            T chg,
            Dictionary<MountPointId, X> wkXlinkByMountId,
            IGetDownloadedContentHash<T> getDownloadedContentHash)
            where T : ChangedNode
            where X : Xlink
        {
            // Checks run in order and the first decisive one wins. Added or not-checked-out nodes
            // never count as same data. A pending FS protection other than -1 that differs from
            // the node's own protection means the data changed.
            if (chg.Added)
                return false;

            if (!chg.CheckedOut)
                return false;

            if (chg.CheckinData != null &&
                chg.CheckinData.ItemFSProtection != -1 &&
                !chg.CheckinData.ItemFSProtection.Equals(chg.ItemFSProtection))
            {
                return false;
            }

            // An xlinked node counts as same data when its xlink matches the workspace xlink
            // stored for its mount; if no entry exists, null is passed to the comparison. An
            // xlinked directory that still needs its checkout is excluded first.
            if (chg.Xlinked)
            {
                if (chg.IsDirectory()
                    && IsChangedDirectoryCheckoutNeeded.IsNeeded(chg))
                    return false;

                wkXlinkByMountId.TryGetValue(mountId, out X wkXlink);
                return !XlinkChangedChecker.IsChanged(chg.Xlink, wkXlink);
            }

            if (IsShelveRevision(chg.RevInfo))
                return false;

            // Directories count as same data unless IsChangedDirectoryCheckoutNeeded says their
            // checkout is still needed.
            if (chg.IsDirectory())
                return !IsChangedDirectoryCheckoutNeeded.IsNeeded(chg);

            HashInfo wkContentHash;
            // A file without a checkin hash is always treated as changed.
            if (chg.CheckinData == null || chg.CheckinData.Hash.IsEmpty)
                return false;

            if (chg.RevInfo.Hash.Equals(chg.CheckinData.Hash))
                return true;

            // When the hashes differ, only text files get a second chance: the provider's
            // downloaded content hash is compared with the checkin hash, and a missing provider or
            // a failed lookup means changed.
            if (chg.RevInfo.Type != EnumRevisionType.enTextFile)
                return false;
            if (getDownloadedContentHash == null)
                return false;

            if (!getDownloadedContentHash.TryGet(chg, out wkContentHash))
                return false;

            return wkContentHash.Equals(chg.CheckinData.Hash);
        }

        /// <summary>
        /// A node that is not Normal keeps its place and only loses CheckedOut. Otherwise the
        /// method climbs from the node: it stops at an ancestor that is not Normal or that still
        /// has children, and at each leaf it records the change, removes the leaf from its parent
        /// and moves up. Reaching the root this way returns null, meaning the tree became empty.
        /// </summary>
        static T FilterSameDataNode<T>(MountPointId mountId, T chg, T chgTree, ISameDataInfoFiller<T> infoFiller, ParentNodeCache<T> parentCache)
            where T : ChangedNode
        {
            if (!chg.Normal)
            {
                chg.CheckedOut = false;
                return chgTree;
            }

            T toProcess = chg;

            while (toProcess != null)
            {
                if (!toProcess.Normal)
                    return chgTree;

                // A node that still has children stays in the tree; its CheckedOut flag is cleared
                // unless its directory checkout is still needed.
                if (toProcess.HasChildren)
                {
                    if (toProcess.CheckedOut
                        && IsChangedDirectoryCheckoutNeeded.IsNeeded(toProcess))
                        return chgTree;

                    toProcess.CheckedOut = false;
                    return chgTree;
                }

                infoFiller.AddFilteredChange(mountId, toProcess.RevInfo.ItemId, toProcess);

                // The root has no parent to remove it from, so reaching it means the whole tree
                // has been filtered away.
                if (toProcess == chgTree)
                    return null;

                if (toProcess.Xlinked)
                {
                    // Climbing above an xlinked node leaves its mount, so the xlink change is
                    // recorded under the parent mount.
                    mountId = mountId.Parent;
                    infoFiller.AddFilteredXlinkChange(mountId, toProcess.Xlink.GUID, toProcess);
                }

                // Every node reached here was visited as a child during the walk, so its parent is
                // already in the cache.
                parentCache.TryGetParent(toProcess, out T toProcessParent);

                // Do not use Checkin.Partial.TreeOperations.DeleteNode as we must remove changed nodes
                toProcessParent.RemoveChild(toProcess);

                toProcess = toProcessParent;
            }

            return null;
        }

        static bool IsShelveRevision(RevisionInfo revInfo)
        {
            // Shelved revisions are represented using branch ids < 0
            return revInfo.BranchId < 0;
        }
    }
}
