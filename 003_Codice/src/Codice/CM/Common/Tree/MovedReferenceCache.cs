/*
 * Indexes moved nodes per mount point so that a move source and a move destination can be found
 * from each other. Both maps are keyed by mount id plus revision item id. A destination's source
 * is therefore found only when the source was added under the same mount id and the same item id,
 * and the reverse holds for destinations.
 */
using System.Collections.Generic;

using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Tree
{
    public class MovedReferenceCache<T>
        where T : ChangedNode
    {
        public MovedReferenceCache()
        {
            MountItemIdEqualityComparer mountItemIdEqualityComparer = new MountItemIdEqualityComparer();

            mSourceByMountItemId = new Dictionary<MountItemId, T>(mountItemIdEqualityComparer);
            mDestinationByMountItemId = new Dictionary<MountItemId, T>(mountItemIdEqualityComparer);
        }

        /// <summary>
        /// True only when neither map holds an entry.
        /// </summary>
        public bool IsEmpty()
        {
            return mSourceByMountItemId.Count == 0 && mDestinationByMountItemId.Count == 0;
        }

        /// <summary>
        /// Nodes that are not move destinations always give false, whatever the map holds.
        /// </summary>
        public bool ContainsSource(MountPointId mountId, T dstNode)
        {
            if (!dstNode.MovedDst)
                return false;

            return mSourceByMountItemId.ContainsKey(
                new MountItemId(mountId, dstNode.RevInfo.ItemId));
        }

        public bool TryGetSource(MountPointId mountId, T dstNode, out T srcNode)
        {
            if (!dstNode.MovedDst)
            {
                srcNode = default;
                return false;
            }

            return mSourceByMountItemId.TryGetValue(
                new MountItemId(mountId, dstNode.RevInfo.ItemId), out srcNode);
        }

        public bool TryGetDestination(MountPointId mountId, T srcNode, out T dstNode)
        {
            if (!srcNode.MovedSrc)
            {
                dstNode = default;
                return false;
            }

            return mDestinationByMountItemId.TryGetValue(
                new MountItemId(mountId, srcNode.RevInfo.ItemId), out dstNode);
        }

        /// <summary>
        /// A node flagged MovedSrc is stored only as a source, even if MovedDst is also set; nodes
        /// with neither flag are ignored. Re-adding the same key replaces the earlier node.
        /// </summary>
        public void AddMovedNode(MountPointId mountId, T mvNode)
        {
            if (mvNode.MovedSrc)
            {
                mSourceByMountItemId[new MountItemId(mountId, mvNode.RevInfo.ItemId)] = mvNode;
                return;
            }

            if (!mvNode.MovedDst)
                return;

            mDestinationByMountItemId[new MountItemId(mountId, mvNode.RevInfo.ItemId)] = mvNode;
        }

        struct MountItemId
        {
            internal MountItemId(MountPointId mountId, long itemId)
            {
                MountId = mountId;
                ItemId = itemId;
            }

            internal readonly MountPointId MountId;
            internal readonly long ItemId;
        };

        /// <summary>
        /// Hashes on the item id alone while equality also compares mount ids, so the same item
        /// under two mounts gives two distinct keys that share a hash bucket.
        /// </summary>
        private sealed class MountItemIdEqualityComparer : IEqualityComparer<MountItemId>
        {
            public bool Equals(MountItemId x, MountItemId y)
            {
                if (x.ItemId != y.ItemId)
                    return false;

                return x.MountId.Equals(y.MountId);
            }

            public int GetHashCode(MountItemId obj)
            {
                return obj.ItemId.GetHashCode();
            }
        }

        readonly Dictionary<MountItemId, T> mSourceByMountItemId;
        readonly Dictionary<MountItemId, T> mDestinationByMountItemId;
    }
}
