/*
 * Checks in, or shelves, a chosen set of workspace changes onto the head of the working branch,
 * including changes inside xlinked repositories. Both public Checkin overloads build a changed
 * tree from the paths and merge in extra local paths, then hand off to the private Checkin. That
 * method holds the workspace lock, runs before-checkin triggers and calls DoCheckinWithRetries.
 * DoCheckinWithRetries runs filter passes that drop ignored changes and unchanged data. Inside
 * each pass, TryDoCheckinWithOutOfDateHeadRetries reloads the head, builds one checkin node per
 * mount, checks head freshness and permissions, uploads data and confirms the mounts
 * children-first. mRepositoryWithHeadOutOfDate carries the last stale repository into the final
 * error, and mServerFiller exposes the current upload to UpdateCurrentUploadBlock.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.CheckIn;
using Codice.Client.BaseCommands.Config;
using Codice.Client.BaseCommands.Triggers;
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.GameUI;
using Codice.Client.GameUI.Checkin.FsFillers;
using Codice.Client.GameUI.Trees;
using Codice.Client.IssueTracker;
using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer;
using Codice.LogWrapper;


namespace Codice.Client.GameUI.Checkin
{
    public class CheckinOperation : IPartialCheckinOperation
    {
        /// <summary>
        /// bKeepLock skips creating a ReadOnlySetter and is passed on to SameDataCleaner and
        /// CheckinConfirmer. bShelve stops the working branch from being resolved and makes shelve
        /// revisions get promoted before the checkin tree is built.
        /// </summary>
        public CheckinOperation(
            WorkspaceInfo wkInfo,
            CheckinProgress progress,
            bool bKeepLock,
            bool bShelve)
        {
            mWkInfo = wkInfo;
            mProgress = progress;
            mbKeepLock = bKeepLock;
            mbShelve = bShelve;
        }

        /// <summary>
        /// Path-based entry point. When the merged changed tree is null there is nothing to check
        /// in: progress is marked Finished and null is returned without taking the workspace lock.
        /// </summary>
        public CheckinTree Checkin(
            string[] paths,
            string comment,
            List<string> localPathsToInclude,
            bool bRecursive,
            bool bIgnoreErrors,
            out string logCheckinInIssueTrackerErrorMessage,
            out List<ItemError> ignoredErrors)
        {
            ApplicableWorkspaceCommandsChecker.CheckCommand(mWkInfo, WorkspaceCommandType.Partial);

            IWorkspaceTreeHandler wkTree = CmConnection.Get().GetWorkspaceTreeHandler();

            // TickCount is in milliseconds. The logged figure covers both building the changed
            // tree and merging the local paths into it.
            int iStart = System.Environment.TickCount;

            TreeChangedNode ciTree = GetChangedTree(
                mWkInfo, paths, bRecursive, bIgnoreErrors, wkTree, out ignoredErrors);

            // Merges localPathsToInclude into the tree. A null result, either from here or from
            // GetChangedTree, means nothing is left to check in.
            ciTree = ApplyLocalChangesToChangedTree.Apply(mWkInfo, ciTree, localPathsToInclude);
            mLog.DebugFormat(
                "Partial checkin: GetChangesTree in {0}",
                System.Environment.TickCount - iStart);

            if (ciTree == null)
            {
                mProgress.Status = CheckinProgress.CheckinStatus.Finished;

                logCheckinInIssueTrackerErrorMessage = null;
                return null;
            }

            WorkspaceXlinkList wkXlinks = wkTree.GetWorkspaceXlinks(mWkInfo);

            // Starts empty. Items are added to it later in CheckPermissions, through
            // AddIgnoredError, so each later filter pass excludes them.
            IgnoredChanges ignoredChanges = new IgnoredChanges();

            return Checkin(ciTree, comment, wkXlinks, ignoredChanges,
                bIgnoreErrors,
                ignoredErrors,
                out logCheckinInIssueTrackerErrorMessage);
        }

        /// <summary>
        /// Variant for callers that resolved conflicts beforehand. It always reads changes
        /// non-recursively with errors not ignored, and it removes the discarded conflict items
        /// before any filtering happens.
        /// </summary>
        public CheckinTree Checkin(
            string[] paths,
            string comment,
            List<string> localPathsToInclude,
            IList<CheckinConflict> conflictingChangesToFilter,
            IUnityOrgResolver unityOrgResolver,
            out string logCheckinInIssueTrackerErrorMessage)
        {
            ApplicableWorkspaceCommandsChecker.CheckCommand(mWkInfo, WorkspaceCommandType.Partial);

            IWorkspaceTreeHandler wkTree = CmConnection.Get().GetWorkspaceTreeHandler();

            List<ItemError> ignoredErrors;
            // Even with bIgnoreErrors false, the list that comes back is kept and passed through
            // the whole checkin, so later steps can append to it.
            TreeChangedNode ciTree = wkTree.GetChangesTreeForPaths(
                mWkInfo, paths, false, false, out ignoredErrors);

            ciTree = ApplyLocalChangesToChangedTree.Apply(mWkInfo, ciTree, localPathsToInclude);

            if (ciTree == null)
            {
                logCheckinInIssueTrackerErrorMessage = null;
                return null;
            }

            WorkspaceXlinkList wkXlinks = wkTree.GetWorkspaceXlinks(mWkInfo);

            IgnoredChanges ignoredChanges = new IgnoredChanges();
            ignoredChanges.IgnoreItemsInDiscarededConflics(conflictingChangesToFilter);

            return Checkin(ciTree, comment, wkXlinks, ignoredChanges, false, ignoredErrors,
                out logCheckinInIssueTrackerErrorMessage);
        }

        /// <summary>
        /// Can be called at any time while the operation runs. It does nothing until FillData has
        /// created a filler, and after that it acts on the filler of the most recent upload pass.
        /// </summary>
        public void UpdateCurrentUploadBlock()
        {
            if (mServerFiller == null)
                return;

            mServerFiller.UpdateCurrentUploadBlock();
        }

        /// <summary>
        /// Runs the whole checkin under the workspace lock. The finally block always marks progress
        /// Finished and releases the lock, whether the checkin commits, finds nothing to do or
        /// throws.
        /// </summary>
        CheckinTree Checkin(
            TreeChangedNode changedTreeToCi,
            string comment,
            WorkspaceXlinkList wkXlinks,
            IgnoredChanges ignoredChanges,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors,
            out string logCheckinInIssueTrackerErrorMessage)
        {
            logCheckinInIssueTrackerErrorMessage = null;

            TransactionManager.Get().LockWorkspace(mWkInfo, LockingOperationType.Checkin);

            try
            {
                // Once we are sure that there is something to checkin we have to evaluate Before
                // Checkin triggers since we may need to cancel the operation
                CheckinTree beforeTriggerTree = BuildBeforeCheckinTriggerTree(
                    mWkInfo, changedTreeToCi, wkXlinks, mbShelve);
                // Before-triggers run on a tree built from the unfiltered changes and before any
                // upload, so a trigger that throws stops the operation with nothing sent to the
                // server.
                ExecuteCheckinTriggersForTree(
                    EnumTriggerEventType.before,
                    mWkInfo, beforeTriggerTree, comment);

                // Shared by every retry pass and by the cleanup. It records the mounts already
                // committed, so the cleanup leaves their uploaded data alone.
                ConfirmedMounts confirmedMounts = new ConfirmedMounts();
                CheckinTree ciTree = null;
                // Any exception from the retries, whether a stale head or anything else, first
                // removes the uploaded data of unconfirmed mounts and is then rethrown unchanged.
                try
                {
                    ciTree = DoCheckinWithRetries(
                        changedTreeToCi,
                        comment,
                        wkXlinks,
                        ignoredChanges,
                        bIgnoreErrors,
                        ignoredErrors,
                        confirmedMounts);
                }
                catch
                {
                    // OutOfDateHead and any other
                    RemoveUploadedFilesData(
                        mWkInfo, changedTreeToCi, confirmedMounts);
                    throw;
                }

                // A null tree means filtering left nothing, or the changes match the head. In that
                // case neither the issue tracker extension nor the after-triggers run.
                if (ciTree != null)
                {
                    // The issue tracker gets one result per mount, each with its changeset spec.
                    // Its error comes back through the out parameter instead of being thrown, so a
                    // failure there does not undo the commit.
                    OperationExtensionManager.Checkin(
                        IssueTrackerExtensionCache.GetIssueTracker(GlobalConfig.Instance, mWkInfo),
                        BuildOperationExtensionResult(ciTree),
                        comment,
                        null,
                        out logCheckinInIssueTrackerErrorMessage);

                    // After-triggers run on the committed tree, and each node reaches them with
                    // its CreatedChangesetId.
                    ExecuteCheckinTriggersForTree(
                        EnumTriggerEventType.after, mWkInfo, ciTree, comment);
                }

                // After-checkin trigger errors gathered during confirmation are thrown only here,
                // after the commit and the after-triggers. The caller therefore sees the error
                // even though the changesets exist.
                if (confirmedMounts.HasFailedAfterCheckinTriggers())
                    throw confirmedMounts.GetAfterCheckinTriggerError();

                return ciTree;
            }
            finally
            {
                mProgress.Status = CheckinProgress.CheckinStatus.Finished;
                TransactionManager.Get().UnlockWorkspace(mWkInfo);
            }
        }

        /// <summary>
        /// Makes up to MAX_IGNORED_ERRORS_RETRIES (20) filter passes. Each pass refilters the
        /// original changed tree against an ignoredChanges set that may have grown, then tries the
        /// checkin. A pass that returns false starts the next pass, and running out of passes
        /// throws CHECKIN_TOO_MANY_IGNORED_ERRORS.
        /// </summary>
        CheckinTree DoCheckinWithRetries(
            TreeChangedNode changedTreeToCi,
            string comment,
            WorkspaceXlinkList wkXlinks,
            IgnoredChanges ignoredChanges,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors,
            ConfirmedMounts confirmedMounts)
        {
            // A null setter, used when keeping the lock, is passed to both the cleaner and the
            // restorer.
            ReadOnlySetter readonlySetter = mbKeepLock ? null :
                ReadOnlySetter.CreateForWorkspace(mWkInfo);

            for (int i = 0; i < MAX_IGNORED_ERRORS_RETRIES; i++)
            {
                TreeChangedNode filteredChgTreeToCi = IgnoredChangesFilter.Filter(
                    changedTreeToCi, ignoredChanges, ignoredErrors);

                // Null when every change in the tree has been ignored.
                if (filteredChgTreeToCi == null)
                    return null;

                // Fills in filesystem data for the filtered tree. When bIgnoreErrors is set,
                // failures are appended to ignoredErrors.
                LocalFsFiller.FillFsInfo(
                    mWkInfo, filteredChgTreeToCi, bIgnoreErrors, ignoredErrors);

                // CleanSameData is given the filtered tree built on the previous lines, so its
                // result excludes the changes ignored so far on every pass.
                filteredChgTreeToCi = CleanSameData(
                    filteredChgTreeToCi, wkXlinks, readonlySetter);

                if (filteredChgTreeToCi == null)
                    return null;

                // Rebuilt on every pass from that pass's filtered tree. The same finder is then
                // used for permissions, uploading, confirming and restoring read-only flags.
                CheckinChangesFinder<TreeChangedNode> localChgFinder =
                    CheckinChangesFinder<TreeChangedNode>.Build(filteredChgTreeToCi);

                CheckinTree resultCiTree = null;
                if (!TryDoCheckinWithOutOfDateHeadRetries(
                        filteredChgTreeToCi,
                        comment,
                        wkXlinks,
                        ignoredChanges,
                        bIgnoreErrors,
                        ignoredErrors,
                        confirmedMounts,
                        localChgFinder,
                        out resultCiTree))
                {
                    // A false result means some changes could not be checked in in this pass. The
                    // next pass filters the original tree again against the updated
                    // ignoredChanges.
                    continue;
                }

                // File permissions are restored only after a successful attempt. The restorer uses
                // confirmedMounts together with the finder.
                mProgress.Status = CheckinProgress.CheckinStatus.RestoringFilePermissions;

                CheckinReadonlyRestorer.RestoreReadOnly(
                    mWkInfo, localChgFinder, confirmedMounts, readonlySetter);

                return resultCiTree;
            }

            throw new CmClientException("CHECKIN_TOO_MANY_IGNORED_ERRORS");
        }

        /// <summary>
        /// Makes up to MAX_OUT_OF_DATE_HEAD_RETRIES + 1 attempts (0..3, so 4), reloading the head
        /// each time. It returns true when nothing is left to check in or the root mount committed,
        /// and false to ask the caller for a new filter pass. When every attempt finds a stale
        /// head, it throws naming mRepositoryWithHeadOutOfDate.
        /// </summary>
        bool TryDoCheckinWithOutOfDateHeadRetries(
            TreeChangedNode filteredChgTreeToCi,
            string comment,
            WorkspaceXlinkList wkXlinks,
            IgnoredChanges ignoredChanges,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors,
            ConfirmedMounts confirmedMounts,
            CheckinChangesFinder<TreeChangedNode> localChgFinder,
            out CheckinTree resultCiTree)
        {
            resultCiTree = null;

            for (int i = 0; i <= MAX_OUT_OF_DATE_HEAD_RETRIES; ++i)
            {
                // Reloaded on each attempt so that a head moved by another checkin is picked up.
                // Throws INCORRECT_SELECTOR if no head tree is available.
                GameUITreeContent headBranchTree = LoadHeadTreeContent(mWkInfo);

                MountPointWithPath robRootMount = MountPointWithPath.BuildWorkspaceRootMountPoint(
                    headBranchTree.RootRepInfo);

                // Collects added directories loaded from the head. The workspace is updated with
                // them both when nothing remains to check in and after confirming.
                AddedDirsLoadedFromHead reusedDirs = new AddedDirsLoadedFromHead();

                TreeChangedNode headChgTree;
                if (!TryGenerateHeadChgTree(
                        robRootMount,
                        headBranchTree.Tree,
                        filteredChgTreeToCi,
                        wkXlinks,
                        confirmedMounts,
                        reusedDirs,
                        ignoredChanges,
                        bIgnoreErrors,
                        ignoredErrors,
                        localChgFinder,
                        out headChgTree))
                {
                    // Failing to build the head changed tree ends this attempt, and the caller's
                    // next filter pass starts over from the original tree.
                    return false;
                }

                // A null tree means the filtered changes carry no difference against the current
                // head. Only the reused directories are written back, and resultCiTree stays null.
                if (headChgTree == null)
                {
                    AddedDirsLoadedFromHeadUpdater.UpdateAddedDirsLoadedFromHeadOnWorkspace(
                        mWkInfo,
                        robRootMount,
                        reusedDirs,
                        localChgFinder);

                    return true; // Nothing to ci
                }

                if (mbShelve)
                    PromoteCopiedToCheckoutShelveRevisions.Run(headChgTree);

                resultCiTree = BuildCheckinTree(
                    robRootMount,
                    headBranchTree.ChangesetId,
                    headChgTree,
                    confirmedMounts,
                    localChgFinder);

                // Checked before permissions and upload, so a stale head restarts the attempt
                // without sending any file data.
                if (!CheckHeadsAreUpToDate(resultCiTree))
                    continue;

                CheckinPermissionsChecker.ErrorType ciPermissionError = CheckPermissions(
                    resultCiTree, comment, ignoredChanges, bIgnoreErrors,
                    ignoredErrors, localChgFinder);

                // NotAllowedChanges takes priority over a stale head in CheckPermissions. When
                // errors are ignored, the offending items were already added to ignoredChanges, so
                // the next filter pass excludes them.
                if (ciPermissionError == CheckinPermissionsChecker.ErrorType.NotAllowedChanges)
                    return false; // Error available in progress

                if (ciPermissionError == CheckinPermissionsChecker.ErrorType.OutOfDateHead)
                    continue; // Will discover it and start again from the loop

                // The upload can take long, so head freshness is checked again afterwards, before
                // anything is confirmed.
                FillData(resultCiTree, localChgFinder);

                if (!CheckHeadsAreUpToDate(resultCiTree))
                    continue;

                ConfirmCheckin(
                    resultCiTree, comment, localChgFinder,
                    confirmedMounts, reusedDirs);

                AddedDirsLoadedFromHeadUpdater.UpdateAddedDirsLoadedFromHeadOnWorkspace(
                    mWkInfo,
                    robRootMount,
                    reusedDirs,
                    localChgFinder);

                // ConfirmCheckin stops at the first child that fails to commit and never confirms
                // the root after it. So true here means every mount committed, and false makes the
                // caller run a new filter pass.
                return resultCiTree.bIsCommited;
            }

            // Reached only after all four attempts found a stale head, either in
            // CheckHeadsAreUpToDate or through the OutOfDateHead permission error.
            throw new CmException(
                "GAME_UI_CI_HEAD_OUT_OF_DATE_ERROR",
                mRepositoryWithHeadOutOfDate.ToDisplayString());
        }

        /// <summary>
        /// Walks the checkin tree breadth-first, making one permission check per mount.
        /// NotAllowedChanges always wins, while OutOfDateHead is kept only if nothing was found
        /// before it. For example, if child A has a stale head and child B has disallowed changes,
        /// the result is NotAllowedChanges, yet mRepositoryWithHeadOutOfDate still names A's
        /// repository.
        /// </summary>
        CheckinPermissionsChecker.ErrorType CheckPermissions(
            CheckinTree ciTree,
            string comment,
            IgnoredChanges ignoredChanges,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors,
            CheckinChangesFinder<TreeChangedNode> localChgFinder)
        {
            // Only set when errors are ignored. The checker then records rejected items instead of
            // failing the mount.
            CheckinPermissionsChecker.IAddIgnoredError addIgnoredError =
                bIgnoreErrors ? new AddIgnoredError(ignoredChanges, ignoredErrors, localChgFinder) :
                                null;

            // Get checkin permission errors
            Queue<CheckinTree> remainingNodes = new Queue<CheckinTree>();
            remainingNodes.Enqueue(ciTree);

            CheckinPermissionsChecker.ErrorType result = CheckinPermissionsChecker.ErrorType.None;

            while (remainingNodes.Count > 0)
            {
                ciTree = remainingNodes.Dequeue();

                // Each mount is checked against the item handler of its own repository's server,
                // so xlinked repositories on other servers are queried there.
                CheckinPermissionsChecker.ErrorType error = CheckinPermissionsChecker.CheckPermissions(
                    ciTree.Mount.Id,
                    ciTree.RepInfo.Id,
                    ciTree.HeadChgTree,
                    ciTree.HeadChangeset,
                    ciTree.GetBranchId(),
                    comment,
                    bIgnoreErrors,
                    addIgnoredError,
                    CmConnection.Get().GetItemHandler(ciTree.RepInfo.Server));

                switch (error)
                {
                    case CheckinPermissionsChecker.ErrorType.None:
                        break;

                    case CheckinPermissionsChecker.ErrorType.OutOfDateHead:
                        // Keeps the first stale repository found, and does not let a stale head
                        // replace a NotAllowedChanges result already recorded.
                        if (result != CheckinPermissionsChecker.ErrorType.None)
                            break;

                        result = error;
                        mRepositoryWithHeadOutOfDate = ciTree.RepInfo.GetRepSpec();

                        break;

                    case CheckinPermissionsChecker.ErrorType.NotAllowedChanges:
                        result = error;
                        break;
                }

                if (!ciTree.HasChildren)
                    continue;

                foreach (CheckinTree child in ciTree.Children)
                    remainingNodes.Enqueue(child);
            }

            return result;
        }

        /// <summary>
        /// Returns the tree without changes whose data matches what is already stored, or null when
        /// nothing is left.
        /// </summary>
        TreeChangedNode CleanSameData(
            TreeChangedNode changedTreeToCi,
            WorkspaceXlinkList wkXlinks,
            ReadOnlySetter readonlySetter)
        {
            SameDataCleaner sameDataCleaner = new SameDataCleaner(mWkInfo);

            return sameDataCleaner.CleanSameData(
                changedTreeToCi, wkXlinks,
                mbKeepLock, readonlySetter);
        }

        /// <summary>
        /// Uploads file data for every mount, parent before children. A new ServerDataFiller is
        /// made on each call and kept in mServerFiller, so UpdateCurrentUploadBlock always acts on
        /// the latest upload.
        /// </summary>
        void FillData(
            CheckinTree ciTree,
            CheckinChangesFinder<TreeChangedNode> localChgFinder)
        {
            mProgress.Status = CheckinProgress.CheckinStatus.Uploading;
            
            // Upload the files involved in the checkin
            mServerFiller = new ServerDataFiller(
                mWkInfo, localChgFinder, mProgress);

            Queue<CheckinTree> remainingNodes = new Queue<CheckinTree>();
            remainingNodes.Enqueue(ciTree);

            while (remainingNodes.Count > 0)
            {
                ciTree = remainingNodes.Dequeue();

                mServerFiller.FillServerData(ciTree);

                if (!ciTree.HasChildren)
                    continue;

                foreach (CheckinTree child in ciTree.Children)
                    remainingNodes.Enqueue(child);
            }
        }

        /// <summary>
        /// Removes the uploaded data left behind by a failed checkin, for each mount root that was
        /// not confirmed. The root mount is confirmed last, after all of its children, so when the
        /// root is confirmed there is nothing left to clean up.
        /// </summary>
        static void RemoveUploadedFilesData(
            WorkspaceInfo wkInfo,
            TreeChangedNode changedTree,
            ConfirmedMounts confirmedMounts)
        {
            if (changedTree == null || !changedTree.HasChildren)
                return;

            if (confirmedMounts.IsConfirmed(MountPointId.WORKSPACE_ROOT))
                return;

            // Collects the workspace root plus every xlinked node that has children. The walk only
            // goes into nodes with children, so leaf nodes are never collected.
            List<TreeChangedNode> allMountRoots = new List<TreeChangedNode>();

            allMountRoots.Add(changedTree);

            Queue<TreeChangedNode> remainingNodes = new Queue<TreeChangedNode>();
            remainingNodes.Enqueue(changedTree);

            while (remainingNodes.Count > 0)
            {
                TreeChangedNode node = remainingNodes.Dequeue();

                foreach (TreeChangedNode child in node.Children)
                {
                    if (!child.HasChildren)
                        continue;

                    if (child.Xlinked)
                        allMountRoots.Add(child);

                    remainingNodes.Enqueue(child);
                }
            }

            // Used as the target repository for the non-xlinked root. Each xlinked root resolves
            // its own repository from its xlink RepSpec.
            RepositoryInfo repOnWk = CmConnection.Get()
                .GetWorkspaceTreeHandler()
                .GetRepositoryFromPath(wkInfo, wkInfo.ClientPath);

            foreach (TreeChangedNode mountRoot in allMountRoots)
            {
                MountPointId mountId = GetMountPointId(mountRoot);

                if (confirmedMounts.IsConfirmed(mountId))
                    continue;

                RepositoryInfo repInfo = !mountRoot.Xlinked ?
                    repOnWk :
                    RepositorySpecResolverProvider.Get()
                        .GetRepInfo(mountRoot.ClientXLink.RepSpec);

                UploadedDataCleaner.RemoveUploadedFiles(
                    repInfo,
                    UploadedDataCleaner.GetUploadedFilesData(mountRoot));
            }
        }

        /// <summary>
        /// Builds the nested mount id of an xlinked node. Xlinked ancestors are pushed while
        /// climbing to the root and popped outermost-first. For root → xlink A → xlink B, the
        /// result is BuildForXlink(B, BuildForXlink(A, WORKSPACE_ROOT)).
        /// </summary>
        static MountPointId GetMountPointId(TreeChangedNode mountRoot)
        {
            if (!mountRoot.Xlinked)
                return MountPointId.WORKSPACE_ROOT;

            Stack<TreeChangedNode> xlinksInRootBranch = new Stack<TreeChangedNode>();

            TreeChangedNode parent = mountRoot;
            while (parent != null)
            {
                if (parent.Xlinked)
                    xlinksInRootBranch.Push(parent);

                parent = parent.Parent;
            }

            MountPointId result = MountPointId.WORKSPACE_ROOT;
            while (xlinksInRootBranch.Count > 0)
                result = MountPointId.BuildForXlink(
                    xlinksInRootBranch.Pop().Xlink.GUID, result);

            return result;
        }

        /// <summary>
        /// Builds the tree for the before-triggers from the unfiltered changed tree, with its own
        /// changes finder. No working branch is resolved when shelving.
        /// </summary>
        static CheckinTree BuildBeforeCheckinTriggerTree(
            WorkspaceInfo wkInfo,
            TreeChangedNode changedTree,
            WorkspaceXlinkList wkXLinks,
            bool bIsShelve)
        {
            RepositoryInfo robRepInfo = GetRepositoryInfo.FromPath(
                wkInfo, wkInfo.ClientPath);

            MountPointWithPath rootMountWithPath = MountPointWithPath.BuildWorkspaceRootMountPoint(
                robRepInfo);

            IWorkspaceTreeHandler wkTree = CmConnection.Get().GetWorkspaceTreeHandler();
            BranchInfo wkBranch = !bIsShelve ?
                wkTree.GetWorkingBranch(wkInfo, rootMountWithPath) : null;

            CheckinChangesFinder<TreeChangedNode> localChgFinder =
                CheckinChangesFinder<TreeChangedNode>.Build(changedTree);

            return CheckinTreeBuilder.BuildCheckinTreeForBeforeTrigger(
                rootMountWithPath.RepSpec,
                wkBranch,
                changedTree,
                wkXLinks,
                localChgFinder);
        }

        /// <summary>
        /// Builds one checkin node per mount against the given head changeset. It reads the
        /// workspace xlinks again instead of using the list passed to the caller, and it skips the
        /// working branch when shelving.
        /// </summary>
        CheckinTree BuildCheckinTree(
            MountPointWithPath rootMount,
            long headChangeset,
            TreeChangedNode changedTreeToCi,
            ConfirmedMounts confirmedMounts,
            CheckinChangesFinder<TreeChangedNode> localChgFinder)
        {
            mLog.InfoFormat(
                "Building checkin info to commit in cs:{0}@{1}", headChangeset, rootMount.RepSpec);

            IWorkspaceTreeHandler wkTree = CmConnection.Get().GetWorkspaceTreeHandler();
            BranchInfo wkBranch = !mbShelve ? wkTree.GetWorkingBranch(mWkInfo, rootMount) : null;

            WorkspaceXlinkList wkXLinks = BaseCommandsImpl.GetXLinks(mWkInfo);

            return CheckinTreeBuilder.BuildCheckinTree(
                rootMount.RepSpec,
                wkBranch,
                headChangeset,
                changedTreeToCi,
                confirmedMounts,
                wkXLinks,
                localChgFinder);
        }

        /// <summary>
        /// Walks the tree breadth-first and stops at the first mount whose head has moved,
        /// recording that repository for the final error message.
        /// </summary>
        bool CheckHeadsAreUpToDate(
            CheckinTree ciTree)
        {
            // If this is a shelveset, we don't want to check head consistency. The destination 
            // repository is typically read-only and it could give false positives.
            if (ciTree.IsShelve)
                return true;

            Queue<CheckinTree> remainingNodes = new Queue<CheckinTree>();
            remainingNodes.Enqueue(ciTree);

            while (remainingNodes.Count > 0)
            {
                ciTree = remainingNodes.Dequeue();

                if (!BranchHeadChecker.IsHeadUpToDate(ciTree))
                {
                    // if not uptodate, don't keep evaluating since we're going to do a full 
                    // restart of the operation
                    mRepositoryWithHeadOutOfDate = ciTree.RepInfo.GetRepSpec();
                    return false;
                }

                if (!ciTree.HasChildren)
                    continue;

                foreach (CheckinTree child in ciTree.Children)
                    remainingNodes.Enqueue(child);
            }

            return true;
        }

        /// <summary>
        /// A single confirmer is shared by all mounts of the tree.
        /// </summary>
        void ConfirmCheckin(
            CheckinTree ciTree,
            string comment,
            CheckinChangesFinder<TreeChangedNode> localChgFinder,
            ConfirmedMounts confirmedMounts,
            AddedDirsLoadedFromHead reusedDirs)
        {
            mProgress.Status = CheckinProgress.CheckinStatus.Confirming;

            CheckinConfirmer confirmer = new CheckinConfirmer(
                mWkInfo, localChgFinder, mbKeepLock);

            ConfirmCheckin(ciTree, comment, confirmer, confirmedMounts, reusedDirs);
        }

        /// <summary>
        /// Confirms the tree bottom-up. A child that does not commit stops the walk, leaving its
        /// later siblings and every ancestor unconfirmed. The repository of a node that fails to
        /// commit is recorded in mRepositoryWithHeadOutOfDate.
        /// </summary>
        void ConfirmCheckin(
            CheckinTree ciTree,
            string comment,
            CheckinConfirmer confirmer,
            ConfirmedMounts confirmedMounts,
            AddedDirsLoadedFromHead reusedDirs)
        {
            // First confirm the childs, because we will need the resulting revision id for
            // the Xlinks and must remain the lock for the workspace root
            if (ciTree.HasChildren)
            {
                foreach (CheckinTree child in ciTree.Children)
                {
                    ConfirmCheckin(child, comment, confirmer, confirmedMounts, reusedDirs);

                    if (!child.bIsCommited)
                        return;
                }
            }

            confirmer.ConfirmCheckin(ciTree, reusedDirs, comment);

            if (!ciTree.bIsCommited)
            {
                mRepositoryWithHeadOutOfDate = ciTree.RepInfo.GetRepSpec();
                return;
            }

            // Once a mount commits, it is added to confirmedMounts. Later difference building
            // receives that set, and RemoveUploadedFilesData then skips this mount's data.
            reusedDirs.RemoveMountAddedDirsLoadedFromHead(ciTree.Mount.Id);
            confirmedMounts.Add(ciTree.Mount.Id);

            // A failing after-checkin trigger does not stop the confirmation. Its error is stored
            // against the mount and thrown at the end of Checkin.
            if (ciTree.AfterCiTriggerError == null)
                return;

            confirmedMounts.AddAfterCheckinTriggerError(
                ciTree.Mount.Mount, ciTree.AfterCiTriggerError);
        }

        /// <summary>
        /// First pairs the filtered changes with their mounts, using a copy of the xlink map and
        /// the confirmed mounts. It then compares them with the head tree, using the platform's
        /// path comparison. It returns false when the comparison cannot produce a tree.
        /// </summary>
        bool TryGenerateHeadChgTree(
            MountPointWithPath rootMount,
            TreeNode headTree,
            TreeChangedNode changedTreeToCi,
            WorkspaceXlinkList wkXlinks,
            ConfirmedMounts confirmedMounts,
            AddedDirsLoadedFromHead reusedDirs,
            IgnoredChanges ignoredChanges,
            bool bIgnoreErrors,
            List<ItemError> ignoredErrors,
            CheckinChangesFinder<TreeChangedNode> localChgFinder,
            out TreeChangedNode headChgTree)
        {
            CheckinDifferencesTree checkinDifferences =
                CheckinDifferencesBuilder.BuildDifferences<TreeChangedNode, WorkspaceXlink>(
                    rootMount,
                    changedTreeToCi,
                    wkXlinks.GetWorkspaceXlinkByMountIdCopy(),
                    confirmedMounts);

            return HeadChangedTreeGenerator.TryGenerateHeadChangedTree(
                headTree,
                checkinDifferences,
                reusedDirs,
                true, // When shelving it's only a difference if the mine and head are different
                ignoredChanges,
                bIgnoreErrors,
                ignoredErrors,
                localChgFinder,
                PathHelper.GetPathComparison(),
                out headChgTree);
        }

        /// <summary>
        /// Mirrors the checkin tree. Each node gets its head changed tree and a changeset spec, for
        /// example "cs:42@" followed by the repository display string when CreatedChangesetId is
        /// 42.
        /// </summary>
        OperationExtensionResult BuildOperationExtensionResult(CheckinTree resultCheckinTree)
        {
            OperationExtensionResult result = new OperationExtensionResult(
                resultCheckinTree.HeadChgTree,
                string.Format("cs:{0}@{1}",
                    resultCheckinTree.CreatedChangesetId,
                    resultCheckinTree.RepInfo.GetRepSpec().ToDisplayString()));

            if (!resultCheckinTree.HasChildren)
                return result;

            foreach (CheckinTree child in resultCheckinTree.Children)
            {
                OperationExtensionResult childResult = BuildOperationExtensionResult(child);

                if (childResult != null)
                    result.Children.Add(childResult);
            }

            return result;
        }

        /// <summary>
        /// A recursive checkin of exactly the workspace root reads the full changes tree with an
        /// empty error list. Any other selection reads only the given paths, and errors may be
        /// collected there.
        /// </summary>
        static TreeChangedNode GetChangedTree(
            WorkspaceInfo wkInfo,
            string[] paths,
            bool bRecursive,
            bool bIgnoreErrors,
            IWorkspaceTreeHandler wkTree,
            out List<ItemError> ignoredErrors)
        {
            if (bRecursive && (paths.Length == 1)
                && PathHelper.IsSamePath(paths[0], wkInfo.ClientPath))
            {
                ignoredErrors = new List<ItemError>();
                return wkTree.GetChangesTree(wkInfo);
            }

            return wkTree.GetChangesTreeForPaths(wkInfo, paths, bRecursive, bIgnoreErrors,
                out ignoredErrors);
        }

        /// <summary>
        /// Runs the triggers post-order, children before their parent. Each mount gets its base
        /// path from its mount path, and the head changed tree is resolved against that base.
        /// </summary>
        static void ExecuteCheckinTriggersForTree(
            EnumTriggerEventType eventType,
            WorkspaceInfo wkInfo,
            CheckinTree ciTree,
            string comment)
        {
            if (ciTree.Children != null)
            {
                foreach (CheckinTree childCiTree in ciTree.Children)
                {
                    ExecuteCheckinTriggersForTree(eventType, wkInfo, childCiTree, comment);
                }
            }

            string basePath = WorkspacePath.GetWorkspacePathFromCmPath(
                wkInfo.ClientPath, ciTree.Mount.MountPath, System.IO.Path.DirectorySeparatorChar);

            ICheckinChangedPathResolver changedPathResolver =
                new ChangedTreePathResolverWithCompleteTree(basePath, ciTree.HeadChgTree);

            mLog.Debug(eventType == EnumTriggerEventType.after ? "After trigger..." : "Before trigger...");

            TriggerManager.RunCheckInTriggers(
                wkInfo, ciTree.RepInfo, ciTree.Mount, ciTree.HeadChgTree, null,
                ciTree.CreatedChangesetId, comment,
                EnumTriggerType.clientcheckin, eventType, changedPathResolver);
        }

        /// <summary>
        /// A missing head tree, or one without a Tree, is reported as an incorrect selector.
        /// </summary>
        static GameUITreeContent LoadHeadTreeContent(WorkspaceInfo wkInfo)
        {
            GameUITreeContent headTree =
                TreeLoader.GetHeadTree(wkInfo);

            if (headTree == null || headTree.Tree == null)
                throw new CmClientException("INCORRECT_SELECTOR");

            return headTree;
        }

        /// <summary>
        /// Turns a changed node into a client path. It joins node names up to the root of the head
        /// changed tree and places the result under basePath. For example, with root → src → a.cs
        /// it gives basePath combined with "src" + separator + "a.cs". The root itself maps to
        /// basePath.
        /// </summary>
        internal class ChangedTreePathResolverWithCompleteTree : ICheckinChangedPathResolver
        {
            public ChangedTreePathResolverWithCompleteTree(
                string basePath,
                TreeChangedNode ciTreeHeadChgTree)
            {
                mBasePath = basePath;
                mRoot = ciTreeHeadChgTree;
            }

            string ICheckinChangedPathResolver.GetClientPath(TreeChangedNode node)
            {
                if (node == mRoot)
                    return mBasePath;

                string resultRelPath = node.Name;
                TreeChangedNode parent = node.Parent;
                while (parent != null
                    && parent != mRoot)
                {
                    resultRelPath = parent.Name + System.IO.Path.DirectorySeparatorChar + resultRelPath;
                    parent = parent.Parent;
                }

                resultRelPath = System.IO.Path.Combine(mBasePath, resultRelPath);

                return resultRelPath;
            }

            readonly string mBasePath;
            readonly TreeChangedNode mRoot;
        }

        /// <summary>
        /// Used when errors are ignored. It adds each rejected item to the shared ignoredChanges
        /// and ignoredErrors, so the next filter pass drops the item and the caller still gets the
        /// error with its cm path.
        /// </summary>
        class AddIgnoredError : CheckinPermissionsChecker.IAddIgnoredError
        {
            readonly IgnoredChanges mIgnoredChanges;
            readonly List<ItemError> mIgnoredErrors;
            readonly CheckinChangesFinder<TreeChangedNode> mLocalChgFinder;

            internal AddIgnoredError(
                IgnoredChanges ignoredChanges,
                List<ItemError> ignoredErrors,
                CheckinChangesFinder<TreeChangedNode> localChgFinder)
            {
                mIgnoredChanges = ignoredChanges;
                mIgnoredErrors = ignoredErrors;
                mLocalChgFinder = localChgFinder;
            }

            void CheckinPermissionsChecker.IAddIgnoredError.Add(
                MountPointId mountId, object itemId, CmException ex)
            {
                mIgnoredChanges.AddIgnoredItem(mountId, itemId);

                mIgnoredErrors.Add(new ItemError(
                    mLocalChgFinder.GetChangeCmPath(mountId, itemId), ex));
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Checkin");
        readonly WorkspaceInfo mWkInfo;
        readonly CheckinProgress mProgress;
        readonly bool mbKeepLock;
        readonly bool mbShelve;
        /// <summary>
        /// Replaced on every FillData call, and stays null until the first upload starts.
        /// </summary>
        ServerDataFiller mServerFiller = null;

        /// <summary>
        /// Holds the last repository found stale or not committed, and is used only for the message
        /// of the final out-of-date exception.
        /// </summary>
        RepositorySpec mRepositoryWithHeadOutOfDate;

        /// <summary>
        /// Allows four head loads per filter pass, because the loop runs from 0 to this value
        /// inclusive.
        /// </summary>
        const int MAX_OUT_OF_DATE_HEAD_RETRIES = 3;
        /// <summary>
        /// Caps the number of filter passes, each of which may add ignored items, before the
        /// checkin gives up.
        /// </summary>
        const int MAX_IGNORED_ERRORS_RETRIES = 20;
    }
}
