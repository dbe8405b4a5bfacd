/*
 * Trims a changed tree down to the items a partial checkin still needs, working in place on the
 * nodes. A breadth-first pass drops unneeded files at once and stacks every directory under its
 * parent. Popping that stack handles deeper directories before their ancestors, so a directory
 * left empty by earlier removals can be dropped too. A moved source counts as needed only while
 * its destination is in the tree, so the destination item ids are gathered first. When an unneeded
 * directory is dropped, its checked-out revision is written to the result finder if the finder has
 * none for that item.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    public static class ChangedTreePurger
    {
        /// <summary>
        /// Returns true when the whole tree turns out to be unneeded, either because it is null or
        /// because the root itself is judged unneeded. Returns false when the root stays, possibly
        /// with fewer children.
        /// </summary>
        public static bool PurgeTree(WorkspaceTreeChangedNode chgTree, IResultFinder resultFinder)
        {
            if (chgTree == null) // mount point doesn't exist on the current wk
                return true;

            Queue<WorkspaceTreeChangedNode> directoriesToVisit = new Queue<WorkspaceTreeChangedNode>();

            if (chgTree.HasChildren)
                directoriesToVisit.Enqueue(chgTree);

            // We need to remove directories bottom-up, so the first ones
            // we remove are the children
            Stack<NodeWithParent<WorkspaceTreeChangedNode>> directoriesBottomUp =
                new Stack<NodeWithParent<WorkspaceTreeChangedNode>>();

            // The root is pushed before any child, so it is popped last and is judged only after
            // every descendant directory has been handled.
            directoriesBottomUp.Push(
                 new NodeWithParent<WorkspaceTreeChangedNode>(chgTree, null));

            // Built before any removal, so a moved source can still find a destination that a
            // later step might prune.
            HashSet<long> movedDstItemIdsCache = GetMovedDstItemIdsCache(chgTree);

            while (directoriesToVisit.Count > 0)
            {
                WorkspaceTreeChangedNode currentDirectory = directoriesToVisit.Dequeue();

                // Walks the children by index from the end, so removing child i does not shift the
                // indexes still to visit. With three children, removing index 2 leaves indexes 0
                // and 1 unchanged.
                for (int i = currentDirectory.ChildrenCount - 1; i >= 0; --i)
                {
                    WorkspaceTreeChangedNode child = (WorkspaceTreeChangedNode)
                        currentDirectory.GetChild(i);

                    if (!child.IsDirectory())
                    {
                        if (!IsFileNeeded(child, movedDstItemIdsCache))
                            currentDirectory.RemoveChild(child);
                        continue;
                    }

                    directoriesBottomUp.Push(
                        new NodeWithParent<WorkspaceTreeChangedNode>(child, currentDirectory));

                    if (!child.HasChildren)
                        continue;

                    // Xlinked directories are stacked but never descended, so a non-empty xlink
                    // keeps its contents and is later judged needed because it has children.
                    if (child.Xlinked)
                        continue;

                    directoriesToVisit.Enqueue(child);
                }
            }

            // Children were pushed after their parents, so they pop first. By the time a parent is
            // checked, HasChildren already reflects the removals below it.
            while (directoriesBottomUp.Count > 0)
            {
                NodeWithParent<WorkspaceTreeChangedNode>
                    directoryMayBeUnneeded = directoriesBottomUp.Pop();

                if (IsDirectoryNeeded(directoryMayBeUnneeded.Node, movedDstItemIdsCache))
                    continue;

                if (NeedRestoreOriginalRevision(directoryMayBeUnneeded.Node, chgTree, resultFinder))
                {
                    resultFinder.UpdateResultRevision(
                        directoryMayBeUnneeded.Node.RevInfo.ItemId,
                        directoryMayBeUnneeded.Node.RevInfo);
                }

                // The root has no parent to be removed from, so reaching it unneeded ends the
                // purge with true.
                if (directoryMayBeUnneeded.Node == chgTree)
                    return true;

                directoryMayBeUnneeded.Parent.RemoveChild(directoryMayBeUnneeded.Node);
            }

            // The root was needed and kept.
            return false;
        }

        /// <summary>
        /// A moved source is kept only when its destination item id is in the cache. Any other file
        /// is kept when it is not in the Normal state or is checked out.
        /// </summary>
        static bool IsFileNeeded(
            WorkspaceTreeChangedNode chg, HashSet<long> movedDstItemIdsCache)
        {
            if (chg.MovedSrc)
                return movedDstItemIdsCache.Contains(chg.RevInfo.ItemId);

            return !chg.Normal || chg.CheckedOut;
        }

        /// <summary>
        /// Unlike files, a directory is not kept just for being checked out; it needs remaining
        /// children or a non-Normal state.
        /// </summary>
        static bool IsDirectoryNeeded(
            WorkspaceTreeChangedNode chg, HashSet<long> movedDstItemIdsCache)
        {
            if (chg.MovedSrc)
                return movedDstItemIdsCache.Contains(chg.RevInfo.ItemId);

            if (chg.HasChildren)
                return true;

            return !chg.Normal;
        }

        /// <summary>
        /// Restores only checked-out directories that are not deleted, not a moved source, and not
        /// a nested xlink (the root xlink is allowed), and only when the finder holds no revision
        /// for the item.
        /// </summary>
        static bool NeedRestoreOriginalRevision(
            WorkspaceTreeChangedNode chg, WorkspaceTreeChangedNode root, IResultFinder resultFinder)
        {
            if (chg.Deleted || chg.MovedSrc)
                return false;

            // If the directory is not checked out it doesn't need to restore
            // the original revision.
            if (!chg.CheckedOut)
                return false;

            if (chg.Xlinked && !(chg == root))
                return false;

            return !resultFinder.ContainsRevisionForItem(chg.RevInfo.ItemId);
        }

        /// <summary>
        /// Walks every node that has children, including xlinked ones, and collects the item ids of
        /// moved destinations. The root itself is never tested.
        /// </summary>
        static HashSet<long> GetMovedDstItemIdsCache(WorkspaceTreeChangedNode chgTree)
        {
            Queue<WorkspaceTreeChangedNode> directoriesToVisit = new Queue<WorkspaceTreeChangedNode>();

            if (!chgTree.HasChildren)
                return new HashSet<long>(new long[0]);

            directoriesToVisit.Enqueue(chgTree);
            HashSet<long> result = new HashSet<long>();
            while (directoriesToVisit.Count > 0)
            {
                WorkspaceTreeChangedNode currentDirectory = directoriesToVisit.Dequeue();

                foreach (WorkspaceTreeChangedNode child in currentDirectory.Children)
                {
                    if (child.MovedDst)
                        result.Add(child.RevInfo.ItemId);

                    if (!child.HasChildren)
                    {
                        continue;
                    }

                    directoriesToVisit.Enqueue(child);
                }
            }

            return result;
        }
    }
}
