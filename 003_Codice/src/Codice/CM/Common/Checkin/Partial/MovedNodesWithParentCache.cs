/*
 * Pairs the two halves of each move in a changed tree, keyed by item id. Each pair holds the
 * source node and the destination node, each together with its parent. Build walks the tree
 * breadth-first once. GetSource and GetDestination index the dictionary directly, so they throw
 * KeyNotFoundException for an id with no recorded move. Remove drops a pair once it is handled.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    // This class assumes one move has been created from an existing src node.
    // If the src node was added on the same changeset, the cache won't work properly
    // the hashcode won't be found
    public class MovedNodesWithParentCache<T> where T : ChangedNode
    {
        public static MovedNodesWithParentCache<T> Build(T mountChgTree)
        {
            return new MovedNodesWithParentCache<T>(
                BuildCache(mountChgTree));
        }

        public NodeWithParent<T> GetSource(long itemId)
        {
            return mCache[itemId].Source;
        }

        public NodeWithParent<T> GetDestination(long itemId)
        {
            return mCache[itemId].Destination;
        }

        public void Remove(long itemId)
        {
            mCache.Remove(itemId);
        }

        static Dictionary<long, MovedPair> BuildCache(T mountChgTree)
        {
            // A null or childless tree gives an empty cache.
            if (mountChgTree == null || !mountChgTree.HasChildren)
                return new Dictionary<long, MovedPair>(0);

            Dictionary<long, MovedPair> cache = new Dictionary<long, MovedPair>();
            Queue<T> pendings = new Queue<T>();
            pendings.Enqueue(mountChgTree);
            while (pendings.Count > 0)
            {
                T currentParent = pendings.Dequeue();
                foreach (T child in currentParent.Children)
                {
                    // Moved nodes are recorded but never descended into, so moves inside a moved
                    // folder are not collected.
                    if (child.Moved)
                    {
                        // Both halves share one item id, so they land in the same pair. Either
                        // half stays null if only one side is reached.
                        if (!cache.TryGetValue(child.RevInfo.ItemId, out MovedPair key))
                        {
                            key = new MovedPair();
                            cache.Add(child.RevInfo.ItemId, key);
                        }

                        if (child.MovedSrc)
                        {
                            key.Source = new NodeWithParent<T>(child, currentParent);
                            continue;
                        }

                        key.Destination = new NodeWithParent<T>(child, currentParent);
                        continue;
                    }

                    if (!child.HasChildren)
                        continue;

                    // Xlinked subtrees are not scanned.
                    if (child.Xlinked && child != mountChgTree)
                        continue;

                    pendings.Enqueue(child);
                }
            }

            return cache;
        }

        class MovedPair
        {
            internal NodeWithParent<T> Source;
            internal NodeWithParent<T> Destination;
        }

        MovedNodesWithParentCache(Dictionary<long, MovedPair> cache)
        {
            mCache = cache;
        }

        readonly Dictionary<long, MovedPair> mCache;
    }
}
