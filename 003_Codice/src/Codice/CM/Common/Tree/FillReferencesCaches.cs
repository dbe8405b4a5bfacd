/*
 * Walks a changed tree breadth-first once to fill two caches: the parent of each child, and every
 * moved node under the mount point it belongs to. Mount ids travel down with the queue. Entering
 * an xlinked directory derives a new id from the xlink GUID and the current id, so moves inside an
 * xlink are keyed apart from the outer tree. The root itself gets no parent entry.
 */
using System.Collections.Generic;

using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Tree
{
    public static class FillReferencesCaches
    {
        public static void Fill<T>(
            MountPointId mountId, T changedTree,
            MovedReferenceCache<T> chgMovedReferenceCache,
            ParentNodeCache<T> chgParentNodeCache)
            where T : ChangedNode
        {
            if (!changedTree.HasChildren)
                return;

            Queue<NodeWithMountId<T>> queue = new Queue<NodeWithMountId<T>>();
            queue.Enqueue(new NodeWithMountId<T>(mountId, changedTree));

            while (queue.Count > 0)
            {
                NodeWithMountId<T> parent = queue.Dequeue();

                foreach (T child in parent.Node.Children)
                {
                    chgParentNodeCache.SetNodeParent(child, parent.Node);

                    // A moved node is recorded under the mount id of its parent, which is the
                    // mount it lives in.
                    if (child.Moved)
                        chgMovedReferenceCache.AddMovedNode(parent.MountId, child);

                    if (!child.HasChildren)
                        continue;

                    MountPointId nextMountId = parent.MountId;
                    if (child.Xlinked)
                        nextMountId = MountPointId.BuildForXlink(child.Xlink.GUID, parent.MountId);

                    queue.Enqueue(new NodeWithMountId<T>(nextMountId, child));
                }
            }
        }
    }
}
