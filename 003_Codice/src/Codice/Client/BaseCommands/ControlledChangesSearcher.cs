/*
 * Walks the workspace tree and a tree of changed nodes side by side, and collects a flat list of
 * ChangeInfo entries for controlled items. Search normalizes the client root path and hands it to
 * SearchOnPath with infinite depth. SearchOnPath holds the tree handler's reader lock while it
 * fetches both trees and runs the recursive ProcessChanges. For each directory, ProcessChanges
 * first emits deleted or moved-source children found only in the change tree, then recurses
 * through the workspace children, and flags the directory with DirWithChanges when a child
 * reported a change. After the walk, the list is passed to
 * SearchChanges.SplitModifiedMovedChanges.Split, and a test subclass runs the same walk on trees
 * handed in directly.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.Client.BaseCommands.Config;
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public class ControlledChangesSearcher : SearchChanges.ISearchChanges
    {
        protected WorkspaceStatusOptions mOptions;
        protected WorkspaceInfo mWkInfo;
        protected IWorkspaceTreeHandler mTreeHandler;
        protected ICloakedFilter mCloakedFilter;
        protected FileTypeChecker mFileTypeChecker;

        /// <summary>
        /// Computed once from the options in the constructor. It filters which types end up in an
        /// entry and decides whether the change tree is scanned for deleted or moved children at
        /// all.
        /// </summary>
        protected ChangeTypes mTypesToSearch = ChangeTypes.None;

        public ControlledChangesSearcher(
            WorkspaceInfo wkInfo,
            WorkspaceStatusOptions options,
            IWorkspaceTreeHandler treeHandler,
            ICloakedFilter cloakedFilter,
            FileTypeChecker fileTypeChecker)
        {
            mWkInfo = wkInfo;
            mOptions = options;
            mTreeHandler = treeHandler;
            mFileTypeChecker = fileTypeChecker;
            mCloakedFilter = cloakedFilter;

            mTypesToSearch = SearchChanges.TypesToSearch.Get(options);
        }

        List<ChangeInfo> SearchChanges.ISearchChanges.Search(
            ref WorkspaceStatusTimes statusTimes,
            out List<FileWithContentUnchangedAndTimestampModified> unchangedFiles)
        {
            string fixedPath =
                FixWindowsRootVolumePath.Fix(mWkInfo.ClientPath);

            return ((SearchChanges.ISearchChanges)this).SearchOnPath(
                fixedPath, SearchChanges.RecursionDepth.Infinity,
                ref statusTimes, out unchangedFiles);
        }

        List<ChangeInfo> SearchChanges.ISearchChanges.SearchOnPath(
            string fixedPath,
            SearchChanges.RecursionDepth depth,
            ref WorkspaceStatusTimes statusTimes,
            out List<FileWithContentUnchangedAndTimestampModified> fileTimestamps)
        {
            // No code in this searcher assigns this out parameter again, so callers always get
            // null from it.
            fileTimestamps = null;

            List<ChangeInfo> changes = new List<ChangeInfo>();

            int startTime = Environment.TickCount;

            // The lock is held across both tree lookups and the whole walk. The finally block
            // releases it on every path, including the early return below and any exception.
            mTreeHandler.AcquireReaderLock(mWkInfo);

            try
            {
                TreeChangedNode chgNode = SearchChanges.GetTreeChangedNode(
                    mWkInfo, fixedPath, mTreeHandler);

                mLog.DebugFormat("GetTreeChangedNode: {0} ms",
                    Environment.TickCount - startTime);

                // Without a changed node there is nothing to report unless up-to-date items were
                // requested, so the empty list is returned here.
                if (chgNode == null && !SearchChanges.OptionEnabled.Is(mOptions, WorkspaceStatusOptions.ShowUpToDate))
                {
                    return changes;
                }

                startTime = Environment.TickCount;

                // The workspace node is fetched and walked while the reader lock is still held.
                WorkspaceTreeNode wkNode = mTreeHandler.UnsafeGetInternalWorkspaceTreeNode(
                    mWkInfo, fixedPath);

                mLog.DebugFormat("GetWorkspaceTree: {0} ms",
                    Environment.TickCount - startTime);

                ProcessChanges(fixedPath, chgNode, wkNode, changes, depth);
            }
            finally
            {
                mTreeHandler.ReleaseReaderLock(mWkInfo);
            }

            // The timerProcessChange figures are totals gathered over every ProcessChange call
            // during this walk.
            mLog.Debug("-------ProcessChanges:--------\n");
            mLog.DebugFormat("timerProcessChange {0} ms, {1} times\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerProcessChange),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerProcessChange));

            return changes;
        }

        /// <summary>
        /// Entry point shared with the test subclass. It starts the recursion with no parent mount
        /// and with basePath equal to the starting path, and only splits the results after the
        /// whole tree has been walked.
        /// </summary>
        protected void ProcessChanges(
            string path,
            TreeChangedNode chgNode,
            WorkspaceTreeNode wkNode,
            IList<ChangeInfo> changes,
            SearchChanges.RecursionDepth depth)
        {
            int startTime = Environment.TickCount;

            // The starting path is passed again as basePath so that moved sources found at any
            // depth are checked against the root of this search.
            ProcessChanges(
                path, chgNode, wkNode, null, changes, depth, path);

            mLog.DebugFormat("Process changes: {0} ms",
                Environment.TickCount - startTime);

            startTime = Environment.TickCount;

            SearchChanges.SplitModifiedMovedChanges.Split(
                changes, mOptions, mTypesToSearch, mFileTypeChecker);

            mLog.DebugFormat("SplitModifiedMovedChanges: {0} ms",
                Environment.TickCount - startTime);
        }

        /// <summary>
        /// Classifies one node, recurses into its children when needed, and returns whatever
        /// ProcessChange returns for this node, that is, whether an entry with a type other than
        /// UpToDate was added.
        /// </summary>
        bool ProcessChanges(
            string path,
            TreeChangedNode chgNode,
            WorkspaceTreeNode wkNode,
            MountPointWithPath parentMount,
            IList<ChangeInfo> changes,
            SearchChanges.RecursionDepth depth,
            string basePath)
        {
            ChangeTypes types = SearchChanges.GetChangeTypes.Get(
                path, chgNode,
                XlinkWorkspaceTreeNode.GetXlink(wkNode),
                mCloakedFilter);

            types = SearchChanges.CheckOutOfDateStructureNode(types, chgNode);

            MountPointWithPath mount = SearchChanges.UnsafeWorkspaceGetMountPoint(
                path, chgNode, wkNode, parentMount, mTreeHandler, mWkInfo);

            // Deleted and moved-source children exist only in the change tree and are handled with
            // no workspace node. All other children are reached by walking the workspace tree.
            if (NeedToProcessChildren(chgNode, wkNode, depth))
            {
                bool bHasChildrenChanges = ProcessDeletedChildren(
                    path, chgNode, mount, changes, basePath);

                bHasChildrenChanges |= ProcessNonDeletedChildren(
                    path, chgNode, wkNode, mount, changes,
                    depth, basePath);

                // The directory's own entry records that something below it changed, even when the
                // directory itself is unchanged.
                if (bHasChildrenChanges)
                    types |= ChangeTypes.DirWithChanges;
            }

            return ProcessChange(
                path, wkNode, chgNode, mount, parentMount,
                types, changes, basePath);
        }

        bool ProcessDeletedChildren(
            string path, TreeChangedNode chgNode,
            Codice.CM.Common.Mount.MountPointWithPath mount,
            IList<ChangeInfo> changes, string basePath)
        {
            if (chgNode == null)
                return false;

            if (!chgNode.HasChildren)
                return false;

            // Skips the loop entirely when neither Deleted nor MovedSrc was requested, since every
            // entry it could add would be filtered out.
            if (!SearchChanges.IsAnyTypeNeeded(
                ChangeTypes.Deleted | ChangeTypes.MovedSrc,
                mTypesToSearch))
                return false;

            bool bChanges = false;

            foreach (TreeChangedNode childChgNode in chgNode.Children)
            {
                if (!childChgNode.Deleted && !childChgNode.MovedSrc)
                    continue;

                string childPath = Path.Combine(path, childChgNode.Name);
                // The mount is resolved with a null workspace node, because the deleted child has
                // no entry in the workspace tree.
                MountPointWithPath childMount =
                    SearchChanges.UnsafeWorkspaceGetMountPoint(
                        childPath, childChgNode, null,
                        mount, mTreeHandler, mWkInfo);

                bChanges |= ProcessChange(
                    childPath, null, childChgNode,
                    childMount, mount, 
                    SearchChanges.GetChangeTypes.Get(
                        childPath, childChgNode,
                        null, mCloakedFilter),
                    changes, basePath);
            }

            return bChanges;
        }

        bool ProcessNonDeletedChildren(
            string path, TreeChangedNode chgNode, WorkspaceTreeNode wkNode,
            Codice.CM.Common.Mount.MountPointWithPath mount,
            IList<ChangeInfo> changes, SearchChanges.RecursionDepth depth,
            string basePath)
        {
            if (!SearchChanges.HasChildren(wkNode))
                return false;

            // Depth shrinks only from Children to None. A Children search therefore lists direct
            // children without recursing into them, while an Infinity search stays Infinity at
            // every level.
            SearchChanges.RecursionDepth childDepth = depth ==
                SearchChanges.RecursionDepth.Children ?
                SearchChanges.RecursionDepth.None : depth;

            bool bChanges = false;

            foreach (WorkspaceTreeNode childWkNode in wkNode.Children)
            {
                string childPath = childWkNode.Name;
                // A workspace child with no matching change node gets null, which the recursion
                // treats as unchanged.
                TreeChangedNode childChgNode = chgNode == null ?
                    null : chgNode.GetChildByName(childPath) as TreeChangedNode;

                bChanges |= ProcessChanges(
                    Path.Combine(path, childPath), childChgNode, childWkNode,
                    mount, changes, childDepth, basePath);
            }

            return bChanges;
        }

        /// <summary>
        /// None never recurses, and neither does a deleted or non-directory change node. A missing
        /// change node recurses only when up-to-date items must be listed.
        /// </summary>
        bool NeedToProcessChildren(
            TreeChangedNode chgNode, WorkspaceTreeNode wkNode,
            SearchChanges.RecursionDepth depth)
        {
            if (depth == SearchChanges.RecursionDepth.None)
                return false;

            if (chgNode == null)
                return SearchChanges.HasChildren(wkNode) && SearchChanges.OptionEnabled.Is(
                    mOptions, WorkspaceStatusOptions.ShowUpToDate);

            if (chgNode.Deleted || !chgNode.IsDirectory())
                return false;

            if (chgNode.HasChildren)
                return true;

            // when an external directory is un-xlinked, it doesn't have any
            // child in chgNode. But when --showuptodate is specified, the
            // files of the directory must be listed. That's why this check is needed
            return SearchChanges.HasChildren(wkNode) && SearchChanges.OptionEnabled.Is(
                mOptions, WorkspaceStatusOptions.ShowUpToDate);
        }

        /// <summary>
        /// Builds and adds one entry for a node. Returns false without adding anything when, after
        /// filtering by the requested types, no type remains.
        /// </summary>
        bool ProcessChange(
            string path,
            WorkspaceTreeNode wkNode,
            TreeChangedNode chgNode,
            MountPointWithPath mount,
            MountPointWithPath parentMount,
            ChangeTypes types,
            IList<ChangeInfo> changes,
            string basePath)
        {
            // A node with no detected change is reported as UpToDate, so it can still appear when
            // up-to-date items are requested.
            if (ChangeTypesOperator.IsEmpty(types))
                types |= ChangeTypes.UpToDate;

            types = SearchChanges.GetNeededTypes(types, mTypesToSearch);
            if (ChangeTypesOperator.IsEmpty(types))
                return false;

            int startTime = Environment.TickCount;

            try
            {
                // A moved source is reported at its destination. The path, change node and
                // workspace node are all replaced with the destination's, but only when
                // IsMovedDstOutsideBasePath returns true for this search's base path; otherwise no
                // entry is added.
                if (ChangeTypesOperator.ContainsAny(types, ChangeTypes.MovedSrc))
                {
                    bool bIsValidMoveSrcOutOfBasePath =
                        SearchChanges.IsMovedDstOutsideBasePath(
                            chgNode, basePath, mWkInfo.ClientPath);

                    if (!bIsValidMoveSrcOutOfBasePath)
                        return false;

                    types = SearchChanges.ReplaceMovedSrcByMovedType(types);

                    chgNode = SearchChanges.GetMovedDestination(chgNode);

                    path = chgNode.GetClientPath(mWkInfo.ClientPath);

                    wkNode = mTreeHandler.UnsafeGetInternalWorkspaceTreeNode(
                        mWkInfo, path);
                }

                ChangeInfo change = SearchChanges.CreateChange.Create(
                    path, types, FsNode.Missing,
                    wkNode == null ? null : wkNode.RevInfo,
                    wkNode == null ? null : wkNode.LocalInfo,
                    XlinkWorkspaceTreeNode.GetXlink(wkNode),
                    chgNode, mount, parentMount, 0, mWkInfo,
                    mFileTypeChecker);

                changes.Add(change);

                // Up-to-date entries alone do not count as changes, so they never set
                // DirWithChanges on the parent.
                return ChangeTypesOperator.ContainsOther(types, ChangeTypes.UpToDate);
            }
            finally
            {
                // Runs in finally, so early returns are also counted in the timer.
                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerProcessChange, startTime);
            }
        }

        /// <summary>
        /// A single static logger shared by all instances.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("WorkspaceStatus: " + typeof(ControlledChangesSearcher).Name);
    }

    /// <summary>
    /// Test subclass that builds its FileTypeChecker from the global config. GetChanges runs the
    /// walk on trees given by the caller, without the lock or any tree lookup.
    /// </summary>
    public class TestControlledChangesSearcher : ControlledChangesSearcher
    {
        public TestControlledChangesSearcher(
            IGlobalConfig globalConfig,
            WorkspaceInfo wkInfo,
            WorkspaceStatusOptions options,
            IWorkspaceTreeHandler treeHandler,
            ICloakedFilter cloakedFilter) :
            base(wkInfo, options, treeHandler, cloakedFilter,
                new FileTypeChecker(globalConfig, wkInfo, false))
        {
        }

        public List<ChangeInfo> GetChanges(TreeChangedNode chgRoot, WorkspaceTreeNode wkRoot)
        {
            List<ChangeInfo> changes = new List<ChangeInfo>();

            ProcessChanges(mWkInfo.ClientPath, chgRoot, wkRoot, changes,
                SearchChanges.RecursionDepth.Infinity);

            return changes;
        }
    }
}
