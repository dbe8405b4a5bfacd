/*
 * Applies the copy-type operations of a merge to a workspace, and tracks the workspace items that
 * the merge deletes. CopyOperationsApplier writes changed and added xlinks, creating each xlink's
 * directory, setting its protection and recording the change. For copied or replaced files it
 * computes a disk status per node, locks candidates, downloads revisions, drops nodes that failed
 * to lock or download, copies the rest into the workspace, checks out the locked ones, then
 * records, logs and reports them. DeletedTreeRestorer holds a workspace tree and a set of changed
 * item ids, and builds a full id index of the tree only when a path lookup misses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.Client.Common;
using Codice.Client.Common.WkTree;
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Merge.ApplyMergeOperations
{
    /// <summary>
    /// Stateless helpers: every method works only on its arguments and the shared "Merge" logger,
    /// so calls from different merges share no state.
    /// </summary>
    internal static class CopyOperationsApplier
    {
        /// <summary>
        /// paths, clientXlinks and itemFsProtections are parallel lists read by the same index.
        /// itemFsProtections needs at least as many entries as paths, or the directory loop throws.
        /// </summary>
        internal static void ProcessChangedXlinks(
            List<string> paths,
            List<ClientXlink> clientXlinks,
            List<int> itemFsProtections,
            MergeWorkspaceOperations wkOps,
            StoreMergedChanges changesStorer,
            ApplyMerge.Timers timers
        )
        {
            // Since copy operations are registered in a local dictionary in MergeOperationApplier,
            // we register them in bulk at the end, processing the full list of operations to merge.
            // This way, all the xlinks are ready for later operations (like checkouts and deletions of
            // empty folder operations)
            wkOps.EditXlinks(paths, clientXlinks);
            // Each xlink root directory is created after the bulk edit, so every directory exists
            // on disk before the final protection pass runs.
            for (int i = 0; i < paths.Count; ++i)
            {
                CreateXlinkDirectory(paths[i], itemFsProtections[i]);
            }

            // The modification is recorded only after all directories exist, so a failure while
            // creating them leaves nothing stored.
            changesStorer.ModifiedXlinks(clientXlinks);

            // Protections are applied once, in bulk, for all paths, and the time spent is added to
            // the SetItemFSProtections timer.
            SetItemFSProtections(paths, itemFsProtections, wkOps, timers);
        }

        /// <summary>
        /// Single-item counterpart of ProcessChangedXlinks. The added item is recorded by the
        /// xlink's GUID, not by an item id.
        /// </summary>
        internal static void ProcessAddedXlink(
            string path,
            ClientXlink xlink,
            int fsProtection,
            MergeWorkspaceOperations wkOps,
            StoreMergedChanges changesStorer
        )
        {
            wkOps.CreateXlink(path, xlink, fsProtection);

            CreateXlinkDirectory(path, fsProtection);

            changesStorer.AddedItem(xlink.GUID);
        }
        /// <summary>
        /// Runs the whole copy flow: download and lock, filter out failures, copy into the
        /// workspace, check out the locked nodes, then record, log and report progress.
        /// failedRevInfos holds the revisions whose download failed. It stays null when nothing
        /// failed or when ContinueOnException is not set.
        /// </summary>
        internal static void ProcessCopies(
            WorkspaceInfo wkInfo,
            RepositorySpec repSpec,
            List<WorkspaceTreeNode> wkNodes,
            MergeDownloadOptions options,
            MergeChangeType type,
            NotifyMergeProgress progressNotifier,
            MergeWorkspaceOperations wkOps,
            StoreMergedChanges changesStorer,
            ApplyMerge.INotifyMessage notifyMergeMessage,
            ApplyMerge.Timers timers,
            UpdateProgress updateProgress,
            List<ItemError> errors,
            out List<RevisionInfo> failedRevInfos)
        {
            // Assigned before the early return, so callers get a defined out value even for null
            // or empty input.
            failedRevInfos = null;

            // Null or empty input returns before any progress message is sent.
            if (IsEmptyList<WorkspaceTreeNode>(wkNodes))
                return;

            // First, get the files on disk, as they will normaly get replaced by the copies

            progressNotifier.SetProgress(new ProgressEventArgs(
                BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.ProcessingDirectoryOperationsDownloadingRevisions)));

            List<WorkspaceTreeNode> notLockedNodes;
            // lockedNodes are the nodes locked for checkout. notLockedNodes is filled only under
            // DontCheckoutIfLocked, with the nodes that try-lock could not lock.
            List<WorkspaceTreeNode> lockedNodes = DownloadAndLockCopiedItems(
                wkInfo, repSpec, wkNodes, options,
                wkOps, notifyMergeMessage, timers, updateProgress,
                errors, out failedRevInfos, out notLockedNodes);
            if (IsEmptyList<WorkspaceTreeNode>(wkNodes))
                return;

            // Nodes that could not be locked are not copied. For example, with 5 nodes, 1 not
            // locked and another whose download failed, 3 nodes reach UpdateWorkspace.
            List<WorkspaceTreeNode> filteredWkNodes = ExcludeNodesFromList(wkNodes, notLockedNodes);
            if (!IsEmptyList(failedRevInfos))
            {
                // The set makes each membership test constant time. Matching uses RevisionInfo
                // equality, whereas the unlock step matches by revision Id.
                HashSet<RevisionInfo> failedSet = new HashSet<RevisionInfo>(failedRevInfos);
                filteredWkNodes = filteredWkNodes.Where(n => !failedSet.Contains(n.RevInfo)).ToList();
            }

            progressNotifier.SetProgress(new ProgressEventArgs(
                BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.ProcessingDirectoryOperationsUpdatingWorkspace)));

            // Copies only the filtered nodes, so failed or unlocked revisions never replace
            // workspace content.
            UpdateWorkspace(filteredWkNodes, wkOps, timers);

            progressNotifier.SetProgress(new ProgressEventArgs(
                BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.ProcessingDirectoryOperationsApplyingFsProtections)));

            // Checkout runs after the copy, on lockedNodes, from which the failed downloads have
            // already been removed and unlocked.
            CheckoutLocks(wkInfo, lockedNodes);

            // Only nodes that were actually copied are stored as merged changes.
            changesStorer.ModifiedItems(filteredWkNodes, type);

            LogCopiedItems(filteredWkNodes);

            // Progress gets the same filtered list, so the reported paths match what was written.
            AddCopiesToProgress(filteredWkNodes, updateProgress, type);
        }

        /// <summary>
        /// Order matters: disk status first, then locks, downloads, error collection and finally
        /// unlocking of failed candidates. The returned list is the one
        /// UnlockFailedCopiedCandidates trims in place, so it holds only locked nodes whose
        /// download did not fail.
        /// </summary>
        internal static List<WorkspaceTreeNode> DownloadAndLockCopiedItems(
            WorkspaceInfo wkInfo,
            RepositorySpec repSpec,
            List<WorkspaceTreeNode> wkNodes,
            MergeDownloadOptions options,
            MergeWorkspaceOperations wkOps,
            ApplyMerge.INotifyMessage notifyMergeMessage,
            ApplyMerge.Timers timers,
            UpdateProgress updateProgress,
            List<ItemError> errors,
            out List<RevisionInfo> failedRevInfos,
            out List<WorkspaceTreeNode> notLockedNodes)
        {
            // Stays null unless ProcessDownloadErrors runs.
            failedRevInfos = null;

            // One loader serves status checks, downloads and failure lookup, so its downloader
            // accumulates both the pending and the failed downloads of this batch.
            ItemOnDiskLoader itemLoader = new ItemOnDiskLoader(
                wkInfo,
                repSpec.Server,
                notifyMergeMessage,
                updateProgress);

            // One status per node, in node order. LockNodes and DownloadRevisions index this list
            // alongside wkNodes, so the two lists must keep the same length and order.
            List<ItemOnDiskLoader.DiskStatus> diskStatusOfRevisionsToDownload =
                GetDiskStatusOfRevisionsToDownload(
                    wkNodes, itemLoader,
                    IsOptionSet(options, MergeDownloadOptions.AllowOverwrite),
                    IsOptionSet(options, MergeDownloadOptions.KeepLocalContentAndCheckout),
                    wkInfo.IsDynamic);

            // Locks are taken before any download starts. Failed downloads are released
            // afterwards.
            List<WorkspaceTreeNode> lockedNodes = LockNodes(
                wkNodes,
                options,
                wkOps,
                diskStatusOfRevisionsToDownload,
                errors,
                out notLockedNodes);

            bool bContinueOnException = IsOptionSet(options, MergeDownloadOptions.ContinueOnException);
            DownloadRevisions(wkNodes, diskStatusOfRevisionsToDownload, itemLoader, timers, bContinueOnException);

            // Failures are collected only when ContinueOnException is set and there is at least
            // one node. The repository id for the failure query is read from the first node alone.
            if (bContinueOnException & wkNodes.Count > 0)
            {
                ProcessDownloadErrors(
                    itemLoader.GetDownloader().GetFailedDownloadedFileInfo(
                    repSpec.Server,
                    wkNodes[0].RevInfo.RepId),
                    wkNodes,
                    notifyMergeMessage,
                    timers,
                    out wkNodes,
                    out failedRevInfos);
            }

            // Releases locks on nodes whose revision failed to download, and removes those nodes
            // from lockedNodes.
            UnlockFailedCopiedCandidates(failedRevInfos, lockedNodes, wkOps);

            return lockedNodes;
        }

        /// <summary>
        /// Copies all given nodes in one call and adds the elapsed ticks to the LoadNewRevisions
        /// timer.
        /// </summary>
        internal static void UpdateWorkspace(
            IList<WorkspaceTreeNode> wkNodes,
            MergeWorkspaceOperations wkOps,
            ApplyMerge.Timers timers)
        {
            int iStart = Environment.TickCount;
            wkOps.OpCopy(wkNodes);
            timers.UpdateTimer(iStart, ref timers.LoadNewRevisions);
        }

        /// <summary>
        /// Checks out the locked nodes by name. SkipLock is set because LockNodes already locked
        /// them. Cloaked checks and triggers are skipped. A failed after-trigger is rethrown as the
        /// stored exception.
        /// </summary>
        internal static void CheckoutLocks(WorkspaceInfo wkInfo, List<WorkspaceTreeNode> lockedNodes)
        {
            if (IsEmptyList(lockedNodes))
                return;

            CheckoutCmdImpl checkoutCmdImpl = new CheckoutCmdImpl(null);
            CheckoutModifiers checkoutModifiers =
                CheckoutModifiers.ProcessSymlinks |
                CheckoutModifiers.SkipLock |
                CheckoutModifiers.SkipCloakedCheck |
                CheckoutModifiers.SkipTriggersExecution;

            // Node names serve as checkout paths, one per locked node.
            WkCheckoutResult localRes = checkoutCmdImpl.CheckOut(wkInfo,
                lockedNodes.Select(n => n.Name).ToArray(),
                null, checkoutModifiers);
            if (localRes.HasTriggerFailed)
                throw localRes.AfterTriggerException;
        }

        /// <summary>
        /// Creates the directory only when it is missing, then sets the given protection on it
        /// directly.
        /// </summary>
        internal static void CreateXlinkDirectory(string path, int itemFSProtection)
        {
            if (!BaseServices.DirectoryExists(path))
                BaseServices.CreateDirectory(path);

            // ApplyItemFsProtection will do nothing if protection is unavailable,
            // so we set it here instead.
            // We want to set crrw here
            BaseServices.SetItemFSProtection(path, true, itemFSProtection, true);
        }

        /// <summary>
        /// Wraps the bulk protection call so its duration is added to the SetItemFSProtections
        /// timer.
        /// </summary>
        internal static void SetItemFSProtections(
            List<string> paths,
            List<int> fsProtections,
            MergeWorkspaceOperations wkOps,
            ApplyMerge.Timers timers)
        {
            int startSetProtections = Environment.TickCount;

            wkOps.OpSetItemFsProtection(paths, fsProtections);

            timers.UpdateTimer(startSetProtections, ref timers.SetItemFSProtections);
        }

        /// <summary>
        /// Reads wkNodes and diskStatus by the same index. A node is skipped only when ForceLock is
        /// off, its BranchId is above 0 and its status is not KeepLocalDataAndCheckout. For
        /// example, BranchId 5 with any other status is skipped, BranchId 0 is kept, and with
        /// ForceLock every node is kept.
        /// </summary>
        static List<WorkspaceTreeNode> GetLockCandidatesInfo(
            List<WorkspaceTreeNode> wkNodes,
            List<ItemOnDiskLoader.DiskStatus> diskStatus,
            bool bForceLock)
        {
            List<WorkspaceTreeNode> lockCandidates = new List<WorkspaceTreeNode>(wkNodes.Count);

            for (int i = 0; i < wkNodes.Count; i++)
            {
                if (!bForceLock &&
                    wkNodes[i].RevInfo.BranchId > 0 &&
                    diskStatus[i] != ItemOnDiskLoader.DiskStatus.KeepLocalDataAndCheckout)
                    continue;

                lockCandidates.Add(wkNodes[i]);
            }

            return lockCandidates;
        }

        static List<WorkspaceTreeNode> LockNodes(
            List<WorkspaceTreeNode> wkNodes,
            MergeDownloadOptions options,
            MergeWorkspaceOperations wkOps,
            List<ItemOnDiskLoader.DiskStatus> diskStatus,
            List<ItemError> errors,
            out List<WorkspaceTreeNode> notLockedNodes)
        {
            // DontCheckout locks nothing and returns an empty locked list. No node is excluded,
            // so ProcessCopies still copies all of them into the workspace.
            if (IsOptionSet(options, MergeDownloadOptions.DontCheckout))
            {
                notLockedNodes = null;
                return new List<WorkspaceTreeNode>(0);
            }
            else
            {
                // ForceLock makes every node a candidate. Otherwise the branch and disk-status
                // rule above decides.
                List<WorkspaceTreeNode> lockCandidates = GetLockCandidatesInfo(
                    wkNodes, diskStatus, IsOptionSet(options, MergeDownloadOptions.ForceLock));

                // With DontCheckoutIfLocked, try-lock reports the nodes it could not lock, through
                // notLockedNodes and errors. Those nodes are removed from the returned list, and
                // ProcessCopies later drops them from the copy too.
                if (IsOptionSet(options, MergeDownloadOptions.DontCheckoutIfLocked))
                {
                    wkOps.TryLockCopiedItems(lockCandidates, errors, out notLockedNodes);

                    return ExcludeNodesFromList(lockCandidates, notLockedNodes);
                }

                // Not controlling locks by not asking for checkout
                List<RevisionInfo> lockCandidateRevInfos =
                    new List<RevisionInfo>(lockCandidates.Count);
                // Paths and revisions are built as parallel lists in candidate order, as
                // LockCopiedItems takes them.
                List<string> lockCandidatePaths =
                    new List<string>(lockCandidates.Count);

                foreach (WorkspaceTreeNode lockCandidate in lockCandidates)
                {
                    lockCandidateRevInfos.Add(lockCandidate.RevInfo);
                    lockCandidatePaths.Add(lockCandidate.Name);
                }

                wkOps.LockCopiedItems(lockCandidatePaths, lockCandidateRevInfos);

                // This branch locks every candidate, so nothing is reported as not locked.
                notLockedNodes = null;
                return lockCandidates;
            }
        }

        /// <summary>
        /// Matches locked nodes by revision Id against each failed revision. The backward loop
        /// keeps RemoveAt from shifting indices that are still to be visited. A failed Id that
        /// matches several locked nodes unlocks them all. The caller's lockedNodes list is changed
        /// in place.
        /// </summary>
        static void UnlockFailedCopiedCandidates(
            List<RevisionInfo> failedRevInfos,
            List<WorkspaceTreeNode> lockedNodes,
            MergeWorkspaceOperations wkOps)
        {
            // Nothing is unlocked when nothing was locked or nothing failed.
            if (IsEmptyList(lockedNodes))
                return;

            if (IsEmptyList(failedRevInfos))
                return;

            List<string> pathsToUnlock = new List<string>();
            List<RevisionInfo> revInfosToUnlock = new List<RevisionInfo>();

            foreach (RevisionInfo failedRevInfo in failedRevInfos)
            {
                for (int i = lockedNodes.Count - 1; i >= 0; i--)
                {
                    RevisionInfo revInfo = lockedNodes[i].RevInfo;
                    if (revInfo.Id != failedRevInfo.Id)
                        continue;

                    pathsToUnlock.Add(lockedNodes[i].Name);
                    revInfosToUnlock.Add(revInfo);
                    lockedNodes.RemoveAt(i);
                }
            }

            // Skips the unlock call when no failed Id matched a locked node.
            if (IsEmptyList(revInfosToUnlock))
                return;

            wkOps.UnLockItems(pathsToUnlock, revInfosToUnlock);
        }

        /// <summary>
        /// Treats null and empty alike, which lets callers use it on out values that may stay null.
        /// </summary>
        static bool IsEmptyList<T>(IList<T> list)
        {
            return list == null || list.Count == 0;
        }

        /// <summary>
        /// Builds a copy of wkNodes without the failed nodes, and collects their revisions. The
        /// copy is made lazily on the first failure, so an empty failure list returns the original
        /// list and a null failedRevInfos. A failure whose node is not in the list is ignored and
        /// not counted. The timer is updated in finally, so time spent is counted even when an
        /// exception is thrown.
        /// </summary>
        static void ProcessDownloadErrors(
            List<MergeDownloadFileInfo> failedDownloadedFileInfos,
            List<WorkspaceTreeNode> wkNodes,
            ApplyMerge.INotifyMessage notifyMergeMsg,
            ApplyMerge.Timers timers,
            out List<WorkspaceTreeNode> downloadedWkNodes,
            out List<RevisionInfo> failedRevInfos)
        {
            int iStart = Environment.TickCount;

            try
            {
                List<WorkspaceTreeNode> downloadedNodes = null;
                failedRevInfos = null;

                for (int i = failedDownloadedFileInfos.Count - 1; i >= 0; i--)
                {
                    MergeDownloadFileInfo failedFileInfo = failedDownloadedFileInfos[i];

                    if (downloadedNodes == null)
                    {
                        // Works on a copy, so the caller's wkNodes list is never changed.
                        downloadedNodes = new List<WorkspaceTreeNode>(wkNodes);
                        failedRevInfos = new List<RevisionInfo>();
                    }

                    // IndexOf uses the node type's equality to find the failed node among the
                    // remaining ones.
                    int index = downloadedNodes.IndexOf(failedFileInfo.WkNode);

                    if (index == -1)
                        continue;

                    failedRevInfos.Add(failedFileInfo.WkNode.RevInfo);

                    // The user sees the output file and the error for every failure that matched a
                    // node.
                    notifyMergeMsg.NotifyMsg(string.Format(
                        BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CopiedCannotBeApplied),
                        failedFileInfo.outputfile, failedFileInfo.error));

                    mLog.InfoFormat(
                        "Copied revision {0} for item '{1}' ({2}) with FS protections {3} cannot be applied because of {4}",
                        failedFileInfo.RequestedRevId,
                        failedFileInfo.outputfile,
                        failedFileInfo.WkNode.RevInfo.ItemId,
                        failedFileInfo.WkNode.ItemFsProtection,
                        failedFileInfo.error);

                    // Removes the node so the returned list holds only nodes that downloaded.
                    downloadedNodes.RemoveAt(index);
                }

                // Still null here means no failure was reported, so the original list is returned
                // unchanged.
                if (downloadedNodes == null)
                {
                    downloadedWkNodes = wkNodes;
                    return;
                }

                downloadedWkNodes = downloadedNodes;
            }
            finally
            {
                timers.UpdateTimer(iStart, ref timers.DownloadNewRevisions);
            }
        }

        /// <summary>
        /// Returns at once when info logging is off, so no per-node format work is done. The
        /// protection is printed in octal, and -1 prints as "-". For example, 420 prints as 644.
        /// </summary>
        static void LogCopiedItems(IList<WorkspaceTreeNode> wkNodes)
        {
            if (!mLog.IsInfoEnabled())
                return;

            for (int i = 0; i < wkNodes.Count; i++)
            {
                WorkspaceTreeNode wkNode = wkNodes[i];

                mLog.InfoFormat(
                    "Copied revision {0} for item '{1}' ({2}) with FS protections {3}",
                    wkNode.RevInfo.Id,
                    wkNode.Name,
                    wkNode.RevInfo.ItemId,
                    wkNode.ItemFsProtection == -1 ? "-" : Convert.ToString(wkNode.ItemFsProtection, 8));
            }
        }

        /// <summary>
        /// Returns one status per node in node order, computed from the same flags for every node.
        /// </summary>
        static List<ItemOnDiskLoader.DiskStatus> GetDiskStatusOfRevisionsToDownload(
            List<WorkspaceTreeNode> wkNodes,
            ItemOnDiskLoader itemLoader,
            bool bAllowOverwrite,
            bool bKeepLocalDataAndCheckout,
            bool bIsDynamicWk)
        {
            List<ItemOnDiskLoader.DiskStatus> diskStatusOfRevisionsToDownload =
                new List<ItemOnDiskLoader.DiskStatus>();

            for (int i = 0; i < wkNodes.Count; i++)
            {
                diskStatusOfRevisionsToDownload.Add(
                    itemLoader.GetDiskStatus(wkNodes[i], bAllowOverwrite, bKeepLocalDataAndCheckout, bIsDynamicWk));
            }

            return diskStatusOfRevisionsToDownload;
        }

        /// <summary>
        /// LoadItemOnDisk acts on each node according to its status, and DownloadPending then
        /// fetches what is still pending. The finally block re-enables stop-on-exception on the
        /// shared downloader, even after a failure, and adds the elapsed ticks to the
        /// DownloadNewRevisions timer.
        /// </summary>
        static void DownloadRevisions(
            List<WorkspaceTreeNode> wkNodes,
            List<ItemOnDiskLoader.DiskStatus> diskStatus,
            ItemOnDiskLoader itemLoader,
            ApplyMerge.Timers timers,
            bool bContinueOnException)
        {
            int iStart = Environment.TickCount;

            try
            {
                if (bContinueOnException)
                    itemLoader.GetDownloader().DisableStopOnException();

                for (int i = 0; i < wkNodes.Count; i++)
                    itemLoader.LoadItemOnDisk(wkNodes[i], diskStatus[i]);

                itemLoader.GetDownloader().DownloadPending();
            }
            finally
            {
                itemLoader.GetDownloader().EnableStopOnException();
                timers.UpdateTimer(iStart, ref timers.DownloadNewRevisions);
            }
        }

        /// <summary>
        /// True only when every bit of flag is set in options. For example, options 9
        /// (AllowOverwrite and ForceLock) with flag 8 gives 9 &amp; 8 = 8, so the result is true.
        /// Flag None is always true.
        /// </summary>
        static bool IsOptionSet(MergeDownloadOptions options, MergeDownloadOptions flag)
        {
            return (options & flag) == flag;
        }

        /// <summary>
        /// Copied nodes are reported as added paths and Replaced nodes as changed paths. Any other
        /// change type reports nothing.
        /// </summary>
        static void AddCopiesToProgress(
            List<WorkspaceTreeNode> nodes,
            UpdateProgress updateProgress,
            MergeChangeType type)
        {
            if (type == MergeChangeType.Copied)
            {
                updateProgress.AddAddedPathsFromNodes(nodes);
            }
            else if (type == MergeChangeType.Replaced)
                updateProgress.AddChangedPathsFromNodes(nodes);
        }

        /// <summary>
        /// Returns the same list instance when there is nothing to exclude or nothing to filter.
        /// Otherwise it returns a new list that keeps the original order. Duplicates of an excluded
        /// entry are all removed.
        /// </summary>
        static List<T> ExcludeNodesFromList<T>(
            List<T> allEntries,
            List<T> entriesToExclude)
        {
            if (entriesToExclude == null
                || entriesToExclude.Count == 0
                || allEntries == null
                || allEntries.Count == 0)
                return allEntries;

            HashSet<T> excludeSet = new HashSet<T>(entriesToExclude);
            return allEntries.Where(x => !excludeSet.Contains(x)).ToList();
        }

        /// <summary>
        /// Shared by the copy logging and the download-failure logging.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Merge");

        /// <summary>
        /// Powers of two, so options combine bitwise and are tested with IsOptionSet.
        /// </summary>
        [Flags]
        internal enum MergeDownloadOptions
        {
            None = 0,
            AllowOverwrite = 1,
            ContinueOnException = 2,
            KeepLocalContentAndCheckout = 4,
            ForceLock = 8,
            DontCheckout = 16,
            DontCheckoutIfLocked = 32,
            ForceMergeGui = 64,
            Writable = 128
        }
    }

    /// <summary>
    /// Keeps the workspace nodes of items deleted during a merge, keyed by item id, or by GUID for
    /// xlinks, together with the set of items under the mount that had local changes.
    /// </summary>
    public class DeletedTreeRestorer
    {
        /// <summary>
        /// Maps item ids, or xlink GUIDs, to their workspace nodes for the mount's subtree.
        /// </summary>
        public static class WorkspaceNodesIndex
        {
            /// <summary>
            /// For a mount below the workspace root, the mount path is resolved first. A path that
            /// is not found yields an empty index.
            /// </summary>
            public static Dictionary<object, WorkspaceTreeNode> BuildIndex(MountPointWithPath mount, WorkspaceTreeNode wkTree)
            {
                Dictionary<object, WorkspaceTreeNode> result = new Dictionary<object, WorkspaceTreeNode>();

                if (mount.IsWorkspaceRoot)
                {
                    IndexSubTree(wkTree, result);
                    return result;
                }

                WorkspaceTreeNode wkMountPoint = GetWkNodeForPath(mount.MountPath, wkTree);
                IndexSubTree(wkMountPoint, result);

                return result;
            }

            /// <summary>
            /// Walks the tree breadth-first. Xlink nodes are keyed by GUID and their children are
            /// not walked. The subtree root is keyed only when it has a RevInfo. A repeated key
            /// keeps the last node seen.
            /// </summary>
            static void IndexSubTree(WorkspaceTreeNode wkSubTree, Dictionary<object, WorkspaceTreeNode> indexedWkNodes)
            {
                if (wkSubTree == null)
                    return;

                if (wkSubTree.RevInfo != null)
                    indexedWkNodes[wkSubTree.RevInfo.ItemId] = wkSubTree;

                if (!wkSubTree.HasChildren)
                    return;

                Queue<WorkspaceTreeNode> pending = new Queue<WorkspaceTreeNode>();

                pending.Enqueue(wkSubTree);

                while (pending.Count > 0)
                {
                    WorkspaceTreeNode parent = pending.Dequeue();

                    foreach (WorkspaceTreeNode node in parent.Children)
                    {
                        if (XlinkWorkspaceTreeNode.IsXlinkWkNode(node))
                        {
                            indexedWkNodes[XlinkWorkspaceTreeNode.GetXlink(node).GUID] = node;
                            continue;
                        }

                        indexedWkNodes[node.RevInfo.ItemId] = node;

                        if (!node.HasChildren)
                            continue;

                        pending.Enqueue(node);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a set of changed item ids and xlink GUIDs. Dictionary values are always null, so
        /// only the keys carry meaning.
        /// </summary>
        public static class ChangedItemsIndex
        {
            /// <summary>
            /// With no changes tree, the index is empty and HadChangesInside returns false for
            /// every id.
            /// </summary>
            public static Dictionary<object, object> BuildIndex(MountPointWithPath mount, TreeChangedNode chgTree)
            {
                Dictionary<object, object> result = new Dictionary<object, object>();

                if (chgTree == null)
                    return result;

                if (mount.IsWorkspaceRoot)
                {
                    IndexSubTree(chgTree, result);
                    return result;
                }

                // A missing mount path gives null, which IndexSubTree turns into an empty index.
                TreeChangedNode chgMountPoint = (TreeChangedNode)TreeWalker.GetNodeForPath(
                    mount.MountPath, chgTree);

                IndexSubTree(chgMountPoint, result);

                return result;
            }

            /// <summary>
            /// Same breadth-first walk as the workspace index. Xlinked nodes add their GUID and
            /// stop the descent.
            /// </summary>
            static void IndexSubTree(TreeChangedNode chgSubTree, Dictionary<object, object> changedItems)
            {
                if (chgSubTree == null)
                    return;

                if (chgSubTree.RevInfo != null)
                    changedItems[chgSubTree.RevInfo.ItemId] = null;

                if (!chgSubTree.HasChildren)
                    return;

                Queue<TreeChangedNode> pending = new Queue<TreeChangedNode>();

                pending.Enqueue(chgSubTree);

                while (pending.Count > 0)
                {
                    TreeChangedNode parent = pending.Dequeue();

                    foreach (TreeChangedNode node in parent.Children)
                    {
                        if (node.Xlinked)
                        {
                            changedItems[node.Xlink.GUID] = null;
                            continue;
                        }

                        changedItems[node.RevInfo.ItemId] = null;

                        if (!node.HasChildren)
                            continue;

                        pending.Enqueue(node);
                    }
                }
            }
        }

        /// <summary>
        /// Private, so instances come only from Build.
        /// </summary>
        DeletedTreeRestorer(
            string wkPath, MountPointWithPath mount, WorkspaceTreeNode wkTree, Dictionary<object, object> changedItems)
        {
            mWkPath = wkPath;
            mMount = mount;
            mWkTree = wkTree;
            mChangedItems = changedItems;
        }

        /// <summary>
        /// Takes a snapshot of the workspace tree and of the mount's changed items at build time.
        /// Later workspace changes are not seen.
        /// </summary>
        internal static DeletedTreeRestorer Build(WorkspaceInfo wkInfo, MountPointWithPath mount,
            IWorkspaceTreeHandler treeHandler)
        {
            return new DeletedTreeRestorer(
                wkInfo.ClientPath, mount,
                treeHandler.GetWorkspaceTree(wkInfo, wkInfo.ClientPath, true),
                GetMountChangedItems(wkInfo, mount)
            );
        }

        /// <summary>
        /// Ignores a null path, an item that cannot be found, and an item already registered, which
        /// avoids walking the same subtree again.
        /// </summary>
        internal void AddAppliedDeletedItem(string path, Object itemId)
        {
            if (path == null)
                return;

            WorkspaceTreeNode wkNode = GetWorkspaceNode(path, itemId);

            if (wkNode == null)
                return;

            if (IsDeletedItem(GetItemId(wkNode)))
                return;

            AddDeletedItem(wkNode);
        }

        internal bool IsPreviouslyDeletedItem(Object itemId)
        {
            return IsDeletedItem(itemId);
        }

        /// <summary>
        /// Looks the id up in the changed-items set of the mount captured at build time.
        /// </summary>
        internal bool HadChangesInside(Object itemId)
        {
            return mChangedItems.ContainsKey(itemId);
        }

        /// <summary>
        /// Throws KeyNotFoundException for an id that was never registered. Check
        /// IsPreviouslyDeletedItem first.
        /// </summary>
        internal RevisionInfo GetPreviouslyDeleteRevision(Object itemId)
        {
            WorkspaceTreeNode node = mDeletedNodes[itemId];

            return node.RevInfo;
        }

        /// <summary>
        /// Registers the node and, recursively, all its descendants. Xlink nodes and everything
        /// under them are not registered. Recursion depth equals the subtree's depth.
        /// </summary>
        void AddDeletedItem(WorkspaceTreeNode node)
        {
            if (XlinkWorkspaceTreeNode.IsXlinkWkNode(node))
                return;

            object itemId = GetItemId(node);
            mDeletedNodes[itemId] = node;

            if (node.Children == null)
                return;

            foreach (WorkspaceTreeNode child in node.Children)
                AddDeletedItem(child);
        }

        bool IsDeletedItem(Object itemId)
        {
            return mDeletedNodes.ContainsKey(itemId);
        }

        /// <summary>
        /// Xlink nodes are identified by their GUID and all other nodes by their item id, matching
        /// the keys both indexes use.
        /// </summary>
        object GetItemId(WorkspaceTreeNode node)
        {
            if (!XlinkWorkspaceTreeNode.IsXlinkWkNode(node))
                return node.RevInfo.ItemId;

            return XlinkWorkspaceTreeNode.GetXlink(node).GUID;
        }

        /// <summary>
        /// Once the index exists, every lookup goes through it. Before that, the node found at the
        /// path is returned only if its id matches. On a miss, for example when the path now holds
        /// a different item, the full index is built once and kept.
        /// </summary>
        WorkspaceTreeNode GetWorkspaceNode(string path, object itemId)
        {
            WorkspaceTreeNode node;

            // Build an index only if needed - those changes won't have an index ready.
            // saves some seconds per update but... it makes the code very ugly and more complex
            // using this hack to validate if there is an index or not.
            if (mIndexedWkNodes != null)
                return mIndexedWkNodes.TryGetValue(itemId, out node) ? node : null;

            // The client path is made relative to the workspace path in repository form before the
            // tree is walked.
            node = GetWkNodeForPath(
                WorkspacePath.ClientToCM(path, mWkPath), mWkTree);

            if (node != null && itemId.Equals(GetItemId(node)))
                return node;

            mIndexedWkNodes = WorkspaceNodesIndex.BuildIndex(mMount, mWkTree);

            return mIndexedWkNodes.TryGetValue(itemId, out node) ? node : null;
        }

        /// <summary>
        /// Holds the tree handler's reader lock while reading the changes tree and indexing it, and
        /// releases it in finally even if indexing throws.
        /// </summary>
        static Dictionary<object, object> GetMountChangedItems(WorkspaceInfo wkInfo, MountPointWithPath mount)
        {
            IWorkspaceTreeHandler tree = CmConnection.Get().GetWorkspaceTreeHandler();
            tree.AcquireReaderLock(wkInfo);

            try
            {
                TreeChangedNode chgTreeNode = tree.UnsafeGetInternalChangesTree(wkInfo);
                return ChangedItemsIndex.BuildIndex(mount, chgTreeNode);
            }
            finally
            {
                tree.ReleaseReaderLock(wkInfo);
            }
        }

        /// <summary>
        /// Splits on '/' and drops empty parts, so "" and "/" return the root. For example,
        /// "/src/a.cs" resolves src, then a.cs, and returns null as soon as a segment is missing.
        /// </summary>
        static WorkspaceTreeNode GetWkNodeForPath(string cmPath, WorkspaceTreeNode wkTree)
        {
            string[] splittedPath = cmPath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            WorkspaceTreeNode parent = wkTree;

            for (int i = 0; i < splittedPath.Length; i++)
            {
                parent = WorkspaceNodeOperations.GetChild(parent, splittedPath[i]);

                if (parent == null)
                    return null;
            }
            return parent;
        }

        readonly string mWkPath;
        readonly MountPointWithPath mMount;
        readonly WorkspaceTreeNode mWkTree;

        /// <summary>
        /// Item ids with changes under the mount, used as a set.
        /// </summary>
        readonly Dictionary<Object, Object> mChangedItems;
        /// <summary>
        /// Deleted nodes registered so far, keyed the same way as GetItemId.
        /// </summary>
        readonly Dictionary<Object, WorkspaceTreeNode> mDeletedNodes =
            new Dictionary<Object, WorkspaceTreeNode>();
        /// <summary>
        /// Null until the first path lookup misses. After that it is reused for every lookup.
        /// </summary>
        Dictionary<Object, WorkspaceTreeNode> mIndexedWkNodes = null;
    }
}
