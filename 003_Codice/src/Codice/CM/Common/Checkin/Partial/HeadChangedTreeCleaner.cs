/*
 * Prunes a changed tree down to nodes that still carry a change worth checking in, and returns
 * null when nothing is left. The first pass, breadth-first, drops children that are not of type T
 * and leaves that are not needed. It also pushes each node that has children, with its parent,
 * onto a stack. The second pass pops that stack, deepest pushes first, so a directory emptied by
 * the first pass is checked again after its descendants.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    public static class HeadChangedTreeCleaner
    {
        public static T CleanHeadChangedTree<T> (T headChgTree) where T : ChangedNode
        {
            // A childless top node that is not needed makes the whole result null.
            if (!headChgTree.HasChildren && !IsChangedNeeded(headChgTree, null))
                return null;

            var nodesLeft = new Queue<T>();
            var nodesToVisit = new Stack<NodeWithParent<T>>();

            nodesLeft.Enqueue(headChgTree);
            nodesToVisit.Push(new NodeWithParent<T> (headChgTree, null));

            while (nodesLeft.Count > 0)
            {
                T node = nodesLeft.Dequeue();

                // Iterates backwards so RemoveChildAt does not shift the indices still to be
                // visited.
                for (int i = node.ChildrenCount - 1; i >= 0; i--)
                {
                    TreeNode child = node.GetChild(i);

                    if (!(child is T))
                    {
                        node.RemoveChildAt(i);
                        continue;
                    }

                    var childAsType = (T)child;

                    if (childAsType.HasChildren)
                    {
                        nodesLeft.Enqueue(childAsType);
                        nodesToVisit.Push(new NodeWithParent<T>(childAsType, node));
                        continue;
                    }

                    if (IsChangedNeeded(childAsType, node))
                        continue;

                    node.RemoveChildAt(i);
                }
            }

            while (nodesToVisit.Count > 0)
            {
                var visitInfo = nodesToVisit.Pop();
                // HasChildren is evaluated again here, after pruning, so an unchanged directory
                // that became empty is now dropped.
                if (IsChangedNeeded(visitInfo.Node, visitInfo.Parent))
                    continue;

                // Removing the top node means nothing remains, so null is returned.
                if (visitInfo.Node == headChgTree)
                {
                    headChgTree = null;
                    break;
                }

                visitInfo.Parent.RemoveChild(visitInfo.Node);
            }

            return headChgTree;
        }

        /// <summary>
        /// A deleted node is kept if it has children or its parent is not deleted. Other non-normal
        /// nodes are kept. Files are kept only when checked out, and directories when they have
        /// children. A childless xlinked directory is kept only if checked out, and any other
        /// childless directory is dropped.
        /// </summary>
        static bool IsChangedNeeded<T>(T chg, T parent) where T : ChangedNode
        {
            if (chg.Deleted)
                return chg.HasChildren || !parent.Deleted;

            if (!chg.Normal)
                return true;

            if (!chg.IsDirectory())
                return chg.CheckedOut;

            if (chg.HasChildren)
                return true;

            if (chg.Xlinked)
                return chg.CheckedOut;

            return false;
        }
    }
}
