/*
 * Walks a tree depth-first from the root, building each node's slash-joined path from its parent's
 * path and looking up the xlink of nodes that have no revision.
 */
using System;

namespace Codice.CM.Common.Tree
{
    public class TreePrinter
    {
        public static void PrintTree(string name, TreeNode tree)
        {
            // Starts at depth value 2 with path "/", and each level down adds 4.
            Print(tree, 2, "/");
        }

        static void Print(TreeNode tree, int level, string path)
        {
            // Joining with "/" and then collapsing "//" keeps the root's "/" from doubling: parent
            // "/" and name "src" give "/src".
            string fullPath = (path + "/" + tree.Name).Replace("//", "/");

            if (tree.RevInfo == null)
            {
                Xlink xlink = GetXlink(tree);
            }

            if (tree.Children == null)
                return;

            foreach (TreeNode child in tree.Children)
                Print(child, level + 4, fullPath);
        }

        /// <summary>
        /// XlinkTreeNode and an xlinked ChangedNode keep their xlink in different places. Other
        /// node types give null.
        /// </summary>
        static Xlink GetXlink(TreeNode node)
        {
            if (XlinkTreeNode.IsXlinkNode(node))
            {
                return XlinkTreeNode.GetXlink(node);
            }

            ChangedNode changedNode = node as ChangedNode;
            if (changedNode == null)
                return null;

            return changedNode.Xlink;
        }
    }
}
