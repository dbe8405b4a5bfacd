/*
 * Applies add, copy, delete, move, change and replace operations to a head changed tree, addressed
 * by paths such as "/a/b". Each operation resolves its nodes through ProcessNodeToModify. Any
 * plain TreeNode met along the path is converted into a T and re-registered with the finder
 * updater, so every touched path consists of changed nodes. Structural changes check out the
 * parent and report new or relocated nodes to the finder, keeping its path and id lookups
 * consistent with the edited tree.
 */
using System;

using Codice.CM.Common.Tree;
using Codice.Utils;

namespace Codice.CM.Common.Checkin.Partial.TreeOperations
{
    public class WorkspaceChangedTreeOperations<T> where T : WorkspaceTreeChangedNode, new()
    {
        public WorkspaceChangedTreeOperations(
            T headChgTree,
            IHeadNodeFinderUpdater finderUpdater,
            StringComparison pathComparison)
        {
            mChgTree = headChgTree;
            mFinderUpdater = finderUpdater;
            mPathComparison = pathComparison;
        }

        public void AddNode(string cmPath, RevisionInfo revInfo, Xlink xlink)
        {
            T parent = GetParentForStructureChange(cmPath);

            T node = new T();
            node.Name = CmPath.GetNameStr(cmPath);
            node.RevInfo = revInfo;
            node.Status = TreeNodeStatus.Added;
            node.CheckedOut = true;
            node.Xlink = xlink;

            parent.AddChildWithoutChecks(node);

            mFinderUpdater.UpdateItem(parent.ItemId, node.ItemId, node);
        }

        public void CopyNode(string cmPath, RevisionInfo revInfo)
        {
            T parent = GetParentForStructureChange(cmPath);

            T node = new T();
            node.Name = CmPath.GetNameStr(cmPath);
            node.RevInfo = revInfo;
            node.Status = TreeNodeStatus.Copied;

            parent.AddChild(node);

            mFinderUpdater.UpdateItem(parent.ItemId, node.ItemId, node);
        }

        /// <summary>
        /// The finder entry is removed before the deleter edits the tree.
        /// </summary>
        public void DeleteNode(string cmPath)
        {
            T parent = GetParentForStructureChange(cmPath);

            T child = ProcessChildToModify(cmPath, parent, CmPath.GetName(cmPath));
            mFinderUpdater.RemoveItem(child.ItemId);

            WorkspaceChangedNodeDeleter.Delete(child, parent, mChgTree);
        }

        /// <summary>
        /// Handles three cases. A plain or changed node becomes a source marker plus a new
        /// destination node. A move destination that returns to its source marker's parent under
        /// the old name undoes the move. An added, copied or already moved node is relocated and
        /// renamed in place.
        /// </summary>
        public void MoveNode(string srcCmPath, string dstCmPath)
        {
            // The source parent is resolved by path and checked out explicitly below, not through
            // GetParentForStructureChange.
            T srcParent = ProcessNodeToModify(CmPath.GetParent(srcCmPath));
            T srcNode = ProcessChildToModify(
                srcCmPath, srcParent, CmPath.GetName(srcCmPath));

            T dstParent = GetParentForStructureChange(dstCmPath);
            string dstName = CmPath.GetNameStr(dstCmPath);

            srcParent.CheckedOut = true;

            if (!srcNode.MovedDst && !srcNode.Copied && !srcNode.Added)
            {
                T srcMvNode;
                T dstMvNode;
                WorkspaceChangedNodeConverter<T>.BuildMovedNodes(
                    srcNode, dstName, out srcMvNode, out dstMvNode);

                srcParent.RemoveChild(srcNode);
                srcParent.AddChild(srcMvNode);

                dstParent.AddChild(dstMvNode);

                mFinderUpdater.UpdateItem(dstParent.ItemId, dstMvNode.ItemId, dstMvNode);
                return;
            }

            if (srcNode.MovedDst && IsUndoMove(srcNode, dstParent, dstName))
            {
                T mvSrcNode = (T)srcNode.GetMoveReference();

                // srcNode is the move destination here. It goes back to Normal and replaces the
                // source marker in dstParent.
                SetWorkspaceChangedNodeToNormal.Set(srcNode);

                srcNode.Name = dstName;

                srcParent.RemoveChild(srcNode);
                dstParent.RemoveChild(mvSrcNode);

                dstParent.AddChild(srcNode);

                mFinderUpdater.UpdateItem(dstParent.ItemId, srcNode.ItemId, srcNode);
                return;
            }

            // When the parent stays the same, only the rename below applies.
            if (srcParent != dstParent)
            {
                srcParent.RemoveChild(srcNode);
                srcNode.Name = dstName;
                dstParent.AddChild(srcNode);

                mFinderUpdater.UpdateItem(dstParent.ItemId, srcNode.ItemId, srcNode);
            }

            srcNode.Name = dstName;
        }

        public T ChangeNode(string cmPath)
        {
            T node = ProcessNodeToModify(cmPath);
            node.CheckedOut = true;
            return node;
        }

        public void ReplaceNode(string cmPath, RevisionInfo newRevision)
        {
            var node = ProcessNodeToModify(cmPath);
            // A Normal node becomes Copied, and other statuses are kept. The old revision is
            // stored as the replaced one before the new revision is set.
            if (node.Status == TreeNodeStatus.Normal)
                node.Status = TreeNodeStatus.Copied;

            node.SetAsReplaced(node.RevInfo);
            node.RevInfo = newRevision;
        }

        /// <summary>
        /// Returns the xlink node if it has children or a revision. A path that is not an xlink
        /// throws NotSupportedException, and an unresolved xlink throws CmException.
        /// </summary>
        public T GetXlinkSubTree(string cmPath, string localXlinkCmPath)
        {
            T node = ProcessNodeToModify(cmPath);
            if (!node.Xlinked)
                throw new NotSupportedException(string.Format(
                    "The path {0} is not an xlink", cmPath));

            if (node.HasChildren)
                return node;

            if (node.RevInfo != null)
                return node;

            throw new CmException(
                "GAMEUI_CI_INSIDE_UNRESOLVED_XLINK_NOT_ALLOWED",
                localXlinkCmPath);
        }

        /// <summary>
        /// Only converts the nodes along the path into changed nodes.
        /// </summary>
        public void CreateStructureNode(
            string cmPath)
        {
            ProcessNodeToModify(cmPath);
        }

        T GetParentForStructureChange(string cmPath)
        {
            T parent = ProcessNodeToModify(CmPath.GetParent(cmPath));
            if (!parent.CheckedOut)
                parent.CheckedOut = true;
            return parent;
        }

        /// <summary>
        /// "/" returns the root. Otherwise "/a/b" splits into "", "a" and "b", and each name after
        /// the leading empty one is resolved in turn.
        /// </summary>
        T ProcessNodeToModify(ReadOnlySpan<char> cmPath)
        {
            if (cmPath.Length == 1 && cmPath[0] == '/')
                return mChgTree;

            T node = mChgTree;

            foreach (Range range in System.MemoryExtensions.Split(cmPath, '/'))
            {
                // The first element is the empty string before the leading separator
                if (range.End.Value == 0)
                    continue;

                node = ProcessChildToModify(cmPath, node, cmPath[range]);
                if (node == null)
                    return null;
            }

            return node;
        }

        /// <summary>
        /// Throws when the name is missing, reporting the full path. A child that is not yet a T is
        /// converted, replaced in the parent, and registered with the finder under its item id.
        /// </summary>
        T ProcessChildToModify(ReadOnlySpan<char> cmPath, T parent, ReadOnlySpan<char> name)
        {
            TreeNode child = parent.GetChildByName(name, mPathComparison);
            if (child == null)
                throw new Exception(string.Format(
                    "The node {0} was not found", new string(cmPath)));

            T convertedNode = child as T;
            if (convertedNode != null)
                return convertedNode;

            convertedNode = WorkspaceChangedNodeConverter<T>.ConvertToChanged(parent, child);
            mFinderUpdater.UpdateItem(child.ItemId, convertedNode);
            return convertedNode;
        }

        /// <summary>
        /// Treats the move as an undo only when the source marker carries dstName and is still a
        /// child of dstParent.
        /// </summary>
        bool IsUndoMove(T mvDstNode, T dstParent, string dstName)
        {
            T srcNode = (T)mvDstNode.GetMoveReference();

            if (srcNode.Name != dstName)
                return false;

            var currentdstnode = FindChangedNode.GetChildByReference(dstParent, srcNode);

            return currentdstnode != null;
        }

        readonly T mChgTree;
        readonly IHeadNodeFinderUpdater mFinderUpdater;
        readonly StringComparison mPathComparison;
    }
}
