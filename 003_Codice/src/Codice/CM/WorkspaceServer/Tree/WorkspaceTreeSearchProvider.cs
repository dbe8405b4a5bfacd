/*
 * Searches the loaded workspace tree for entries whose names match a pattern using
 * CaseInsensitiveRegExpMatcher, and reports each match to the notifier as soon as it is found.
 * StartSearch takes the cached tree and holds its reader lock for the whole walk. The walk
 * recurses depth first from the node at the workspace client path. The notifier's cancel flag is
 * checked around every step, so a cancelled search stops after at most the notification in
 * progress. Xlink nodes count as directories and are searched as well.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;

namespace Codice.CM.WorkspaceServer.Tree
{
    public class WorkspaceTreeSearchProvider : ISearchProvider
    {
        public WorkspaceTreeSearchProvider(WorkspaceInfo wkInfo)
        {
            if (wkInfo == null)
                throw new ArgumentNullException("wkInfo");

            mWkInfo = wkInfo;
        }

        public void StartSearch(string searchPattern, ISearchNotifier searchNotifier)
        {
            WorkspaceTree wkTree = WorkspaceTreeCache.GetWorkspaceTree(mWkInfo);

            wkTree.AcquireReaderLock();

            try
            {
                WorkspaceTreeNode currentNode =
                    wkTree.UnsafeGetInternalNode(mWkInfo.ClientPath);

                // The matcher is kept in a field, which IsMatch reads throughout the recursion,
                // and it is replaced on every StartSearch.
                mMatcher = new CaseInsensitiveRegExpMatcher(searchPattern);
                SearchRecurse(mWkInfo.ClientPath, currentNode, searchNotifier);
            }
            finally
            {
                wkTree.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Matching and descent are independent: a directory is reported when its own name matches,
        /// and it is searched whether or not it matches.
        /// </summary>
        void SearchRecurse(
            string path, WorkspaceTreeNode node, ISearchNotifier searchNotifier)
        {
            if (searchNotifier.IsCancelled())
                return;

            if (!node.HasChildren)
                return;

            foreach (WorkspaceTreeNode child in node.Children)
            {
                if (searchNotifier.IsCancelled())
                    return;

                if (IsMatch(child.Name))
                {
                    if (searchNotifier.IsCancelled())
                        return;

                    NotifySearchResult(path, child, searchNotifier);
                }

                if (searchNotifier.IsCancelled())
                    return;

                if (IsDirectory(child))
                {
                    SearchRecurse(
                        Path.Combine(path, child.Name),
                        child,
                        searchNotifier);
                }
            }
        }

        /// <summary>
        /// Xlink nodes count as directories even without revision info. Any other node that lacks
        /// revision info counts as a file.
        /// </summary>
        bool IsDirectory(WorkspaceTreeNode node)
        {
            if (XlinkWorkspaceTreeNode.IsXlinkWkNode(node))
                return true;

            if (node.RevInfo == null)
                return false;

            return node.RevInfo.Type == EnumRevisionType.enDirectory;
        }

        void NotifySearchResult(
            string path,
            WorkspaceTreeNode node,
            ISearchNotifier searchNotifier)
        {
            // Example: with path C:\wk\src and child a.cs, the full path is C:\wk\src\a.cs. The
            // location passed is the workspace-relative form of C:\wk\src, which is the parent and
            // not the item.
            string cmPath = Path.Combine(path, node.Name);

            SearchResult result = new PathSearchResult(
                node.Name,
                new string[] { WorkspacePath.GetWorkspaceRelativePath(
                    mWkInfo.ClientPath, path) },
                cmPath,
                IsDirectory(node));

            searchNotifier.NotifySearchResult(result);
        }

        bool IsMatch(string name)
        {
            return mMatcher.Matches(name);
        }

        CaseInsensitiveRegExpMatcher mMatcher;
        WorkspaceInfo mWkInfo;
    }
}
