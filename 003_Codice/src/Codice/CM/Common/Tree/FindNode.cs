/*
 * Resolves a slash-separated path over a plain TreeNode tree, segment by segment, through
 * TreeNode.GetChildByName. A lone '/' returns the tree, and an empty path, a null tree or any
 * missing segment gives null.
 */
using System;
using Codice.Utils;

namespace Codice.CM.Common.Tree
{
    public static class FindNode
    {
        public static TreeNode FindNodeForPath(
            ReadOnlySpan<char> cmPath,
            TreeNode tree,
            StringComparison nameComparison)
        {
            if (cmPath.IsEmpty)
                return null;

            if (tree == null)
                return null;

            if (cmPath.Length == 1 && cmPath[0] == '/')
                return tree;

            TreeNode currentNode = tree;

            // Empty chunks, from leading, trailing or doubled slashes, are skipped.
            foreach (var rangeChunk in cmPath.Split('/'))
            {
                if (cmPath[rangeChunk].IsEmpty)
                    continue;

                currentNode = currentNode.GetChildByName(
                    cmPath[rangeChunk],
                    nameComparison);

                if (currentNode == null)
                    return null;
            }
            return currentNode;
        }
    }
}
