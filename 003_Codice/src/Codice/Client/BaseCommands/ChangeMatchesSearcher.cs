/*
 * Decides whether the item at one path is the source or destination of a local move. Search checks
 * that the path is inside the workspace and on disk. It then runs a disk status over the whole
 * workspace, limited to Private and LocallyDeleted entries with local move calculation, and passes
 * a NeedPrivates filter so that private entries are only gathered around that path. ObtainMatches
 * narrows those changes, runs the file or directory moved searcher, and keeps only matches whose
 * path is the requested one. Whether the path is a directory is recorded once, in the constructor,
 * and that value is what Search uses later.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.Config;
using Codice.Client.Commands;
using Codice.Client.Commands.Merge;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class ChangeMatchesSearcher
    {
        internal ChangeMatchesSearcher(
            IGlobalConfig globalConfig,
            WorkspaceInfo wkInfo,
            string changePath,
            MovedMatchingOptions matchingOptions,
            IWorkspaceTreeHandler treeHandler,
            ICloakedFilter cloakedFilter,
            IIgnoredFilter ignoredFilter,
            IHiddenChangesFilter hiddenChangedFilter,
            IChangesContentDownloader downloader,
            FsReader.IFsNodeReader fsReader)
        {
            mWkInfo = wkInfo;
            mFileTypeChecker = new FileTypeChecker(globalConfig, wkInfo, true);
            mTreeHandler = treeHandler;
            mCloakedFilter = cloakedFilter;
            mIgnoredFilter = ignoredFilter;
            mHiddenChangedFilter = hiddenChangedFilter;
            mDownloader = downloader;
            mMatchingOptions = matchingOptions;
            mFsReader = new FsReader(fsReader);

            mChangePath = changePath;
            // Read from disk at construction time; if the path changes kind before Search runs,
            // the stored value is still used.
            mbIsDirectory = BaseServices.DirectoryExists(changePath);
        }

        internal List<ChangeInfo> Search(ref WorkspaceStatusTimes statusTimes)
        {
            // A path outside the workspace client path, or one not on disk, raises CmException
            // with the "ISNOT_WK" key.
            if (!PathHelper.IsContainedOn(mChangePath, mWkInfo.ClientPath) ||
                !BaseServices.IsOnDisk(mChangePath))
                throw new CmException("ISNOT_WK", mChangePath);

            // The scan starts at the workspace root with infinite depth, not at changePath, so a
            // deleted item anywhere in the workspace can pair with a private item at changePath.
            List<ChangeInfo> changes = DiskChangesSearcher.GetChanges(
                SearchChanges.GetFixedPath(mWkInfo.ClientPath, false),
                SearchChanges.RecursionDepth.Infinity,
                mWkInfo,
                WorkspaceStatusOptions.CalculateLocalMoves,
                mIgnoredFilter,
                mCloakedFilter,
                TYPES_TO_SEARCH,
                mHiddenChangedFilter,
                mTreeHandler,
                mFsReader,
                mFileTypeChecker,
                new NeedPrivates(mChangePath),
                null);

            // Null or empty results are returned as they are, so callers can get null back.
            if (changes == null || changes.Count == 0)
                return changes;

            return ObtainMatches(changes, mChangePath, mWkInfo.IsDynamic, mbIsDirectory, mMatchingOptions,
                mDownloader);
        }

        internal static List<ChangeInfo> ObtainMatches(
            IList<ChangeInfo> changes,
            string changePath,
            bool bIsVfs,
            bool bIsDirectory,
            MovedMatchingOptions matchingOptions,
            IChangesContentDownloader downloader)
        {
            // For a file path, directory entries are removed first so that only file moves are
            // considered.
            if (!bIsDirectory)
                FilterDirectoryChanges(changes);

            // Private directories that contain changePath are removed so that they cannot be
            // paired in place of the path itself.
            FilterPrivateParents(changes, changePath);

            DiskFileMovedSearcher fileSearcher = new DiskFileMovedSearcher(matchingOptions, bIsVfs, downloader);
            List<ChangeInfo> matches = fileSearcher.GetMatches(changes);

            // For a directory path, the directory searcher's result replaces the file matches
            // found just above.
            if (bIsDirectory)
            {
                DiskDirectoryMovedSearcher directorySearcher =
                    new DiskDirectoryMovedSearcher(matchingOptions, TYPES_TO_SEARCH, bIsVfs, false);
                matches = directorySearcher.GetMatches(changes);
            }

            return GetValidMatches(matches, changePath);
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift entries that have not been visited yet.
        /// </summary>
        private static void FilterPrivateParents(IList<ChangeInfo> changes, string changePath)
        {
            for (int i = (changes.Count - 1); i >= 0; i--)
            {
                ChangeInfo candidate = changes[i];

                if (!ChangeTypesOperator.AreAllSet(candidate.ChangeTypes, ChangeTypes.Private))
                    continue;

                if (!PathHelper.IsParentOf(candidate.Path, changePath))
                    continue;

                changes.RemoveAt(i);
            }
        }

        private static void FilterDirectoryChanges(IList<ChangeInfo> changes)
        {
            for (int i = (changes.Count - 1); i >= 0; i--)
            {
                ChangeInfo change = changes[i];

                if (!SearchChanges.IsDirectory(change.LocalInfo, change.RevInfo))
                    continue;

                changes.RemoveAt(i);
            }
        }

        /// <summary>
        /// Keeps only matches whose Path equals changePath; for example, with changePath /wk/b.txt,
        /// a move to /wk/b.txt is kept and a move to /wk/c.txt is dropped. Null or empty input is
        /// returned unchanged.
        /// </summary>
        private static List<ChangeInfo> GetValidMatches(List<ChangeInfo> matches, string changePath)
        {
            if (matches == null || matches.Count == 0)
                return matches;

            List<ChangeInfo> result = new List<ChangeInfo>();
            foreach (ChangeInfo change in matches)
            {
                if (!PathHelper.IsSamePath(change.Path, changePath))
                    continue;

                result.Add(change);
            }

            return result;
        }

        /// <summary>
        /// Asks for private entries only where the scanned path lies inside changePath or
        /// changePath lies inside it, meaning its ancestors and descendants.
        /// </summary>
        internal class NeedPrivates : DiskChangesSearcher.INeedPrivates
        {
            internal NeedPrivates(string changePath)
            {
                mChangePath = changePath;
            }

            bool DiskChangesSearcher.INeedPrivates.NeedPrivates(string path)
            {
                return PathHelper.IsContainedOn(mChangePath, path) || PathHelper.IsContainedOn(path, mChangePath);
            }

            string mChangePath;
        }

        string mChangePath;

        protected bool mbIsDirectory;

        WorkspaceInfo mWkInfo;
        IWorkspaceTreeHandler mTreeHandler;
        ICloakedFilter mCloakedFilter;
        FileTypeChecker mFileTypeChecker;
        IIgnoredFilter mIgnoredFilter;
        IHiddenChangesFilter mHiddenChangedFilter;
        IChangesContentDownloader mDownloader;
        MovedMatchingOptions mMatchingOptions;
        FsReader mFsReader;

        /// <summary>
        /// Only private and locally deleted entries are gathered; TestChangeMatchesSearcher and the
        /// directory searcher use this same mask.
        /// </summary>
        internal const ChangeTypes TYPES_TO_SEARCH = ChangeTypes.Private | ChangeTypes.LocallyDeleted;
        internal const WorkspaceStatusOptions OPTIONS = WorkspaceStatusOptions.CalculateLocalMoves;
    }
}
