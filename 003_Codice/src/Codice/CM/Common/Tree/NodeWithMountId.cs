/*
 * Couples a tree node with the mount point id it belongs to.
 */
using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Tree
{
    public struct NodeWithMountId<T> where T : TreeNode
    {
        public NodeWithMountId(MountPointId mountId, T node)
        {
            Node = node;
            MountId = mountId;
        }

        public readonly MountPointId MountId;
        public readonly T Node;
    }
}
