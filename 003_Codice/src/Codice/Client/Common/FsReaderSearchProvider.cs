/*
 * Searches the workspace tree on disk for entries whose names match a case-insensitive regular
 * expression, reporting each match to a notifier as it is found. StartSearch stores the matcher on
 * the instance and then walks depth-first from the workspace root, so one provider runs one search
 * at a time. Cancellation is polled before and after each directory listing and around every node,
 * and a null listing skips that directory.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class FsReaderSearchProvider : ISearchProvider
    {
        public FsReaderSearchProvider(WorkspaceInfo wkInfo)
        {
            mWorkspaceInfo = wkInfo;
        }

        public void StartSearch(string searchPattern, ISearchNotifier searchNotifier)
        {
            mMatcher = new CaseInsensitiveRegExpMatcher(searchPattern);
            SearchRecurse(mWorkspaceInfo.ClientPath, searchNotifier);
        }

        void SearchRecurse(string path, ISearchNotifier searchNotifier)
        {
            if (searchNotifier.IsCancelled())
                return;

            IReadOnlyList<FsNode> fsNodes = mFsReader.GetNodes(path);

            if (searchNotifier.IsCancelled())
                return;

            if (fsNodes == null)
                return;

            foreach (FsNode fsNode in fsNodes)
            {
                if (IsMatch(fsNode.Name))
                {
                    if (searchNotifier.IsCancelled())
                        return;

                    NotifySearchResult(path, fsNode, searchNotifier);
                }

                if (searchNotifier.IsCancelled())
                    return;

                // Every directory is descended whether or not its own name matched.
                if (fsNode.IsDir)
                {
                    SearchRecurse(Path.Combine(path, fsNode.Name), searchNotifier);
                }
            }
        }

        void NotifySearchResult(
            string path,
            FsNode child,
            ISearchNotifier searchNotifier)
        {
            string fullPath = Path.Combine(path, child.Name);

            // Each result carries the entry name, its parent's workspace-relative path as a
            // one-element array, the full disk path, and whether it is a directory.
            SearchResult searchResult = new PathSearchResult(
                child.Name,
                new string[] { WorkspacePath.GetWorkspaceRelativePath(
                    mWorkspaceInfo.ClientPath,
                    path) },
                fullPath,
                child.IsDir);

            searchNotifier.NotifySearchResult(searchResult);
        }

        bool IsMatch(string name)
        {
            return mMatcher.Matches(name);
        }

        WorkspaceInfo mWorkspaceInfo;
        CaseInsensitiveRegExpMatcher mMatcher;
        FsReader mFsReader = new FsReader();
    }
}
