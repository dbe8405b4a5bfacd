/*
 * Reads and edits the parent-child links of workspace tree nodes and builds paths from those
 * links. Child lookups scan the children in order using PathHelper name comparison and return null
 * when nothing matches or the node has no children. Edits go through the WorkspaceTreeNode.Dir
 * helpers. AddChild creates the child collection on first use, while the removal methods assert
 * that it already exists. Move chains three steps: it detaches the node from its old parent by
 * name, renames it, then attaches it under the new parent. GetPath walks the Parent chain up to
 * the root to build a path.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;

namespace Codice.Client.Common.WkTree
{
    public static class WorkspaceNodeOperations
    {
        /// <summary>
        /// Returns the first child in order whose name matches under PathHelper.IsSameName.
        /// </summary>
        public static WorkspaceTreeNode GetChild(WorkspaceTreeNode node, string name)
        {
            if (!node.HasChildren)
                return null;

            foreach (WorkspaceTreeNode child in node.Children)
            {
                if (PathHelper.IsSameName(child.Name, name))
                    return child;
            }

            return null;
        }

        /// <summary>
        /// This span overload lets callers pass a slice of a longer path without building a string.
        /// Each child name is turned into a span so the same comparison can be used.
        /// </summary>
        public static WorkspaceTreeNode GetChild(WorkspaceTreeNode node, ReadOnlySpan<char> name)
        {
            if (!node.HasChildren)
                return null;

            foreach (WorkspaceTreeNode child in node.Children)
            {
                if (PathHelper.IsSameName(child.Name.AsSpan(), name))
                    return child;
            }

            return null;
        }

        public static void AddChild(WorkspaceTreeNode node, WorkspaceTreeNode child)
        {
            CmAssert.AssertIsNotNull(child);

            // Creating the collection on demand lets a node that has never had children take its
            // first child.
            if (node.Children == null)
                node.InitChildren();

            WorkspaceTreeNode.Dir.AddChild(node, child);
        }

        public static void RemoveChild(WorkspaceTreeNode node, string name)
        {
            CmAssert.AssertIsNotNull(node.Children);
            WorkspaceTreeNode.Dir.RemoveChildByName(
                node, name, PathHelper.GetPathComparer());
        }

        public static List<WorkspaceTreeNode> RemoveChildren(
            WorkspaceTreeNode node, HashSet<string> childrenNames)
        {
            CmAssert.AssertIsNotNull(node.Children);
            return WorkspaceTreeNode.Dir.RemoveChildrenByName(node, childrenNames);
        }

        /// <summary>
        /// The order matters. The removal looks the node up in its old parent by its current name,
        /// so the rename has to come after it. The node must also have a parent, since that
        /// parent's children are read.
        /// </summary>
        public static void Move(WorkspaceTreeNode node, WorkspaceTreeNode dstParent, string dstName)
        {
            WorkspaceNodeOperations.RemoveChild(node.Parent, node.Name);

            WorkspaceTreeNode.Update.UpdateName(node, dstName);

            WorkspaceNodeOperations.AddChild(dstParent, node);
        }

        public static string GetCmPath(WorkspaceTreeNode node)
        {
            return WorkspaceNodeOperations.GetPath(node, "/", '/');
        }

        /// <summary>
        /// Example with wkPath "/" and separator '/'. A root child "src" gets "/" + "src" = "/src",
        /// because the root path already ends in the separator. Its child "a.cs" then gets "/src" +
        /// '/' + "a.cs" = "/src/a.cs". A root on its own yields wkPath unchanged.
        /// </summary>
        public static string GetPath(WorkspaceTreeNode node, string wkPath, char wkPathSep)
        {
            if (node.Parent == null)
                return wkPath;

            string parentPath = GetPath(node.Parent, wkPath, wkPathSep);

            // Only the root path is checked for a trailing separator, which avoids a doubled
            // separator such as "//src".
            if (parentPath == wkPath &&
                PathHelper.EndsWithSeparator(parentPath, wkPathSep))
                return parentPath + node.Name;

            return parentPath + wkPathSep + node.Name;
        }

        public static void MoveChildren(WorkspaceTreeNode srcNode, WorkspaceTreeNode dstNode)
        {
            if (!srcNode.HasChildren)
                return;

            // Nothing here removes the children from srcNode; each one is only added to dstNode.
            foreach (WorkspaceTreeNode child in srcNode.Children)
                WorkspaceNodeOperations.AddChild(dstNode, child);
        }

        public static void ReplaceChild(
            WorkspaceTreeNode oldChild, WorkspaceTreeNode newChild)
        {
            // oldChild must still be attached, because the parent whose child is replaced is read
            // from it.
            WorkspaceTreeNode parent = oldChild.Parent;

            WorkspaceTreeNode.Dir.ReplaceChild(parent, oldChild, newChild);
        }

    }
}
