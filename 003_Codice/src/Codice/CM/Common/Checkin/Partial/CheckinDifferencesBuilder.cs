/*
 * Walks a workspace changed tree breadth-first and turns each relevant node into an added,
 * deleted, changed or moved entry of a CheckinDifferencesTree. Xlinked mounts that are not yet
 * confirmed get their own child difference tree. The public entry point creates the root tree, and
 * the private loop dequeues DirInfo items that carry three things: the directory to scan, the node
 * that relative paths start from, and the tree that receives its entries. A parent cache and a
 * moved-reference cache are shared by every step. AddDifferencesFromNode relies on both to build
 * paths and to pair moved destinations with their sources.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Merge;
using static Codice.CM.Common.Merge.Difference;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    public static class CheckinDifferencesBuilder
    {
        /// <summary>
        /// Static method to create a CheckinDifferencesTree from a node inside a WorkspaceTreeChanged tree.
        /// This node reflects a change and contains the information necessary to filter the differences between
        /// that change in the head and what is present in the workspace.
        /// </summary>
        public static CheckinDifferencesTree BuildDifferences<T, X> (
            MountPointWithPath mount,
            T chgTree,
            Dictionary<MountPointId, X> wkXlinkByMountId,
            ConfirmedMounts confirmedMounts)
            where T: WorkspaceTreeChangedNode
            where X: Xlink
        {
            // A null change tree yields a null result rather than an empty tree, so callers must
            // handle null.
            if (chgTree == null)
                return null;

            var chgDifferencesTree = new CheckinDifferencesTree(mount);
            // The tree is filled in place. A root without children comes back holding its mount
            // and no entries, and the root node itself never produces an entry, only its
            // descendants.
            BuildDifferences(chgTree, wkXlinkByMountId, chgDifferencesTree, confirmedMounts);
            return chgDifferencesTree;
        }

        static void BuildDifferences<T, X> (
            T chgTree,
            Dictionary<MountPointId, X> wkXlinkByMountId,
            CheckinDifferencesTree diffTree,
            ConfirmedMounts confirmedMounts)
            where T: WorkspaceTreeChangedNode
            where X: Xlink
        {
            if (!chgTree.HasChildren)
                return;

            // While false, parents are recorded one by one as children are visited. Once a full
            // cache fill has run, per-child recording stops because the fill already covers the
            // whole tree.
            bool bFillMovedCaches = false;
            MovedReferenceCache<T> movedReferenceCache = new MovedReferenceCache<T>();
            ParentNodeCache<T> parentNodeCache = new ParentNodeCache<T>();

            Queue<DirInfo<T>> dirInfoQueue = new Queue<DirInfo<T>>();
            // For the first item, node and subtree root are both the top node, so paths are
            // computed relative to it.
            dirInfoQueue.Enqueue(new DirInfo<T>(chgTree, chgTree, diffTree));

            while (dirInfoQueue.Count > 0)
            {
                DirInfo<T> diffInfo = dirInfoQueue.Dequeue();

                foreach (T child in diffInfo.Node.Children)
                {
                    if (!bFillMovedCaches)
                    {
                        // The parent must be known before AddDifferencesFromNode runs, because it
                        // builds relative paths and finds moved-source parents through this cache.
                        parentNodeCache.SetNodeParent(child, diffInfo.Node);

                        if (child.Moved)
                            movedReferenceCache.AddMovedNode(diffInfo.DiffTree.Mount.Id, child);

                        // A moved destination can be reached before its source in breadth-first
                        // order. When its source is not cached yet, the caches are filled for the
                        // whole tree at once so that TryGetSource succeeds later.
                        if (child.MovedDst && !movedReferenceCache.ContainsSource(
                            diffInfo.DiffTree.Mount.Id, child))
                        {
                            FillReferencesCaches.Fill(diffTree.Mount.Id,
                                chgTree, movedReferenceCache, parentNodeCache);

                            bFillMovedCaches = true;
                        }
                    }

                    // An xlinked child gets a mount id derived from its xlink GUID and the current
                    // mount. That id is used for its own entry, for the workspace xlink lookup and
                    // for the confirmed check.
                    MountPointId currentPathMountId = child.Xlinked ?
                        MountPointId.BuildForXlink(child.Xlink.GUID, diffInfo.DiffTree.Mount.Id) :
                        diffInfo.DiffTree.Mount.Id;

                    AddDifferencesFromNode(currentPathMountId,
                        child, diffInfo.Node, diffInfo.SubTreeRoot,
                        wkXlinkByMountId, diffInfo.DiffTree,
                        parentNodeCache, movedReferenceCache);

                    // Children of a deleted node are never visited, so only the deletion of the
                    // top node is recorded.
                    if (child.Deleted)
                        continue;

                    if (!child.Xlinked)
                    {
                        if (!child.HasChildren)
                            continue;

                        // Plain directories keep the same subtree root and target tree, so their
                        // paths stay relative to the mount's root.
                        dirInfoQueue.Enqueue(new DirInfo<T>(child, diffInfo.SubTreeRoot, diffInfo.DiffTree));
                        continue;
                    }

                    // For a mount that is already confirmed, a CHANGED xlink entry is added to the
                    // current tree and its contents are not walked.
                    if (confirmedMounts.IsConfirmed(currentPathMountId))
                    {
                        var cmPath = GetNodePath.GetRelativeCmPath(child, diffInfo.SubTreeRoot, parentNodeCache);

                        diffInfo.DiffTree.Changed.Add(
                            BuildAreadyConfirmedXlinkDiff(child, diffInfo.Node, cmPath));
                        continue;
                    }

                    // Any other xlink gets a new child tree. Its children are queued with the
                    // xlink node as their subtree root, so their paths are relative to the xlink.
                    var newXlinkTree = AddXlinkDifferencesTree(currentPathMountId, child, diffInfo.DiffTree, parentNodeCache);

                    if (!child.HasChildren)
                        continue;

                    dirInfoQueue.Enqueue(new DirInfo<T>(child, child, newXlinkTree));
                }
            }
        }

        static CheckinDifferencesTree AddXlinkDifferencesTree<T> (
            MountPointId mountId,
            T xlinkChg,
            CheckinDifferencesTree parentDiffTree,
            ParentNodeCache<T> parentNodeCache
        ) where T : WorkspaceTreeChangedNode
        {
            // The child tree's mount joins the xlink mount id, the repository spec resolved
            // against the parent mount, and the xlink's full path taken from the parent cache.
            var xlinkDiffTree = new CheckinDifferencesTree(new MountPointWithPath(
                mountId,
                GetValidXlinkRepositorySpec(xlinkChg.Xlink, parentDiffTree.Mount.RepSpec),
                GetNodePath.GetFullCmPath(xlinkChg, parentNodeCache)));
            parentDiffTree.Children.Add(xlinkDiffTree);

            return xlinkDiffTree;
        }

        /// <summary>
        /// Resolves the xlink target. Absolute xlinks keep their own spec and fully relative ones
        /// reuse the parent's. In the mixed case, for example a relative repository with an
        /// absolute server, the result takes the parent's name and the xlink's own server.
        /// </summary>
        static RepositorySpec GetValidXlinkRepositorySpec(Xlink xlink, RepositorySpec parentRepSpec)
        {
            if (!xlink.RelativeRepository && !xlink.RelativeServer)
                return xlink.RepSpec;

            if (xlink.RelativeRepository && xlink.RelativeServer)
                return parentRepSpec;

            return RepositorySpec.BuildFromNameAndResolvedServer(
                xlink.RelativeRepository ? parentRepSpec.Name : xlink.RepSpec.Name,
                xlink.RelativeServer ? parentRepSpec.Server : xlink.RepSpec.Server);
        }

        /// <summary>
        /// Checks the xlink cases first, then deleted and added, which end processing. Replaced,
        /// checked-out and FS-protection entries can then accumulate for one node, before the
        /// simple-copy and moved-destination cases.
        /// </summary>
        static void AddDifferencesFromNode<T, X> (
            MountPointId mountId,
            T chg,
            T parentChg,
            T subTreeRoot,
            Dictionary<MountPointId, X> wkXlinkByMountId,
            CheckinDifferencesTree diffTree,
            ParentNodeCache<T> parentNodeCache,
            MovedReferenceCache<T> movedReferenceCache
        ) where T : WorkspaceTreeChangedNode
          where X : Xlink
        {
            // Nodes filtered out here produce no entry at all. See IsChangedNeeded for the rules.
            if (!IsChangedNeeded(mountId, chg, wkXlinkByMountId))
                return;

            string cmPath = GetNodePath.GetRelativeCmPath(chg, subTreeRoot, parentNodeCache);
            long parentItemId = parentChg.RevInfo.ItemId;
            // Checkin data, when present, supplies the protection recorded in the entry. Otherwise
            // the node's own value is used.
            int itemFSProtection = chg.CheckinData != null ?
                chg.CheckinData.ItemFSProtection : chg.ItemFSProtection;

            if (chg.Xlinked)
            {
                if (chg.Deleted)
                {
                    diffTree.Deleted.Add(new DiffXlinkChanged(
                        chg.Xlink, itemFSProtection, cmPath,
                        parentItemId, DiffNodeStatus.DELETED));
                    return;
                }

                if (chg.Added)
                {
                    DiffXlinkChanged xlinkDiff = new DiffXlinkChanged(
                        chg.Xlink, itemFSProtection, cmPath,
                        parentItemId, DiffNodeStatus.ADDED);

                    xlinkDiff.SetRevisionInfo(chg.RevInfo);

                    diffTree.Added.Add(xlinkDiff);
                    return;
                }

                // An xlink that is neither added nor deleted is recorded only when it is both
                // normal and checked out.
                if (!chg.Normal || !chg.CheckedOut)
                    return;

                X wkXlink;
                // If the mount has no workspace xlink, wkXlink stays null and the node's own xlink
                // is used below.
                wkXlinkByMountId.TryGetValue(mountId, out wkXlink);

                //use workspace xlink here to avoid showing the xlink changes several times
                diffTree.Changed.Add(new DiffXlinkChanged(
                    wkXlink != null ? wkXlink : chg.Xlink, itemFSProtection,
                    cmPath, parentItemId, DiffNodeStatus.CHANGED, chg.Xlink,
                    -1));
                return;
            }

            if (chg.Deleted)
            {
                diffTree.Deleted.Add(new DiffChanged(
                    chg.RevInfo, itemFSProtection, cmPath,
                    parentItemId, DiffNodeStatus.DELETED));
                return;
            }

            if (chg.Added)
            {
                diffTree.Added.Add(new DiffChanged(
                    chg.RevInfo, itemFSProtection, cmPath,
                    parentItemId, DiffNodeStatus.ADDED));
                return;
            }

            // Without a return, a replaced node can also add checkout, protection or move entries
            // below.
            if (chg.Replaced)
            {
                diffTree.Changed.Add(new DiffChanged(
                    chg.RevInfo, itemFSProtection, cmPath,
                    parentItemId, DiffNodeStatus.CHANGED,
                    chg.ReplacedRevInfo,
                    -2));
            }

            // A checked-out file always gets a CHANGED entry. A checked-out directory gets one
            // only through the protection comparison that follows.
            if (chg.CheckedOut)
            {
                if (!chg.IsDirectory())
                {
                    diffTree.Changed.Add(new DiffChanged(
                        chg.RevInfo, itemFSProtection, cmPath,
                        parentItemId, DiffNodeStatus.CHANGED));
                }

                // Example: checkin data protection 1, node protection 3 and no replaced protection
                // gives newChgFsProt 3. The values differ, so an extra CHANGED entry carrying 3 is
                // added.
                int newChgFsProt = chg.IsReplacedFsProtection ?
                    chg.ReplacedFsProtection : chg.ItemFSProtection;

                if (itemFSProtection != newChgFsProt)
                {
                    diffTree.Changed.Add(new DiffChanged(
                        chg.RevInfo, itemFSProtection, cmPath,
                        parentItemId, DiffNodeStatus.CHANGED,
                        null, newChgFsProt));
                }
            }

            // A simple copy is recorded as an addition and ends processing.
            if (chg.SimpleCopied)
            {
                diffTree.Added.Add(new DiffChanged(
                    chg.RevInfo, itemFSProtection, cmPath, parentItemId, DiffNodeStatus.ADDED));
                return;
            }

            // Only moved destinations produce the remaining Moved entry.
            if (!chg.MovedDst)
                return;

            T source;

            // The cache must hold the source. Otherwise processing fails with ArgumentException
            // instead of writing an entry without its origin.
            if (!movedReferenceCache.TryGetSource(mountId, chg, out source))
                throw new ArgumentException("Missing moved source");

            T sourceParent;

            if (!parentNodeCache.TryGetParent(source, out sourceParent))
                throw new ArgumentException("Missing moved source parent");

            // The moved entry prefers the replaced revision when there is one. The source path is
            // made relative to the same subtree root as the destination path.
            diffTree.Moved.Add(new DiffMoved(
                chg.ReplacedRevInfo != null ? chg.ReplacedRevInfo : chg.RevInfo,
                itemFSProtection,
                GetNodePath.GetRelativeCmPath(source, subTreeRoot, parentNodeCache),
                sourceParent.RevInfo.ItemId, cmPath, parentItemId));
        }

        /// <summary>
        /// Move sources are skipped because their move is written from the destination side.
        /// Non-normal nodes are always needed, and normal nodes only when checked out. A
        /// checked-out xlink counts only if it was edited, and a checked-out directory only if its
        /// FS protection changed.
        /// </summary>
        static bool IsChangedNeeded<T, X> (
            MountPointId mountId, T chg, Dictionary<MountPointId, X> wkXlinkByMountId
        ) where T : WorkspaceTreeChangedNode
          where X : Xlink
        {
            if (chg.MovedSrc)
                return false;

            if (!chg.Normal)
                return true;

            if (!chg.CheckedOut)
                return false;

            if (chg.Xlinked)
                return IsEditedXlink<T, X>(mountId, chg, wkXlinkByMountId);

            if (!chg.IsDirectory())
                return true;

            // Check if there is any changed attribute
            if (chg.IsReplacedFsProtection)
                return true;

            return chg.CheckinData != null &&
                chg.CheckinData.ItemFSProtection != chg.ItemFSProtection;
        }

        /// <summary>
        /// With no workspace xlink known for the mount, the xlink counts as edited.
        /// </summary>
        static bool IsEditedXlink<T, X> (
            MountPointId mountId, T chg, Dictionary<MountPointId, X> wkXlinkByMountId
        ) where T : WorkspaceTreeChangedNode
          where X : Xlink
        {
            X wkXlink;

            if (!wkXlinkByMountId.TryGetValue(mountId, out wkXlink))
                return true;

            return XlinkChangedChecker.IsChanged(chg.Xlink, wkXlink);
        }

        /// <summary>
        /// Takes the protection from the node itself, not from its checkin data, and the parent
        /// item id from the node that contains the xlink.
        /// </summary>
        static DiffXlinkChanged BuildAreadyConfirmedXlinkDiff<T> (
            T chgNode, T parentChgNode, string cmPath
        ) where T : WorkspaceTreeChangedNode
        {
            return new DiffXlinkChanged(
                chgNode.Xlink, chgNode.ItemFSProtection, cmPath,
                parentChgNode.RevInfo.ItemId, DiffNodeStatus.CHANGED);
        }

        // A simple struct to keep track of the directories that we have yet to process.
        struct DirInfo<T> where T : WorkspaceTreeChangedNode
        {
            internal readonly T Node;
            /// <summary>
            /// Node that relative paths start from: the mount's top node, or the xlink node for
            /// xlinked contents.
            /// </summary>
            internal readonly T SubTreeRoot;
            /// <summary>
            /// Difference tree that receives the entries for Node's children.
            /// </summary>
            internal readonly CheckinDifferencesTree DiffTree;

            internal DirInfo(T node, T subTreeRoot, CheckinDifferencesTree diffTree)
            {
                Node = node;
                SubTreeRoot = subTreeRoot;
                DiffTree = diffTree;
            }
        }
    }
}
