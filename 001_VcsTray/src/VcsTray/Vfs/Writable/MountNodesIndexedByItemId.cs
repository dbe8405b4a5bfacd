/*
 * Builds, with a breadth-first walk, two lookup tables for one mount's tree: controlled nodes
 * keyed by revision item id, and xlink nodes keyed by xlink GUID. Uncontrolled nodes are skipped
 * along with their subtrees. Xlink nodes are recorded but not descended into, so their contents
 * stay out of this mount's index. If an id repeats, the node seen later overwrites the earlier
 * one.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Xlinks;

using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable
{
    internal static class MountNodesIndexedByItemId
    {
        internal static Index Build(Node mountTree)
        {
            var items = new Dictionary<long, Node>();
            var xlinks = new Dictionary<System.Guid, Node>();
            // The root is always put in Items, so it must have ControlledInfo; a childless root
            // returns with just that one entry.
            items[mountTree.ControlledInfo.RevInfo.ItemId] = mountTree;
            if (mountTree.GetChildrenCount() == 0)
                return new Index(items, xlinks);

            Queue<Node> nodesToCheckChildren = new Queue<Node>();
            nodesToCheckChildren.Enqueue(mountTree);

            while (nodesToCheckChildren.Count > 0)
            {
                Node node = nodesToCheckChildren.Dequeue();

                List<Node> children = node.GetChildrenCopy();

                if (children == null)
                    continue;

                foreach (Node child in children)
                {
                    Node.Controlled sandboxed = child.ControlledInfo;

                    if (sandboxed == null)
                        continue;

                    var childXLink = sandboxed.Xlink;
                    if (childXLink != null)
                    {
                        // Xlinks are not enqueued, so nothing under them enters this index.
                        xlinks[childXLink.GUID] = child;
                        continue;
                    }

                    items[sandboxed.RevInfo.ItemId] = child;

                    // Leaves are not enqueued, which saves a GetChildrenCopy call per leaf.
                    if (child.GetChildrenCount() == 0)
                        continue;

                    nodesToCheckChildren.Enqueue(child);
                }
            }
            return new Index(items, xlinks);
        }

        /// <summary>
        /// Holds the two tables filled by Build; the struct copies only the references, so copies
        /// share the dictionaries.
        /// </summary>
        internal struct Index
        {
            internal readonly Dictionary<System.Guid, Node> Xlinks;
            internal readonly Dictionary<long, Node> Items;

            internal Index(Dictionary<long, Node> items, Dictionary<System.Guid, Node> xlinks) {
                Items = items;
                Xlinks = xlinks;
            }
        }
    }
}
