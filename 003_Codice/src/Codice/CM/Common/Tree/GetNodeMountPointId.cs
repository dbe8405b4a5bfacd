/*
 * Builds the mount point id of a changed node by walking from the node up to the root through a
 * ParentNodeCache and stacking every xlinked node met, the node itself included. The ids are then
 * nested outward-in, starting from the workspace root.
 */
using System.Collections.Generic;

using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Tree
{
    public static class GetNodeMountPointId
    {
        public static MountPointId GetMountPointId<T>(T node, ParentNodeCache<T> parentCache)
            where T : ChangedNode
        {
            Stack<T> parentXlinkedNodes;

            if (node == null)
                return null;

            parentXlinkedNodes = GetParentMountRootNodes(node, parentCache);
            return GetMountPointId(parentXlinkedNodes);
        }

        static Stack<T> GetParentMountRootNodes<T>(T node, ParentNodeCache<T> parentCache)
            where T : ChangedNode
        {
            Stack<T> parentMountRoots = new Stack<T>();

            // Nodes closer to the root are pushed later, so the outermost xlink ends up on top of
            // the stack.
            do
            {
                if (node.Xlinked)
                    parentMountRoots.Push(node);
            }
            while (parentCache.TryGetParent(node, out node));

            return parentMountRoots;
        }

        static MountPointId GetMountPointId<T>(Stack<T> parentMountRoots)
            where T : ChangedNode
        {
            // Example: root > X1 (xlink A) > dir > X2 (xlink B) > file. Popping X1 first gives
            // BuildForXlink(A, WORKSPACE_ROOT), then X2 gives BuildForXlink(B, that id). A node
            // with no xlinked ancestor gets WORKSPACE_ROOT.
            MountPointId result = MountPointId.WORKSPACE_ROOT;

            while (parentMountRoots.Count > 0)
            {
                T node = parentMountRoots.Pop();
                result = MountPointId.BuildForXlink(node.Xlink.GUID, result);
            }

            return result;
        }
    }
}
