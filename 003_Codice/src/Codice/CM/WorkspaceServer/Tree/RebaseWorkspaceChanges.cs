/*
 * Replays a list of merge differences into a workspace's internal changes tree, and checks out on
 * branch coBrId the workspace nodes they touch. Rebase first folds paired differences for one item
 * (two moves, or a move and a later delete) into one. Then, holding the workspace tree's writer
 * lock, it hands each difference to a handler for its status. Handlers find or create changed
 * nodes through ProcessTreeForNode, which mirrors workspace nodes into the changes tree element by
 * element, and then mark parent directories checked out through CheckoutParent, which needs those
 * nodes to exist already. A ChangesNodeCache built from the supplied changes tree answers, by item
 * id, whether an item was checked out, added, simply copied or replaced.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer.Tree.Checkin;
using Codice.Client.Common.Tree;

using DiffNodeStatus = Codice.CM.Common.Merge.Difference.DiffNodeStatus;

namespace Codice.CM.WorkspaceServer.Tree
{
    /// <summary>
    /// Holds no state; every entry point fetches the workspace tree for its WorkspaceInfo from
    /// WorkspaceTreeCache on each call.
    /// </summary>
    public static class RebaseWorkspaceChanges
    {
        /// <summary>
        /// Supplies xlink data by cm path; when TryGetLoadedXlinkInfo returns false, callers keep
        /// the node's own revision and xlink.
        /// </summary>
        public interface IXlinkResolver
        {
            /// <summary>
            /// Used only for deleted xlinks; its result replaces both the xlink and the revision of
            /// the Deleted node that ProcessDelete records.
            /// </summary>
            RebaseWorkspaceChanges.XlinkInfo GetDeletedXlinkInfo(string cmPath, Xlink delXlink, RepositorySpec parentRepSpec);
            bool TryGetLoadedXlinkInfo(string cmPath, out RebaseWorkspaceChanges.XlinkInfo xlinkInfo);
        }

        /// <summary>
        /// Pairs an xlink with the revision of its root; handlers copy RootRevision into the
        /// changed node's revision and Xlink into its Xlink.
        /// </summary>
        public class XlinkInfo
        {
            public XlinkInfo(ClientXlink xlink, RevisionInfo rev)
            {
                Xlink = xlink;
                RootRevision = rev;
            }

            public readonly ClientXlink Xlink;
            public readonly RevisionInfo RootRevision;
        }

        public static void CleanChanges(WorkspaceInfo wkInfo)
        {
            WorkspaceTreeCache.GetWorkspaceTree(wkInfo).CleanChangesTree();
        }

        public static void RebaseXlinkChangeset(
            WorkspaceInfo wkInfo,
            string cmPath,
            long newCsetId,
            System.Guid newChangesetGuid)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);
            wkTree.EditXlinkChangeset(cmPath, newCsetId, newChangesetGuid);
        }

        /// <summary>
        /// Differences are handled in list order after merging, and pathResolver turns each
        /// difference path plus item id into the cm path used in the workspace tree.
        /// </summary>
        public static void Rebase(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            List<Difference> diffs,
            TreeChangedNode changesTree,
            long coBrId,
            RebasePathResolver pathResolver,
            RebaseWorkspaceChanges.IXlinkResolver xlinkResolver)
        {
            // Built once, before the loop; nodes that the handlers add to the workspace changes
            // tree never enter this cache.
            ChangesNodeCache changesCache = ChangesNodeCache.Build(changesTree);
            // Runs before any handler, so a move paired with a later move or delete of the same
            // item reaches the handlers as a single difference.
            diffs = RemoveDependeciesTmpMovedDifferences(diffs);

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);
            // All internal-tree calls below, including the Unsafe ones inside the handlers, run
            // while this lock is held; the finally block releases it even if a handler throws.
            WorkspaceTree.WriterLockInfo wkWriteLock = wkTree.AcquireWriterLock();

            try
            {
                foreach (Difference diff in diffs)
                {
                    switch (diff.Status)
                    {
                        case DiffNodeStatus.Deleted:
                            ProcessDelete(wkTree, diff, coBrId, mount.RepSpec, pathResolver, xlinkResolver);
                            break;

                        case DiffNodeStatus.Added:
                            ProcessAdded(wkTree, diff, coBrId, changesCache, pathResolver, xlinkResolver);
                            break;

                        case DiffNodeStatus.Moved:
                            ProcessMoved(wkTree, (DiffMoved)diff, coBrId, changesCache, pathResolver, xlinkResolver);
                            break;

                        case DiffNodeStatus.Changed:
                            // Differences that only change filesystem protection leave the changes
                            // tree untouched.
                            if (diff.OnlyChangedItemFsProtection)
                                break;

                            // Resolved once here because both branches below need the cm path.
                            string path = pathResolver.CalculatePath(diff.Path, diff.ItemId);

                            if (diff is DiffXlinkChanged)
                                ProcessChangedXlink(wkTree, path, coBrId, xlinkResolver);
                            else
                                ProcessChanged(wkTree, diff, path, coBrId, changesCache, xlinkResolver);
                            break;
                    }
                }
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkWriteLock);
            }
        }

        // Remove operations result of 'Add + Move' 'Del + Move' in the workspace
        private static List<Codice.CM.Common.Merge.Difference> RemoveDependeciesTmpMovedDifferences(
            List<Codice.CM.Common.Merge.Difference> diffs)
        {
            // Scans from the end, so for a move at index i the dictionaries already hold deletes
            // and moves of the same item that come later in the list. Example: [Moved id 7 a->b,
            // Moved id 7 b->c] records index 1, then at index 0 writes Moved a->c and marks index
            // 1 for removal, leaving one move.
            Dictionary<long, int> deletedNoMovedDiffs = new Dictionary<long, int>();
            // Maps an item id to the index of a later move that has not been merged yet.
            Dictionary<long, int> dependentMovedDiffs = new Dictionary<long, int>();
            List<Codice.CM.Common.Merge.Difference> newDiffs = null;
            // Indexes refer to the original positions; newDiffs keeps those positions until the
            // removals at the end.
            List<int> removeIndexes = new List<int>();

            for (int i = diffs.Count - 1; i >= 0; i--)
            {
               Codice.CM.Common.Merge.Difference diff = diffs[i];

               switch (diff.Status)
               {
                case Codice.CM.Common.Merge.Difference.DiffNodeStatus.Deleted:
                   // A delete without revision info is never paired with a move and stays as it
                   // is.
                   if (diff.RevInfo != null)
                      deletedNoMovedDiffs[diff.RevInfo.ItemId] = i;
                   break;
                case Codice.CM.Common.Merge.Difference.DiffNodeStatus.Moved:
                   int deletedNoMovedIndex;
                   int dependendMovedIndex;
                   DiffMoved diffMoved = (Codice.CM.Common.Merge.DiffMoved)diff;

                   // A move followed later by a delete of the same item: the move's slot becomes
                   // an Added-status DiffChanged at the move's source path, built from the
                   // delete's revision, protection and parent id, and the delete is dropped.
                   // Example: [Moved id 5 x->y, Deleted id 5] becomes one Added entry at x.
                   if (deletedNoMovedDiffs.TryGetValue(diff.RevInfo.ItemId, out deletedNoMovedIndex))
                      {
                              // The list is copied on the first merge, so the caller's list is
                              // never modified.
                              if (newDiffs == null)
                              newDiffs = new List<Codice.CM.Common.Merge.Difference>(diffs);

                           Codice.CM.Common.Merge.Difference deletedNoMovedDiff =
                              newDiffs[deletedNoMovedIndex];

                           newDiffs[i] = new Codice.CM.Common.Merge.DiffChanged(
                              deletedNoMovedDiff.RevInfo,
                              deletedNoMovedDiff.ItemFSProtection,
                              diffMoved.SrcPath,
                              deletedNoMovedDiff.ParentItemId,
                              Codice.CM.Common.Merge.Difference.DiffNodeStatus.Added);

                           // Removing the entry means an earlier move of the same item is recorded
                           // as a fresh move, not merged again.
                           deletedNoMovedDiffs.Remove(diff.RevInfo.ItemId);
                           removeIndexes.Add(deletedNoMovedIndex);
                      }
                   else if (!dependentMovedDiffs.TryGetValue(diff.RevInfo.ItemId, out dependendMovedIndex))
                   {
                      dependentMovedDiffs[diff.RevInfo.ItemId] = i;
                   }
                   else
                   {
                      if (newDiffs == null)
                              newDiffs = new List<Codice.CM.Common.Merge.Difference>(diffs);

                      DiffMoved dependentDiffMoved =
                         (Codice.CM.Common.Merge.DiffMoved)newDiffs[dependendMovedIndex];

                      // Keeps the later move's revision, protection and destination but the
                      // earlier move's source, so the pair becomes one move.
                      newDiffs[i] = new Codice.CM.Common.Merge.DiffMoved(
                         dependentDiffMoved.RevInfo,
                         dependentDiffMoved.ItemFSProtection,
                         diffMoved.SrcPath,
                         diffMoved.SrcParentItemId,
                         dependentDiffMoved.DstPath,
                         dependentDiffMoved.DstParentItemId);

                      dependentMovedDiffs.Remove(diff.RevInfo.ItemId);
                      removeIndexes.Add(dependendMovedIndex);
                   }
                   break;
               }
            }

            // Every merge both creates newDiffs and adds an index, so an empty index list means
            // the input list is returned unchanged.
            if (removeIndexes.Count == 0)
               return newDiffs == null ? diffs : newDiffs;

            // Indexes are removed from the highest down, so each RemoveAt leaves the lower indexes
            // still valid.
            removeIndexes.Sort();
            for (int i = removeIndexes.Count - 1; i >= 0; i--)
               newDiffs.RemoveAt(removeIndexes[i]);

            return newDiffs;
        }

        /// <summary>
        /// Undoes structure changes for the whole workspace from the root, then discards the
        /// internal changes tree if nothing remains in it.
        /// </summary>
        public static void CleanStructureChanges(WorkspaceInfo wkInfo)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);
            WorkspaceTree.WriterLockInfo wkWriteLock = wkTree.AcquireWriterLock();

            try
            {
                // Called with false; a null result means there is no changes tree and nothing to
                // undo.
                TreeChangedNode changesTree = wkTree.UnsafeGetInternalChangesTree(false);

                if (changesTree == null)
                    return;

                UndoStructureChanges.FromCmPath(
                    "/", changesTree,
                    new UnsafeGetWorkspaceXlink(wkTree),
                    new UnsafeUpdateWorkspaceNodeRevisionAndFsProtection(
                        wkTree, TreeRevisionInfoCacheFactory.Get()),
                    PathHelper.GetPathComparison());

                // The tree is kept while its root is still checked out or still has any child.
                if (changesTree.CheckedOut || changesTree.HasChildren)
                    return;

                wkTree.UnsafeCleanInternalChangesTree();
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkWriteLock);
            }
        }

        /// <summary>
        /// Attaches the top-level children of changesTree under the changed node for mountPath,
        /// after clearing checkin data across the whole supplied tree; the root of changesTree
        /// itself is not attached.
        /// </summary>
        public static void PreserveChanges(
            WorkspaceInfo wkInfo,
            string mountPath,
            TreeChangedNode changesTree,
            IXlinkResolver xlinkResolver)
        {
            // With nothing to attach, the writer lock is not taken.
            if (!changesTree.HasChildren)
               return;

            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);
            WorkspaceTree.WriterLockInfo wkWriteLock = wkTree.AcquireWriterLock();

            try
            {
                // Creates, from workspace nodes, any changed nodes still missing along mountPath.
                TreeChangedNode mountChangesTree = ProcessTreeForNode(
                    wkTree, mountPath, xlinkResolver);

                CleanCheckinItemData(changesTree);

                foreach (TreeChangedNode child in changesTree.Children)
                    mountChangesTree.AddChildWithoutChecks(child);
            }
            finally
            {
                wkTree.ReleaseWriterLock(ref wkWriteLock);
            }
        }

        /// <summary>
        /// Records a deletion as a Deleted child of the item's former parent. An existing deleted
        /// child with the same item id is reused, so the same item does not get two deleted nodes.
        /// </summary>
        static void ProcessDelete(
            WorkspaceTree wkTree,
            Difference diff,
            long coBrId,
            RepositorySpec mountRepSpec,
            RebasePathResolver pathResolver,
            IXlinkResolver xlinkResolver)
        {
            // The parent path is resolved with the parent's item id, not the deleted item's.
            string path = MergePathOperations.GetParent(diff.Path);
            path = pathResolver.CalculatePath(path, diff.ParentItemId);
            // The parent's changed node is created before CheckoutParent runs, because that walk
            // looks up the changes tree by name and expects every node on the path to exist.
            TreeChangedNode parentChangesTree = ProcessTreeForNode(wkTree, path, xlinkResolver);
            CheckoutParent(wkTree, path, coBrId);

            string newItemName = MergePathOperations.GetName(diff.Path);
            RevisionInfo revInfo = diff.RevInfo;
            ClientXlink newItemXlink = null;

            // For a deleted xlink, the node takes the resolver's xlink and root revision instead
            // of diff.RevInfo.
            if (diff is DiffXlinkChanged)
            {
                DiffXlinkChanged xlinkChanged = (DiffXlinkChanged)diff;

                XlinkInfo xlinkInfo = xlinkResolver.GetDeletedXlinkInfo(
                    MergePathOperations.CombineCmPath(path, newItemName), xlinkChanged.Xlink, mountRepSpec);

                newItemXlink = xlinkInfo.Xlink;
                revInfo = xlinkInfo.RootRevision;
            }

            TreeChangedNode oldChild;
            // Matches by item id among deleted children only; on a match, the revision, xlink and
            // name are overwritten.
            if (TryGetDeletedChild(diff.ItemId, parentChangesTree, out oldChild))
            {
                oldChild.UpdateRevisionInfo(revInfo);
                oldChild.Xlink = newItemXlink;
                oldChild.Name = newItemName;
            }
            else
            {
                TreeChangedNode newChangedNode = new TreeChangedNode(
                    newItemName,
                    revInfo,
                    TreeNodeStatus.Deleted);
                newChangedNode.Xlink = newItemXlink;
                parentChangesTree.AddChild(newChangedNode);
            }
        }

        /// <summary>
        /// Turns an added item into an Added or Copied node at its resolved path and checks out its
        /// parent.
        /// </summary>
        static void ProcessAdded(
            WorkspaceTree wkTree,
            Difference diff,
            long coBrId,
            ChangesNodeCache changesCache,
            RebasePathResolver pathResolver,
            IXlinkResolver xlinkResolver)
        {
            string path = pathResolver.CalculatePath(diff.Path, diff.ItemId);
            TreeChangedNode changedNode = ProcessTreeForNode(wkTree, path, xlinkResolver);
            // Takes the checked-out state from the cached node for this item; an item with no
            // cached node gets false.
            changedNode.CheckedOut = changesCache.IsCheckedOut(diff.ItemId);
            CheckoutParent(wkTree, MergePathOperations.GetParent(path), coBrId);

            TreeChangedNode nodeDst = changesCache.GetNodeFromCache(diff.ItemId);

            // Only a cached node that was itself Added stays Added; any other case, including an
            // item missing from the cache, becomes Copied.
            changedNode.Status = (nodeDst != null && nodeDst.Added) ?
                TreeNodeStatus.Added : TreeNodeStatus.Copied;

            XlinkInfo xlinkInfo;
            // Loaded xlink info wins: its root revision and xlink replace whatever the node had.
            if (changedNode.Xlinked && xlinkResolver.TryGetLoadedXlinkInfo(path, out xlinkInfo))
            {
                changedNode.UpdateRevisionInfo(xlinkInfo.RootRevision);
                changedNode.Xlink = xlinkInfo.Xlink;
            }
            else
            {
                // Otherwise the cached node's revision is used in preference to the difference's
                // revision.
                RevisionInfo newRevInfo = nodeDst != null ?
                    nodeDst.RevInfo : diff.RevInfo;

                changedNode.UpdateRevisionInfo(newRevInfo);
            }
        }

        /// <summary>
        /// Updates the node of a changed item. Xlink changes only force a checkout; other items
        /// take diff.Base as their revision, and a SimpleCopied or Replaced state in the cached
        /// node is carried over.
        /// </summary>
        static void ProcessChanged(
            WorkspaceTree wkTree,
            Difference diff,
            string path,
            long coBrId,
            ChangesNodeCache changesCache,
            IXlinkResolver xlinkResolver)
        {
            TreeChangedNode changedNode = ProcessTreeForNode(wkTree, path, xlinkResolver);

            // An xlink change marks the node and its workspace node checked out and skips all
            // revision handling.
            if (diff is DiffXlinkChanged)
            {
                changedNode.CheckedOut = true;
                CheckoutWorkpaceRevision(wkTree, path, coBrId);
                return;
            }

            changedNode.CheckedOut = changesCache.IsCheckedOut(diff.ItemId);

            changedNode.UpdateRevisionInfo(diff.Base);

            // Both halves of a move get diff.Base: the node itself when it is the move source,
            // otherwise its move reference.
            if (changedNode.Moved)
            {
                ChangedNode reference = changedNode.MovedSrc ?
                    changedNode : changedNode.GetMoveReference();

                reference.UpdateRevisionInfo(diff.Base);
            }

            // When the item has no cached node, nothing more is carried over.
            TreeChangedNode changedNodeSrc = changesCache.GetNodeFromCache(diff.ItemId);
            if (changedNodeSrc == null)
                return;

            // A simple copy is applied again as a checkout of diff.Base on branch coBrId in the
            // workspace node as well.
            if (changedNodeSrc.SimpleCopied)
            {
                changedNode.UpdateRevisionInfo(diff.Base);
                changedNode.CheckedOut = true;

                UpdateWorkspaceRevisionAsCheckedOut(
                    wkTree, path, diff.Base, coBrId);

                return;
            }

            // A replaced item keeps the cached node's revision and records diff.Base through
            // SetAsReplaced; a Normal node is first changed to Copied.
            if (!changedNodeSrc.Replaced)
                return;

            if (changedNode.Normal)
                changedNode.Status = TreeNodeStatus.Copied;

            changedNode.UpdateRevisionInfo(changedNodeSrc.RevInfo);
            changedNode.SetAsReplaced(diff.Base);
        }

        /// <summary>
        /// Acts only when the resolver has loaded the xlink; it then marks the node checked out and
        /// checks out the workspace revision, unless that revision already is checked out.
        /// </summary>
        static void ProcessChangedXlink(
            WorkspaceTree wkTree,
            string path,
            long coBrId,
            IXlinkResolver xlinkResolver)
        {
            XlinkInfo xlinkInfo;
            if (!xlinkResolver.TryGetLoadedXlinkInfo(path, out xlinkInfo))
            {
                // this happens when the assembly error policy is 'skip errors'
                // and the xlink couldn't be traversed
                return;
            }

            TreeChangedNode xlinkedNode = ProcessTreeForNode(wkTree, path, xlinkResolver);
            xlinkedNode.CheckedOut = true;

            CheckoutWorkpaceRevision(wkTree, path, coBrId);
        }

        /// <summary>
        /// Splits the node at the item's destination path into move-source and move-destination
        /// halves. The destination half replaces the node under its parent, and the source half
        /// goes under the source parent; both parents are then checked out.
        /// </summary>
        static void ProcessMoved(
            WorkspaceTree wkTree,
            DiffMoved diff,
            long coBrId,
            ChangesNodeCache changesCache,
            RebasePathResolver pathResolver,
            IXlinkResolver xlinkResolver)
        {
            string path = pathResolver.CalculatePath(diff.Path, diff.ItemId);
            TreeChangedNode wkNode = ProcessTreeForNode(wkTree, path, xlinkResolver);

            TreeChangedNode movedSrc;
            TreeChangedNode movedDst;
            // The converter builds both halves from wkNode, which is then swapped out of its
            // parent.
            TreeMovedNodeConverter<TreeChangedNode>.CreateMovedNodesFromChangedNode(
                wkNode, out movedSrc, out movedDst);

            // path is the destination, so its parent was already created by the ProcessTreeForNode
            // call above and is found here, not built.
            string dstParentPath = MergePathOperations.GetParent(path);
            TreeChangedNode newDstParent = ProcessTreeForNode(wkTree, dstParentPath, xlinkResolver);
            newDstParent.RemoveChild(wkNode);
            newDstParent.AddChild(movedDst);

            string srcParentPath = MergePathOperations.GetParent(diff.SrcPath);

            // A null result means the source parent does not resolve; the deleted chain of
            // ancestors is then rebuilt from the cache.
            string srcParentCmPath = pathResolver.CalculatePath(
                srcParentPath, diff.SrcParentItemId);

            TreeChangedNode srcParentNode = srcParentCmPath != null ?
                ProcessTreeForNode(wkTree, srcParentCmPath, xlinkResolver) :
                PlugMissingMoveSourceParent(wkTree, srcParentPath, diff.SrcParentItemId,
                    changesCache, pathResolver, xlinkResolver);

            if (srcParentNode == null)
                throw new Exception(string.Format("The move operation ({0} -> {1}) cannot be rebased.",
                    diff.SrcPath, diff.DstPath));

            // The source half takes its name from the source path, because the node was found
            // under its destination name.
            movedSrc.Name = WorkspacePath.GetItemName(diff.SrcPath);
            srcParentNode.AddChild(movedSrc);

            // in case of xlinks, the xlinked parent could not exist in workspace tree
            if (srcParentCmPath != null)
                CheckoutParent(wkTree, srcParentCmPath, coBrId);

            CheckoutParent(wkTree, dstParentPath, coBrId);
        }

        /// <summary>
        /// Rebuilds a chain of Deleted nodes for a move source parent that does not resolve. It
        /// climbs through deleted nodes in the cache until an ancestor resolves, then recreates the
        /// chain downward. Example: for source parent /a/b/c, with b and c deleted and /a
        /// resolving, it pushes c then b, finds /a, adds Deleted b under /a and Deleted c under b,
        /// and returns c.
        /// </summary>
        static TreeChangedNode PlugMissingMoveSourceParent(
            WorkspaceTree wkTree,
            string srcParentPath,
            object srcParentId,
            ChangesNodeCache changesCache,
            RebasePathResolver pathResolver,
            IXlinkResolver xlinkResolver)
        {
            // Levels are pushed from the deepest up, so popping rebuilds them from the top down.
            Stack<MissingParent> notExistingStructure = new Stack<MissingParent>();
            string srcParentCmPath;
            TreeChangedNode res;
            do
            {
                TreeChangedNode deletedNode = changesCache.GetDeletedNodeFromCache(srcParentId);
                // Every missing level must be a deleted node with a parent in the cache; otherwise
                // the result is null and the caller throws.
                if (deletedNode == null || deletedNode.Parent == null)
                    return null;

                // The name comes from the path; the revision comes from the cached deleted node.
                notExistingStructure.Push(new MissingParent(
                        MergePathOperations.GetName(srcParentPath), deletedNode.RevInfo));

                // The id and the path climb together, one level per pass.
                srcParentId = deletedNode.Parent.ItemId;
                srcParentPath = MergePathOperations.GetParent(srcParentPath);

                srcParentCmPath = pathResolver.CalculatePath(srcParentPath, srcParentId);
            }
            while (srcParentCmPath == null);

            res = ProcessTreeForNode(wkTree, srcParentCmPath, xlinkResolver);

            while (notExistingStructure.Count > 0)
            {
                MissingParent missingParent = notExistingStructure.Pop();
                TreeChangedNode node;
                // An existing deleted child with the same item id is reused, so several moves out
                // of the same deleted parent share one chain.
                if (!TryGetDeletedChild(missingParent.Revision.ItemId, res, out node))
                {
                    node = new TreeChangedNode(missingParent.Name,
                        missingParent.Revision, TreeNodeStatus.Deleted);

                    res.AddChild(node);
                }

                res = node;
            }

            return res;
        }

        /// <summary>
        /// Name and revision of one Deleted level to recreate.
        /// </summary>
        struct MissingParent
        {
            internal readonly string Name;
            internal readonly RevisionInfo Revision;

            internal MissingParent(string name, RevisionInfo rev)
            {
                Name = name;
                Revision = rev;
            }
        }

        /// <summary>
        /// Returns the changes-tree node for cmpath and walks the workspace tree in step with it,
        /// creating a changed node from the workspace node wherever an element has none yet.
        /// </summary>
        static TreeChangedNode ProcessTreeForNode(
            WorkspaceTree wkTree, string cmpath, IXlinkResolver xlinkResolver)
        {
            TreeChangedNode parentChGtree = wkTree.UnsafeGetInternalChangesTree(true);

            // "/" is handled separately because splitting it yields an empty last element.
            if (cmpath == "/")
                return parentChGtree;

            WorkspaceTreeNode parentWkTreeNode = wkTree.UnsafeGetInternalRootNode();

            // cmpath starts with '/', so element 0 is empty and the loop starts at 1. Example:
            // "/a/b" splits into "", "a" and "b".
            string[] elements = cmpath.Split('/');

            for (int i = 1; i < elements.Length; i++)
            {
                string element = elements[i];

                TreeChangedNode childChgTreeNode =
                    parentChGtree.GetChildByName(element) as TreeChangedNode;

                WorkspaceTreeNode childWkTreeNode =
                    ChildByNameFinder.FindChildByName(element, parentWkTreeNode);

                // Only an intermediate element found in neither tree throws; the last element may
                // be absent from the workspace tree as long as a changed node for it already
                // exists.
                if (childWkTreeNode == null &&
                    i < elements.Length - 1 && childChgTreeNode == null)
                {
                    throw new Exception(string.Format("Can't find item {0} in tree", cmpath));
                }

                // A workspace node is required here; the assert fires when the last element exists
                // in neither tree.
                if (childChgTreeNode == null)
                {
                    CmAssert.AssertIsNotNull(childWkTreeNode);
                    childChgTreeNode = BuildChangedTreeNode(
                        childWkTreeNode, parentChGtree, xlinkResolver);
                }

                parentChGtree = childChgTreeNode;
                parentWkTreeNode = childWkTreeNode;
            }

            return parentChGtree;
        }

        /// <summary>
        /// Mirrors a workspace node into the changes tree under parentChgNode; an xlinked node with
        /// loaded xlink info takes that xlink and its root revision.
        /// </summary>
        static TreeChangedNode BuildChangedTreeNode(
            WorkspaceTreeNode wkNode,
            TreeChangedNode parentChgNode,
            IXlinkResolver xlinkResolver)
        {
            TreeChangedNode newChgNode = ChangedNodeBuilder.BuildFromWorkspaceTreeNode(wkNode);
            parentChgNode.AddChild(newChgNode);

            if (!newChgNode.Xlinked)
                return newChgNode;

            XlinkInfo xlinkInfo;
            // The lookup uses the node's cm path after the node has been added to its parent.
            if (!xlinkResolver.TryGetLoadedXlinkInfo(newChgNode.GetCmPath(), out xlinkInfo))
                return newChgNode;

            newChgNode.Xlink = xlinkInfo.Xlink;
            newChgNode.UpdateRevisionInfo(xlinkInfo.RootRevision);
            return newChgNode;
        }

        /// <summary>
        /// Marks the changes-tree node at parentCmPath checked out and checks out its workspace
        /// node, at its current revision, on branch coBrId. An already checked-out node is left
        /// alone, so this happens once per node.
        /// </summary>
        static void CheckoutParent(
            WorkspaceTree wkTree,
            string parentCmPath,
            long coBrId)
        {
            TreeChangedNode parentChGtree = wkTree.UnsafeGetInternalChangesTree(true);

            WorkspaceTreeNode parentWkTreeNode = wkTree.UnsafeGetInternalRootNode();

            // RemoveEmptyEntries makes "/" yield no elements, so the root nodes are used. Every
            // element must exist in both trees; handlers call ProcessTreeForNode first to create
            // the changes-tree side.
            string[] elements = parentCmPath.Split(
                new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < elements.Length; i++)
            {
                string element = elements[i];

                TreeChangedNode childChgTreeNode =
                    parentChGtree.GetChildByName(element) as TreeChangedNode;

                WorkspaceTreeNode childWkTreeNode =
                    ChildByNameFinder.FindChildByName(element, parentWkTreeNode);

                parentChGtree = childChgTreeNode;
                parentWkTreeNode = childWkTreeNode;
            }

            if (parentChGtree.CheckedOut)
                return;

            parentChGtree.CheckedOut = true;

            DoCheckout(parentWkTreeNode, parentWkTreeNode.RevInfo, coBrId);
        }

        /// <summary>
        /// Unlike CheckoutWorkpaceRevision, this checks out a given revision, and does so even when
        /// the workspace node is already checked out.
        /// </summary>
        static void UpdateWorkspaceRevisionAsCheckedOut(
            WorkspaceTree wkTree,
            string cmPath,
            RevisionInfo newRevInfo,
            long coBrId)
        {
            WorkspaceTreeNode wkNode = GetWorkspaceNode(wkTree, cmPath);
            DoCheckout(wkNode, newRevInfo, coBrId);
        }

        static void CheckoutWorkpaceRevision(WorkspaceTree wkTree, string cmPath, long coBrId)
        {
            WorkspaceTreeNode wkNode = GetWorkspaceNode(wkTree, cmPath);

            // An already checked-out revision is kept, so repeating the call changes nothing.
            if (wkNode.RevInfo.CheckedOut)
                return;

            DoCheckout(wkNode, wkNode.RevInfo, coBrId);
        }

        /// <summary>
        /// Walks workspace nodes by name from the root; "/" returns the root itself.
        /// </summary>
        static WorkspaceTreeNode GetWorkspaceNode(WorkspaceTree wkTree, string cmPath)
        {
            WorkspaceTreeNode child = wkTree.UnsafeGetInternalRootNode();

            string[] elements = cmPath.Split(
                new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < elements.Length; i++)
            {
                string element = elements[i];

                WorkspaceTreeNode node =
                    ChildByNameFinder.FindChildByName(element, child);

                child = node;
            }
            return child;
        }

        /// <summary>
        /// Replaces the workspace node's revision with the checkout revision that TreeOperations
        /// derives from revInfo and coBrId.
        /// </summary>
        static void DoCheckout(
            WorkspaceTreeNode wkNode,
            RevisionInfo revInfo,
            long coBrId)
        {
            WorkspaceTreeNode.Update.UpdateRevisionInfo(
                wkNode, TreeOperations.CheckoutRevision(revInfo, coBrId));
        }

        /// <summary>
        /// Finds the first deleted child of node whose item id equals itemId; children with the
        /// same id that are not deleted are ignored.
        /// </summary>
        static bool TryGetDeletedChild(
            object itemId, TreeChangedNode node, out TreeChangedNode delChild)
        {
            if (!node.HasChildren)
            {
                delChild = null;
                return false;
            }

            foreach (TreeChangedNode child in node.Children)
            {
                if (!child.Deleted)
                    continue;

                if (!itemId.Equals(child.ItemId))
                    continue;

                delChild = child;
                return true;
            }

            delChild = null;
            return false;
        }

        /// <summary>
        /// Clears CheckinData on the node and then, breadth first, on every descendant.
        /// </summary>
        static void CleanCheckinItemData(ChangedNode changedNode)
        {
            changedNode.CheckinData = null;

            if (!changedNode.HasChildren)
                return;

            Queue<ChangedNode> childrenQueue = new Queue<ChangedNode>();
            childrenQueue.Enqueue(changedNode);

            while (childrenQueue.Count > 0)
            {
                ChangedNode parent = childrenQueue.Dequeue();

                foreach (ChangedNode child in parent.Children)
                {
                    child.CheckinData = null;

                    if (!child.HasChildren)
                        continue;

                    childrenQueue.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// Indexes the supplied changes tree by item id, keeping deleted nodes in a separate map;
        /// move-source nodes are left out, so a moved item's id maps to its other node.
        /// </summary>
        class ChangesNodeCache
        {
            /// <summary>
            /// Nodes that are not deleted; when ids repeat, the node visited last wins.
            /// </summary>
            readonly Dictionary<object, TreeChangedNode> mNodesCache;
            /// <summary>
            /// Deleted nodes, keyed by item id.
            /// </summary>
            readonly Dictionary<object, TreeChangedNode> mDelNodesCache;

            ChangesNodeCache(
                Dictionary<object, TreeChangedNode> nodesCache,
                Dictionary<object, TreeChangedNode> delNodesCache)
            {
                mNodesCache = nodesCache;
                mDelNodesCache = delNodesCache;
            }

            internal static ChangesNodeCache Build(TreeChangedNode changedTree)
            {
                Dictionary<object, TreeChangedNode> nodesCache = new Dictionary<object, TreeChangedNode>();
                Dictionary<object, TreeChangedNode> delNodesCache = new Dictionary<object, TreeChangedNode>();

                InitializeCaches(changedTree, nodesCache, delNodesCache);
                return new ChangesNodeCache(nodesCache, delNodesCache);
            }

            internal bool IsCheckedOut(object itemId)
            {
                TreeChangedNode node = GetNodeFromCache(itemId);
                return node != null && node.CheckedOut;
            }

            /// <summary>
            /// A node that is not deleted takes precedence over a deleted node with the same id.
            /// </summary>
            internal TreeChangedNode GetNodeFromCache(object itemId)
            {
                TreeChangedNode node;
                if (mNodesCache.TryGetValue(itemId, out node))
                    return node;

                if (mDelNodesCache.TryGetValue(itemId, out node))
                    return node;

                return null;
            }

            /// <summary>
            /// Searches only the deleted nodes, which is what PlugMissingMoveSourceParent needs as
            /// it climbs through deleted ancestors.
            /// </summary>
            internal TreeChangedNode GetDeletedNodeFromCache(object itemId)
            {
                TreeChangedNode node;
                if (mDelNodesCache.TryGetValue(itemId, out node))
                    return node;

                return null;
            }

            /// <summary>
            /// Depth first, with an explicit stack; a null tree leaves both dictionaries empty.
            /// </summary>
            static void InitializeCaches(
                TreeChangedNode changedNode,
                Dictionary<object, TreeChangedNode> nodesCache,
                Dictionary<object, TreeChangedNode> delNodesCache)
            {
                if (changedNode == null)
                    return;

                CacheNode(changedNode, nodesCache, delNodesCache);

                if (!changedNode.HasChildren)
                    return;

                Stack<TreeChangedNode> nodesStack = new Stack<TreeChangedNode>();
                nodesStack.Push(changedNode);

                while (nodesStack.Count > 0)
                {
                    changedNode = nodesStack.Pop();

                    foreach (TreeChangedNode child in changedNode.Children)
                    {
                        CacheNode(child, nodesCache, delNodesCache);

                        if (!child.HasChildren)
                            continue;

                        nodesStack.Push(child);
                    }
                }
            }

            static void CacheNode(
                TreeChangedNode changedNode,
                Dictionary<object, TreeChangedNode> nodesCache,
                Dictionary<object, TreeChangedNode> delNodesCache)
            {
                // Move sources are skipped even when they are also deleted.
                if (changedNode.MovedSrc)
                    return;

                if (changedNode.Deleted)
                {
                    delNodesCache[changedNode.ItemId] = changedNode;
                    return;
                }

                nodesCache[changedNode.ItemId] = changedNode;
            }
        }
    }
}
