// MarkUpdatedNodesAsDirty turns the nodes that a workspace tree update touched into paths with
// GetNodePathFromParentCache. The cache is the one UpdateWorkspaceContentFromWorkspaceTree fills:
// each node reached maps to its parent, and the root is not in it.
using System.Collections.Generic;
using System.Text;

using VcsTray.Vfs.Writable.Tree;

namespace VcsTray.Vfs.Writable.WkTree
{
    internal static class GetNodePathFromParentCache
    {
        /// <summary>
        /// The workspace-relative path in cm form ("/dir/file"); the root is "/".
        /// </summary>
        internal static string GetNodePath(Node node, Dictionary<Node, Node> parentsCache)
        {
            List<string> names = new List<string>();

            Node current = node;
            Node parent;
            while (current != null && parentsCache.TryGetValue(current, out parent))
            {
                names.Add(current.Name);
                current = parent;
            }

            if (names.Count == 0)
                return "/";

            StringBuilder result = new StringBuilder();
            for (int i = names.Count - 1; i >= 0; i--)
            {
                result.Append('/');
                result.Append(names[i]);
            }

            return result.ToString();
        }
    }
}
