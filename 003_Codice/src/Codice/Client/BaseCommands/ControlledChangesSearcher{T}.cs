/*
 * Builds the list of workspace changes under a path by walking two trees together: the changed
 * tree from IAdaptTreeNode.GetChangedTreeForPath and the workspace tree of node type T. The whole
 * walk runs under the adapter's reader lock and recurses depth-first. Each node's ChangeInfo is
 * added after its children's, so a directory can be marked DirWithChanges from what its children
 * returned. Deleted and moved-source children are taken from the changed tree. Other children come
 * from the workspace tree and are matched to change nodes by name. When the walk ends, modified
 * and moved entries in the finished list are split in one pass.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public class ControlledChangesSearcher<T> : SearchChanges.ISearchChanges where T : class
    {
        /// <summary>
        /// mTypesToSearch is derived from the options once here, so every filter step in the walk
        /// uses the same set of wanted change types.
        /// </summary>
        public ControlledChangesSearcher(
            WorkspaceInfo wkInfo,
            WorkspaceStatusOptions options,
            IAdaptTreeNode adaptTree,
            ICloakedFilter cloakedFilter,
            FileTypeChecker fileTypeChecker)
        {
            mWkInfo = wkInfo;
            mOptions = options;
            mAdaptTree = adaptTree;
            mFileTypeChecker = fileTypeChecker;
            mCloakedFilter = cloakedFilter;
            mTypesToSearch = SearchChanges.TypesToSearch.Get(options);
        }

        List<ChangeInfo> SearchChanges.ISearchChanges.Search(
            ref WorkspaceStatusTimes statusTimes,
            out List<FileWithContentUnchangedAndTimestampModified> unchangedFiles)
        {
            // A full search starts at the client path, after FixWindowsRootVolumePath, and uses
            // unlimited recursion.
            string clientPath = FixWindowsRootVolumePath.Fix(mWkInfo.ClientPath);

            return ((SearchChanges.ISearchChanges)this).SearchOnPath(
                clientPath, SearchChanges.RecursionDepth.Infinity, ref statusTimes, out unchangedFiles);
        }

        List<ChangeInfo> SearchChanges.ISearchChanges.SearchOnPath(
            string fixedPath, SearchChanges.RecursionDepth depth,
            ref WorkspaceStatusTimes statusTimes,
            out List<FileWithContentUnchangedAndTimestampModified> fileTimestamps)
        {
            // This searcher produces no timestamp list, so callers always get null.
            fileTimestamps = null;

            List<ChangeInfo> result = new List<ChangeInfo>();

            int start = Environment.TickCount;

            // The lock covers both tree lookups and the whole walk, including tree lookups for
            // moved items. The finally block releases it on every exit, including the early return
            // below.
            mAdaptTree.AcquireReaderLock();

            try
            {
                TreeChangedNode chgNode = mAdaptTree.GetChangedTreeForPath(fixedPath);

                mLog.DebugFormat(
                    "GetTreeChangedNode: {0} ms",
                    Environment.TickCount - start);

                // With no changed tree and ShowUpToDate off, there is nothing to report and an
                // empty list is returned. With ShowUpToDate on, the walk continues so up-to-date
                // items still get entries.
                if (chgNode == null &&
                    !SearchChanges.OptionEnabled.Is(mOptions, WorkspaceStatusOptions.ShowUpToDate))
                    return result;

                start = Environment.TickCount;

                // bRecurse is true only for Infinity depth.
                T wkNode = mAdaptTree.GetTreeForPath(
                    fixedPath,
                    depth == SearchChanges.RecursionDepth.Infinity);

                mLog.DebugFormat(
                    "GetWorkspaceTree: {0} ms",
                    Environment.TickCount - start);

                ProcessChanges(fixedPath, chgNode, wkNode, result, depth);
            }
            finally
            {
                mAdaptTree.ReleaseReaderLock();
            }

            mLog.Debug("-------ProcessChanges:--------\n");
            mLog.DebugFormat(
                "timerProcessChange {0} ms, {1} times\n",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerProcessChange),
                StatTimer.GetHitCount(StatTimer.KnownTimers.timerProcessChange));

            return result;
        }

        /// <summary>
        /// This is the entry point of the walk. The starting path also serves as basePath for
        /// moved-item checks, and there is no parent mount. The split runs only once the full list
        /// has been built.
        /// </summary>
        protected void ProcessChanges(
            string path, TreeChangedNode chgNode, T wkNode,
            IList<ChangeInfo> changes,
            SearchChanges.RecursionDepth depth)
        {
            int start = Environment.TickCount;

            ProcessChanges(
                path, chgNode, wkNode, null, changes, depth, path);

            mLog.DebugFormat(
                "Process changes: {0} ms",
                Environment.TickCount - start);

            start = Environment.TickCount;

            SearchChanges.SplitModifiedMovedChanges.Split(
                changes, mOptions, mTypesToSearch, mFileTypeChecker);

            mLog.DebugFormat(
                "SplitModifiedMovedChanges: {0} ms",
                Environment.TickCount - start);
        }

        /// <summary>
        /// Handles one node and, depending on depth and options, its subtree. It returns
        /// ProcessChange's result for this node, which is how a parent learns that a child reported
        /// something other than UpToDate.
        /// </summary>
        private bool ProcessChanges(
            string path, TreeChangedNode chgNode, T wkNode,
            MountPointWithPath parentMount,
            IList<ChangeInfo> changes,
            SearchChanges.RecursionDepth depth,
            string basePath)
        {
            // chgNode may be null for items with no recorded change. The xlink comes from the
            // workspace node.
            ChangeTypes types = SearchChanges.GetChangeTypes.Get(path, chgNode, mAdaptTree.GetXlink(wkNode), mCloakedFilter);

            types = SearchChanges.CheckOutOfDateStructureNode(types, chgNode);

            // The mount is resolved before recursing because children receive it as their parent
            // mount.
            MountPointWithPath mount = mAdaptTree.GetMountPointForPath(
                path, chgNode, wkNode, parentMount);

            if (NeedToProcessChildren(chgNode, wkNode, depth))
            {
                // The non-short-circuit | makes both calls run even when the first one already
                // returned true. With || the non-deleted children would be skipped and their
                // entries lost.
                if (ProcessDeletedChildren(path, chgNode, mount, changes, basePath) |
                    ProcessNonDeletedChildren(path, chgNode, wkNode, mount, changes, depth, basePath))
                    types |= ChangeTypes.DirWithChanges;
            }

            return ProcessChange(
                path, wkNode, chgNode, mount, parentMount,
                types, changes, basePath);
        }

        /// <summary>
        /// Reports children that exist only in the changed tree as Deleted or MovedSrc. They have
        /// no workspace node, so default(T), which is null because T is a class, and a null xlink
        /// are passed. The method does nothing when neither type is wanted.
        /// </summary>
        private bool ProcessDeletedChildren(
           string path, TreeChangedNode chgNode, MountPointWithPath mount,
           IList<ChangeInfo> changes, string basePath)
        {
            if (chgNode == null || !chgNode.HasChildren)
                return false;

            if (!SearchChanges.IsAnyTypeNeeded(ChangeTypes.Deleted | ChangeTypes.MovedSrc, mTypesToSearch))
                return false;

            bool bIsChanged = false;

            foreach (TreeChangedNode child in chgNode.Children)
            {
                if (!child.Deleted && !child.MovedSrc)
                    continue;

                string childPath = Path.Combine(path, child.Name);

                MountPointWithPath childMount = mAdaptTree.GetMountPointForPath(
                    childPath, child, default(T), mount);

                // |= keeps the loop running past the first change, so every deleted or moved child
                // gets its entry.
                bIsChanged |= ProcessChange(
                    childPath, default(T), child, childMount, mount,
                    SearchChanges.GetChangeTypes.Get(childPath, child, null, mCloakedFilter), changes, basePath);
            }

            return bIsChanged;
        }

        /// <summary>
        /// Each workspace child is paired with the change node of the same name. The pair is null
        /// when the parent has no change node or no child by that name.
        /// </summary>
        private bool ProcessNonDeletedChildren(
            string path, TreeChangedNode chgNode, T wkNode,
            MountPointWithPath mount,
            IList<ChangeInfo> changes,
            SearchChanges.RecursionDepth depth,
            string basePath)
        {
            if (!mAdaptTree.HasChildren(wkNode))
                return false;

            // Children depth is used up at this level: children get None, so NeedToProcessChildren
            // stops at them, while Infinity passes through unchanged. For example, a Children
            // search on a directory reports the directory and its direct entries but not its
            // grandchildren.
            SearchChanges.RecursionDepth childDepth =
                depth == SearchChanges.RecursionDepth.Children ?
                    SearchChanges.RecursionDepth.None : depth;

            bool bIsChanged = false;

            foreach (T child in mAdaptTree.GetChildren(wkNode))
            {
                string childName = mAdaptTree.GetName(child);

                TreeChangedNode childChgNode = chgNode == null ? null :
                    (chgNode.GetChildByName(childName) as TreeChangedNode);

                bIsChanged |= ProcessChanges(
                    Path.Combine(path, childName),
                    childChgNode, child, mount,
                    changes, childDepth, basePath);
            }

            return bIsChanged;
        }

        /// <summary>
        /// Decides whether to descend. It never does at depth None, into a deleted node, or into a
        /// non-directory. It always does when the change node has children. Otherwise it descends
        /// only when the workspace node has children and ShowUpToDate is on.
        /// </summary>
        private bool NeedToProcessChildren(TreeChangedNode chgNode, T wkNode,
            SearchChanges.RecursionDepth depth)
        {
            if (depth == SearchChanges.RecursionDepth.None)
                return false;

            if (chgNode == null)
                return mAdaptTree.HasChildren(wkNode) &&
                    SearchChanges.OptionEnabled.Is(mOptions, WorkspaceStatusOptions.ShowUpToDate);

            if (chgNode.Deleted)
                return false;

            if (!chgNode.IsDirectory())
                return false;

            if (chgNode.HasChildren)
                return true;

            return mAdaptTree.HasChildren(wkNode) &&
                SearchChanges.OptionEnabled.Is(mOptions, WorkspaceStatusOptions.ShowUpToDate);
        }

        /// <summary>
        /// Adds one ChangeInfo unless filtering leaves no types. Empty types become UpToDate before
        /// filtering, so an unchanged item is kept only when UpToDate is wanted. Returns true when
        /// the stored types contain anything besides UpToDate, so an up-to-date file returns false
        /// and does not mark its directory.
        /// </summary>
        private bool ProcessChange(
            string path, T wkNode, TreeChangedNode chgNode,
            MountPointWithPath mount, MountPointWithPath parentMount,
            ChangeTypes types, IList<ChangeInfo> changes, string basePath)
        {
            if (ChangeTypesOperator.IsEmpty(types))
                types |= ChangeTypes.UpToDate;

            types = SearchChanges.GetNeededTypes(types, mTypesToSearch);
            if (ChangeTypesOperator.IsEmpty(types))
                return false;

            int start = Environment.TickCount;

            try
            {
                // A moved source is reported at its destination. When IsMovedDstOutsideBasePath is
                // false, nothing is added here. Otherwise the types, change node, path and
                // workspace node all switch to the destination, with a non-recursive tree lookup
                // for the new path.
                if (ChangeTypesOperator.ContainsAny(types, ChangeTypes.MovedSrc))
                {
                    if (!SearchChanges.IsMovedDstOutsideBasePath(chgNode, basePath, mWkInfo.ClientPath))
                        return false;

                    types = SearchChanges.ReplaceMovedSrcByMovedType(types);
                    chgNode = SearchChanges.GetMovedDestination(chgNode);
                    path = chgNode.GetClientPath(mWkInfo.ClientPath);
                    wkNode = mAdaptTree.GetTreeForPath(path, false);
                }

                ChangeInfo change = SearchChanges.CreateChange.Create(
                    path,
                    types,
                    mAdaptTree.GetFsNode(types, wkNode),
                    mAdaptTree.GetRevisionInfo(wkNode),
                    mAdaptTree.GetFileLocalInfo(wkNode),
                    mAdaptTree.GetXlink(wkNode),
                    chgNode,
                    mount,
                    parentMount,
                    0,
                    mWkInfo,
                    mFileTypeChecker);

                changes.Add(change);

                return ChangeTypesOperator.ContainsOther(types, ChangeTypes.UpToDate);
            }
            finally
            {
                // Runs on every exit after filtering, including the early return for moves. The
                // timer therefore counts each call that got past GetNeededTypes.
                StatTimer.UpdateTimer(
                    StatTimer.KnownTimers.timerProcessChange, start);
            }
        }

        /// <summary>
        /// Adapter over the workspace tree type T. The node getters and GetMountPointForPath must
        /// accept default(T), which is null, for items that exist only in the changed tree.
        /// </summary>
        public interface IAdaptTreeNode
        {
            MountPointWithPath GetMountPointForPath(
                string path, TreeChangedNode chgNode, T wkNode,
                MountPointWithPath parentMount);

            T GetTreeForPath(string path, bool bRecurse);

            TreeChangedNode GetChangedTreeForPath(string path);

            RevisionInfo GetRevisionInfo(T node);
            FsNode GetFsNode(ChangeTypes changeTypes, T node);
            FileLocalInfo GetFileLocalInfo(T node);
            ClientXlink GetXlink(T node);

            string GetName(T node);

            bool HasChildren(T node);
            List<T> GetChildren(T node);

            void AcquireReaderLock();
            void ReleaseReaderLock();
        }

        /// <summary>
        /// These fields are assigned only in the constructor in this class and are read throughout
        /// the walk.
        /// </summary>
        protected WorkspaceStatusOptions mOptions;
        protected WorkspaceInfo mWkInfo;
        protected IAdaptTreeNode mAdaptTree;
        protected ICloakedFilter mCloakedFilter;
        protected ChangeTypes mTypesToSearch;
        protected FileTypeChecker mFileTypeChecker;

        static readonly ILog mLog = LogManager.GetLogger("WorkspaceStatus: ControlledChangesSearcher");
    }
}
