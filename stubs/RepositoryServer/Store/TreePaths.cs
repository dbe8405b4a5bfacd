// STAND-IN: walking the changeset trees of the stand-in repository server
// (stubs/RepositoryServer): a node by its path or its item, and copies of a tree.
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Stubs.RepositoryServer
{
    public static class TreePaths
    {
        // The node at a path such as "/" or "/src/a.txt"; null if there is none.
        public static TreeNode Find(TreeNode root, string cmPath)
        {
            TreeNode node = root;
            foreach (string name in (cmPath ?? "/").Split(
                new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (node == null)
                    return null;
                node = node.GetChildByName(name);
            }
            return node;
        }

        // The path of the node of an item, with its parent; null if the item is not in the tree.
        public static string FindItem(TreeNode root, long itemId, out TreeNode node, out TreeNode parent)
        {
            parent = null;
            node = root;
            if (root.RevInfo != null && root.RevInfo.ItemId == itemId)
                return "/";
            return FindItem(root, "", itemId, ref node, ref parent);
        }

        static string FindItem(TreeNode dir, string dirPath, long itemId, ref TreeNode node, ref TreeNode parent)
        {
            if (!dir.HasChildren)
                return null;

            foreach (TreeNode child in dir.Children)
            {
                string path = dirPath + "/" + child.Name;
                if (child.RevInfo != null && child.RevInfo.ItemId == itemId)
                {
                    node = child;
                    parent = dir;
                    return path;
                }

                string found = FindItem(child, path, itemId, ref node, ref parent);
                if (found != null)
                    return found;
            }
            return null;
        }

        // A copy of the nodes (the revisions are shared, xlinks stay xlinks), without files if
        // onlyDirectories.
        public static TreeNode Copy(TreeNode node, bool onlyDirectories)
        {
            if (node == null)
                return null;

            XlinkTreeNode xlink = node as XlinkTreeNode;
            TreeNode result = xlink != null ?
                new XlinkTreeNode(xlink.Xlink, node.RevInfo, node.ItemFSProtection) :
                new TreeNode(node.Name, node.RevInfo, node.ItemFSProtection);
            if (!node.HasChildren)
                return result;

            foreach (TreeNode child in node.Children)
            {
                if (onlyDirectories && child.RevInfo.Type != EnumRevisionType.enDirectory)
                    continue;
                result.AddChildWithoutChecks(Copy(child, onlyDirectories));
            }
            return result;
        }

        // Every node of the tree with its path.
        public static void Walk(TreeNode node, string path, Action<string, TreeNode> visit)
        {
            visit(path, node);
            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
                Walk(child, (path == "/" ? "" : path) + "/" + child.Name, visit);
        }
    }
}
