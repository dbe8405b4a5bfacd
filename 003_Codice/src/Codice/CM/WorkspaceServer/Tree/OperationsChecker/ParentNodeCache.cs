/*
 * Lazily maps each item id to its parent workspace node across a list of subtrees, with keys from
 * NodeItemIdResolver.GetChildItemId. The map is built on the first Contains or TryGetParent call.
 * Until then every update method does nothing. DeleteNode discards the whole map when the removed
 * node has children, so the next query rebuilds it. Xlink nodes get entries but are not descended
 * into, so their content has none.
 */
using System.Collections.Generic;
using Codice.Client.Commands.WkTree;

namespace Codice.CM.WorkspaceServer.Tree.OperationsChecker
{
    internal class ParentNodeCache
    {
        internal ParentNodeCache(IList<SubtreeInfo> subtrees)
        {
            mSubtrees = subtrees;
        }

        /// <summary>
        /// Reports whether the map exists without triggering a build.
        /// </summary>
        internal bool IsFilled
        {
            get { return mParents != null; }
        }

        internal bool Contains(object itemId)
        {
            if (mParents == null)
                BuildParents();

            return mParents.ContainsKey(itemId);
        }

        internal bool TryGetParent(object itemId, out WorkspaceTreeNode parent)
        {
            if (mParents == null)
                BuildParents();

            return mParents.TryGetValue(itemId, out parent);
        }

        /// <summary>
        /// Only direct children are re-pointed to node; deeper entries are left as they are.
        /// </summary>
        internal void UpdateChildrenParent(WorkspaceTreeNode node)
        {
            if (mParents == null)
                return;

            if (!node.HasChildren)
                return;

            foreach (WorkspaceTreeNode child in node.Children)
            {
                mParents[NodeItemIdResolver.GetChildItemId(child)] = node;
            }
        }

        internal void AddNode(object itemId, WorkspaceTreeNode parent)
        {
            if (mParents == null)
                return;

            mParents[itemId] = parent;
        }

        internal void DeleteNode(WorkspaceTreeNode removedNode)
        {
            if (mParents == null)
                return;

            // The descendants of a removed subtree cannot be found from the map, so it is
            // discarded whole and rebuilt on the next query.
            if (removedNode.HasChildren)
            {
                mParents = null;
            }
            else
                mParents.Remove(NodeItemIdResolver.GetChildItemId(removedNode));
        }

        internal void UpdateParent(WorkspaceTreeNode node, WorkspaceTreeNode parent)
        {
            if (mParents == null)
                return;

           mParents[NodeItemIdResolver.GetChildItemId(node)] = parent;
        }

        void BuildParents()
        {
            mParents = new Dictionary<object, WorkspaceTreeNode>();

            foreach (SubtreeInfo subtree in mSubtrees)
                FillParents(subtree);
        }

        void FillParents(SubtreeInfo subTree)
        {
            // A root with no children adds nothing, and the root itself never gets an entry.
            if (!subTree.Root.HasChildren)
                return;

            Queue<WorkspaceTreeNode> pendingToAdd =
                new Queue<WorkspaceTreeNode>();

            pendingToAdd.Enqueue(subTree.Root);

            while (pendingToAdd.Count > 0)
            {
                WorkspaceTreeNode parent = pendingToAdd.Dequeue();
                foreach(WorkspaceTreeNode child in parent.Children)
                {
                    // When two subtrees hold the same id, the later subtree's parent overwrites
                    // the earlier one.
                    mParents[NodeItemIdResolver.GetChildItemId(child)] = parent;

                    if (!child.HasChildren)
                        continue;

                    // Xlink content is not mapped, which keeps lookups from reaching inside an
                    // xlink.
                    if (XlinkWorkspaceTreeNode.IsXlinkWkNode(child))
                        continue;

                    pendingToAdd.Enqueue(child);
                }
            }
        }

        Dictionary<object, WorkspaceTreeNode> mParents;
        IList<SubtreeInfo> mSubtrees;
    }
}
