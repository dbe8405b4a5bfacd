/*
 * Gathers everything a checkin needs for a workspace and for each of its xlinks.
 * GenerateCheckinData builds the root instance and runs Initialize, which may normalize the
 * requested paths and reads the shelve and full flags, then runs ProcessChanges. ProcessChanges
 * first generates structure changes for xlinks with pending merges, which can widen the path list.
 * It then builds the changes tree and reads the mount, working branch, loaded changeset and
 * pending merge links. After promoting copied items, it lets XlinkDataSplitter call back
 * AddXlinkChild, which creates one child instance per xlink in Children. Callers later mark
 * instances as discarded or committed, or prune unchanged children with CleanUnchangedChild.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.CheckIn;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.FsNodeReaders;
using Codice.CM.Common;
using Codice.CM.Common.Checkin;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.LogWrapper;
using System;
using Codice.Utils;
using System.IO;

namespace Codice.Client.BaseCommands.CheckIn
{
    /// <summary>
    /// The root instance describes the workspace root mount. Each child made by AddXlinkChild
    /// describes one xlink mount and shares the parent's WorkspaceInfo and flags.
    /// </summary>
    public class CheckinData
    {
        internal TreeChangedNode ChangedTree { get { return mChangedTree; } }
        internal TreeChangedNode XlinkNode { get { return mXlinkNode; } }

        internal WorkspaceInfo WkInfo { get { return mWorkspaceInfo; } }
        internal long LoadedChangesetId { get { return mLoadedChangesetId; } }
        /// <summary>
        /// -1 means no working branch. This is always the case in shelve mode, because
        /// GetWorkingBranch returns null there.
        /// </summary>
        internal long WorkingBrId { get { return mWorkingBranch != null ? mWorkingBranch.Id : -1; } }
        internal BranchInfo WorkingBranch { get { return mWorkingBranch; } }

        internal RepositoryInfo RepInfo { get { return mRepInfo; } }
        internal MountPointWithPath Mount { get { return mMount; } }

        internal bool IsFullCheckin { get { return mbFullCheckin; } }

        internal string WorkspaceBasePath { get { return mWorkspaceBasePath; } }

        internal bool IsDiscarded { get { return mbIsDiscarded; } }

        internal bool IsCommited { get { return mbIsCommitted; } }

        internal PendingMergeLink[] PendingMergeLinks
        {
            get { return mPendingMergeLinks; }
        }

        internal ICheckinChangedPathResolver ChangedPathResolver
        {
            get { return mChangedPathResolver; }
        }

        /// <summary>
        /// Filled by AddXlinkChild, or by BuildForTesting when child instances are passed in.
        /// </summary>
        public List<CheckinData> Children = new List<CheckinData>();
        bool mbIsDiscarded = false;
        bool mbIsCommitted = false;
        TreeChangedNode mChangedTree;
        TreeChangedNode mXlinkNode;
        WorkspaceInfo mWorkspaceInfo;
        BranchInfo mWorkingBranch;
        long mLoadedChangesetId;
        RepositoryInfo mRepInfo;
        MountPointWithPath mMount;
        bool mbFullCheckin;
        bool mbShelve;
        string mWorkspaceBasePath;
        ICheckinChangedPathResolver mChangedPathResolver;
        PendingMergeLink[] mPendingMergeLinks;

        internal interface IAddLocalChangesToChangedTree
        {
            TreeChangedNode Add(
                WorkspaceInfo wkInfo, TreeChangedNode changedNode);
        }

        /// <summary>
        /// Private: instances come only from GenerateCheckinData, AddXlinkChild or BuildForTesting.
        /// </summary>
        CheckinData()
        {
        }

        /// <summary>
        /// Sets only the repository and the children; every other field keeps its default. A null
        /// children array is accepted and leaves Children empty.
        /// </summary>
        public static CheckinData BuildForTesting(
            RepositoryInfo repInfo, params CheckinData[] children)
        {
            CheckinData result = new CheckinData();
            result.mRepInfo = repInfo;
            if (children != null)
                result.Children.AddRange(children);
            return result;
        }

        internal void SetAsDiscarded()
        {
            mbIsDiscarded = true;
        }

        internal void SetAsCommited()
        {
            mbIsCommitted = true;
        }

        internal static CheckinData GenerateCheckinData(
            WorkspaceInfo wkInfo,
            CheckinParams checkinParams,
            IAddLocalChangesToChangedTree addLocalChangesToChangedTree = null)
        {
            CheckinData result = new CheckinData();

            result.Initialize(wkInfo, checkinParams, addLocalChangesToChangedTree);
            return result;
        }

        /// <summary>
        /// The child's xlink node is queued for the pruner to remove from this instance's tree when
        /// nothing under it needs to stay. If the pruner reports that the parent itself was pruned,
        /// this instance's changed tree becomes null. The child is not removed from Children here.
        /// </summary>
        internal void CleanUnchangedChild(CheckinData child)
        {
            Queue<TreeChangedNode> xlinksToPrune = new Queue<TreeChangedNode>();
            xlinksToPrune.Enqueue(child.XlinkNode);

            bool bPrunedParent = SameDataPruner.PruneUnneededStructureNodes(
                mChangedTree, xlinksToPrune);

            if (bPrunedParent)
                SetChangedTreeAsNull();
        }

        void Initialize(
            WorkspaceInfo wkInfo,
            CheckinParams checkinParams,
            IAddLocalChangesToChangedTree addLocalChangesToChangedTree)
        {
            mWorkspaceInfo = wkInfo;

            // Created even when path fixing is skipped; only FixPaths uses it.
            FsReader cachedFsReader = new FsReader(new CachedFsNodeReader());

            // Path fixing must come before ProcessChanges, because GetChangesTree reads
            // checkinParams.paths.
            if (!CheckinGenericOperation.IsFlagActive(checkinParams.flags, CheckinFlags.SkipResolvePlatformPaths))
            {
                long start = Environment.TickCount;
                FixPaths(checkinParams, cachedFsReader);
                mLog.InfoFormat("Paths fixed (CheckinData) in {0} ms.",
                    Environment.TickCount - start);
            }

            mbShelve = CheckinGenericOperation.IsFlagActive(
                checkinParams.flags, CheckinFlags.Shelve);

            // Set before ProcessChanges, whose xlink children copy both flags.
            mbFullCheckin = CheckinGenericOperation.IsFlagActive(
                checkinParams.flags, CheckinFlags.Full);

            long timeStart = Environment.TickCount;

            ProcessChanges(checkinParams, addLocalChangesToChangedTree);

            mLog.InfoFormat("Changes processed (CheckinData) in {0} ms.",
                Environment.TickCount - timeStart);
        }

        private void FixPaths(
            CheckinParams checkinParams,
            FsReader cachedFsReader)
        {
            // Without symlink support the paths are only made absolute. Otherwise PathResolver
            // rewrites them and follows symlinks only when ProcessSymlinks is set. Either way the
            // caller's array is overwritten in place.
            if (!SymlinkSupport.IsUnixOrEnabled())
            {
                for (int i = 0; i < checkinParams.paths.Length; i++)
                    checkinParams.paths[i] = Path.GetFullPath(checkinParams.paths[i]);
                return;
            }

            PathResolver pathResolver = new PathResolver(cachedFsReader);
            bool bResolveSymlinks = CheckinGenericOperation.IsFlagActive(checkinParams.flags, CheckinFlags.ProcessSymlinks);

            for (int i = 0; i < checkinParams.paths.Length; i++)
            {
                checkinParams.paths[i] = pathResolver.GetPath(checkinParams.paths[i], bResolveSymlinks);
            }
        }

        void ProcessChanges(
            CheckinParams checkinParams,
            IAddLocalChangesToChangedTree addLocalChangesToChangedTree)
        {
            // ProcessXlinksPendingMergeLinks must run before GetChangesTree. It may append xlink
            // paths to checkinParams.paths and generate structure changes, and only running first
            // lets the changes tree include them.
            WorkspaceXlinkList xlinks = CmConnection.Get().GetWorkspaceTreeHandler().
                GetWorkspaceXlinks(mWorkspaceInfo);

            PendingMergeLinksProvider mergeLinksProvider =
                PendingMergeLinksProvider.Build(mWorkspaceInfo);

            ProcessXlinksPendingMergeLinks(
                mWorkspaceInfo, xlinks, checkinParams, mergeLinksProvider);

            mChangedTree = GetChangesTree(mWorkspaceInfo, checkinParams, out mRepInfo);
            // The optional hook may replace the tree, including a null one, with its own result.
            if (addLocalChangesToChangedTree != null)
                mChangedTree = addLocalChangesToChangedTree.Add(mWorkspaceInfo, mChangedTree);

            // Mount, branch, loaded changeset and pending merges are filled even when there are no
            // changes, so callers can still read them.
            mMount = MountPointWithPath.BuildWorkspaceRootMountPoint(mRepInfo);

            mWorkspaceBasePath = mWorkspaceInfo.ClientPath;
            mWorkingBranch = GetWorkingBranch(mWorkspaceInfo, mWorkspaceInfo.ClientPath);
            mLoadedChangesetId = GetLoadedChangeset(mWorkspaceInfo);
            mPendingMergeLinks = mergeLinksProvider.GetPendingMerges(mMount.Mount);

            // With no changes the path resolver stays null and no xlink children are created.
            if (mChangedTree == null)
                return;

            // Shelve-specific promotion runs first; the general copied-and-locally-changed
            // promotion then runs in both modes.
            if (mbShelve)
            {
                PromoteCopiedToCheckoutShelveRevisions.Run(mChangedTree);
            }

            PromoteCopiedLocallyChangedToCheckedout(
                mWorkspaceInfo, mWorkspaceBasePath, mChangedTree);

            mChangedPathResolver = new ChangedPathResolver(mWorkspaceBasePath);

            // Without xlinks this instance has no children.
            if (xlinks.IsEmpty())
                return;

            XlinkDataSplitter xlinkDataSplitter = new XlinkDataSplitter(
                mWorkspaceInfo, mergeLinksProvider);

            // The splitter receives this instance so it can call AddXlinkChild for each xlink it
            // splits off the tree.
            xlinkDataSplitter.ProcessXlinks(this, mChangedTree, xlinks);
        }

        private void ProcessXlinksPendingMergeLinks(
            WorkspaceInfo wkInfo,
            WorkspaceXlinkList xlinks,
            CheckinParams checkinParams,
            PendingMergeLinksProvider mergeLinksProvider)
        {
            if (xlinks.IsEmpty())
                return;

            IOperationsHandler opHandler = CmConnection.Get().GetOperationsHandler();

            // Both early returns skip the loop: no xlinks, or no pending merges anywhere in the
            // workspace.
            if (!mergeLinksProvider.ArePendingMerges())
                return;

            foreach (WorkspaceXlink xlink in xlinks.GetXLinksList())
            {
                MountPointWithPath xlinkMount = new MountPointWithPath(
                    xlink.MountId, xlink.RepSpec, xlink.Path);

                // Only xlinks whose own mount has pending merges get a structure change and are
                // added to the checkin paths.
                if (!mergeLinksProvider.HasPendingMerges(xlinkMount.Mount))
                    continue;

                GetWorkingBranch(mWorkspaceInfo,
                    WorkspacePath.GetWorkspacePathFromCmPath(
                        mWorkspaceInfo.ClientPath, xlink.Path, Path.DirectorySeparatorChar));

                opHandler.OpGenerateStructureChange(wkInfo, xlink.Path);

                UpdateCheckinParamPaths(wkInfo, xlink, checkinParams);
            }
        }

        private void UpdateCheckinParamPaths(
            WorkspaceInfo wkInfo, WorkspaceXlink xlink, CheckinParams checkinParams)
        {
            // A recursive checkin leaves the path list untouched. Otherwise the xlink's workspace
            // path is appended, unless IsContainedOn already holds for some requested path against
            // it.
            if (CheckinGenericOperation.IsFlagActive(checkinParams.flags, CheckinFlags.Recurse))
                return;

            string xlinkFullPath = WorkspacePath.GetWorkspacePathFromCmPath(
                wkInfo.ClientPath, xlink.Path,
                WorkspacePath.GetDirectorySeparator(wkInfo.ClientPath));

            foreach (string checkinPath in checkinParams.paths)
            {
                if (PathHelper.IsContainedOn(checkinPath, xlinkFullPath))
                    return;
            }

            // A new array replaces checkinParams.paths rather than changing the old one, so later
            // readers of checkinParams see the extra path.
            List<string> extendedPaths = new List<string>(checkinParams.paths);
            extendedPaths.Add(xlinkFullPath);
            checkinParams.paths = extendedPaths.ToArray();
        }

        /// <summary>
        /// Promotion runs only when GetCopiedLocallyChanged returns at least one path; a null or
        /// empty result means nothing to promote.
        /// </summary>
        static void PromoteCopiedLocallyChangedToCheckedout(
            WorkspaceInfo wkInfo, string wkBasePath, TreeChangedNode changedTree)
        {
            LocalChangesPromoter locChangePromover =
                new LocalChangesPromoter(wkInfo, wkBasePath);

            string[] paths = locChangePromover.GetCopiedLocallyChanged(changedTree);

            if (paths == null || paths.Length == 0)
                return;

            locChangePromover.PromoteChanges(paths, changedTree);
        }

        /// <summary>
        /// The child takes its repository from the xlink's spec and uses the xlink's workspace path
        /// as its base. Its loaded changeset is the xlink's changeset, not the workspace's. It
        /// copies the full and shelve flags, so in shelve mode its working branch is also null.
        /// </summary>
        internal CheckinData AddXlinkChild(
            TreeChangedNode node,
            WorkspaceXlink xlink,
            MountPointWithPath xlinkMount,
            TreeChangedNode changedXlinkNode,
            PendingMergeLink[] pendingMerges)
        {
            CheckinData result = new CheckinData();
            result.mChangedTree = node;
            result.mRepInfo = RepositorySpecResolverProvider.Get().GetRepInfo(xlink.RepSpec);
            result.mMount = xlinkMount;
            result.mWorkspaceInfo = mWorkspaceInfo;
            result.mbFullCheckin = mbFullCheckin;
            result.mbShelve = mbShelve;
            result.mPendingMergeLinks = pendingMerges;

            string wkXlinkBasePath = WorkspacePath.GetWorkspacePathFromCmPath(
                mWorkspaceInfo.ClientPath, xlink.Path, Path.DirectorySeparatorChar);

            result.mWorkspaceBasePath = wkXlinkBasePath;

            result.mLoadedChangesetId = xlink.ChangesetId;
            result.mWorkingBranch =
                GetWorkingBranch(mWorkspaceInfo, wkXlinkBasePath);

            result.mChangedPathResolver = new ChangedPathResolver(result.mWorkspaceBasePath);

            Children.Add(result);
            result.mXlinkNode = changedXlinkNode;

            return result;
        }

        /// <summary>
        /// The repository always comes from the workspace root. A full checkin asks for the whole
        /// workspace changes tree and ignores the paths. Otherwise only the requested paths are
        /// used, recursing when Recurse is set, and paths reported as invalid are ignored.
        /// </summary>
        static TreeChangedNode GetChangesTree(
            WorkspaceInfo wkInfo,
            CheckinParams checkinParams,
            out RepositoryInfo repInfo)
        {
            bool bFullCheckin = CheckinGenericOperation.IsFlagActive(
                checkinParams.flags, CheckinFlags.Full);

            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            repInfo = wkTreeHandler.GetRepositoryFromPath(wkInfo, wkInfo.ClientPath);

            if (bFullCheckin)
                return wkTreeHandler.GetChangesTree(wkInfo);

            bool bRecurse = CheckinGenericOperation.IsFlagActive(
                checkinParams.flags, CheckinFlags.Recurse);

            List<ItemError> invalid_paths;
            return wkTreeHandler.GetChangesTreeForPaths(
                wkInfo, checkinParams.paths, bRecurse, false, out invalid_paths);
        }

        internal void SetChangedTreeAsNull()
        {
            mChangedTree = null;
        }

        BranchInfo GetWorkingBranch(WorkspaceInfo wkInfo, string path)
        {
            if (mbShelve)
                return null;

            return mWkTreeHandler.GetWorkingBranch(wkInfo, path);
        }

        long GetLoadedChangeset(WorkspaceInfo wkInfo)
        {
            return mWkTreeHandler.GetLoadedChangeset(wkInfo);
        }

        static readonly ILog mLog =
            LogManager.GetLogger("Checkin");

        /// <summary>
        /// Fetched per instance when the object is created, so every CheckinData holds its own
        /// handler reference.
        /// </summary>
        readonly IWorkspaceTreeHandler mWkTreeHandler =
            CmConnection.Get().GetWorkspaceTreeHandler();
    }
}
