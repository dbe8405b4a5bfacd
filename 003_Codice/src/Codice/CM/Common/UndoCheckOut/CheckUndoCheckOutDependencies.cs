/*
 * Checks, before an undo-checkout runs, that the selected changed nodes can be reverted without
 * leaving dependent changes behind, and throws a CmException naming the blocking workspace paths
 * when they can't. Check resolves the requested cm paths to nodes of the changed tree and puts
 * them in an identity-based undo set, together with whole subtrees where needed. It also builds
 * one parent cache, which every later path and parent lookup uses. Each selected node then goes
 * through the checks that match its status: deleted nodes, moved destinations and, when not
 * recursing, added, copied or edited-xlink directories. Recursing from "/" skips every check.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.UndoCheckOut
{
    public static class CheckUndoCheckOutDependencies
    {
        public static void Check<T>(
            string wkPath,
            IList<string> uncoCmPaths,
            T chgRoot,
            bool bRecurse,
            StringComparison pathComparison,
            IGetWorkspaceXlink getWorkspaceXlink)
            where T : WorkspaceTreeChangedNode
        {
            // Recursing from the root would put the whole tree in the undo set, so no dependency
            // can be left out.
            if (bRecurse &&
                uncoCmPaths.Contains("/"))
            {
                return;
            }

            // Paths that match no node are dropped, so if nothing resolves there is nothing to
            // check.
            List<T> selectedNodes = GetSelectedNodes(uncoCmPaths, chgRoot, pathComparison);
            if (selectedNodes.Count == 0)
                return;

            // Membership is by node reference, so two distinct tree nodes that compare equal still
            // count separately.
            HashSet<T> uncoNodes = new HashSet<T>(
                selectedNodes, new ReferenceEqualityComparer<T>());

            // Subtrees are added before any check runs, so every check sees the complete undo set.
            AddedNodesToUnco(selectedNodes, bRecurse, uncoNodes);

            ParentNodeCache<T> parentCache = ParentNodeCache<T>.BuildFromTree(chgRoot);

            foreach (T chg in selectedNodes)
            {
                if (chg.Deleted)
                    CheckMovesInside(wkPath, chg, uncoNodes, parentCache);

                if (chg.MovedDst)
                    CheckMoveSource(wkPath, chg, uncoNodes, parentCache, pathComparison);

                // In recursive mode each selected directory's subtree is already in the undo set,
                // so the content check is only needed for non-recursive undos.
                if (bRecurse || !NeedCheckContentDependencies(chg, parentCache, getWorkspaceXlink))
                    continue;

                CheckContentDepencies(wkPath, chg, uncoNodes, parentCache, getWorkspaceXlink);
            }
        }

        /// <summary>
        /// Resolves each path by looking up its parent in the changed tree and matching child names
        /// with pathComparison, e.g. "/src/a.cs" looks up "/src" and then the child "a.cs". Every
        /// child with that name is added. Paths whose parent isn't in the tree or has no children
        /// are skipped without error.
        /// </summary>
        static List<T> GetSelectedNodes<T>(
            IList<string> uncoCmPaths,
            T chgRoot,
            StringComparison pathComparison)
            where T : ChangedNode
        {
            List<T> selectedNodes = new List<T>(uncoCmPaths.Count);

            foreach (string cmPath in uncoCmPaths)
            {
                if (cmPath == "/")
                {
                    selectedNodes.Add(chgRoot);
                    continue;
                }

                T parent = FindChangedNode.FindNodeForPath(
                    CmPath.GetParent(cmPath), chgRoot, pathComparison);

                if (parent == null || !parent.HasChildren)
                    continue;

                ReadOnlySpan<char> name = CmPath.GetName(cmPath);

                foreach (T chg in parent.Children)
                {
                    if (!name.Equals(chg.Name, pathComparison))
                        continue;

                    selectedNodes.Add(chg);
                }
            }

            return selectedNodes;
        }

        /// <summary>
        /// A deleted node brings its whole subtree into the undo set whatever bRecurse is, while
        /// other nodes do so only when recursing. The selected nodes themselves are already in the
        /// set, and leaves have nothing to add.
        /// </summary>
        static void AddedNodesToUnco<T>(
            List<T> selectedNodes,
            bool bRecurse,
            HashSet<T> uncoNodes) where T : ChangedNode
        {
            foreach (var chg in selectedNodes)
            {
                if (!chg.HasChildren)
                    continue;

                if (!chg.Deleted && !bRecurse)
                    continue;

                AddSubtree(chg, uncoNodes);
            }
        }

        /// <summary>
        /// Breadth-first walk that adds every descendant of chgNode, but not chgNode itself. It
        /// only queues nodes that have children.
        /// </summary>
        static void AddSubtree<T>(
            T chgNode,
            HashSet<T> uncoNodes) where T : ChangedNode
        {
            Queue<T> pendingToProcess = new Queue<T>();
            pendingToProcess.Enqueue(chgNode);

            while (pendingToProcess.Count > 0)
            {
                T chg = pendingToProcess.Dequeue();

                foreach (T child in chg.Children)
                {
                    uncoNodes.Add(child);

                    if (!child.HasChildren)
                        continue;

                    pendingToProcess.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// Only directories need their content checked: added or copied ones always, and xlinks
        /// only when the recorded xlink differs from the workspace's.
        /// </summary>
        static bool NeedCheckContentDependencies<T>(
            T change,
            ParentNodeCache<T> parentCache,
            IGetWorkspaceXlink getWorkspaceXlink)
            where T : ChangedNode
        {
            if (!change.HasChildren)
                return false;

            if (change.Added)
                return true;

            if (change.Copied)
                return true;

            if (!change.Xlinked)
                return false;

            return IsXlinkEdited.Check(
                GetNodePath.GetFullCmPath(change, parentCache), change.Xlink, getWorkspaceXlink);
        }

        /// <summary>
        /// Throws CONTENT_MUST_BE_UNDO_CHECKEDOUT with the directory's workspace path as soon as
        /// one descendant change is left out.
        /// </summary>
        static void CheckContentDepencies<T>(
            string wkPath,
            T change,
            HashSet<T> uncoNodes,
            ParentNodeCache<T> parentCache,
            IGetWorkspaceXlink getWorkspaceXlink)
            where T : WorkspaceTreeChangedNode
        {
            if (IsContentUnco(change, uncoNodes, parentCache, getWorkspaceXlink))
                return;

            throw new Common.CmException(
                "CONTENT_MUST_BE_UNDO_CHECKEDOUT",
                GetNodeWorkspacePath(wkPath, change, parentCache));
        }

        /// <summary>
        /// Walks the descendants breadth-first and returns false at the first one that needs
        /// undoing but isn't in the set. A node without children passes trivially.
        /// </summary>
        static bool IsContentUnco<T>(
            T change,
            HashSet<T> uncoNodes,
            ParentNodeCache<T> parentCache,
            IGetWorkspaceXlink getWorkspaceXlink)
            where T : WorkspaceTreeChangedNode
        {
            if (!change.HasChildren)
                return true;

            Queue<T> pendingToCheck = new Queue<T>();
            pendingToCheck.Enqueue(change);

            while (pendingToCheck.Count > 0)
            {
                T chg = pendingToCheck.Dequeue();

                foreach (T child in chg.Children)
                {
                    // Move sources are neither inspected nor descended into.
                    if (child.MovedSrc)
                        continue;

                    // Children are queued before the need test, so a directory that needs no undo
                    // itself still has its contents checked.
                    if (child.HasChildren)
                        pendingToCheck.Enqueue(child);

                    if (!NeedUncoChange(child, parentCache, getWorkspaceXlink))
                        continue;

                    if (uncoNodes.Contains(child))
                        continue;

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Any non-normal status needs undoing. A normal node needs it only when checked out, and
        /// then only if its fs protection was replaced, its xlink was edited, or it is a file.
        /// Checked-out directories are covered by walking their children instead.
        /// </summary>
        static bool NeedUncoChange<T>(
            T chg,
            ParentNodeCache<T> parentCache,
            IGetWorkspaceXlink getWorkspaceXlink)
            where T : WorkspaceTreeChangedNode
        {
            if (!chg.Normal)
                return true;

            if (!chg.CheckedOut)
                return false;

            if (chg.IsReplacedFsProtection)
                return true;

            if (chg.Xlinked)
            {
                return IsXlinkEdited.Check(
                    GetNodePath.GetFullCmPath(chg, parentCache), chg.Xlink, getWorkspaceXlink);
            }

            return !chg.HasChildren;
        }

        /// <summary>
        /// Walks the descendants of a deleted node. Children that are not move sources are
        /// descended into. For a move-source child, the node its move reference points to must be
        /// in the undo set, or the error names the deleted node and that node. A null reference is
        /// skipped.
        /// </summary>
        static void CheckMovesInside<T>(
            string wkPath,
            T node,
            HashSet<T> uncoNodes,
            ParentNodeCache<T> parentCache) where T : ChangedNode
        {
            if (!node.HasChildren)
                return;

            Queue<T> pendingToProcess = new Queue<T>();
            pendingToProcess.Enqueue(node);

            while (pendingToProcess.Count > 0)
            {
                T chg = pendingToProcess.Dequeue();

                foreach (T child in chg.Children)
                {
                    if (!child.MovedSrc)
                    {
                        if (child.HasChildren)
                            pendingToProcess.Enqueue(child);
                    }
                    else
                    {
                        T moveSrc = (T)child.GetMoveReference();
                        if (moveSrc == null)
                            continue;

                        if (uncoNodes.Contains(moveSrc))
                            continue;

                        throw new Common.CmException(
                            "ITEM_MUST_BE_UNDO_CHECKEDOUT",
                            GetNodeWorkspacePath(wkPath, node, parentCache),
                            GetNodeWorkspacePath(wkPath, moveSrc, parentCache));
                    }
                }
            }
        }

        /// <summary>
        /// If the move reference has no cached parent, neither the parent check nor the name check
        /// runs.
        /// </summary>
        static void CheckMoveSource<T>(
            string wkPath,
            T node,
            HashSet<T> uncoNodes,
            ParentNodeCache<T> parentCache,
            StringComparison pathComparison)
            where T : ChangedNode
        {
            T moveSrc = (T)node.GetMoveReference();

            T srcParent;
            if (!parentCache.TryGetParent(moveSrc, out srcParent))
                return;

            CheckDeleteParents(wkPath, node, srcParent, uncoNodes, parentCache);
            CheckValidSrcName(
                wkPath, node, srcParent, moveSrc.Name, uncoNodes, parentCache, pathComparison);
        }

        /// <summary>
        /// If the source parent holds a child with the source's name, that child must be undone
        /// too, or the error names the destination and that child.
        /// </summary>
        static void CheckValidSrcName<T>(
            string wkPath,
            T dstNode,
            T srcParent,
            string srcName,
            HashSet<T> uncoNodes,
            ParentNodeCache<T> parentCache,
            StringComparison pathComparison) where T : ChangedNode
        {
            T sameNameSrcSibling = FindChangedNode.GetChildByName(
                srcParent, srcName, pathComparison);

            if (sameNameSrcSibling == null)
                return;

            if (uncoNodes.Contains(sameNameSrcSibling))
                return;

            throw new Common.CmException(
                "ITEM_MUST_BE_UNDO_CHECKEDOUT",
                GetNodeWorkspacePath(wkPath, dstNode, parentCache),
                GetNodeWorkspacePath(wkPath, sameNameSrcSibling, parentCache));
        }

        /// <summary>
        /// Climbs from the source parent for as long as the nodes are deleted, stopping at the
        /// root, and keeps the topmost deleted one. For example, with /a and /a/b deleted and the
        /// source in /a/b, toUnco ends as /a. That node must be in the undo set; if the source
        /// parent isn't deleted, nothing is required.
        /// </summary>
        static void CheckDeleteParents<T>(
            string wkPath,
            T dstNode,
            T srcParent,
            HashSet<T> uncoNodes,
            ParentNodeCache<T> parentCache) where T : ChangedNode
        {
            T currentSrcParent = srcParent;
            T toUnco = null;
            while (currentSrcParent.Deleted)
            {
                toUnco = currentSrcParent;

                if (!parentCache.TryGetParent(currentSrcParent, out currentSrcParent))
                    break;
            }

            if (toUnco == null)
                return;

            if (uncoNodes.Contains(toUnco))
                return;

            throw new Common.CmException(
                "ITEM_MUST_BE_UNDO_CHECKEDOUT",
                GetNodeWorkspacePath(wkPath, dstNode, parentCache),
                GetNodeWorkspacePath(wkPath, toUnco, parentCache));
        }

        /// <summary>
        /// Turns the node's full cm path into a client path under wkPath, for error messages.
        /// </summary>
        static string GetNodeWorkspacePath<T>(
            string wkPath, T node, ParentNodeCache<T> parentNodeCache)
            where T : ChangedNode
        {
            return GetClientFullPath.Get(
                wkPath, GetNodePath.GetFullCmPath(node, parentNodeCache));
        }
    }
}
