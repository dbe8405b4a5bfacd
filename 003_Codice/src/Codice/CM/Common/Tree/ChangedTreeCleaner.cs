/*
 * Prunes a changed tree in place, removing each node that an IIsNodeNeeded check rejects. Clean
 * walks breadth-first and removes rejected children at once. It also records unchanged nodes that
 * had children, and rechecks them after the walk, so that nodes emptied by removals below them are
 * removed too. CleanStructureNodes keeps a node when it has children, is checked out, or is
 * changed.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Tree
{
    public static class ChangedTreeCleaner<T> where T : ChangedNode
    {
        public static void CleanStructureNodes(T chgNode)
        {
            Clean(chgNode, new IsStructureNodeNeeded());
        }

        public static void Clean(T chgNode, IIsNodeNeeded isNodeNeeded)
        {
            Queue<T> queue = new Queue<T>();
            Stack<NodeWithParent<T>> obsoleteStack = new Stack<NodeWithParent<T>>();

            queue.Enqueue(chgNode);

            while (queue.Count > 0)
            {
                T parent = queue.Dequeue();

                // The loop runs backwards so that RemoveChildAt does not shift children still to
                // be visited.
                for (int i = parent.ChildrenCount -1; i >= 0; i--)
                {
                    T child = (T)parent.GetChild(i);

                    if (!isNodeNeeded.Check(child))
                    {
                        parent.RemoveChildAt(i);
                        continue;
                    }

                    if (!child.HasChildren)
                        continue;

                    queue.Enqueue(child);

                    // Unchanged children are checked again later, deepest first.
                    // Removing their descendants can leave them unneeded.
                    if (!child.Normal)
                        continue;

                    obsoleteStack.Push(new NodeWithParent<T>(child, parent));
                }
            }

            // Nodes were pushed in breadth-first order, so popping visits descendants before their
            // ancestors. A parent emptied here is then seen as childless when its own turn comes.
            while (obsoleteStack.Count > 0)
            {
                NodeWithParent<T> obsoleteNodeAndParent = obsoleteStack.Pop();

                if (isNodeNeeded.Check(obsoleteNodeAndParent.Node))
                    continue;

                obsoleteNodeAndParent.Parent.RemoveChild(obsoleteNodeAndParent.Node);
            }
        }

        public class IsStructureNodeNeeded : IIsNodeNeeded
        {
            public static bool Check(T node)
            {
                return
                    (node.HasChildren || node.CheckedOut) ||
                    (!node.Normal);
            }

            bool IIsNodeNeeded.Check(T node)
            {
                return IsStructureNodeNeeded.Check(node);
            }
        }

        public interface IIsNodeNeeded
        {
            bool Check(T node);
        }
    }
}
