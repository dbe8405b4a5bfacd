/*
 * Reverts one node of the workspace change tree, choosing a branch by its status: normal (checked
 * out), added, deleted, copied or moved destination. A node that matches none of these is left
 * untouched. Each branch applies its workspace side effects through the injected interfaces
 * (revision and fs protection, xlink, removal, move) and resets the node in the tree. It then
 * hands the affected node, or the parents for a move, to UndoStructureChanges.FromChgNode.
 */
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.UndoCheckOut
{
    public static class UndoChangedNode
    {
        public static void Undo<T>(
            T chgNode,
            T chgTree,
            string wkPath,
            ParentNodeCache<T> parentNodeCache,
            IGetWorkspaceXlink getWorkspaceXlink,
            IUpdateWorkspaceNodeRevisionAndFsProtection updateWkNodeRevAndFsProt,
            IUpdateWorkspaceXlink updateWorkspaceXlink,
            IRemoveWorkspaceNode removeWorkspaceNode,
            IMoveWorkspaceNode moveWorkspaceNode)
            where T : WorkspaceTreeChangedNode
        {
            if (chgNode.Normal)
            {
                UndoCo(chgNode, chgTree, parentNodeCache, getWorkspaceXlink,
                    updateWkNodeRevAndFsProt, updateWorkspaceXlink);
                return;
            }

            if (chgNode.Added)
            {
                UndoAdded(chgNode, chgTree, wkPath,
                    parentNodeCache, getWorkspaceXlink,
                    updateWkNodeRevAndFsProt, removeWorkspaceNode);
                return;
            }

            if (chgNode.Deleted)
            {
                UndoDeleted(chgNode, chgTree, parentNodeCache, getWorkspaceXlink, updateWkNodeRevAndFsProt);
                return;
            }

            if (chgNode.Copied)
            {
                UndoCopied(chgNode, chgTree, wkPath,
                    parentNodeCache, getWorkspaceXlink,
                    updateWkNodeRevAndFsProt, removeWorkspaceNode);
                return;
            }

            if (chgNode.MovedDst)
            {
                UndoMoved(chgNode, chgTree, wkPath,
                    parentNodeCache, getWorkspaceXlink,
                    updateWkNodeRevAndFsProt, updateWorkspaceXlink, moveWorkspaceNode);
                return;
            }
        }

        /// <summary>
        /// Reverts a checkout. The replaced fs protection is restored first, so that the value
        /// written to the workspace is the original one.
        /// </summary>
        static void UndoCo<T>(
            T chg,
            T chgTree,
            ParentNodeCache<T> parentNodeCache,
            IGetWorkspaceXlink getWorkspaceXlink,
            IUpdateWorkspaceNodeRevisionAndFsProtection updateWkNodeRevAndFsProt,
            IUpdateWorkspaceXlink updateWorkspaceXlink)
            where T : WorkspaceTreeChangedNode
        {
            if (chg.IsReplacedFsProtection)
            {
                chg.ItemFSProtection = chg.ReplacedFsProtection;
                chg.CleanReplacedFsProtection();
            }

            string fullCmPath = GetNodePath.GetFullCmPath(chg, parentNodeCache);

            if (chg.Xlinked)
                updateWorkspaceXlink.Update(fullCmPath, chg.Xlink);

            // When the directory must stay checked out, its workspace revision and CheckedOut flag
            // are kept, but the structure undo below still runs.
            if (!IsChangedDirectoryCheckoutNeeded.IsNeeded(chg))
            {
                updateWkNodeRevAndFsProt.Update(fullCmPath, chg.RevInfo, chg.ItemFSProtection);

                chg.CheckedOut = false;
            }

            UndoStructureChanges.FromChgNode(
                chg, parentNodeCache, getWorkspaceXlink, updateWkNodeRevAndFsProt);
        }

        /// <summary>
        /// Removes the added node from the workspace and resets it to normal. This is allowed only
        /// if the node and all its descendants are added.
        /// </summary>
        static void UndoAdded<T>(
            T chg,
            T chgTree,
            string wkPath,
            ParentNodeCache<T> parentNodeCache,
            IGetWorkspaceXlink getWorkspaceXlink,
            IUpdateWorkspaceNodeRevisionAndFsProtection updateWkNodeRevAndFsProt,
            IRemoveWorkspaceNode removeWorkspaceNode)
            where T : WorkspaceTreeChangedNode
        {
            string fullCmPath = GetNodePath.GetFullCmPath(chg, parentNodeCache);

            if (!IsAddedStructure(chg))
                throw new Common.CmException(
                    "CANNOT_UNDO_ADDED", GetClientFullPath.Get(wkPath, fullCmPath));

            removeWorkspaceNode.ForCmPath(fullCmPath);

            // The children are dropped from the tree because the whole added subtree has just been
            // removed from the workspace.
            chg.ClearChildren();

            SetWorkspaceChangedNodeToNormal.Set(chg);

            chg.CheckedOut = false;

            UndoStructureChanges.FromChgNode(
                chg, parentNodeCache, getWorkspaceXlink, updateWkNodeRevAndFsProt);
        }

        /// <summary>
        /// Restores a deleted node only in the tree. This method makes no workspace call of its
        /// own.
        /// </summary>
        static void UndoDeleted<T>(
            T chg,
            T chgTree,
            ParentNodeCache<T> parentNodeCache,
            IGetWorkspaceXlink getWorkspaceXlink,
            IUpdateWorkspaceNodeRevisionAndFsProtection updateWkNodeRevAndFsProt)
            where T : WorkspaceTreeChangedNode
        {
            SetWorkspaceChangedNodeToNormal.Set(chg);

            chg.CheckedOut = false;

            UndoStructureChanges.FromChgNode(
                chg, parentNodeCache, getWorkspaceXlink, updateWkNodeRevAndFsProt);
        }

        /// <summary>
        /// Copied directories are rejected. Copied files are removed from the workspace and reset
        /// to normal.
        /// </summary>
        static void UndoCopied<T>(
            T chg,
            T chgTree,
            string wkPath,
            ParentNodeCache<T> parentNodeCache,
            IGetWorkspaceXlink getWorkspaceXlink,
            IUpdateWorkspaceNodeRevisionAndFsProtection updateWkNodeRevAndFsProt,
            IRemoveWorkspaceNode removeWorkspaceNode)
            where T : WorkspaceTreeChangedNode
        {
            if (chg.HasChildren)
                throw new Common.CmException("CANNOT_UNDO_COPIED");

            removeWorkspaceNode.ForCmPath(GetNodePath.GetFullCmPath(chg, parentNodeCache));

            SetWorkspaceChangedNodeToNormal.Set(chg);

            chg.CheckedOut = false;

            // If we unco a replaced copied node we need to restore the fs protection
            if (chg.IsReplacedFsProtection)
            {
                chg.ItemFSProtection = chg.ReplacedFsProtection;
                chg.CleanReplacedFsProtection();
            }

            UndoStructureChanges.FromChgNode(
                chg, parentNodeCache, getWorkspaceXlink, updateWkNodeRevAndFsProt);
        }

        /// <summary>
        /// Moves the workspace item back from the destination to the source path and rebuilds the
        /// tree around both parents.
        /// </summary>
        static void UndoMoved<T>(
            T dst,
            T chgTree,
            string wkPath,
            ParentNodeCache<T> parentNodeCache,
            IGetWorkspaceXlink getWorkspaceXlink,
            IUpdateWorkspaceNodeRevisionAndFsProtection updateWkNodeRevAndFsProt,
            IUpdateWorkspaceXlink updateWorkspaceXlink,
            IMoveWorkspaceNode moveWorkspaceNode)
            where T : WorkspaceTreeChangedNode
        {
            T src = (T)dst.GetMoveReference();
            CmAssert.AssertIsNotNull(src);

            T srcParent;
            // The TryGetParent results are ignored, so both nodes must have cached parents, or
            // srcParent and dstParent are null below.
            parentNodeCache.TryGetParent(src, out srcParent);
            T dstParent;
            parentNodeCache.TryGetParent(dst, out dstParent);

            string srcFullCmPath = GetNodePath.GetFullCmPath(src, parentNodeCache);
            string dstFullCmPath = GetNodePath.GetFullCmPath(dst, parentNodeCache);

            // A move can't be undone into a deleted directory. The error carries the source path,
            // the destination path and the source's parent path.
            if (srcParent.Deleted)
            {
                throw new Common.CmException(
                    "CANNOT_UNDO_MOVED",
                    srcFullCmPath,
                    dstFullCmPath,
                    CmPath.GetParentStr(srcFullCmPath));
            }

            // The revision is restored at the destination path before the move, while the item is
            // still there.
            UndoRevisionLoadedIfNeeded(
                dst, dstFullCmPath, updateWkNodeRevAndFsProt, updateWorkspaceXlink);

            moveWorkspaceNode.Move(dstFullCmPath, srcFullCmPath);

            UndoChgMoved(dst, src, dstParent, srcParent);

            if (!object.ReferenceEquals(srcParent, dstParent))
            {
                // Need additional processing for dstParent only if the
                // move was done to a different directory
                UndoStructureChanges.FromChgNode(
                    dstParent, parentNodeCache, getWorkspaceXlink, updateWkNodeRevAndFsProt);
            }

            UndoStructureChanges.FromChgNode(
                srcParent, parentNodeCache, getWorkspaceXlink, updateWkNodeRevAndFsProt);
        }

        /// <summary>
        /// Detaches both nodes from their parents. A destination that is neither checked out nor a
        /// directory is dropped from the tree. Otherwise it is reset to normal, renamed to the
        /// source name and reattached under the source parent in the source's place.
        /// </summary>
        static void UndoChgMoved<T>(
            T dst, T src, T dstParent, T srcParent)
            where T : WorkspaceTreeChangedNode
        {
            dstParent.RemoveChild(dst);
            srcParent.RemoveChild(src);

            if (!dst.CheckedOut && !dst.HasChildren)
                return;

            SetWorkspaceChangedNodeToNormal.Set(dst);

            dst.Name = src.Name;

            srcParent.AddChild(dst);
        }

        /// <summary>
        /// Applies only to checked-out or replaced nodes, and skips directories that must stay
        /// checked out. Replaced values take precedence: a replaced node writes ReplacedRevInfo,
        /// and a node with replaced fs protection writes ReplacedFsProtection. Both the replaced
        /// and checkout flags are cleared afterwards.
        /// </summary>
        static void UndoRevisionLoadedIfNeeded<T>(
            T dst,
            string dstCmPath,
            IUpdateWorkspaceNodeRevisionAndFsProtection updateWkNodeRevAndFsProt,
            IUpdateWorkspaceXlink updateWorkspaceXlink)
            where T : WorkspaceTreeChangedNode
        {
            if (!dst.CheckedOut && !dst.Replaced)
                return;

            if (dst.IsDirectory() && IsChangedDirectoryCheckoutNeeded.IsNeeded(dst))
                return;

            if (dst.Xlinked)
                updateWorkspaceXlink.Update(dstCmPath, dst.Xlink);

            RevisionInfo revisionInfo = dst.Replaced ? dst.ReplacedRevInfo : dst.RevInfo;
            int itemFSProtection = dst.IsReplacedFsProtection ? dst.ReplacedFsProtection : dst.ItemFSProtection;

            updateWkNodeRevAndFsProt.Update(dstCmPath, revisionInfo, itemFSProtection);

            dst.SetAsReplaced(null);
            dst.CheckedOut = false;
        }

        /// <summary>
        /// Recursive test: true only when the node and every descendant are added. An added leaf
        /// gives true.
        /// </summary>
        static bool IsAddedStructure<T>(T chg)
            where T : ChangedNode
        {
            if (!chg.Added)
                return false;

            if (!chg.HasChildren)
                return true;

            foreach (T child in chg.Children)
            {
                if (!IsAddedStructure(child))
                    return false;
            }

            return true;
        }
    }
}
