/*
 * Undoes checkouts and local changes whose content does not actually differ from the loaded
 * revision. UncoUnchanged gets the changes, either from a whole-workspace status or from one
 * status per given path, and keeps those whose types are within Changed and CheckedOut, that lie
 * under the requested paths and that show no real difference. The kept items are processed under a
 * workspace lock, a substituted working-branch resolver and a main workspace transaction. Inside
 * it, items that were only changed are first checked out without lock or triggers, then all kept
 * items go through UndoCheckoutCmdImpl, and the transaction is committed or rolled back.
 * GetWorkspaceXlink is a small adapter that resolves a workspace xlink by cm path.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.UndoCheckOut;
using Codice.CM.WorkspaceServer;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class UncoUnchangedCmdImpl : CmdImpl
    {
        public UncoUnchangedCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {
            mCmdNotifier = notifier;
        }

        /// <summary>
        /// Returns the paths that were chosen for undo. When none qualify, the empty list is
        /// returned before any lock or transaction is taken.
        /// </summary>
        public List<string> UncoUnchanged(
            WorkspaceInfo wkInfo,
            IList paths,
            UncoUnchangedModifiers flags)
        {
            List<string> skippedCheckouts = new List<string>();

            IList<ChangeInfo> changes = GetChanges(wkInfo, paths);

            if (changes == null || changes.Count == 0)
                return skippedCheckouts;

            List<string> pathsAsCheckout = new List<string>();

            foreach (var chg in changes)
            {
                // A change that carries any type besides Changed and CheckedOut, such as a move,
                // is left untouched.
                if (ChangeTypesOperator.ContainsOther(chg.ChangeTypes,
                    ChangeTypes.Changed | ChangeTypes.CheckedOut))
                    continue;

                // 'Changed' must be found into the given path
                if (!IsValidChanged(chg.Path, paths, flags))
                {
                    continue;
                }

                // Items with a real content or structure difference are kept as they are.
                if (HasChanges(wkInfo, chg))
                {
                    continue;
                }

                // Items that were only changed are checked out first, so undo checkout can revert
                // them. They are also handed to undo as skipped locks, so no unlock is requested
                // for a lock that was never taken.
                if (!IsCheckout(chg))
                    pathsAsCheckout.Add(chg.Path);

                skippedCheckouts.Add(chg.Path);
            }

            if (skippedCheckouts.Count == 0)
                return skippedCheckouts;

            // Setup order is workspace lock, branch resolver swap, then transaction; the nested
            // finally blocks undo the first two in reverse order even when the transaction fails.
            ITransactionManager transactionMgr = TransactionManager.Get();

            transactionMgr.LockWorkspace(wkInfo, LockingOperationType.Undo);

            try
            {
                var branchResolver = WorkingBranchResolverProvider.SetCustomWorkingBranchResolver(
                    wkInfo,
                    new WorkingWithoutBranchResolver());

                try
                {
                    transactionMgr.CreateMainWorkspaceTransaction(wkInfo, LockingOperationType.Undo);

                    try
                    {
                        Checkout(wkInfo, pathsAsCheckout);

                        UndoCheckout(wkInfo, skippedCheckouts, pathsAsCheckout);

                        transactionMgr.CommitMainWorkspaceTransaction(wkInfo);

                        return skippedCheckouts;
                    }
                    catch
                    {
                        // The rollback runs before the exception propagates, and the resolver
                        // restore and the unlock in the outer finally blocks still run.
                        transactionMgr.RollbackMainWorkspaceTransaction(wkInfo);
                        throw;
                    }
                }
                finally
                {
                    WorkingBranchResolverProvider.RestoreCustomWorkingBranchResolver(wkInfo, branchResolver);
                }
            }
            finally
            {
                transactionMgr.UnlockWorkspace(wkInfo);
            }
        }

        /// <summary>
        /// Runs the full undo-checkout command without a progress notifier; paths in skippedLocks
        /// are not unlocked by it.
        /// </summary>
        void UndoCheckout(
            WorkspaceInfo wkInfo,
            IList<string> pathsToUnco,
            IList<string> skippedLocks
            )
        {
            if (pathsToUnco == null || pathsToUnco.Count == 0)
                return;

            UndoCheckoutCmdImpl undoCheckoutCmd = new UndoCheckoutCmdImpl(wkInfo, mCmdNotifier, null);

            undoCheckoutCmd.UndoCheckout(
                pathsToUnco, skippedLocks, UndoCheckoutModifiers.None);
        }

        void Checkout(WorkspaceInfo wkInfo,
            List<string> pathsToCo)
        {
            if (pathsToCo == null || pathsToCo.Count == 0)
                return;

            // The checkout skips locking and trigger execution, because it only exists to make the
            // items revertible.
            CheckoutModifiers coFlags = CheckoutModifiers.SkipLock
                | CheckoutModifiers.SkipTriggersExecution;
            CheckoutCmdImpl coCmd = new CheckoutCmdImpl(mCmdNotifier);

            coCmd.CheckOut(wkInfo, pathsToCo.ToArray(), null, coFlags);
        }

        IList<ChangeInfo> GetChanges(
            WorkspaceInfo wkInfo,
            IList paths)
        {
            // With no paths, the whole workspace status is used, and IsValidChanged accepts every
            // change.
            if (paths == null || paths.Count == 0)
            {
                return GetChangesFromWkInfo(wkInfo);
            }

            return GetChangesFromPathList(wkInfo, paths);
        }

        IList<ChangeInfo> GetChangesFromWkInfo(WorkspaceInfo wkInfo)
        {
            WorkspaceStatusCmdImpl statusCmdImpl =
                new WorkspaceStatusCmdImpl(mCmdNotifier);

            WorkspaceStatusResult statusResult = statusCmdImpl.GetChanges(
                wkInfo,
                WorkspaceStatusOptions.FindChanged
                | WorkspaceStatusOptions.FindCheckouts
                | WorkspaceStatusOptions.FindMoved
                | WorkspaceStatusOptions.FindCopied
                | WorkspaceStatusOptions.FindReplaced,
                new MovedMatchingOptions());
            return statusResult.Changes;
        }

        IList<ChangeInfo> GetChangesFromPathList(WorkspaceInfo wkInfo, IList paths)
        {
            // Above EFFICIENCY_LIMIT paths, one whole-workspace status replaces the per-path
            // queries. Example: 6 paths give a single status call, and IsValidChanged then
            // discards changes that lie outside them.
            if (paths.Count > EFFICIENCY_LIMIT)
            {
                return GetChangesFromWkInfo(wkInfo);
            }

            List<ChangeInfo> changeInfos = new List<ChangeInfo>();

            WorkspaceStatusCmdImpl statusCmdImpl =
                new WorkspaceStatusCmdImpl(mCmdNotifier);

            foreach (var path in paths)
            {
                // Each given path is scanned recursively to unlimited depth, using the same search
                // options as the whole-workspace query.
                WorkspaceStatusResult statusResult = statusCmdImpl.GetChanges(
                    wkInfo,
                    (string)path,
                    WorkspaceStatusOptions.FindChanged
                    | WorkspaceStatusOptions.FindCheckouts
                    | WorkspaceStatusOptions.FindMoved
                    | WorkspaceStatusOptions.FindCopied
                    | WorkspaceStatusOptions.FindReplaced,
                    new MovedMatchingOptions(),
                    SearchChanges.RecursionDepth.Infinity);

                changeInfos.AddRange(statusResult.Changes);
            }

            return changeInfos;
        }

        /// <summary>
        /// Checkouts are tested by IsChangedCheckout; items that are only changed are compared on
        /// the file system, taking the workspace's dynamic mode into account.
        /// </summary>
        static bool HasChanges(WorkspaceInfo wkInfo, ChangeInfo chg)
        {
            if (IsCheckout(chg))
                return IsChangedCheckout(wkInfo, chg);

            return IsChangedChanged(chg,
                wkInfo.IsDynamic);
        }

        /// <summary>
        /// Files are compared through ChangedFileChecker. Directories are checked in the workspace
        /// changes tree: a missing node counts as unchanged, while a non-normal status, any changed
        /// child or a replaced file-system protection counts as changed. Otherwise only an edited
        /// xlink makes the directory changed.
        /// </summary>
        static bool IsChangedCheckout(WorkspaceInfo wkInfo, ChangeInfo changed)
        {
            if (changed.RevInfo.Type != EnumRevisionType.enDirectory)
            {
                return ChangedFileChecker.IsChangedFsNode(
                    changed.WkLocalInfo,
                    changed.Path,
                    changed.LocalInfo,
                    wkInfo.IsDynamic,
                    true);
            }

            var treeHandler = CmConnection.Get().GetWorkspaceTreeHandler();
            TreeChangedNode chNode = treeHandler.GetChangedNodeForPath(wkInfo, changed.Path);

            if (chNode == null)
            {
                return false;
            }

            if (!chNode.Normal)
                return true;

            if (chNode.HasChildren)
                return true;

            if (chNode.IsReplacedFsProtection)
                return true;

            if (!chNode.Xlinked)
                return false;

            return IsXlinkEdited.Check(chNode.GetCmPath(),
                chNode.Xlink,
                new GetWorkspaceXlink(wkInfo, treeHandler));
        }

        static bool IsChangedChanged(ChangeInfo chg, bool bIsVfs)
        {
            return ChangedFileChecker.IsChangedFsNode(
                chg.WkLocalInfo,
                chg.Path,
                chg.LocalInfo,
                bIsVfs,
                true);
        }

        static bool IsCheckout(ChangeInfo chg)
        {
            return ChangeTypesOperator.ContainsAny(chg.ChangeTypes, ChangeTypes.CheckedOut);
        }

        /// <summary>
        /// A change qualifies when its path equals one of the given paths or, with Recurse, when it
        /// lies inside one of them. Example: for given path "/wk/src", "/wk/src/a.cs" passes only
        /// when Recurse is set.
        /// </summary>
        static bool IsValidChanged(string candidatePath,
            IList paths,
            UncoUnchangedModifiers flags)
        {
            if (paths == null || paths.Count == 0)
            {
                // asserted every paths in the chg list matches --all
                return true;
            }

            // there are paths provided so we're evaluating the list
            // of provided paths...
            foreach (var cmpPath in paths)
            {
                if (PathHelper.IsSamePath(candidatePath, (string)cmpPath))
                    return true;

                if ((flags & UncoUnchangedModifiers.Recurse) == UncoUnchangedModifiers.Recurse)
                {
                    if (PathHelper.IsContainedOn(candidatePath,
                        (string)cmpPath))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Threshold above which per-path status queries give way to one whole-workspace query.
        /// </summary>
        const int EFFICIENCY_LIMIT = 5;

        const ChangeTypes CHANGES_TO_UNDO =
            ChangeTypes.Changed |
            ChangeTypes.CheckedOut;

        const WorkspaceStatusOptions OPTIONS =
            WorkspaceStatusOptions.FindChanged |
            WorkspaceStatusOptions.FindCheckouts |
            WorkspaceStatusOptions.FindMoved |
            WorkspaceStatusOptions.FindCopied |
            WorkspaceStatusOptions.FindReplaced;
    }

    /// <summary>
    /// Resolves the xlink at a cm path through the workspace tree handler, for the workspace given
    /// at construction.
    /// </summary>
    public class GetWorkspaceXlink : IGetWorkspaceXlink
    {
        public GetWorkspaceXlink(WorkspaceInfo wkInfo, IWorkspaceTreeHandler treeHandler)
        {
            mWkInfo = wkInfo;
            mTreeHandler = treeHandler;
        }

        Xlink IGetWorkspaceXlink.ForCmPath(string cmPath)
        {
            return mTreeHandler.GetXlinkForCmPath(mWkInfo, cmPath);
        }

        WorkspaceInfo mWkInfo;
        IWorkspaceTreeHandler mTreeHandler;
    }
}
