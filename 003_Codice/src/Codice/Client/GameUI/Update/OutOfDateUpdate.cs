/*
 * Runs an out-of-date update on a workspace. It runs the before-update triggers, locks the
 * workspace and sets the progress totals. Then, for each mount, it applies additions, deletions
 * and moves in the order GetSortedOperations returns, then the changed items, then a download
 * pass. Cancellation is checked between mounts and between items; a mount interrupted by
 * cancellation is left out of the returned list. After the mounts, file conflicts can be merged
 * and after-update triggers receive a report, and a finally block saves the tree and unlocks the
 * workspace. The file also defines the trigger report adapter and a factory that picks a
 * downloader for the workspace kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Partial;
using Codice.CM.Common.Update.Partial;
using Codice.CM.WorkspaceServer;
using Codice.CM.WorkspaceServer.DataStore.Configuration;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Config;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.BaseCommands.Triggers;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.GameUI.Checkin;
using Codice.Utils;

using Path=System.IO.Path;

namespace Codice.Client.GameUI.Update
{
    /// <summary>
    /// Holds one OutOfDateOperationsApplier for the whole run, so its file-system cache is shared
    /// by every mount it updates.
    /// </summary>
    public class OutOfDateUpdate
    {
        public OutOfDateUpdate(
            WorkspaceInfo wkInfo,
            IUpdateDownloader downloader,
            IPartialUpdateTriggerRunner triggerRunner,
            UpdateProgress progress,
            MergeSolvedFileConflicts solvedFileConflicts,
            IToolLauncher xMergeLauncher)
        {
            mWkInfo = wkInfo;
            mOperationsApplier = new OutOfDateOperationsApplier(
                wkInfo, downloader, progress);
            mTriggerRunner = triggerRunner;
            mProgress = progress;
            mSolvedFileConflicts = solvedFileConflicts;
            mXMergeLauncher = xMergeLauncher;
        }

        /// <summary>
        /// Runs the update and then merges the given file conflicts using the given contributor
        /// type.
        /// </summary>
        public List<OutOfDateItemsByMount> Run(
            List<OutOfDateItemsByMount> outOfDateItems,
            List<GluonFileConflict> fileConflicts,
            MergeContributorType mergeContributorType)
        {
            return RunUpdate(
                outOfDateItems, fileConflicts, mergeContributorType, true);
        }

        /// <summary>
        /// File conflicts are not processed here, so the contributor type passed on has no effect.
        /// </summary>
        public List<OutOfDateItemsByMount> RunSkippingFileConflicts(
            List<OutOfDateItemsByMount> outOfDateItems,
            List<GluonFileConflict> fileConflicts)
        {
            return RunUpdate(
                outOfDateItems, fileConflicts, MergeContributorType.MergeContributors, false);
        }

        List<OutOfDateItemsByMount> RunUpdate(
            List<OutOfDateItemsByMount> outOfDateItems,
            List<GluonFileConflict> fileConflicts,
            MergeContributorType mergeContributorType,
            bool bProcessFileConflicts)
        {
            // A null trigger runner skips both trigger phases. Before-update triggers run before
            // the lock and outside the try, so if they throw, the workspace is neither locked nor
            // saved.
            if (mTriggerRunner != null)
                mTriggerRunner.RunBeforeUpdateTriggers(mWkInfo);

            InitializeUpdateOperation(mWkInfo);

            SetUpdateProgressTotals(mProgress, outOfDateItems);

            // When the full-update flag is set, newly added directories are not recorded as fully
            // checked.
            bool bFullUpdate = FullUpdateFlagStorage.IsEnabled(mWkInfo);

            IWorkspaceTreeHandler wkTreeHandler =
                CmConnection.Get().GetWorkspaceTreeHandler();

            try
            {
                List<OutOfDateItemsByMount> updatedItemsByMounts =
                    new List<OutOfDateItemsByMount>();

                foreach (OutOfDateItemsByMount outOfDateItemsByMount in outOfDateItems)
                {
                    if (mProgress.IsCanceled)
                        return updatedItemsByMounts;

                    UpdateItemsByMount(
                        outOfDateItemsByMount, wkTreeHandler);

                    // This second check keeps a mount interrupted partway through out of the
                    // returned list.
                    if (mProgress.IsCanceled)
                        return updatedItemsByMounts;

                    updatedItemsByMounts.Add(outOfDateItemsByMount);

                    if (bFullUpdate)
                        continue;

                    SaveNewDirectoriesAsFullyControlled(
                        mWkInfo, outOfDateItemsByMount.Mount.Mount,
                        outOfDateItemsByMount.Added);
                }

                if (bProcessFileConflicts)
                {
                    ResolveFileConflicts(
                        mWkInfo, mergeContributorType, fileConflicts,
                        mProgress, mSolvedFileConflicts, wkTreeHandler, mXMergeLauncher);
                }

                if (mTriggerRunner != null)
                {
                    mTriggerRunner.RunAfterUpdateTriggers(
                        mWkInfo,
                        new PartialUpdateUpdatedItemsReport(
                            mWkInfo, updatedItemsByMounts));
                }

                return updatedItemsByMounts;
            }
            finally
            {
                EndUpdateOperation(mWkInfo, wkTreeHandler);
            }
        }

        /// <summary>
        /// Merges each conflict at its workspace path, building one WorkspaceNodeFinder per mount
        /// point and reusing it for later conflicts on that mount. A conflict is skipped when its
        /// mount or item path cannot be found or when the merge returns false. The index is 1-based
        /// and counts every conflict, including skipped ones: the third conflict gets index 3 even
        /// if the first two were skipped.
        /// </summary>
        public static void ResolveFileConflicts(
            WorkspaceInfo wkInfo,
            MergeContributorType contributorType,
            List<GluonFileConflict> conflicts,
            UpdateProgress progress,
            MergeSolvedFileConflicts solvedConflicts,
            IWorkspaceTreeHandler wkTreeHandler,
            IToolLauncher xMergeLauncher)
        {
            // With no conflicts, the method returns before building a FileTypeChecker.
            if (conflicts == null || conflicts.Count == 0)
                return;

            FileTypeChecker fileTypeChecker = new FileTypeChecker(
                GlobalConfig.Instance, wkInfo, true);

            Dictionary<MountPoint, WorkspaceNodeFinder> resolversContainer =
                new Dictionary<MountPoint, WorkspaceNodeFinder>();

            int index = 0;

            foreach (GluonFileConflict conflict in conflicts)
            {
                index++;

                if (progress.IsCanceled)
                    return;

                solvedConflicts.SetCurrentConflict(
                    new MergeSolvedFileConflicts.CurrentConflict(
                        conflict.Mount.Id, conflict.ItemId, index));

                WorkspaceNodeFinder resolver;
                if (!resolversContainer.TryGetValue(conflict.Mount.Mount, out resolver))
                {
                    MountPointWithPath mount = wkTreeHandler.GetMountPointFromId(wkInfo, conflict.Mount.Id, false);

                    if(mount == null)
                    {
                        continue;
                    }

                    resolver = MergePathResolverBuilder.BuildWorkspaceNodeFinder(wkInfo, mount, wkTreeHandler);

                    resolversContainer.Add(conflict.Mount.Mount, resolver);
                }

                string cmPath = resolver.GetItemPath(conflict.ItemId);
                if (cmPath == null)
                {
                    continue;
                }

                // NOTE: must not use FS.ConvertSlashes here,
                // since native path separators can be used depending on the platform
                string wkPath = WorkspacePath.GetWorkspacePathFromCmPath(
                    wkInfo.ClientPath, cmPath, Path.DirectorySeparatorChar);

                if (!MergeGluonFileConflict.Merge(
                        wkInfo, contributorType,
                        conflict, wkPath, fileTypeChecker,
                        xMergeLauncher))
                {
                    continue;
                }

                // Only merged conflicts are recorded as solved and reported as changed file paths.
                solvedConflicts.AddResolveFile(
                    conflict.Mount.Id, conflict.ItemId, wkPath);

                progress.AddChangedPath(wkPath, false);
            }
        }

        /// <summary>
        /// Added, deleted and moved items are sorted by GetSortedOperations with a dependency
        /// checker, and any sorting errors go into the progress error messages. Changed items run
        /// only after every sorted operation, and DownloadAll runs last. A cancellation returns
        /// before DownloadAll.
        /// </summary>
        void UpdateItemsByMount(
            OutOfDateItemsByMount itemsByMount,
            IWorkspaceTreeHandler wkTreeHandler)
        {
            MergeMountedPathResolver pathResolver = BuildPathResolver(
                mWkInfo, itemsByMount.Mount, wkTreeHandler);

            List<Difference> operationsInOrder = GetSortedOperations.Get(
                mWkInfo.ClientPath,
                itemsByMount.Mount,
                itemsByMount.Added,
                itemsByMount.Deleted,
                itemsByMount.Moved,
                pathResolver,
                new UpdateWorkspaceDependenciesChecker(
                    mWkInfo, itemsByMount.Mount,
                    pathResolver, wkTreeHandler),
                mProgress.ErrorMessages);

            foreach (Difference operation in operationsInOrder)
            {
                if (mProgress.IsCanceled)
                    return;

                switch (operation.Status)
                {
                    case Difference.DiffNodeStatus.Added:
                        mOperationsApplier.UpdateNewItem(
                            itemsByMount.Mount.RepSpec, operation, pathResolver);
                        break;
                    case Difference.DiffNodeStatus.Deleted:
                        mOperationsApplier.DeleteItem(operation, pathResolver);
                        break;
                    case Difference.DiffNodeStatus.Moved:
                        mOperationsApplier.MoveItem(
                            itemsByMount.Mount.RepSpec,
                            (DiffMoved)operation, pathResolver);
                        break;
                    default:
                        // Any other status throws, which ends the whole run; RunUpdate's finally
                        // block still saves the tree and unlocks the workspace.
                        throw new Exception("Unexpected operation type");
                }
            }

            foreach (Difference operation in itemsByMount.Changed)
            {
                if (mProgress.IsCanceled)
                    return;

                mOperationsApplier.UpdateExistingItem(
                    itemsByMount.Mount.RepSpec, operation, pathResolver);
            }

            mOperationsApplier.DownloadAll();
        }

        /// <summary>
        /// The lock is taken with the Update operation type and is released in EndUpdateOperation.
        /// </summary>
        static void InitializeUpdateOperation(WorkspaceInfo wkInfo)
        {
            //First we lock the workspace in order to avoid other operations
            TransactionManager.Get().LockWorkspace(
                wkInfo, LockingOperationType.Update);
        }

        /// <summary>
        /// Collects only the added directories. An xlinked directory is identified by a mount id
        /// built from the xlink GUID and the parent mount id; any other directory uses the mount's
        /// own id. The new entries are appended to the stored list as loaded and saved back.
        /// </summary>
        static void SaveNewDirectoriesAsFullyControlled(
            WorkspaceInfo wkInfo,
            MountPoint mount,
            List<DiffChanged> addedItems)
        {
            if (addedItems.Count == 0)
                return;

            List<FullyCheckedDirectory> fullyCheckedDirs =
                new List<FullyCheckedDirectory>();

            foreach (DiffChanged added in addedItems)
            {
                if (!added.IsDirectory)
                    continue;

                if (added is DiffXlinkChanged)
                {
                    fullyCheckedDirs.Add(
                        new FullyCheckedDirectory(
                            MountPointId.BuildForXlink(
                                ((DiffXlinkChanged)added).Xlink.GUID,
                                mount.Id),
                            added.RevInfo.ItemId));
                    continue;
                }

                fullyCheckedDirs.Add(
                    new FullyCheckedDirectory(
                        mount.Id,
                        added.RevInfo.ItemId));
            }

            if (fullyCheckedDirs.Count == 0)
                return;

            List<FullyCheckedDirectory> localFullyCheckedDirs =
                FullyCheckedDirectoriesStorage.Load(wkInfo);

            localFullyCheckedDirs.AddRange(fullyCheckedDirs);

            FullyCheckedDirectoriesStorage.Save(
                wkInfo, localFullyCheckedDirs);
        }

        /// <summary>
        /// Marks the workspace as a GameUI workspace and saves the tree before releasing the lock
        /// taken in InitializeUpdateOperation.
        /// </summary>
        static void EndUpdateOperation(
            WorkspaceInfo wkInfo,
            IWorkspaceTreeHandler wkTreeHandler)
        {
            wkTreeHandler.SetAsGameUIWorkspace(wkInfo);
            wkTreeHandler.SaveTree(wkInfo);

            TransactionManager.Get().UnlockWorkspace(wkInfo);
        }

        /// <summary>
        /// The operation count covers all four lists, while file count and size include only
        /// non-directory added and changed items. For example, two added files of 10 and 20 bytes,
        /// one added directory, one changed 5-byte file and one deletion give 5 operations, 3 files
        /// and 35 bytes.
        /// </summary>
        static void SetUpdateProgressTotals(
            UpdateProgress progress,
            List<OutOfDateItemsByMount> outOfDateItems)
        {
            long fileSizes = 0;
            int fileCount = 0;
            int opsCount = 0;

            foreach (OutOfDateItemsByMount outOfDateItemsByMount in outOfDateItems)
            {
                opsCount += outOfDateItemsByMount.Added.Count;
                opsCount += outOfDateItemsByMount.Changed.Count;
                opsCount += outOfDateItemsByMount.Deleted.Count;
                opsCount += outOfDateItemsByMount.Moved.Count;

                foreach (Difference added in outOfDateItemsByMount.Added)
                {
                    if (added.IsDirectory)
                        continue;

                    fileCount += 1;
                    fileSizes += added.RevInfo.Size;
                }

                foreach (Difference changed in outOfDateItemsByMount.Changed)
                {
                    if (changed.IsDirectory)
                        continue;

                    fileCount += 1;
                    fileSizes += changed.RevInfo.Size;
                }
            }

            progress.SetTotals(fileSizes, fileCount, opsCount);
        }

        /// <summary>
        /// Wraps the mount's WorkspaceNodeFinder together with the mount, so paths are resolved
        /// relative to that mount.
        /// </summary>
        static MergeMountedPathResolver BuildPathResolver(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            IWorkspaceTreeHandler wkTreeHandler)
        {
            WorkspaceNodeFinder resolver =
                MergePathResolverBuilder.BuildWorkspaceNodeFinder(
                    wkInfo, mount, wkTreeHandler);

            return new MergeMountedPathResolver(resolver, mount);
        }

        readonly WorkspaceInfo mWkInfo;
        private OutOfDateOperationsApplier mOperationsApplier;
        readonly IPartialUpdateTriggerRunner mTriggerRunner;
        readonly UpdateProgress mProgress;
        private readonly MergeSolvedFileConflicts mSolvedFileConflicts;
        private readonly IToolLauncher mXMergeLauncher;
    }

    /// <summary>
    /// Supplies trigger scripts with the updated items. For each mount with changes, it passes the
    /// added, changed, deleted and moved differences, in that order, to the report converter.
    /// </summary>
    public class PartialUpdateUpdatedItemsReport : TriggerManager.IUpdatedItems
    {
        public PartialUpdateUpdatedItemsReport(
            WorkspaceInfo wkInfo,
            List<OutOfDateItemsByMount> updatedItems)
        {
            mWkInfo = wkInfo;
            mUpdatedItems = updatedItems;
        }

        List<string> TriggerManager.IUpdatedItems.GetUpdatedItemsReport()
        {
            List<Difference> diffsInOrder = GetAllDifferences(mUpdatedItems);

            return ConvertDifferencesToUpdatedItemsReport.Convert(
                mWkInfo.ClientPath, diffsInOrder);
        }

        static List<Difference> GetAllDifferences(
            List<OutOfDateItemsByMount> updatedItems)
        {
            List<Difference> result = new List<Difference>();

            foreach (OutOfDateItemsByMount updatedItem in updatedItems)
            {
                if (!updatedItem.HasChanges())
                    continue;

                result.AddRange(updatedItem.Added.Cast<Difference>().ToList());
                result.AddRange(updatedItem.Changed.Cast<Difference>().ToList());
                result.AddRange(updatedItem.Deleted.Cast<Difference>().ToList());
                result.AddRange(updatedItem.Moved.Cast<Difference>().ToList());
            }

            return result;
        }

        WorkspaceInfo mWkInfo;
        List<OutOfDateItemsByMount> mUpdatedItems;
    }

    public static class BuildUpdateDownloader
    {
        /// <summary>
        /// A dynamic workspace gets a DynamicUpdateDownloader, which does not take the progress
        /// object; any other workspace gets an UpdateDownloader that reports to it.
        /// </summary>
        public static IUpdateDownloader ForWorkspace(
            WorkspaceInfo wkInfo,
            IWorkspaceTreeHandler wkTreeHandler,
            UpdateProgress progress)
        {
            if (wkInfo.IsDynamic)
                return new DynamicUpdateDownloader(wkInfo, wkTreeHandler);

            return new UpdateDownloader(wkInfo, wkTreeHandler, progress);
        }
    }
}
