/*
 * Tracks which Plastic items have already been placed in the result, so callers can avoid loading
 * the same item twice. It keys on ItemId rather than revision id, so any revision of an item marks
 * the item as loaded. AddLoadedSubtreeItems records every node of a subtree in breadth-first
 * order.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;
using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    public class PlasticLoadedItemsChecker
    {
        public bool IsItemAlreadyLoaded(Codice.CM.Common.RevisionInfo revInfo)
        {
            if (revInfo == null)
                return false;

            return mLoadedItemIds.ContainsKey(revInfo.ItemId);
        }

        internal void AddLoadedItem(Codice.CM.Common.RevisionInfo revInfo)
        {
            if (revInfo == null)
                return;

            // Dictionary.Add throws ArgumentException when the same item id is recorded twice;
            // null revision info is ignored.
            mLoadedItemIds.Add(revInfo.ItemId, null);
        }

        internal void AddLoadedSubtreeItems(TreeNode plasticSubTree)
        {
            if (plasticSubTree == null)
                return;

            // A leaf subtree records just its own item, without building a queue.
            if (!plasticSubTree.HasChildren)
            {
                AddLoadedItem(plasticSubTree.RevInfo);
                return;
            }

            Queue<TreeNode> pendingNodes = new Queue<TreeNode>();

            pendingNodes.Enqueue(plasticSubTree);

            while (pendingNodes.Count > 0)
            {
                TreeNode node = pendingNodes.Dequeue();

                AddLoadedItem(node.RevInfo);

                if (!node.HasChildren)
                    continue;

                foreach (TreeNode child in node.Children)
                    pendingNodes.Enqueue(child);
            }
        }

        /// <summary>
        /// Values are never read; the dictionary serves as a set of item ids.
        /// </summary>
        readonly Dictionary<long, object> mLoadedItemIds = new Dictionary<long, object>();
    }
}
