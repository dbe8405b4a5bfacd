/*
 * Applies add, delete and move operations to a workspace tree copy-on-write. Each node on the path
 * to a change is replaced by a copy from ChangedWkNodeBuilder the first time it is touched. Copies
 * are remembered by item id so later operations reuse them. It also tells callers whether a path
 * still belongs to an item, and where an item now sits. BuildWorkspaceTreeOperations takes a
 * reader lock on the cached workspace tree, and that lock is held until Close, so every built
 * checker must be closed. ParentNodeCache records which node holds each item and is updated by
 * every operation; GetItemPath and IsValidPathForItem read it.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer.Tree.OperationsChecker;
using MergePathOperations = Codice.CM.Common.Merge.MergePathOperations;

namespace Codice.CM.WorkspaceServer.Tree
{
    internal class WorkspaceTreeOperationsChecker : IWorkspaceTreeOperationsChecker, MergePathResolver.IPathFinder, ConflictPath.ICheckPathInUse
    {
        WorkspaceInfo mWkInfo;
        List<SubtreeInfo> mSubtrees;
        private ChangedWkNodeBuilder mNodeBuilder;
        ParentNodeCache mParentsCache;
        WorkspaceTree mWkTree;
        /// <summary>
        /// Keyed by item id. An entry means that node is already a private copy and can be changed
        /// directly without copying again.
        /// </summary>
        Dictionary<object, WorkspaceTreeNode> mChangedNodes = new Dictionary<object, WorkspaceTreeNode>();


        WorkspaceTreeOperationsChecker(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            List<SubtreeInfo> subtrees,
            WorkspaceTree wkTree)
        {
            mWkInfo = wkInfo;
            mSubtrees = subtrees;
            mWkTree = wkTree;
            mNodeBuilder = new ChangedWkNodeBuilder(mount);
            mParentsCache = new ParentNodeCache(subtrees);
        }

        /// <summary>
        /// On success, the reader lock belongs to the returned checker until Close. It is released
        /// here only if building the subtrees throws.
        /// </summary>
        internal static WorkspaceTreeOperationsChecker BuildWorkspaceTreeOperations(WorkspaceInfo wkInfo, MountPointWithPath mount)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(wkInfo);
            wkTree.AcquireReaderLock();
            try
            {
                List<SubtreeInfo> subtrees = SubtreesInfoBuilder.BuildSubtrees(mount, wkTree);

                return new WorkspaceTreeOperationsChecker(wkInfo, mount, subtrees, wkTree);
            }
            catch
            {
                wkTree.ReleaseReaderLock();
                throw;
            }
        }

        /// <summary>
        /// A second call returns early because mWkTree is already null.
        /// </summary>
        public void Close()
        {
            if (mWkTree == null)
                return;

            mWkTree.ReleaseReaderLock();
            mSubtrees = null;
            mNodeBuilder = null;
            mParentsCache = null;
            mWkTree = null;
        }

        public void Add(string cmPath, RevisionInfo revInfo, Xlink xlink, int itemfsprot)
        {
            // Copies every node from the subtree root down to the parent, so the child added below
            // lands in a copy.
            WorkspaceTreeNode parent = ProcessNodeToChange(MergePathOperations.GetParent(cmPath));

            string name = MergePathOperations.GetName(cmPath);
            if (ChildSearcher.GetChildByName(parent, name) != null)
                throw new CmException("ITEM_EXISTS", new object[] { GetWkPath(cmPath) });

            if (parent.Children == null)
                parent.InitChildren();

            WorkspaceTreeNode node = mNodeBuilder.CreateNode(name, revInfo, xlink, itemfsprot);
            WorkspaceTreeNode.Raw.AddWithoutParentUpdate(parent, node);

            object itemId = NodeItemIdResolver.GetChildItemId(node);
            // Registering the new node as changed means later operations beneath it modify it
            // directly instead of copying it.
            mChangedNodes[itemId] = node;
            mParentsCache.AddNode(itemId, parent);
        }

        public void Delete(string cmPath)
        {
            // A missing child or a parent without children both raise ISNOT_WK. The removal
            // compares names with the path comparer.
            WorkspaceTreeNode parent = ProcessNodeToChange(MergePathOperations.GetParent(cmPath));

            if (!parent.HasChildren)
                throw BuildNotFoundError(cmPath);

            string name = MergePathOperations.GetName(cmPath);

            WorkspaceTreeNode removedNode =
                WorkspaceTreeNode.Raw.RemoveChildByName(parent, name, PathHelper.GetPathComparer());

            if (removedNode == null)
                throw BuildNotFoundError(cmPath);

            mParentsCache.DeleteNode(removedNode);
        }

        /// <summary>
        /// Because copied nodes are registered, the second ProcessNodeToChange call returns the
        /// very objects produced by the first where the two paths overlap. That includes the same
        /// node when source and destination share a parent.
        /// </summary>
        public void Move(string srcCmPath, string dstCmPath)
        {
            WorkspaceTreeNode srcParent = ProcessNodeToChange(MergePathOperations.GetParent(srcCmPath));
            WorkspaceTreeNode srcChild = ChildSearcher.GetChildByName(srcParent, MergePathOperations.GetName(srcCmPath));

            if (srcChild == null)
                throw BuildNotFoundError(srcCmPath);

            WorkspaceTreeNode dstParent = ProcessNodeToChange(MergePathOperations.GetParent(dstCmPath));
            string dstChildName = MergePathOperations.GetName(dstCmPath);

            // The existing-name check at the destination uses a same-case lookup, unlike the
            // case-aware lookup in Add.
            if (ChildSearcher.GetChildByNameWithSameCase(dstParent, dstChildName) != null)
                throw new CmException("DESTINATION_ALREADY_EXIST", new object[] { GetWkPath(dstCmPath) });

            // We need to clone the node because the node name is affected by the rename (deep parent outside to change)
            WorkspaceTreeNode cloneSrcChild = ProcessNodeToChange(null, srcChild);

            WorkspaceTreeNode.Raw.SetName(cloneSrcChild, dstChildName);

            if (dstParent.Children == null)
                dstParent.InitChildren();

            // The renamed copy is attached to the destination before the original child is
            // detached from the source parent.
            WorkspaceTreeNode.Raw.AddWithoutParentUpdate(dstParent, cloneSrcChild);
            WorkspaceTreeNode.Raw.RemoveWithoutParentUpdate(srcParent, srcChild);

            // The parent cache must point at the destination, or GetItemPath would still rebuild
            // the old location.
            mParentsCache.UpdateParent(cloneSrcChild, dstParent);
        }

        public string GetItemPath(object itemId)
        {
            return ItemPathBuilder.GetItemPath(itemId, mSubtrees, mParentsCache);
        }

        public bool IsValidPathForItem(string cmPath, object itemId)
        {
            // When the parent cache is filled but does not know the item, the item can only be
            // valid as the root item of a subtree whose root path is cmPath.
            if (mParentsCache.IsFilled && !mParentsCache.Contains(itemId))
            {
                foreach (SubtreeInfo subTree in mSubtrees)
                {
                    if (!subTree.IsRootPath(cmPath))
                        continue;

                    if (subTree.IsRootItem(itemId))
                        return true;
                }

                return false;
            }

            SubtreeInfo subtree = FindSubtree(cmPath);
            WorkspaceTreeNode node = NodeSearcher.GetNode(cmPath, subtree);

            // Otherwise the path is valid only if a node exists there and its item id equals
            // itemId.
            return node != null &&
                   itemId.Equals(NodeItemIdResolver.GetItemId(node, subtree));
        }

        /// <summary>
        /// itemIds is indexed in step with itemCmPaths and must be at least as long. Each result is
        /// either the given path or the item's recomputed current path.
        /// </summary>
        public List<string> GetValidPathsForItems(List<string> itemCmPaths, List<object> itemIds)
        {
            List<string> result = new List<string>(itemCmPaths.Count);

            for (int i = 0; i < itemCmPaths.Count; i++)
            {
                if (IsValidPathForItem(itemCmPaths[i], itemIds[i]))
                {
                    result.Add(itemCmPaths[i]);
                    continue;
                }

                result.Add(GetItemPath(itemIds[i]));
            }

            return result;
        }

        public bool IsPathInUse(string cmPath)
        {
            WorkspaceTreeNode node = NodeSearcher.GetNode(cmPath, FindSubtree(cmPath));
            return node != null;
        }

        public string GetPathSeparator()
        {
            return "/";
        }

        /// <summary>
        /// Walks and copies the path one segment at a time. For a subtree-relative path "src/lib",
        /// the subtree root is copied first, then "src" under it, then "lib", and the copy of "lib"
        /// is returned. A null or empty path, a path outside every subtree, a missing segment or a
        /// segment leaving the subtree all raise ISNOT_WK.
        /// </summary>
        WorkspaceTreeNode ProcessNodeToChange(string cmPath)
        {
            if (string.IsNullOrEmpty(cmPath))
                throw BuildNotFoundError(cmPath);

            SubtreeInfo subTree = FindSubtree(cmPath);

            if (subTree == null)
                throw BuildNotFoundError(cmPath);

            WorkspaceTreeNode changedSubTreeRoot = ProcessRootNodeToChange(subTree);

            if (subTree.IsRootPath(cmPath))
                return changedSubTreeRoot;

            string path = subTree.GetSubTreePath(cmPath);
            string[] split = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < split.Length; i++)
            {
                WorkspaceTreeNode child = ChildSearcher.GetChildByName(
                    changedSubTreeRoot, split[i]);

                if (child == null)
                    throw BuildNotFoundError(cmPath);

                if (NodeSearcher.IsChildOutsideSubTree(child, i, split))
                    throw BuildNotFoundError(cmPath);

                // Each copy replaces the original in its already-copied parent, so the next
                // segment is searched in the copy.
                changedSubTreeRoot = ProcessNodeToChange(changedSubTreeRoot, child);
            }

            return changedSubTreeRoot;
        }

        SubtreeInfo FindSubtree(string cmPath)
        {
            // With a single subtree it is returned without checking whether cmPath lies inside it.
            if (mSubtrees.Count == 1)
                return mSubtrees[0];

            // The first subtree whose path contains cmPath wins. Null means no subtree matched,
            // and callers turn that into a not-found error.
            foreach (SubtreeInfo subTree in mSubtrees)
            {
                if (WorkspacePath.InCmPath(cmPath, subTree.CmPath))
                    return subTree;
            }

            return null;
        }

        CmClientException BuildNotFoundError(string cmPath)
        {
            return new CmClientException("ISNOT_WK", new object[] { GetWkPath(cmPath) });
        }

        WorkspaceTreeNode ProcessRootNodeToChange(SubtreeInfo subTreeInfo)
        {
            object rootItemId = NodeItemIdResolver.GetRootItemId(subTreeInfo.Root);

            // A registered root is already a copy, so it is returned without copying again.
            if (mChangedNodes.ContainsKey(rootItemId))
                return subTreeInfo.Root;

            WorkspaceTreeNode changedRoot = BuildChangedNode(subTreeInfo.Root, rootItemId);

            // The copy is installed in the subtree info, and the method returns whatever root the
            // subtree holds afterwards.
            subTreeInfo.UpdateSubTree(changedRoot);
            return subTreeInfo.Root;
        }

        WorkspaceTreeNode ProcessNodeToChange(WorkspaceTreeNode parent, WorkspaceTreeNode node)
        {
            object childItemId = NodeItemIdResolver.GetChildItemId(node);

            if (mChangedNodes.ContainsKey(childItemId))
                return node;

            WorkspaceTreeNode changedChild = BuildChangedNode(node, childItemId);

            // A null parent means the caller attaches the copy itself, as Move does.
            if (parent != null)
                WorkspaceTreeNode.Raw.ReplaceChildByReference(parent, node, changedChild);

            return changedChild;
        }

        WorkspaceTreeNode BuildChangedNode(WorkspaceTreeNode node, object itemId)
        {
            WorkspaceTreeNode changedNode = mNodeBuilder.BuildChangedNode(node);

            mChangedNodes[itemId] = changedNode;

            // The children's parent entries are re-pointed to the copy, so later parent lookups
            // reach the node that will actually change.
            if (changedNode.HasChildren)
                mParentsCache.UpdateChildrenParent(changedNode);

            return changedNode;
        }

        string GetWkPath(string path)
        {
            // Null or empty paths are returned as they are, so error messages built from them
            // carry no workspace path.
            if (string.IsNullOrEmpty(path))
                return path;

            return WorkspacePath.GetWorkspacePathFromCmPath(
                mWkInfo.ClientPath, path,
                WorkspacePath.GetDirectorySeparator(mWkInfo.ClientPath));
        }
    }
}
