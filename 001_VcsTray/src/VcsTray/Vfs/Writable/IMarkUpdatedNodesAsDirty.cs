/*
 * Takes the updated nodes and those to clean up, with a child-to-parent cache for building their
 * paths.
 */
using System.Collections.Generic;

using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable
{
    internal interface IMarkUpdatedNodesAsDirty
    {
        void Update(
            List<Node> nodesToUpdate,
            List<Node> nodesToCleanup,
            Dictionary<Node, Node> parentsCache);
    }
}
