/*
 * Exposes DiskChangesSearcher's change detection to callers that supply the file system, workspace
 * and changed trees directly. GetChanges runs ProcessChanges from the workspace client path with
 * infinite recursion depth. It uses the filters, tree handler, reader, file type checker and
 * change types held by the base class. The result then goes through
 * SearchChanges.SplitModifiedMovedChanges.Split before it is returned.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using static Codice.Client.Common.FsReader;
using Codice.Client.Common.Threading;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class TestDiskChangesSearcher : DiskChangesSearcher
    {
        public TestDiskChangesSearcher(
            WorkspaceInfo wkInfo,
            WorkspaceStatusOptions options,
            MovedMatchingOptions matchingOptions,
            IWorkspaceTreeHandler treeHandler,
            ICloakedFilter cloakedFilter,
            IIgnoredFilter ignoredFilter,
            HiddenChangesFilesFilter hiddenChangedFilter,
            IChangesContentDownloader downloader,
            IFsNodeReader fsReader)
            : base(
                wkInfo,
                options,
                matchingOptions,
                treeHandler,
                cloakedFilter,
                ignoredFilter,
                hiddenChangedFilter,
                downloader,
                fsReader)
        {
        }

        /// <summary>
        /// Each call builds a new NeedPrivates from the current mTypesToSearch, so no state is
        /// carried between calls.
        /// </summary>
        public List<ChangeInfo> GetChanges(
            FsNode fsRoot,
            WorkspaceTreeNode wkRoot,
            TreeChangedNode chgRoot)
        {
            List<ChangeInfo> result = ProcessChanges(
                mWkInfo.ClientPath,
                fsRoot,
                wkRoot,
                chgRoot,
                SearchChanges.RecursionDepth.Infinity,
                mWkInfo,
                mOptions,
                mIgnoredFilter,
                mCloakedFilter,
                mTypesToSearch,
                mHiddenChangedFilter,
                mTreeHandler,
                mFsReader,
                mFileTypeChecker,
                new NeedPrivates(mTypesToSearch),
                null);

            // Runs on the full result list after ProcessChanges, and that same list is returned.
            SearchChanges.SplitModifiedMovedChanges.Split(
                result,
                mOptions,
                mTypesToSearch,
                mFileTypeChecker);

            return result;
        }
    }
}
