/*
 * Replays a list of merge differences onto a TreeNode tree and returns the resulting root. Diffs
 * are applied in list order, so each one sees the tree as earlier diffs left it. Every path is
 * resolved through TreeWalker, and a missing node raises an exception rather than being skipped.
 * Changes are made to the given tree in place. The returned root is a different object only when
 * the root itself is added (a new node) or deleted (null).
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.WorkspaceServer.Tree.GameUI.HeadTree
{
    public static class DifferencesApplier
    {
        public static TreeNode ApplyDifferences(
            List<Difference> diffs,
            TreeNode tree)
        {
            // A null or empty diff list returns the very same tree instance untouched.
            if (diffs == null || diffs.Count == 0)
                return tree;

            // newTree follows the current root, because an added or deleted root replaces it for
            // the diffs that come after.
            TreeNode newTree = tree;
            foreach (Difference diff in diffs)
            {
                switch(diff.Status)
                {
                    case Difference.DiffNodeStatus.Added:
                        if (IsRoot(diff))
                        {
                            // Adding the root discards the existing tree and starts from a fresh
                            // node built from the diff.
                            newTree = GetAddedNode(diff);
                        }
                        else
                            ApplyAdded(diff, newTree);

                        break;
                    case Difference.DiffNodeStatus.Changed:
                        ApplyChanged(diff, newTree);
                        break;
                    case Difference.DiffNodeStatus.Deleted:
                        if (IsRoot(diff))
                        {
                            newTree = null;
                        }
                        else
                            ApplyDeleted(diff, newTree);
                        break;
                    case Difference.DiffNodeStatus.Moved:
                        ApplyMoved((DiffMoved)diff, tree);
                        break;
                    default:
                        // Any status other than the four handled ones aborts the whole application
                        // with an exception.
                        throw new NotSupportedException(string.Format(
                            "Not supported status {0}", diff.Status));
                }
            }
            return newTree;
        }

        static bool IsRoot(Difference diff)
        {
            // A diff counts as the root only when both conditions hold: parent item id -1 and path
            // "/".
            return diff.ParentItemId == -1 && diff.Path == "/";
        }

        static void ApplyAdded(Difference diff, TreeNode tree)
        {
            // The parent of the added path must already exist in the tree. An added "/src/a.cs"
            // therefore needs "/src" to be present or added by an earlier diff.
            TreeNode baseNode = GetNode(
                MergePathOperations.GetParent(diff.Path), tree);

            TreeNode newNode = GetAddedNode(diff);
            baseNode.AddChild(newNode);
        }

        static TreeNode GetAddedNode(Difference diff)
        {
            // The node is named after the last path segment and carries the diff's revision and
            // filesystem protection.
            TreeNode node = new TreeNode(
                MergePathOperations.GetName(diff.Path),
                diff.RevInfo,
                diff.ItemFSProtection);

            // For a DiffXlinkChanged, the plain node is wrapped in an XlinkTreeNode that carries
            // the diff's xlink.
            if (IsXlinkDifference(diff))
                node = new XlinkTreeNode(
                    node, ((DiffXlinkChanged)diff).Xlink);

            return node;
        }

        static void ApplyChanged(Difference diff, TreeNode tree)
        {
            TreeNode node = GetNode(diff.Path, tree);

            // The protection change is applied even when the content did not change.
            if (diff.IsItemFSProtectionChanged)
                node.ItemFSProtection = diff.ItemFSProtection;

            if (!diff.IsContentChanged)
                return;

            // The revision is updated before the xlink consistency checks, so a mismatch below
            // throws after the revision has already been replaced.
            node.UpdateRevisionInfo(diff.RevInfo);

            if (!IsXlinkDifference(diff))
            {
                // The node kind must match the diff kind. A plain diff landing on an xlink node,
                // or an xlink diff landing on a plain node, raises an exception.
                if (XlinkTreeNode.IsXlinkNode(node))
                    throw new Exception(string.Format(
                        "No xlink expected at {0}", diff.Path));

                return;
            }

            if (!XlinkTreeNode.IsXlinkNode(node))
                throw new Exception(string.Format(
                   "Xlink expected at {0}", diff.Path));

            ((XlinkTreeNode)node).UpdateXlink(
                ((DiffXlinkChanged)diff).Xlink);
        }

        static void ApplyDeleted(Difference diff, TreeNode tree)
        {
            TreeNode baseNode = GetNode(
                MergePathOperations.GetParent(diff.Path), tree);

            // The node to delete is found by name inside its parent, and a missing child raises
            // the same path-not-found error as a missing parent.
            TreeNode nodeToDelete = baseNode.GetChildByName(
                MergePathOperations.GetName(diff.Path));

            if (nodeToDelete == null)
                throw BuildPathNotFoundError(diff.Path);

            baseNode.RemoveChild(nodeToDelete);
        }

        static void ApplyMoved(DiffMoved diff, TreeNode tree)
        {
            TreeNode srcParent = GetNode(
                MergePathOperations.GetParent(diff.SrcPath), tree);

            TreeNode srcNode = srcParent.GetChildByName(
                MergePathOperations.GetName(diff.SrcPath));

            if (srcNode == null)
                throw BuildPathNotFoundError(diff.SrcPath);

            // When the source and destination parent item ids match, the move is a rename within
            // one directory, so the destination path is not resolved again.
            TreeNode dstParent = diff.SrcParentItemId == diff.DstParentItemId
                ? srcParent
                : GetNode(MergePathOperations.GetParent(diff.DstPath), tree);

            // The node keeps its children and revision. Only its name changes to the last segment
            // of DstPath before it is re-parented.
            srcNode.Name = MergePathOperations.GetName(diff.DstPath);

            srcParent.RemoveChild(srcNode);
            dstParent.AddChild(srcNode);
        }

        static bool IsXlinkDifference(Difference diff)
        {
            return diff is DiffXlinkChanged;
        }

        /// <summary>
        /// Turns a null lookup result into an exception, so callers can use the node without
        /// checking it.
        /// </summary>
        static TreeNode GetNode(string path, TreeNode tree)
        {
            TreeNode node = TreeWalker.GetNodeForPath(path, tree);
            if (node == null)
                throw BuildPathNotFoundError(path);

            return node;
        }

        static Exception BuildPathNotFoundError(string path)
        {
            return new Exception(string.Format("The node {0} was not found", path));
        }
    }
}
