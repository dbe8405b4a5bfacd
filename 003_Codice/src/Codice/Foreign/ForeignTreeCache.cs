/*
 * Keeps converted directory nodes by revision sha so identical subtrees can be reused. CacheTree
 * walks a root's subdirectories recursively and stores each non-empty one once. Before adding the
 * next tree, it empties the cache if the running count has passed MAX_SIZE.
 */
using System.Collections.Generic;

namespace Codice.Foreign
{
    internal class ForeignTreeCache
    {
        internal ForeignTreeCache()
        {
            mCount = 0;
            mCache = new Dictionary<string, TreeForeignNode>();
        }

        internal TreeForeignNode Get(string sha)
        {
            TreeForeignNode cachedNode;

            if (!mCache.TryGetValue(sha, out cachedNode))
                return null;

            return cachedNode;
        }

        internal void CacheTree(TreeForeignNode foreignNode)
        {
            if (mCount > MAX_SIZE)
                Clear();

            if (foreignNode.ChildrenCount == 0)
                return;

            CacheSubTree(foreignNode);
        }

        internal void CacheSubTree(TreeForeignNode foreignNode)
        {
            foreach (TreeForeignNode node in foreignNode.Children)
            {
                if (!node.IsDirectory)
                    continue;

                if (node.ChildrenCount == 0)
                    continue;

                if (mCache.ContainsKey(node.Revision))
                    continue;

                mCache.Add(node.Revision, node);
                // The count sums the direct children of each cached directory: a directory with 3
                // entries holding a subdirectory with 2 entries adds 5.
                mCount += node.ChildrenCount;
                CacheSubTree(node);
            }
        }

        void Clear()
        {
            mCount = 0;
            mCache.Clear();
        }

        Dictionary<string, TreeForeignNode> mCache;
        int mCount;

        const int MAX_SIZE = 100000;
    }
}
