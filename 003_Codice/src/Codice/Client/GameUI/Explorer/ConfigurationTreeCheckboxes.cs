/*
 * Copies checkbox state from an old configuration tree onto a new one and returns the nodes of the
 * new tree whose IsChecked value was changed. Copy compares the two roots directly. It then walks
 * both trees breadth-first with a queue of NodePair entries, matching each old child to a new
 * child through FindNode and IsSameNode. Old children with no match are skipped together with
 * their subtrees, and only the new tree is written to.
 */
using System.Collections.Generic;

using Codice.Client.Common.GameUI;
using Codice.CM.Common;

namespace Codice.Client.GameUI.Explorer
{
    public class ConfigurationTreeCheckboxes
    {
        /// <summary>
        /// Returns an empty list when either tree is null. The roots are compared without any
        /// matching, so the caller must pass roots that correspond to each other.
        /// </summary>
        public static List<ConfigurationTreeNode> Copy(
            ConfigurationTreeNode oldTree, ConfigurationTreeNode newTree)
        {
            if (oldTree == null || newTree == null)
                return new List<ConfigurationTreeNode>(0);

            List<ConfigurationTreeNode> changed = new List<ConfigurationTreeNode>();

            if (newTree.IsChecked != oldTree.IsChecked)
            {
                newTree.IsChecked = oldTree.IsChecked;
                changed.Add(newTree);
            }

            // If either root has no children, only the root could have changed, so the walk is
            // skipped.
            if (!newTree.HasChildren || !oldTree.HasChildren)
                return changed;

            Queue<NodePair> queue = new Queue<NodePair>();
            queue.Enqueue(new NodePair(oldTree, newTree));

            while (queue.Count > 0)
            {
                NodePair pair = queue.Dequeue();

                // Only the old side's children are enumerated, so new nodes that have no
                // counterpart in the old tree keep their current check state.
                foreach (ConfigurationTreeNode oldChild in pair.ToWalk.Children)
                {
                    ConfigurationTreeNode newChild = FindNode(
                        oldChild, pair.ToUpdate.Children);

                    if (newChild == null)
                        continue;

                    if (newChild.IsChecked != oldChild.IsChecked)
                    {
                        newChild.IsChecked = oldChild.IsChecked;
                        changed.Add(newChild);
                    }

                    // A pair is queued only when both sides have children, so every dequeued pair
                    // can safely enumerate ToWalk.Children and search ToUpdate.Children.
                    if (!oldChild.HasChildren || !newChild.HasChildren)
                        continue;

                    queue.Enqueue(new NodePair(oldChild, newChild));
                }
            }

            return changed;
        }

        /// <summary>
        /// Linear search that returns the first node in nodes matching nodeToFind by IsSameNode, or
        /// null if none does.
        /// </summary>
        static ConfigurationTreeNode FindNode(
            ConfigurationTreeNode nodeToFind,
            List<ConfigurationTreeNode> nodes)
        {
            foreach (ConfigurationTreeNode node in nodes)
            {
                if (!IsSameNode(node, nodeToFind))
                    continue;

                return node;
            }

            return null;
        }

        /// <summary>
        /// Called with x from the new tree and y from the old one. They match only when Name and
        /// Mount are equal and then either both have a RevInfo with equal ItemId, or neither has a
        /// RevInfo and both have Xlinks with equal GUID. A candidate with a null Mount, or with
        /// neither RevInfo nor Xlink, never matches.
        /// </summary>
        static bool IsSameNode(ConfigurationTreeNode x, ConfigurationTreeNode y)
        {
            if (x.Name != y.Name)
                return false;

            if (x.Mount == null)
                return false;

            if (!x.Mount.Equals(y.Mount))
                return false;

            if (x.RevInfo != null)
                return y.RevInfo != null && x.RevInfo.ItemId == y.RevInfo.ItemId;

            if (y.RevInfo != null)
                return false;

            if (x.Xlink != null)
                return y.Xlink != null && x.Xlink.GUID == y.Xlink.GUID;

            return false;
        }

        /// <summary>
        /// Pairs an old-tree node, whose children are walked, with its matched new-tree node, whose
        /// children receive the copied state.
        /// </summary>
        struct NodePair
        {
            internal readonly ConfigurationTreeNode ToWalk;
            internal readonly ConfigurationTreeNode ToUpdate;

            internal NodePair(ConfigurationTreeNode toWalk, ConfigurationTreeNode toUpdate)
            {
                ToWalk = toWalk;
                ToUpdate = toUpdate;
            }
        }
    }
}
