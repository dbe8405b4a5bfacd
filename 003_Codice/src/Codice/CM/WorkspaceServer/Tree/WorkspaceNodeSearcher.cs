/*
 * Finds workspace tree nodes by path, starting from a root node that UpdateRootNode can replace.
 * Each path is cleaned, and client paths are converted to cm paths relative to the workspace. The
 * path is then resolved either through an optional WorkspaceTreeNodeCache or by walking children
 * one segment at a time, saving each directory met into that cache. Option flags decide whether a
 * missing segment stops at the deepest existing node and whether the parent is returned instead.
 */
using System;

using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.Client.Common.WkTree;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.CM.WorkspaceServer.Tree
{
    internal class WorkspaceNodeSearcher
    {
        /// <summary>
        /// Flags are combined with |. IsCleanPath skips cleaning, and LastControlledNodeOnPath
        /// returns the deepest existing node instead of null. IsCmPath marks a '/'-separated
        /// repository path, and ReturnParent returns the found node's parent.
        /// </summary>
        [Flags]
        internal enum SearchPathOptions
        {
            None = 0,
            IsCleanPath = 1,
            LastControlledNodeOnPath = 2,
            IsCmPath = 4,
            ReturnParent = 8,
        };

        internal WorkspaceNodeSearcher(WorkspaceInfo wkInfo, WorkspaceTreeNode root, string pathStrSeparator)
        {
            mWkInfo = wkInfo;
            mRootNode = root;
            mPathStrSeparator = pathStrSeparator;
        }

        internal WorkspaceInfo WkInfo { get { return mWkInfo; } }

        internal void UpdateRootNode(WorkspaceTreeNode root)
        {
            mRootNode = root;
        }

        /// <summary>
        /// Compares by reference with the current root node, so the old root stops counting once
        /// UpdateRootNode replaces it.
        /// </summary>
        internal bool IsRootNode(WorkspaceTreeNode node)
        {
            return node == mRootNode;
        }

        internal WorkspaceTreeNode GetNodeForPath(string path, SearchPathOptions options)
        {
            return GetNodeForPathWithNodeCache(path, options, null);
        }

        /// <summary>
        /// A null root gives null, and asking for the parent of the root itself gives null. A
        /// client path outside the workspace gives null; one inside it is converted to a cm path. A
        /// cache hit returns at once; otherwise the tree is walked.
        /// </summary>
        internal WorkspaceTreeNode GetNodeForPathWithNodeCache(
            string path, SearchPathOptions options, WorkspaceTreeNodeCache wkNodeCache)
        {
            if (mRootNode == null)
                return null;

            bool bIsCmPath = IsOptionEnabled(options, SearchPathOptions.IsCmPath);

            if (!IsOptionEnabled(options, SearchPathOptions.IsCleanPath))
            {
                path = WorkspacePath.GetCleanWorkspacePath(path, bIsCmPath ? "/" : mPathStrSeparator);
            }

            bool bReturnParent = IsOptionEnabled(options, SearchPathOptions.ReturnParent);

            if (bIsCmPath)
            {
                if (path == "/")
                    return bReturnParent ? null : mRootNode;
            }
            else
            {
                if (PathHelper.IsSamePath(path, mWkInfo.ClientPath))
                    return bReturnParent ? null : mRootNode;

                if (!PathHelper.IsContainedOn(path, mWkInfo.ClientPath))
                    return null;

                path = WorkspacePath.ClientToCM(path, mWkInfo.ClientPath);
            }

            if (wkNodeCache != null)
            {
                WorkspaceTreeNode result = GetNodeForPathFromCache(path, wkNodeCache, mRootNode);
                if (result != null)
                    return bReturnParent ? result.Parent : result;
            }

            return NavigateTreeUntilNode(path, options, wkNodeCache, bReturnParent);
        }

        /// <summary>
        /// Builds the node's path from the nearest enclosing workspace root or xlink node, leaving
        /// that node's own name out. For root &gt; x1 &gt; a &gt; f with x1 an xlink, f gives /a/f.
        /// Returns null when no such node lies above.
        /// </summary>
        internal string GetMountPointRelativeOriginalCmPath(WorkspaceTreeNode node)
        {
            string relativePath = string.Empty;

            for (; node != null; node = node.Parent)
            {
                if (node == mRootNode || XlinkWorkspaceTreeNode.IsXlinkWkNode(node))
                {
                    return WorkspacePath.GetCleanWorkspacePath(
                        WorkspacePath.CombineCmPath("/", relativePath), "/");
                }

                relativePath = WorkspacePath.CombineCmPath(node.Name, relativePath);
            }

            return null;
        }

        bool IsOptionEnabled(SearchPathOptions options, SearchPathOptions option)
        {
            // True only when every bit of option is set in options.
            return (options & option) == option;
        }

        /// <summary>
        /// Tries the full path in the cache first. If that misses, it takes the parent path from
        /// the cache, or the root for a top-level path, and looks up the child named by
        /// WorkspacePath.GetDirectoryName. A directory found that way is saved under the full path.
        /// </summary>
        static WorkspaceTreeNode GetNodeForPathFromCache(
            string nodePath, WorkspaceTreeNodeCache wkNodeCache, WorkspaceTreeNode rootNode)
        {
            WorkspaceTreeNode result = wkNodeCache.GetWorkspaceTreeNode(nodePath);

            if (result != null)
                return result;

            string parentPath = PathHelper.GetParentPath(nodePath, '/');
            string dirName = WorkspacePath.GetDirectoryName(nodePath);

            result = parentPath == "/" ? rootNode : wkNodeCache.GetWorkspaceTreeNode(parentPath);

            if (result == null)
                return null;

            result = WorkspaceNodeOperations.GetChild(result, dirName);

            if (result == null)
                return null;

            // if the node is in the cache it means that it has been already loaded
            // and there is no need to try to load children when getting this node
            // so we can add it safely to the cache
            if (result.RevInfo.Type == EnumRevisionType.enDirectory)
                wkNodeCache.SaveWorkspaceTreeNode(nodePath, result);

            return result;
        }

        /// <summary>
        /// Walks from the root one '/' segment at a time, skipping empty segments such as the
        /// leading one. With a cache, each prefix is tried first: for /a/b the prefixes are /a and
        /// then /a/b. Every directory reached by lookup is saved under its prefix. A missing child
        /// ends the walk with the current node under LastControlledNodeOnPath and with null
        /// otherwise; that early return ignores bReturnOriginalParent.
        /// </summary>
        WorkspaceTreeNode NavigateTreeUntilNode(
            string path, SearchPathOptions options, WorkspaceTreeNodeCache wkNodeCache, bool bReturnOriginalParent)
        {
            WorkspaceTreeNode node = mRootNode;
            String currentPath = string.Empty;

            var span = path.AsSpan();

            // Splitting the span yields ranges, so each segment is passed to GetChild as a span
            // rather than as a new string.
            foreach (var token in System.MemoryExtensions.Split(span, '/')) {
                if (token.GetOffsetAndLength(path.Length).Length == 0)
                    continue;

                WorkspaceTreeNode child;

                // The first path is not cached. Only intermediate paths
                // are cached. So, if we have path a/b/c in the cache, the
                // cached path will be a/b.
                // We don't want to cache the last path since it will never be found.
                // Instead, we would like to find it on the cached nodes
                if (wkNodeCache != null)
                {
                    currentPath = span.Slice(0, token.End.GetOffset(span.Length)).ToString();
                    child = wkNodeCache.GetWorkspaceTreeNode(currentPath);
                    if (child != null) {
                        node = child;
                        continue;
                    }
                }

                child = WorkspaceNodeOperations.GetChild(node, span[token]);

                if (child == null)
                {
                    if (IsOptionEnabled(options, SearchPathOptions.LastControlledNodeOnPath))
                    {
                        return node;
                    }

                    return null;
                }

                node = child;

                // if the node was in cache we do not have to add it
                // again to it
                if (wkNodeCache != null && node.RevInfo.Type == EnumRevisionType.enDirectory)
                    wkNodeCache.SaveWorkspaceTreeNode(currentPath, node);
            }

            return bReturnOriginalParent ? node.Parent : node;
        }

        readonly WorkspaceInfo mWkInfo;
        WorkspaceTreeNode mRootNode;
        /// <summary>
        /// The separator used when cleaning client paths; cm paths are always cleaned with '/'.
        /// </summary>
        readonly string mPathStrSeparator;
    }
}
