/*
 * Exposes the change-matching steps for tests that supply in-memory trees instead of reading the
 * disk. GetChanges runs DiskChangesSearcher.ProcessChanges on the given file system, workspace and
 * changed trees. It uses the same type mask, local move option and NeedPrivates filter that
 * ChangeMatchesSearcher.Search uses. GetMatches passes its arguments straight to ObtainMatches.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.Config;
using Codice.Client.Commands;
using Codice.Client.Commands.Merge;
using Codice.Client.Commands.Tree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.Utils;

using TreeNode = Codice.Client.Commands.WkTree.WorkspaceTreeNode;

namespace Codice.Client.BaseCommands
{
    public static class TestChangeMatchesSearcher
    {
        public static List<ChangeInfo> GetChanges(
            FsNode fsRoot,
            TreeNode wkRoot,
            TreeChangedNode chgRoot,
            IGlobalConfig globalConfig,
            WorkspaceInfo wkInfo,
            string changePath,
            IWorkspaceTreeHandler treeHandler,
            CloakedFilesFilter cloakedFilter,
            IIgnoredFilter ignoredFilter,
            HiddenChangesFilesFilter hiddenChangedFilter,
            Codice.Client.Common.FsReader.IFsNodeReader fsReader)
        {
            // The workspace client path is passed unchanged here, where Search passes it through
            // SearchChanges.GetFixedPath. The FileTypeChecker is built with false, where Search
            // uses true.
            return DiskChangesSearcher.ProcessChanges(wkInfo.ClientPath, fsRoot, wkRoot, chgRoot,
                SearchChanges.RecursionDepth.Infinity,
                wkInfo,
                WorkspaceStatusOptions.CalculateLocalMoves,
                ignoredFilter,
                cloakedFilter,
                ChangeMatchesSearcher.TYPES_TO_SEARCH,
                hiddenChangedFilter,
                treeHandler,
                new FsReader(fsReader),
                new FileTypeChecker(globalConfig, wkInfo, false),
                new ChangeMatchesSearcher.NeedPrivates(changePath),
                null);
        }

        public static List<ChangeInfo> GetMatches(
            IList<ChangeInfo> changes,
            string changePath,
            bool bIsVfs,
            bool bIsDirectory,
            MovedMatchingOptions matchingOptions,
            IChangesContentDownloader downloader)
        {
            return ChangeMatchesSearcher.ObtainMatches(changes, changePath,
                bIsVfs, bIsDirectory, matchingOptions, downloader);
        }
    }
}
