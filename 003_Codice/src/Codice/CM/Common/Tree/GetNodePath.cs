/*
 * Builds node paths by walking parent links in a ParentNodeCache: full paths up to the root, which
 * has an empty name, or relative paths up to a given base node.
 */
namespace Codice.CM.Common.Tree
{
    public static class GetNodePath
    {
        public static string GetFullCmPath<T>(T node, ParentNodeCache<T> parentNodeCache)
            where T : TreeNode
        {
            return GetFullPath(node, parentNodeCache, '/');
        }

        /// <summary>
        /// Example: root '' &gt; 'src' &gt; 'a.cs' builds 'src/a.cs', then meets the empty-named
        /// root and returns '/src/a.cs'. If no empty-named ancestor is reached, the result is the
        /// separator for an empty-named directory node, and null otherwise.
        /// </summary>
        public static string GetFullPath<T>(
            T node,
            ParentNodeCache<T> parentNodeCache,
            char pathSeparator)
            where T : TreeNode
        {
            string path = node.Name;
            T parentNode = node;

            while (parentNodeCache.TryGetParent(
                parentNode,
                out parentNode))
            {
                if (string.IsNullOrEmpty(parentNode.Name))
                    return pathSeparator + path;

                path = parentNode.Name + pathSeparator + path;

            }

            return node.Name == string.Empty && node.IsDirectory() ?
                pathSeparator.ToString() : null;
        }

        /// <summary>
        /// Example: base 'src' and node src/lib/a.cs builds 'lib/a.cs' and returns '/lib/a.cs'.
        /// Returns null when baseNode is not an ancestor of node.
        /// </summary>
        public static string GetRelativeCmPath<T>(T node, T baseNode, ParentNodeCache<T> parentNodeCache)
            where T : TreeNode
        {
            if (node == baseNode)
                return "/";

            string path = node.Name;
            T parentNode = node;

            while (parentNodeCache.TryGetParent(
                parentNode,
                out parentNode))
            {
                if (parentNode == baseNode)
                    return "/" + path;

                path = parentNode.Name + "/" + path;
            }

            return null;
        }
    }
}
