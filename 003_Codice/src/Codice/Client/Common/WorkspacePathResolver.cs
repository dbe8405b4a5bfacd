/*
 * Builds a lookup from (repository id, item id) to local path by walking a tree of workspace or
 * repository nodes once, at construction time, and joining each child's name onto its parent's
 * path. GetPath then reads only that cache. When the same item key appears twice, the first path
 * found in the depth-first walk is kept. A null root leaves the cache empty, so every lookup
 * returns null.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;

namespace Codice.Client.Common
{
    public class WorkspacePathResolver
    {
        public WorkspacePathResolver(WorkspaceTreeNode root, string path)
        {
            if (root == null)
                return;

            path = Platform.GetPath(path);

            // Only the WorkspaceTreeNode constructor makes sure the root path ends with the
            // platform separator; the TreeNode constructor passes the path through without that
            // step.
            if (!PathHelper.EndsWithSeparator(path, System.IO.Path.DirectorySeparatorChar))
                path = path + System.IO.Path.DirectorySeparatorChar;

            BrowseAndCachePaths(root, path);
        }

        public WorkspacePathResolver(TreeNode root, string path)
        {
            if (root == null)
                return;

            path = Platform.GetPath(path);

            BrowseAndCachePaths(root, path);
        }

        /// <summary>
        /// Returns null both for a null revision and for an item that was never reached in the tree
        /// walk.
        /// </summary>
        public string GetPath(RevisionInfo revInfo)
        {
            if (revInfo == null)
                return null;

            string path;
            if (mItemPathCache.TryGetValue(GetItemKey(revInfo), out path))
                return path;

            return null;
        }

        /// <summary>
        /// The walk is recursive, so each tree level adds one stack frame; every node, the root
        /// included, is cached before its children.
        /// </summary>
        private void BrowseAndCachePaths(WorkspaceTreeNode root, string path)
        {
            DoSecuredAdd(root.RevInfo, path);

            if (!root.HasChildren)
                return;

            foreach (WorkspaceTreeNode node in root.Children)
            {
                BrowseAndCachePaths(
                    node, Path.Combine(path, node.Name));
            }
        }

        private void BrowseAndCachePaths(TreeNode root, string path)
        {
            DoSecuredAdd(root.RevInfo, path);

            if (!root.HasChildren)
                return;

            foreach (TreeNode node in root.Children)
            {
                BrowseAndCachePaths(node, Path.Combine(path, node.Name));
            }
        }

        /// <summary>
        /// Skipping existing keys instead of calling Add blindly avoids the exception Dictionary
        /// throws on a duplicate key, and keeps the first path found.
        /// </summary>
        private void DoSecuredAdd(RevisionInfo revInfo, string path)
        {
            string itemKey = GetItemKey(revInfo);

            if (mItemPathCache.ContainsKey(itemKey))
                return;

            mItemPathCache.Add(itemKey, path);
        }

        /// <summary>
        /// Both ids are part of the key, so the same item id in two repositories maps to separate
        /// entries.
        /// </summary>
        private string GetItemKey(RevisionInfo revInfo)
        {
            return string.Format("rep:{0}@item:{1}",
                revInfo.RepId, revInfo.ItemId);
        }

        private Dictionary<string, string> mItemPathCache = new Dictionary<string, string>();
    }
}
