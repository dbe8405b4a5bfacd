/*
 * Couples a tree node with its parent.
 */
namespace Codice.CM.Common.Tree
{
    public struct NodeWithParent<T> where T : TreeNode
    {
        public NodeWithParent(T node, T parent)
        {
            Node = node;
            Parent = parent;
        }

        public readonly T Node;
        public readonly T Parent;
    }
}
