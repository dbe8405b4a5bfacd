/*
 * Applies a changeset's differences to a workspace, grouped by mount. CalculateDiffsByMount diffs
 * the changeset against its parent, starting from the mount at the workspace client path. It drops
 * xlink changes and added xlinks that point to shelves, and groups consecutive diffs by mount,
 * keeping only mounts loaded in the workspace. Apply then opens a workspace merge transaction and
 * walks each mount's diffs in order: adds are batched until a delete, move or the end flushes
 * them, content changes are applied one by one, and changes that touch only fs protection are
 * applied together last. A failure in one diff is logged and collected instead of stopping the
 * run, and the collected errors are returned as workspace-relative messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using static Codice.CM.Common.Merge.ConflictPath;
using Codice.CM.WorkspaceServer;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Merge;
using static Codice.Client.BaseCommands.Merge.ApplyMerge;
using Codice.Client.BaseCommands.Merge.ApplyMergeOperations;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;
using Codice.LogWrapper;

namespace Codice.Client.GameUI.Shelve
{
    public static class ApplyPartialShelve
    {
        /// <summary>
        /// The order of changesByMount and of each mount's diffs is the order of application. An
        /// empty list still opens and commits the transaction and returns an empty list.
        /// </summary>
        public static List<ErrorMessage> Apply(
           WorkspaceInfo wkInfo,
           List<ChangesByMount> changesByMount,
           bool bDontCheckout,
           UpdateProgress updateProgress,
           IWorkspaceTreeHandler wkTreeHandler,
           IOperationsHandler opsHandler)
        {
            List<ItemError> itemErrors = new List<ItemError>();

            // The transaction is created before the try, so a failure to create it skips the
            // commit. The finally commits it even when an exception escapes the loop, such as the
            // unexpected status thrown below.
            TransactionManager.Get().CreateMainWorkspaceTransaction(wkInfo, LockingOperationType.Merge);
            try
            {
                foreach (ChangesByMount mountChanges in changesByMount)
                {
                    ApplyShelveByMount(
                        wkInfo, mountChanges, bDontCheckout,
                        itemErrors, updateProgress, wkTreeHandler, opsHandler);
                }

                // ProtectedApplyDiff records full cm paths, which are turned into
                // workspace-relative paths using the OS directory separator here.
                return itemErrors.Select(e => new ErrorMessage(
                    WorkspacePath.GetWorkspaceRelativePathFromCmPath(
                        e.Path, System.IO.Path.DirectorySeparatorChar), e.Error.Message)).ToList();
            }
            finally
            {
                TransactionManager.Get().CommitMainWorkspaceTransaction(wkInfo);
            }
        }

        /// <summary>
        /// Resolves paths and applies one mount's diffs in the given order. Two workspace node
        /// finders are built for the mount: one inside BuildPathResolver for path resolution, and
        /// one passed to the copy and change appliers.
        /// </summary>
        static void ApplyShelveByMount(
            WorkspaceInfo wkInfo, ChangesByMount mountChanges, bool bDontCheckout,
            List<ItemError> errors, UpdateProgress updateProgress,
            IWorkspaceTreeHandler wkTreeHandler, IOperationsHandler opsHandler)
        {
            MergeMountedPathResolver pathResolver = BuildPathResolver(
                wkInfo, mountChanges.Mount, wkTreeHandler);

            WorkspaceNodeFinder wkNodeFinder = MergePathResolverBuilder.BuildWorkspaceNodeFinder(
                wkInfo, mountChanges.Mount, wkTreeHandler);

            OperationsApplierPath applierPath = new OperationsApplierPath(wkInfo, pathResolver);

            // Pending adds accumulate so that a run of consecutive adds is downloaded in a single
            // ApplyCopied batch. Fs-protection-only changes are held back until every other diff
            // of the mount has been applied.
            List<Difference> adds = new List<Difference>();
            List<Difference> fsProtectionChanges = new List<Difference>();

            foreach (Difference diff in mountChanges.Diffs)
            {
                switch (diff.Status)
                {
                    case Difference.DiffNodeStatus.Added:
                        // Added xlinks are applied at once rather than batched, and they do not
                        // flush the pending adds.
                        if (diff is DiffXlinkChanged)
                        {
                            ProtectedApplyDiff(mountChanges.Mount, diff, errors, () =>
                                ShelveOperationsApplier.ApplyAddedXlink(
                                    wkInfo, mountChanges.Mount, (DiffXlinkChanged)diff, applierPath, opsHandler));

                            break;
                        }

                        adds.Add(diff);
                        break;
                    case Difference.DiffNodeStatus.Deleted:
                        // Pending adds are flushed first so they land before the delete. For
                        // example, Add a, Add b, Delete c runs ApplyCopied([a, b]) and then
                        // deletes c.
                        FlushAdds(
                            mountChanges.Mount, wkInfo, adds, errors, wkNodeFinder, updateProgress, opsHandler);

                        ProtectedApplyDiff(mountChanges.Mount, diff, errors, () =>
                            ShelveOperationsApplier.ApplyDelete(mountChanges.Mount, wkInfo, diff, applierPath));
                        break;
                    case Difference.DiffNodeStatus.Moved:
                        // Same flush as for deletes, so the move sees every earlier add already on
                        // disk.
                        FlushAdds(
                            mountChanges.Mount, wkInfo, adds, errors, wkNodeFinder, updateProgress, opsHandler);

                        ProtectedApplyDiff(mountChanges.Mount, diff, errors, () =>
                            ShelveOperationsApplier.ApplyMove(
                                mountChanges.Mount, wkInfo, (DiffMoved)diff, applierPath));
                        break;
                    case Difference.DiffNodeStatus.Changed:
                        // A change that alters only fs protection is deferred to the single
                        // batched call after the loop.
                        if (diff.OnlyChangedItemFsProtection)
                        {
                            fsProtectionChanges.Add(diff);
                            break;
                        }

                        // The errors list is also handed to ApplyChange, so the download step can
                        // record per-item errors while the wrapper records any exception thrown.
                        ProtectedApplyDiff(mountChanges.Mount, diff, errors, () =>
                            ShelveOperationsApplier.ApplyChange(
                                mountChanges.Mount,
                                wkInfo, diff, bDontCheckout,
                                errors, wkNodeFinder, updateProgress,
                                opsHandler));
                        break;
                    default:
                        // This throw is outside any ProtectedApplyDiff, so it aborts the rest of
                        // the mount and of Apply. The transaction is still committed by the
                        // finally in Apply.
                        throw new Exception("Unexpected operation type");
                }
            }

            // Flushes adds that were still pending when the diff list ended.
            FlushAdds(
                mountChanges.Mount, wkInfo, adds, errors, wkNodeFinder, updateProgress, opsHandler);

            if (fsProtectionChanges.Count == 0)
                return;

            // All deferred protection changes go through one call. If it throws, a single error is
            // recorded under the path of the first change.
            ProtectedApplyDiff(mountChanges.Mount, fsProtectionChanges[0], errors, () =>
                ShelveOperationsApplier.ApplyFsProtectionChange(
                    wkInfo, fsProtectionChanges, applierPath, opsHandler));
        }

        /// <summary>
        /// Applies the batched adds and empties the list. An empty list does nothing.
        /// </summary>
        static void FlushAdds(
            MountPointWithPath mount,
            WorkspaceInfo wkInfo, List<Difference> adds,
            List<ItemError> errors, WorkspaceNodeFinder wkNodeFinder,
            UpdateProgress updateProgress,
            IOperationsHandler opsHandler)
        {
            if (adds.Count == 0)
                return;

            // A failing batch is reported once, under the first add's path, whichever item caused
            // it.
            ProtectedApplyDiff(mount, adds[0], errors, () =>
                ShelveOperationsApplier.ApplyCopied(
                    mount,
                    wkInfo, adds, CopyOperationsApplier.MergeDownloadOptions.None, errors,
                    wkNodeFinder, updateProgress, opsHandler));

            // The list is cleared even when the batch failed, because ProtectedApplyDiff swallows
            // the exception. Failed adds are therefore not retried by a later flush.
            adds.Clear();
        }

        /// <summary>
        /// Runs applyDiff and turns any exception into an ItemError keyed by the diff's full cm
        /// path. The message is logged as a warning and the stack trace at debug level. Nothing is
        /// rethrown, so the caller moves on to the next diff.
        /// </summary>
        static void ProtectedApplyDiff(
            MountPointWithPath mount, Difference diff, List<ItemError> errors, Action applyDiff)
        {
            try
            {
                applyDiff();
            }
            catch (Exception ex)
            {
                string diffPath = mount.GetFullCmPath(diff.Path);

                mLog.WarnFormat(
                    "Error applying diff '{0}': {1}",
                    diffPath, ex.Message);

                mLog.DebugFormat(
                    "Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);

                errors.Add(new ItemError(diffPath, ex));
            }
        }

        /// <summary>
        /// Wraps a fresh workspace node finder for the mount into the resolver used to map diff
        /// paths to workspace paths.
        /// </summary>
        static MergeMountedPathResolver BuildPathResolver(
            WorkspaceInfo wkInfo, MountPointWithPath mount,
            IWorkspaceTreeHandler wkTreeHandler)
        {
            WorkspaceNodeFinder wkNodeFinder =
                MergePathResolverBuilder.BuildWorkspaceNodeFinder(
                    wkInfo, mount, wkTreeHandler);

            return new MergeMountedPathResolver(wkNodeFinder, mount);
        }

        static class ShelveOperationsApplier
        {
            internal static void ApplyDelete(
                MountPointWithPath mount,
                WorkspaceInfo wkInfo,
                Difference deleted,
                OperationsApplierPath applierPath)
            {
                // An empty or null resolved path means the item cannot be found in the workspace.
                // The localized exception is caught and recorded by ProtectedApplyDiff.
                string wkPath = applierPath.GetDiffWkPath(deleted);

                if (string.IsNullOrEmpty(wkPath))
                    throw new Exception(BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.DeleteCannotBeApplied,
                        mount.GetFullCmPath(deleted.Path)));

                DeleteModifiers modifiers =
                    DeleteModifiers.DeleteOnDisk |
                    DeleteModifiers.CheckOutParent |
                    DeleteModifiers.SkipCloakedCheck |
                    DeleteModifiers.PreserveChanged;

                new BaseCommandsImpl().Delete(wkInfo, wkPath, modifiers);
            }

            internal static void ApplyMove(
                MountPointWithPath mount,
                WorkspaceInfo wkInfo,
                DiffMoved moved,
                OperationsApplierPath applierPath)
            {
                // Both the source and destination must resolve. Otherwise a localized error naming
                // both full cm paths is thrown.
                string srcWkPath = applierPath.GetMoveSrcWkPath(moved);
                string dstWkPath = applierPath.GetMoveDstWkPath(moved);

                if (string.IsNullOrEmpty(srcWkPath) || string.IsNullOrEmpty(dstWkPath))
                {
                    throw new Exception(BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.MoveCannotBeApplied,
                        mount.GetFullCmPath(moved.SrcPath),
                        mount.GetFullCmPath(moved.DstPath)));
                }

                // When both ends resolve to the same workspace path there is nothing to move, so
                // the method returns without calling Move.
                if (srcWkPath == dstWkPath)
                    return;

                MoveModifiers modifiers =
                    MoveModifiers.Silent |
                    MoveModifiers.MoveOnDisk |
                    MoveModifiers.SkipCloakedCheck;

                new BaseCommandsImpl().Move(wkInfo, srcWkPath, dstWkPath, modifiers);
            }

            internal static void ApplyChange(
                MountPointWithPath mount,
                WorkspaceInfo wkInfo,
                Difference change,
                bool bDontCheckout,
                List<ItemError> errors,
                WorkspaceNodeFinder wkNodeFinder,
                UpdateProgress updateProgress,
                IOperationsHandler opsHandler)
            {
                // AllowOverwrite is always set, and DontCheckout is added only when bDontCheckout
                // is true. For example, true gives AllowOverwrite | DontCheckout, while false
                // gives AllowOverwrite alone. Batched adds use None instead.
                CopyOperationsApplier.MergeDownloadOptions options =
                    CopyOperationsApplier.MergeDownloadOptions.AllowOverwrite
                    | (bDontCheckout
                        ? CopyOperationsApplier.MergeDownloadOptions.DontCheckout
                        : CopyOperationsApplier.MergeDownloadOptions.None);

                // A single change reuses the batch path as a one-element list.
                ApplyCopied(
                     mount,
                     wkInfo, new List<Difference> { change }, options, errors,
                    wkNodeFinder, updateProgress, opsHandler);
            }

            internal static void ApplyAddedXlink(
                WorkspaceInfo wkInfo,
                MountPointWithPath mount,
                DiffXlinkChanged add,
                OperationsApplierPath applierPath,
                IOperationsHandler opsHandler)
            {
                string wkPath = applierPath.GetDiffWkPath(add);

                // The xlink is converted with the mount's repository spec before opsHandler
                // creates it. The directory is created on disk afterwards if it does not already
                // exist, and then gets the diff's fs protection.
                opsHandler.CreateXlink(
                    wkInfo, wkPath,
                    XlinkResolver.Get().ConvertXlinkToClientXlink(add.Xlink, mount.RepSpec),
                    add.ItemFSProtection);

                if (!BaseServices.DirectoryExists(wkPath))
                    BaseServices.CreateDirectory(wkPath);

                BaseServices.SetItemFSProtection(wkPath, true, add.ItemFSProtection, true);
            }

            internal static void ApplyCopied(
                MountPointWithPath mount,
                WorkspaceInfo wkInfo,
                List<Difference> copieds,
                CopyOperationsApplier.MergeDownloadOptions options,
                List<ItemError> errors,
                WorkspaceNodeFinder wkNodeFinder,
                UpdateProgress updateProgress,
                IOperationsHandler opsHandler)
            {
                // Converts the diffs into workspace tree nodes. The path checker passed here
                // reports no path as in use.
                DiffsToApplyAdapter adapter = new DiffsToApplyAdapter(
                    wkInfo, mount, wkNodeFinder, new PathInUseChecker());

                adapter.Adapt(copieds, false);

                List<WorkspaceTreeNode> wkNodes = adapter.WkNodes;

                // The node list is handed to PromoteCopiedToShelveRevisions before any download
                // starts.
                MergeOperationsApplier.PromoteCopiedToShelveRevisions(wkNodes);

                MergeWorkspaceOperations wkOps = new MergeWorkspaceOperations(
                    wkInfo, opsHandler);

                Timers timers = new Timers();

                List<RevisionInfo> copyRevisionsToApply;
                List<WorkspaceTreeNode> notCheckedOutNodes;

                // Downloads and locks the items. It returns the locked nodes and, through out
                // parameters, the revisions to apply and the nodes that were not checked out.
                List<WorkspaceTreeNode> lockedNodes =
                    CopyOperationsApplier.DownloadAndLockCopiedItems(
                        wkInfo, mount.RepSpec, wkNodes, options, wkOps, new ApplyCopiedNotifier(),
                        timers, updateProgress, errors, out copyRevisionsToApply, out notCheckedOutNodes);

                // Nodes that were not checked out are removed before the workspace update. A null
                // or empty list leaves wkNodes unchanged, and the HashSet keeps each lookup in the
                // filter constant-time.
                if (notCheckedOutNodes != null &&
                    notCheckedOutNodes.Count > 0)
                {
                    HashSet<WorkspaceTreeNode> excludeSet =
                        new HashSet<WorkspaceTreeNode>(notCheckedOutNodes);

                    wkNodes = wkNodes.Where(x => !excludeSet.Contains(x)).ToList();
                }
                // The workspace tree is updated first, and only then are the locked nodes checked
                // out.
                CopyOperationsApplier.UpdateWorkspace(
                    wkNodes,
                    wkOps, timers);

                CopyOperationsApplier.CheckoutLocks(
                    wkInfo, lockedNodes);
            }

            internal static void ApplyFsProtectionChange(
                WorkspaceInfo wkInfo, List<Difference> changes,
                OperationsApplierPath applierPath,
                IOperationsHandler opsHandler)
            {
                // paths and protections are parallel arrays, so index i in both refers to
                // changes[i].
                string[] paths = new string[changes.Count];
                int[] protections = new int[changes.Count];

                for (int i = 0; i < changes.Count; i++)
                {
                    Difference change = changes[i];

                    paths[i] = applierPath.GetDiffWkPath(change);
                    protections[i] = change.ItemFSProtection;

                    // Protection is first set on disk item by item. Then all paths are checked out
                    // and the protections recorded in one call each, in that order.
                    InternalProcessMerges.FSProtections.SetItemFsProtectionOnDisk(
                        paths[i], change.ItemFSProtection, change.IsDirectory);
                }

                MergeWorkspaceOperations wkOps = new MergeWorkspaceOperations(
                    wkInfo, opsHandler);

                wkOps.OpCheckout(paths, OpCheckoutOptions.None);
                wkOps.OpSetItemFsProtection(paths, protections);
            }

            /// <summary>
            /// A notifier whose methods discard every message passed to it during the copied-item
            /// download.
            /// </summary>
            class ApplyCopiedNotifier : INotifyMessage
            {
                void INotifyMessage.NotifyMsg(string msg)
                {
                }

                void INotifyMessage.NotifyMerge(
                    string msg, params object[] rawFields)
                {
                }

                void INotifyMessage.NotifyRawError(
                    string msg, params object[] rawFields)
                {
                }
            }

            /// <summary>
            /// Reports every path as not in use and returns an empty separator.
            /// </summary>
            class PathInUseChecker : ICheckPathInUse
            {
                bool ICheckPathInUse.IsPathInUse(string path)
                {
                    return false;
                }

                string ICheckPathInUse.GetPathSeparator()
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// A logger named "Merge", shared by all methods of the class.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Merge");
    }

    /// <summary>
    /// Pairs a mount with the diffs that belong to it, in application order. The fields are
    /// readonly, but the list itself is the caller's and can still change.
    /// </summary>
    public class ChangesByMount
    {
        public readonly MountPointWithPath Mount;
        public readonly List<Difference> Diffs;

        public ChangesByMount(MountPointWithPath mount, List<Difference> diffs)
        {
            Mount = mount;
            Diffs = diffs;
        }
    }

    static class CalculateDiffsByMount
    {
        /// <summary>
        /// Builds the per-mount input for Apply. Diffs that cannot be applied are reported in the
        /// errors out parameter instead.
        /// </summary>
        internal static List<ChangesByMount> Calculate(
            WorkspaceInfo wkInfo, ChangesetInfo cset,
            IWorkspaceTreeHandler wkTreeHandler,
            out List<ErrorMessage> errors)
        {
            errors = new List<ErrorMessage>();

            DiffChangesetCmdImpl diffCmd = new DiffChangesetCmdImpl(null);

            MountPointWithPath mountInPath = 
                CmConnection.Get().GetWorkspaceTreeHandler().GetMountPointFromPath(wkInfo, wkInfo.ClientPath);

            // Diffs the changeset's parent against the changeset, keeping paths relative to each
            // mount and using the ReturnForApplying modifier.
            List<ClientDiff> clientDiffs = diffCmd.DiffWithKeepMountRelativePathOption(
                mountInPath, cset.ParentId, cset.ChangesetId,
                DiffModifiers.ReturnForApplying, true);

            List<ChangesByMount> changesByMount = new List<ChangesByMount>();

            // Returning early here avoids reading clientDiffs[0] on an empty result.
            if (clientDiffs.Count == 0)
                return changesByMount;

            // Grouping relies on diffs of the same mount being adjacent. If a mount reappears
            // later it gets a second entry, so mounts A, A, B, A yield the groups A(2), B(1),
            // A(1).
            MountPointWithPath currentMount = clientDiffs[0].Mount;

            List<Difference> mountDiffs = new List<Difference>();

            foreach (ClientDiff clientDiff in clientDiffs)
            {
                // Filtered xlink diffs are skipped before the mount comparison, so they never
                // start a new group.
                if (clientDiff.Diff is DiffXlinkChanged)
                {
                    if (clientDiff.Diff.Status == Difference.DiffNodeStatus.Changed)
                    {
                        // xlinks can't be changed, only deleted or added, do not return
                        // xlink changes to users
                        continue;
                    }

                    if (clientDiff.Diff.Status == Difference.DiffNodeStatus.Added)
                    {
                        // An added xlink that points to a shelve becomes an error message and is
                        // left out of the diffs to apply.
                        if (AddedXlinkPointsToShelve((DiffXlinkChanged)clientDiff.Diff))
                        {
                            errors.Add(BuildAddedXlinkPointintToShelveError(
                                mountInPath, clientDiff.Diff));
                            continue;
                        }
                    }
                }

                if (!clientDiff.Mount.Equals(currentMount))
                {
                    AddChangesByMountIfMountIsLoadedInWorkspace(
                        wkInfo, currentMount.Id, mountDiffs,
                        wkTreeHandler, changesByMount);

                    currentMount = clientDiff.Mount;

                    mountDiffs = new List<Difference>();
                }

                mountDiffs.Add(clientDiff.Diff);
            }

            // Adds the last group. If every diff was filtered out, this still adds the first mount
            // with an empty diff list, provided that mount is loaded.
            AddChangesByMountIfMountIsLoadedInWorkspace(
                wkInfo, currentMount.Id, mountDiffs,
                wkTreeHandler, changesByMount);

            return changesByMount;
        }

        static void AddChangesByMountIfMountIsLoadedInWorkspace(
            WorkspaceInfo wkInfo, MountPointId mountId, List<Difference> mountDiffs,
            IWorkspaceTreeHandler wkTreeHandler, List<ChangesByMount> result)
        {
            // When the mount is not found in the workspace, its diffs are dropped without an
            // error.
            MountPointWithPath mountWithPath = wkTreeHandler.GetMountPointFromId(wkInfo, mountId, false);
            if (mountWithPath == null)
                return;

            result.Add(new ChangesByMount(mountWithPath, mountDiffs));
        }

        static bool AddedXlinkPointsToShelve(DiffXlinkChanged diff)
        {
            Xlink xlink = diff.Xlink;

            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(xlink.RepSpec);

            long csetId = XlinkResolver.Get().GetChangesetId(xlink, repInfo);

            // Any changeset id below -1 counts as pointing to a shelve. For example, -1 returns
            // false and -2 returns true.
            return csetId < -1;
        }

        static ErrorMessage BuildAddedXlinkPointintToShelveError(
            MountPointWithPath mount, Difference diff)
        {
            // The error is keyed by the full cm path, while its text shows the workspace-relative
            // path.
            string diffPath = mount.GetFullCmPath(diff.Path);

            string diffRelPath = WorkspacePath.GetWorkspaceRelativePathFromCmPath(
                diffPath, System.IO.Path.DirectorySeparatorChar);

            return new ErrorMessage(diffPath, string.Format(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.XlinkPointsToShelveTarget),
                diffRelPath));
        }
    }
}
