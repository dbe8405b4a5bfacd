namespace Codice.CM.Common.Tree
{
    /// <summary>
    /// Defers the breadth-first fill until a lookup first misses, then fills from the whole tree
    /// once. After that, a miss simply returns false.
    /// </summary>
    public class ParentNodeCacheWithLazyFill<T> : ParentNodeCache<T> where T : TreeNode
    {
        public ParentNodeCacheWithLazyFill(T tree)
        {
            mTree = tree;
            mbIsFullyFilled = false;
        }

        public override bool TryGetParent(T node, out T parent)
        {
            if (base.TryGetParent(node, out parent))
                return true;

            // The root never has a parent entry, so looking it up must not trigger the costly
            // fill. Entries set earlier by SetNodeParent survive the fill unless the node is also
            // found in the tree, in which case the tree's parent replaces them.
            if (mbIsFullyFilled || ReferenceEquals(node, mTree))
                return false;

            FillCache(mTree);
            mbIsFullyFilled = true;

            return base.TryGetParent(node, out parent);
        }

        readonly T mTree;

        bool mbIsFullyFilled;
    }
}
