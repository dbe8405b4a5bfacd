/*
 * Updates a workspace, in whole or for selected paths, to head or to a given changeset. Each
 * update first builds an OutOfDateItems set by comparing the local tree and the pending-changes
 * tree against the target tree. For a partial update that set is then filtered to the selected
 * paths, and RunUpdate finally hands it to OutOfDateUpdate. A changeset value of -1 means the head
 * tree. The shared UpdateProgress receives download progress and the error messages gathered along
 * the way, so callers read it through Progress after a run.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Merge;
using Codice.Client.BaseCommands.Triggers;
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Common;
using Codice.Client.Common.GameUI;
using Codice.Client.GameUI.Trees;
using Codice.Client.GameUI.Update;
using Codice.CM.Common;
using Codice.CM.Common.Partial;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Update.Partial;
using Codice.CM.Interfaces;
using Codice.CM.WorkspaceServer.DataStore.Configuration;
using TreeNode = Codice.CM.Common.Tree.TreeNode;

namespace Codice.Client.BaseCommands
{
    public class PartialUpdateCmdImpl : CmdImpl
    {
        public UpdateProgress Progress
        {
            get { return mProgress; }
        }

        /// <summary>
        /// Without a progress object a fresh one is created, reachable afterwards through Progress.
        /// </summary>
        public PartialUpdateCmdImpl(ICmdNotifier notifier)
            : this(notifier, new UpdateProgress())
        {
        }

        public PartialUpdateCmdImpl(
            ICmdNotifier notifier,
            UpdateProgress progress)
            : base(notifier)
        {
            mProgress = progress;
        }

        public List<OutOfDateItemsByMount> PartialUpdate(
            WorkspaceInfo wkInfo,
            List<string> pathsToUpdate,
            bool bProcessFileConflicts)
        {
            return RunPartialUpdate(wkInfo, pathsToUpdate, -1, bProcessFileConflicts);
        }

        /// <summary>
        /// When every path lies inside the same xlink, that mount is updated on its own and the
        /// branch check below is skipped. Otherwise the target changeset must be on the workspace's
        /// working branch.
        /// </summary>
        public List<OutOfDateItemsByMount> PartialUpdateToChangeset(
            WorkspaceInfo wkInfo,
            List<string> pathsToUpdate,
            int changeset,
            bool bProcessFileConflicts)
        {
            PartialUpdateForXlinkedItems.Items items;
            if (PartialUpdateForXlinkedItems.AreAllItemsInsideSameXlink(
                    wkInfo, pathsToUpdate, out items))
            {
                OutOfDateItems xlinkedOutOfDateItems =
                    PartialUpdateForXlinkedItems.BuildOutOfDateItems(
                        wkInfo, items, changeset);

                return RunUpdate(wkInfo, xlinkedOutOfDateItems, bProcessFileConflicts);
            }

            CheckTargetChangesetIsInCurrentBranch(wkInfo, changeset);

            return RunPartialUpdate(wkInfo, pathsToUpdate, changeset, bProcessFileConflicts);
        }

        public List<OutOfDateItemsByMount> RunPartialUpdate(
            WorkspaceInfo wkInfo,
            List<string> pathsToUpdate,
            int changeset,
            bool bProcessFileConflicts)
        {
            OutOfDateItems outOfDateItems = GetOutOfDateItems(
                    wkInfo, pathsToUpdate, mProgress, changeset);

            return RunUpdate(wkInfo, outOfDateItems, bProcessFileConflicts);
        }

        /// <summary>
        /// This overload only inspects items: it targets head and gives the filter a fresh
        /// UpdateProgress. Filter messages therefore do not reach Progress, though calculator
        /// messages still go to mProgress.
        /// </summary>
        public OutOfDateItems GetOutOfDateItems(
            WorkspaceInfo wkInfo,
            List<string> pathsToUpdate)
        {
            return GetOutOfDateItems(wkInfo, pathsToUpdate, new UpdateProgress(), -1);
        }

        /// <summary>
        /// Checks the whole workspace against head without updating it. The head tree is loaded
        /// before the reader lock is taken. The lock is held while the local and changes trees are
        /// read and the check runs, and is released in finally.
        /// </summary>
        public bool HasOutOfDateItems(WorkspaceInfo wkInfo)
        {
            GameUITreeContent headTree = TreeLoader.GetHeadTree(wkInfo);

            IWorkspaceTreeHandler workspaceTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            workspaceTreeHandler.AcquireReaderLock(wkInfo);

            try
            {
                return OutOfDateCalculator.HasOutOfDateItems(
                    wkInfo.ClientPath,
                    headTree.RootRepInfo.GetRepSpec(),
                    LocalTreeLoader.GetLocalTree(wkInfo),
                    headTree.Tree,
                    workspaceTreeHandler.UnsafeGetInternalChangesTree(wkInfo),
                    GetFullyCheckedDirectories(wkInfo, null),
                    GetOutOfDateCalculatorOptions.ForWorkspace(wkInfo),
                    PathHelper.GetPathComparison(),
                    PathHelper.GetPathSorter());
            }
            finally
            {
                workspaceTreeHandler.ReleaseReaderLock(wkInfo);
            }
        }

        /// <summary>
        /// First applies local changes in memory to get the local and changed trees the calculator
        /// compares. Afterwards, only the local changes the calculation involved in the update are
        /// applied to the workspace for real. The update itself always runs with file conflicts
        /// processed.
        /// </summary>
        public List<OutOfDateItemsByMount> RunIncomingChanges(WorkspaceInfo wkInfo, List<string> pathsToUpdate)
        {
            bool isPartialUpdate = !IsFullWorkspaceUpdate(wkInfo, pathsToUpdate);
            SelectedItemsCache selectedItems = isPartialUpdate ?
                BuildSelectedItemsCache.FromWorkspace(wkInfo, pathsToUpdate) : null;

            MovedMatchingOptions movedMatchingOptions = DefaultMovedMatchingOptions.Build();
            ApplyWorkspaceLocalChanges.ResultForGluon applyLocalChangesResult =
                ApplyWorkspaceLocalChanges.ApplyInMemoryForGluon(wkInfo, movedMatchingOptions);

            OutOfDateCalculator.InvolvedChangedItems involvedChangedItems =
                new OutOfDateCalculator.InvolvedChangedItems();

            OutOfDateItems outOfDateItems = DoCalculateOutOfDateItems(
                wkInfo,
                ConvertConfigurationTreeNode.ToTreeNode(
                    applyLocalChangesResult.LocalTree),
                applyLocalChangesResult.ChangedTree,
                selectedItems,
                involvedChangedItems,
                -1);

            // For a partial update, both the out-of-date items and the involved changes are
            // narrowed to the selected paths, so local changes elsewhere are not applied.
            if (isPartialUpdate)
            {
                PartialUpdateFilter.FilterSelectedOutOfDateItems(
                    wkInfo.ClientPath,
                    outOfDateItems,
                    selectedItems,
                    false,
                    mProgress.ErrorMessages,
                    PathHelper.GetPathSorter());

                involvedChangedItems = involvedChangedItems.GetForSelectedItems(selectedItems);
            }

            List<ChangeInfo> changesToApply = CalculateLocalChangesInvolvedInUpdate
                .Calculate(applyLocalChangesResult.AppliedChanges, involvedChangedItems);

            // Errors from applying local changes become error messages in Progress; the update
            // still runs after them.
            if (changesToApply.Count > 0)
            {
                List<ItemError> itemErrors;
                ApplyWorkspaceLocalChanges.ApplyForGluon(
                    wkInfo, changesToApply, movedMatchingOptions, out itemErrors);

                mProgress.ErrorMessages.AddRange(ConvertItemErrorsToErrorMessages(itemErrors));
            }

            return RunUpdate(wkInfo, outOfDateItems, true);
        }

        /// <summary>
        /// GameUI workspaces, and workspaces whose loaded changeset is 0, keep their stored fully
        /// checked directories. Any other workspace gets an empty list after
        /// PartialConfigureCmdImpl.RestoreFullDirectories has run on it.
        /// </summary>
        public static List<FullyCheckedDirectory> CalculateFullyCheckedDirsBasedOnWkMode(
            WorkspaceInfo wkInfo)
        {
            IWorkspaceTreeHandler workspaceTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            if (workspaceTreeHandler.IsGameUIWorkspace(wkInfo) ||
                workspaceTreeHandler.GetLoadedChangeset(wkInfo) == 0)
                return FullyCheckedDirectoriesStorage.Load(wkInfo);

            List<FullyCheckedDirectory> result = new List<FullyCheckedDirectory>(0);

            PartialConfigureCmdImpl.RestoreFullDirectories(wkInfo);
            return result;
        }

        OutOfDateItems GetOutOfDateItems(
            WorkspaceInfo wkInfo,
            List<string> pathsToUpdate,
            UpdateProgress progress,
            int changeset)
        {
            // selectedItems stays null for a full update. For a partial one it is built from the
            // given paths and later used both to limit fully checked directories and to filter the
            // result.
            bool isPartialUpdate = !IsFullWorkspaceUpdate(wkInfo, pathsToUpdate);
            SelectedItemsCache selectedItems = isPartialUpdate ?
                BuildSelectedItemsCache.FromWorkspace(wkInfo, pathsToUpdate) : null;

            OutOfDateItems items = CalculateOutOfDateItems(wkInfo, selectedItems, changeset);

            if (isPartialUpdate)
            {
                PartialUpdateFilter.FilterSelectedOutOfDateItems(
                    wkInfo.ClientPath,
                    items,
                    selectedItems,
                    false,
                    progress.ErrorMessages,
                    PathHelper.GetPathSorter());
            }

            return items;
        }

        List<OutOfDateItemsByMount> RunUpdate(
            WorkspaceInfo wkInfo,
            OutOfDateItems outOfDateItems,
            bool bProcessFileConflicts)
        {
            // The downloader reports into the same mProgress that callers read through Progress.
            IUpdateDownloader updateDownloader =
                BuildUpdateDownloader.ForWorkspace(wkInfo,
                    CmConnection.Get().GetWorkspaceTreeHandler(), mProgress);

            OutOfDateUpdate oodUpdate = new OutOfDateUpdate(
                wkInfo, updateDownloader,
                new PartialUpdateTriggerRunner(),
                mProgress, new MergeSolvedFileConflicts(), null);

            // Both branches pass the file conflicts. With bProcessFileConflicts they are merged
            // with MergeContributors; otherwise they are skipped.
            if (bProcessFileConflicts)
                return oodUpdate.Run(
                    outOfDateItems.GetOutOfDateItemsByMountList(PathHelper.GetPathSorter()),
                    outOfDateItems.GetFileConflicts(), MergeContributorType.MergeContributors);
            else
                return oodUpdate.RunSkippingFileConflicts(
                    outOfDateItems.GetOutOfDateItemsByMountList(PathHelper.GetPathSorter()),
                    outOfDateItems.GetFileConflicts());
        }

        /// <summary>
        /// Null or empty paths mean the whole workspace, as does a single path equal to the
        /// workspace root. With client path /wk, ["/wk"] is full, while ["/wk", "/wk/a"] is partial
        /// even though it includes the root.
        /// </summary>
        bool IsFullWorkspaceUpdate(WorkspaceInfo wkInfo, List<string> pathsToUpdate)
        {
            if (pathsToUpdate == null || pathsToUpdate.Count == 0)
                return true;

            if (pathsToUpdate.Count != 1)
                return false;

            return PathHelper.IsSamePath(wkInfo.ClientPath, pathsToUpdate[0]);
        }

        OutOfDateItems CalculateOutOfDateItems(
            WorkspaceInfo wkInfo,
            SelectedItemsCache selectedItems,
            int changeset)
        {
            IWorkspaceTreeHandler workspaceTreeHandler =
                CmConnection.Get().GetWorkspaceTreeHandler();

            // The local tree and the internal changes tree are read, and the calculation runs,
            // while the reader lock is held. finally releases it even if the calculation throws.
            workspaceTreeHandler.AcquireReaderLock(wkInfo);

            try
            {
                return DoCalculateOutOfDateItems(
                    wkInfo,
                    LocalTreeLoader.GetLocalTree(wkInfo),
                    workspaceTreeHandler.UnsafeGetInternalChangesTree(wkInfo),
                    selectedItems,
                    new OutOfDateCalculator.InvolvedChangedItems(),
                    changeset
                );
            }
            finally
            {
                workspaceTreeHandler.ReleaseReaderLock(wkInfo);
            }
        }

        OutOfDateItems DoCalculateOutOfDateItems(
            WorkspaceInfo wkInfo,
            TreeNode localTree,
            TreeChangedNode changedTree,
            SelectedItemsCache selectedItems,
            OutOfDateCalculator.InvolvedChangedItems involvedChangedItems,
            int changeset)
        {
            // -1 selects the head tree; any other value is taken as a changeset number whose tree
            // is loaded.
            GameUITreeContent contentTree = changeset == -1 ?
                TreeLoader.GetHeadTree(wkInfo) :
                TreeLoader.GetChangesetTree(wkInfo, changeset);

            // Calculator errors always go to mProgress, whatever progress object the caller passed
            // to GetOutOfDateItems.
            return OutOfDateCalculator.CalculateOutOfDateItems(
                wkInfo.ClientPath,
                contentTree.RootRepInfo.GetRepSpec(),
                localTree,
                contentTree.Tree,
                changedTree,
                GetFullyCheckedDirectories(wkInfo, selectedItems),
                mProgress.ErrorMessages,
                involvedChangedItems,
                GetOutOfDateCalculatorOptions.ForWorkspace(wkInfo),
                PathHelper.GetPathComparison(),
                PathHelper.GetPathSorter());
        }

        static List<ErrorMessage> ConvertItemErrorsToErrorMessages(List<ItemError> itemErrors)
        {
            List<ErrorMessage> errorMessages = new List<ErrorMessage>();

            // Null or empty input gives an empty list; otherwise each error keeps its path and its
            // exception message.
            if (itemErrors == null || itemErrors.Count == 0)
                return errorMessages;

            foreach (ItemError itemError in itemErrors)
                errorMessages.Add(new ErrorMessage(itemError.Path, itemError.Error.Message));

            return errorMessages;
        }

        static List<FullyCheckedDirectory> GetFullyCheckedDirectories(
            WorkspaceInfo wkInfo, SelectedItemsCache selectedItems)
        {
            // selectedItems is null for a full update and is passed to the filter as is.
            List<FullyCheckedDirectory> fullyCheckedDirectories =
                CalculateFullyCheckedDirsBasedOnWkMode(wkInfo);

            PartialUpdateFilter.FilterFullyCheckedDirectories(
                fullyCheckedDirectories, selectedItems);

            return fullyCheckedDirectories;
        }

        void CheckTargetChangesetIsInCurrentBranch(WorkspaceInfo wkInfo, int changeset)
        {
            IWorkspaceTreeHandler workspaceTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            BranchInfo currentBranch = workspaceTreeHandler.GetWorkingBranch(
                wkInfo, wkInfo.ClientPath);

            // If the working branch or the repository cannot be resolved, the check is skipped and
            // the update proceeds.
            if (currentBranch == null)
                return;

            RepositoryInfo repInfo = workspaceTreeHandler.GetRepositoryFromPath(
                wkInfo, wkInfo.ClientPath);

            if (repInfo == null)
                return;

            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

            ChangesetInfo targetChangesetInfo = itemHandler.GetChangesetInfo(
                repInfo.Id, changeset);

            // A missing changeset is reported as changeset@repository, for example 125 followed by
            // @ and the repository's display string.
            if (targetChangesetInfo == null)
                throw new CmException("CHANGESET_DOESNTEXIST",
                    string.Format("{0}@{1}",
                        changeset,
                        RepositorySpecExtensions.ToDisplayString(repInfo.GetRepSpec())));

            // Only a changeset on the current branch passes; one on any other branch throws with
            // the current branch name.
            if (targetChangesetInfo.BranchId == currentBranch.Id)
                return;

            string branchAlias = currentBranch.BranchName;

            throw new CmClientException("GLUON_PARTIAL_UPDATE_TO_DIFFERENT_BRANCH",
                branchAlias);
        }

        /// <summary>
        /// Shared by every update this instance runs; error messages are added to it and never
        /// cleared here, so they accumulate across calls.
        /// </summary>
        UpdateProgress mProgress;
    }
}
