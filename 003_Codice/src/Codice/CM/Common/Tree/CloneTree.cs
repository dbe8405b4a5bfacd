/*
 * Copies node trees. ShallowCloneNode makes one node of the same runtime type and copies its data
 * without child links. CloneFullTree walks the source breadth-first and pairs each source
 * directory with its clone in DirNodes, so that cloned children are attached to the matching
 * target.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Tree
{
    public static class CloneTree
    {
        public static T CloneFullTree<T>(T tree) where T : TreeNode, new()
        {
            T resultRoot = ShallowCloneNode(tree);

            if (!tree.HasChildren)
                return resultRoot;

            Queue<DirNodes<T>> queue = new Queue<DirNodes<T>>();
            queue.Enqueue(new DirNodes<T>(tree, resultRoot));

            while (queue.Count > 0)
            {
                DirNodes<T> parents = queue.Dequeue();

                foreach (T srcNode in parents.SourceNode.Children)
                {
                    T cloneNode = ShallowCloneNode(srcNode);
                    parents.TargetNode.AddChildWithoutChecks(cloneNode);

                    if (!srcNode.HasChildren)
                        continue;

                    queue.Enqueue(new DirNodes<T>(srcNode, cloneNode));
                }
            }

            return resultRoot;
        }

        public static T ShallowCloneNode<T>(T node) where T : TreeNode, new()
        {
            // Creating the instance from the runtime type keeps subclasses intact, and needs a
            // public parameterless constructor.
            T cloneNode = (T)System.Activator.CreateInstance(node.GetType());
            node.CloneWithoutReferencesTo(cloneNode);
            return cloneNode;
        }

        struct DirNodes<T>
        {
            internal readonly T SourceNode;
            internal readonly T TargetNode;

            internal DirNodes(T sourceNode, T targetNode)
            {
                SourceNode = sourceNode;
                TargetNode = targetNode;
            }
        }
    }
}
