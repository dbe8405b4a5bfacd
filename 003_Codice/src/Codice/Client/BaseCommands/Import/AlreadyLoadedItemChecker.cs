/*
 * Keeps a set of item ids, seeded from a whole tree, so the caller can ask whether an item has
 * already been loaded and record new ones as it goes. The constructor fills the set once; after
 * that the query and the add method read and write the same dictionary.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Import
{
    public class AlreadyLoadedItemChecker
    {
        public AlreadyLoadedItemChecker(TreeNode tree)
        {
            // A null tree leaves the cache empty, so every id reports as not loaded until it is
            // added.
            if (tree == null)
                return;

            InitializeItemsCache(tree);
        }

        public bool IsItemAlreadyLoaded(object itemId)
        {
            return mItemIdCache.ContainsKey(itemId);
        }

        public void AddItemAlreadyLoaded(object itemId)
        {
            mItemIdCache[itemId] = null;
        }

        void InitializeItemsCache(TreeNode tree)
        {
            // An explicit stack walks the tree depth first without recursion, so a very deep tree
            // cannot overflow the call stack; visit order does not matter because only membership
            // is recorded.
            Stack<TreeNode> openNodes = new Stack<TreeNode>();
            openNodes.Push(tree);

            while (openNodes.Count > 0)
            {
                TreeNode currentNode = openNodes.Pop();

                mItemIdCache[currentNode.ItemId] = null;

                if (!currentNode.HasChildren)
                    continue;

                foreach (TreeNode child in currentNode.Children)
                    openNodes.Push(child);
            }
        }

        Dictionary<object, object> mItemIdCache = new Dictionary<object, object>();
    }
}
