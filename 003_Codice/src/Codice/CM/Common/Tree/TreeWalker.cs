/*
 * Resolves a slash-separated path to a node by following child names down from the root.
 */
using System;

namespace Codice.CM.Common.Tree
{
    public class TreeWalker
    {
        public static TreeNode GetNodeForPath(string cmPath, TreeNode root)
        {
            if (root == null || cmPath == null || cmPath == string.Empty)
                return null;

            if (cmPath == "/")
                return root;

            // The path must start with "/", because the first split part, which is empty for
            // "/a/b", is skipped. For "a/b", the part "a" would be ignored.
            string[] pathParts = cmPath.Split('/');
            TreeNode result = root;

            for (int i = 1; i < pathParts.Length; i++)
            {
                // Uses the FSComparer-based lookup, so unreachable children never match and any
                // missing part ends the walk with null.
                result = result.GetChildByName(pathParts[i]);

                if (result == null)
                    return null;
            }
            return result;
        }
    }
}
