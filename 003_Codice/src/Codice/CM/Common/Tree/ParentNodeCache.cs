/*
 * Maps each child node to its parent, with keys compared by ReferenceEqualityComparer<T>.
 * FillCache fills the map breadth-first from a root, and SetNodeParent and RemoveNode adjust
 * single entries afterwards. The root itself never gets an entry, so TryGetParent on it returns
 * false; the path-walking loops elsewhere rely on that to stop.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Tree
{
    public class ParentNodeCache<T> where T : TreeNode
    {
        public static ParentNodeCache<T> BuildFromTree(T tree)
        {
            ParentNodeCache<T> result = new ParentNodeCache<T>();
            result.FillCache(tree);
            return result;
        }

        public virtual bool TryGetParent(T node, out T parent)
        {
            return mParentByChildRef.TryGetValue(node, out parent);
        }

        public void SetNodeParent(T node, T parent)
        {
            mParentByChildRef[node] = parent;
        }

        public void RemoveNode(T node)
        {
            mParentByChildRef.Remove(node);
        }

        /// <summary>
        /// A null or childless tree leaves the map unchanged. Leaves get their parent entry but are
        /// not queued, since they have no children to visit. An existing entry for a node is
        /// overwritten with the parent found in the tree.
        /// </summary>
        protected void FillCache(T tree)
        {
            if (tree == null || !tree.HasChildren)
                return;

            Queue<T> nodes = new Queue<T>();
            nodes.Enqueue(tree);

            while (nodes.Count > 0)
            {
                T currentNode = nodes.Dequeue();
                foreach(T node in currentNode.Children)
                {
                    mParentByChildRef[node] = currentNode;
                    if (!node.HasChildren)
                        continue;
                    nodes.Enqueue(node);
                }
            }
        }

        readonly Dictionary<T,T> mParentByChildRef = new Dictionary<T, T>(new ReferenceEqualityComparer<T>());
    }
}
