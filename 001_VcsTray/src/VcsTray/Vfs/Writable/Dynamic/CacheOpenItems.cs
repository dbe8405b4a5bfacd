/*
 * Tracks open items by their own node id, each with a payload, and links each target node id to
 * the item node opened for it. This lets callers find an open item either by its id or by the
 * target it was opened for. Add fills both dictionaries and Remove clears both.
 */
using System.Collections.Generic;

namespace VcsTray.Vfs.Writable.Dynamic
{
    internal class CacheOpenItems<T>
    {
        internal void Add(ulong targetNodeId, ulong itemNodeId, T payload)
        {
            // Dictionary.Add throws on a key that is already present, so an item id, or a target
            // id, can be added only once until it is removed.
            mOpenItems.Add(itemNodeId, payload);
            mItemsForTarget.Add(targetNodeId, itemNodeId);
        }

        internal bool IsOpen(ulong nodeId)
        {
            return mOpenItems.ContainsKey(nodeId);
        }

        internal void Remove(ulong nodeId)
        {
            // The target map is keyed by target, so finding the entry that points at this item
            // takes a linear scan. The loop stops after the first match.
            foreach (KeyValuePair<ulong, ulong> entry in mItemsForTarget)
            {
                if (nodeId != entry.Value)
                    continue;

                mItemsForTarget.Remove(entry.Key);
                break;
            }

            mOpenItems.Remove(nodeId);
        }

        internal bool TryGetValue(ulong nodeId, out T value)
        {
            return mOpenItems.TryGetValue(nodeId, out value);
        }

        internal bool TryGetValueByTarget(ulong targetNodeId, out T value)
        {
            value = default;

            // An unknown target returns false with the default value, without looking in the
            // payload map.
            if (!mItemsForTarget.TryGetValue(targetNodeId, out ulong nodeId))
                return false;

            return mOpenItems.TryGetValue(nodeId, out value);
        }

        internal IEnumerable<T> GetAllValues()
        {
            return mOpenItems.Values;
        }

        internal void Clear()
        {
            mOpenItems.Clear();
            mItemsForTarget.Clear();
        }

        readonly Dictionary<ulong, T> mOpenItems =
            new Dictionary<ulong, T>();

        readonly Dictionary<ulong, ulong> mItemsForTarget =
            new Dictionary<ulong, ulong>();
    }
}
