/*
 * Switches a workspace's loaded content to a new selector; Run's single object parameter matches
 * thread and thread-pool start callbacks. It resolves the target repository and changeset, then
 * compares them with what WorkspaceContent currently holds. When neither differs and the current
 * tree has no xlinks, only the stored selector text is replaced; otherwise the selector's tree
 * content is fetched and merged into the current tree under a write lock, and the workspace
 * version is bumped. Every access to WorkspaceContent goes through its ReaderWriterLock with a
 * two-minute timeout, and a timeout logs and returns without changing anything. After a successful
 * merge, and once all locks are released, the file cache is brought in line with the old and new
 * trees.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Selectors;
using Codice.Client.Commands;
using Codice.LogWrapper;

using VcsTray.Vfs.Writable.BranchExpansion;
using VcsTray.Vfs.Writable.SharedCache;
using VcsTray.Vfs.Writable.Tree;
using VcsTray.Vfs.Writable.Virtual;
using VcsTray.Vfs.Writable.WinFsp;
using VcsTray.Vfs.Writable.WkTree;

namespace VcsTray.Vfs.Writable
{
    internal static class ChangeSelector
    {
        /// <summary>
        /// Immutable bundle of every dependency Run needs, passed to it as one boxed object; the
        /// constructor copies each parameter into the field of the same name.
        /// </summary>
        internal struct Info
        {
            internal readonly WorkspaceInfo WorkspaceInfo;
            internal readonly WorkspaceContent WorkspaceContent;
            internal readonly FileCache FileCache;
            internal readonly PlasticAPI PlasticApi;
            internal readonly PlasticWkTree WkTree;
            internal readonly PlasticWkChangesTree WkChangesTree;
            internal readonly string NewSelector;
            internal readonly IMarkFilesAsDirty MarkFilesAsDirty;
            internal readonly ISetSelectorProgress SetSelectorProgress;
            internal readonly RecordItemAccess RecordItemAccess;
            internal readonly FileCache.IFileDownloader FileDownloader;
            internal readonly SolveWorkingBranch SolveWorkingBranch;
            internal readonly short DownloadThreadsCount;
            internal readonly IShowNotification ShowNotification;

            internal Info(
                WorkspaceInfo wkInfo,
                WorkspaceContent workspaceContent,
                FileCache fileCache,
                PlasticAPI plasticApi,
                PlasticWkTree wkTree,
                PlasticWkChangesTree wkChangesTree,
                string newSelector,
                IMarkFilesAsDirty markFilesAsDirty,
                ISetSelectorProgress setSelectorProgress,
                RecordItemAccess recordItemAccess,
                FileCache.IFileDownloader fileDownloader,
                SolveWorkingBranch solveWorkingBranch,
                short downloadThreadsCount,
                IShowNotification showNotification)
            {
                WorkspaceInfo = wkInfo;
                WorkspaceContent = workspaceContent;
                FileCache = fileCache;
                PlasticApi = plasticApi;
                WkTree = wkTree;
                WkChangesTree = wkChangesTree;
                NewSelector = newSelector;
                MarkFilesAsDirty = markFilesAsDirty;
                SolveWorkingBranch = solveWorkingBranch;
                SetSelectorProgress = setSelectorProgress;
                RecordItemAccess = recordItemAccess;
                FileDownloader = fileDownloader;
                DownloadThreadsCount = downloadThreadsCount;
                ShowNotification = showNotification;
            }
        }

        internal static void Run(object o)
        {
            // Unboxes the argument; anything other than an Info throws here, outside the error
            // handler below, so no notification is shown and progress is not marked finished.
            Info info = (Info)o;

            try
            {
                RepositorySpec currentRepSpec;
                RepositorySpec newRepSpec;
                Tree.Node currentTree;
                Tree.Node newTree;

                try
                {
                    // The selector and its repository are resolved before any lock is taken, so no
                    // workspace lock is held during these API calls.
                    WorkspaceSelector newSelector = info.PlasticApi.GetWorkspaceSelector(
                        info.NewSelector);

                    newRepSpec = info.PlasticApi.GetTargetSelectorRepSpec(
                        newSelector);

                    // A short read lock, waiting up to 120000 ms (two minutes), only snapshots the
                    // current changeset id and tree; it is released before the comparisons below.
                    if (!info.WorkspaceContent.ReaderWriterLock.TryEnterReadLock(
                        120000))
                    {
                        mLog.Error("Can't get the loaded content because the workspace is locked.");
                        return;
                    }

                    long currentChangeset;

                    try
                    {
                        currentChangeset = info.WorkspaceContent.GetChangesetId();
                        currentTree = info.WorkspaceContent.GetTree();
                    }
                    finally
                    {
                        info.WorkspaceContent.ReaderWriterLock.ExitReadLock();
                    }

                    currentRepSpec = currentTree.ControlledInfo.RepSpec;

                    // True when the repository differs or, for the same repository, the selector
                    // resolves to another changeset; for example, changeset 12 loaded and a
                    // selector resolving to 15 gives true.
                    bool changeRepContent = SelectorContentChanged(
                        currentRepSpec, currentChangeset, newRepSpec, newSelector,
                        info.PlasticApi);

                    // A tree containing any xlink is always re-merged, even when the main
                    // repository and changeset are unchanged.
                    bool xlinkFoundInTree = ContainsXlinks(currentTree);

                    if (!changeRepContent && !xlinkFoundInTree)
                    {
                        mLog.Info("Selector didn't change, nothing to do.");

                        // Fast path: only the stored selector text changes, under the write lock;
                        // the tree and version stay as they are, and the file cache update after
                        // the finally block is skipped by the return.
                        if (!info.WorkspaceContent.ReaderWriterLock.TryEnterWriteLock(
                            120000))
                        {
                            mLog.Error("Can't set the new selector because the workspace is locked.");
                            return;
                        }

                        try
                        {
                            info.WorkspaceContent.SetSelector(info.NewSelector);
                        }
                        finally
                        {
                            info.WorkspaceContent.ReaderWriterLock.ExitWriteLock();
                        }

                        return;
                    }

                    // Fetched outside the workspace lock; a null result leaves the workspace
                    // exactly as it was.
                    TreeContent selectorContent =
                        info.PlasticApi.GetSelectorContent(
                            info.NewSelector);

                    if (selectorContent == null)
                    {
                        mLog.ErrorFormat("Can't load selector [{0}]",
                            info.NewSelector);
                        return;
                    }

                    // Resolved before locking and applied to the root mount only after the tree
                    // update succeeds.
                    BranchInfo mainRepCheckoutBrInfo = GetNewMainRepCheckoutBrInfo(
                        newRepSpec, newSelector);

                    // The upgradeable read lock allows the staleness check below and then entry
                    // into the write lock without another upgradeable holder slipping in between;
                    // only one thread can hold it at a time.
                    if (!info.WorkspaceContent.ReaderWriterLock.TryEnterUpgradeableReadLock(
                        120000))
                    {
                        mLog.Error("Cannot update the workspace because it's locked.");
                        return;
                    }

                    try
                    {
                        // If another selector change replaced the tree since the snapshot above,
                        // merging against the stale snapshot would discard that change, so this
                        // run gives up.
                        if (!object.ReferenceEquals(currentTree,
                            info.WorkspaceContent.GetTree()))
                        {
                            mLog.Error("Concurrent change selector.");
                            return;
                        }

                        if (!info.WorkspaceContent.ReaderWriterLock.TryEnterWriteLock(
                            120000))
                        {
                            mLog.Error("Cannot update the workspace tree because it's locked.");
                            return;
                        }

                        List<NotifyData> notifyDataList = null;

                        try
                        {
                            // The merge combines the selector content with the current tree,
                            // passing the current local time; notifications raised during the
                            // merge go to ShowNotification.
                            newTree = MergeWorkspaceTree.MergeNewSelectorTree(
                                System.DateTime.Now,
                                selectorContent,
                                currentTree,
                                info.ShowNotification);

                            // The old-to-new diff is only computed when a dirty-file listener
                            // exists; otherwise notifyDataList stays null.
                            if (info.MarkFilesAsDirty != null)
                                notifyDataList = DiffTree.SimpleDiff(
                                    currentTree,
                                    newTree);

                            // The new tree, the changeset the selector resolved to, and the
                            // selector text are stored together under the write lock, so readers
                            // never see a mix of old and new.
                            info.WorkspaceContent.Update(
                                newTree,
                                selectorContent.ChangesetId,
                                info.NewSelector);
                        }
                        finally
                        {
                            info.WorkspaceContent.ReaderWriterLock.ExitWriteLock();
                        }

                        // The version bump happens after the write lock is released but still
                        // under the upgradeable lock; the periodic saver compares this version to
                        // decide whether to persist.
                        info.WorkspaceContent.IncreaseVersion();

                        info.SolveWorkingBranch.SetRootMountWorkingBranch(
                            mainRepCheckoutBrInfo);

                        // Reports the changed controlled content to the working-tree views; the
                        // null-conditional call below skips the path update when no dirty-file
                        // listener was supplied.
                        ApplyNodeOperation.SetControlledContentAsChanged(
                            info.WkTree,
                            info.WkChangesTree,
                            info.MarkFilesAsDirty);

                        info.MarkFilesAsDirty?.UpdatePathsAfterSelectorChanged(
                            notifyDataList);
                    }
                    finally
                    {
                        info.WorkspaceContent.ReaderWriterLock.ExitUpgradeableReadLock();
                    }
                }
                finally
                {
                    // Runs on every exit from the inner block, including early returns on lock
                    // timeouts and exceptions, so the progress never stays pending.
                    info.SetSelectorProgress.SetAsFinished();
                }

                // Runs with no workspace lock held, updating the file cache from the old tree to
                // the new one through a downloader configured with DownloadThreadsCount and a
                // token that is never cancelled.
                SwitchUpdateStrategy.Update(
                    currentTree,
                    newTree,
                    new UpdateFileCache(info.FileCache),
                    new UpdateFileDownloader(info.FileCache,
                        info.DownloadThreadsCount,
                        CancellationToken.None));

                mLog.InfoFormat("Selector correctly changed to {0}",
                    info.NewSelector);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Can't load selector [{0}]. Error loading {1}",
                    info.NewSelector, ex.Message);
                info.ShowNotification.ShowError(
                    Localization.Get().GetString(Localization.Name.CantChangeSelectorNotificationTitle),
                    Localization.Get().GetString(
                        Localization.Name.CantChangeSelectorGenericErrorMessage,
                        ex.Message));
            }
        }

        /// <summary>
        /// Repositories are compared first, so the changeset lookup is skipped when the repository
        /// itself changed.
        /// </summary>
        static bool SelectorContentChanged(
            RepositorySpec oldRepositorySpec,
            long oldChangesetId,
            RepositorySpec newRepositorySpec,
            WorkspaceSelector newSelector,
            PlasticAPI plasticApi)
        {
            if (!oldRepositorySpec.Equals(newRepositorySpec))
                return true;

            long newChangeset = plasticApi.GetTargetSelectorChangeset(
                newSelector);

            // object.Equals boxes both longs and compares their values, so this is a plain numeric
            // inequality.
            return  !object.Equals(oldChangesetId, newChangeset);
        }

        /// <summary>
        /// Walks from the root and stops at the first match; nodes with null ControlledInfo never
        /// match.
        /// </summary>
        static bool ContainsXlinks(Tree.Node rootNode)
        {
            return Tree.WalkTree.FindFirst(
                rootNode, IsXlink) != null;
        }

        static bool IsXlink(Tree.Node node)
        {
            return node.ControlledInfo != null && node.ControlledInfo.Xlink != null;
        }

        /// <summary>
        /// Asks SolveWorkingBranch for the checkout branch of the workspace root mount point built
        /// from the new repository spec under the new selector.
        /// </summary>
        static BranchInfo GetNewMainRepCheckoutBrInfo(
            RepositorySpec newRepSpec, WorkspaceSelector newSelector)
        {
            return SolveWorkingBranch.GetMainCheckoutBranchInfo(
                newSelector,
                Codice.CM.Common.Mount.MountPointWithPath.BuildWorkspaceRootMountPoint(
                    newRepSpec));
        }

        static readonly ILog mLog =
            LogManager.GetLogger("ChangeSelector");
    }
}
