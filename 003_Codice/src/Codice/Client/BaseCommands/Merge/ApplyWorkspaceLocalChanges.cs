/*
 * Applies a workspace's local changes through ApplyLocalChangesCmdImpl in several variants. These
 * are changed and locally deleted items, plus local moves when move matching allows them. The
 * find-merge and Gluon variants apply in memory inside a main workspace transaction. They read the
 * resulting changes tree (and, for Gluon, the local configuration tree) and then complete the
 * transaction in a finally block. The process-merge, Gluon, checkin and shelve variants apply
 * without opening a transaction. Every variant builds its options through BuildOptions, and the
 * workspace-scanning variants go through DoApply, which sets the matching status flags.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.WorkspaceServer;

using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Common;
using Codice.Client.Common.GameUI;
using Codice.Client.GameUI.Trees;

namespace Codice.Client.BaseCommands.Merge
{
    public static class ApplyWorkspaceLocalChanges
    {
        /// <summary>
        /// Holds what an in-memory apply produced for find-merge: the changes that were applied and
        /// the workspace changes tree read before the transaction was completed.
        /// </summary>
        public class ResultForFindMerge
        {
            public readonly List<ChangeInfo> AppliedChanges;
            public readonly TreeChangedNode ChangedTree;

            public ResultForFindMerge(
                List<ChangeInfo> appliedChanges,
                TreeChangedNode changedTree)
            {
                AppliedChanges = appliedChanges;
                ChangedTree = changedTree;
            }

            /// <summary>
            /// A shared instance whose fields are both null.
            /// </summary>
            public static ResultForFindMerge Empty = new ResultForFindMerge(null, null);
        }

        /// <summary>
        /// Same as ResultForFindMerge plus the local configuration tree; note the constructor takes
        /// the local tree before the changes tree.
        /// </summary>
        public class ResultForGluon
        {
            public readonly List<ChangeInfo> AppliedChanges;
            public readonly TreeChangedNode ChangedTree;
            public readonly ConfigurationTreeNode LocalTree;

            public ResultForGluon(
                List<ChangeInfo> appliedChanges,
                ConfigurationTreeNode localTree,
                TreeChangedNode changedTree)
            {
                AppliedChanges = appliedChanges;
                ChangedTree = changedTree;
                LocalTree = localTree;
            }

            public static readonly ResultForGluon Empty = new ResultForGluon(null, null, null);
        }

        public static ResultForFindMerge ApplyInMemoryForFindMerge(
            WorkspaceInfo wkInfo, MovedMatchingOptions movedMatchingOptions)
        {
            // Stays null if ApplyInMemory throws, so the finally block then commits instead of
            // rolling back.
            ApplyLocalChangesResult applyResult = null;

            TransactionManager.Get().CreateMainWorkspaceTransaction(
                wkInfo, LockingOperationType.ApplyLocalChanges);
            try
            {
                applyResult = ApplyInMemory(wkInfo, movedMatchingOptions);

                // The changes tree is read here, while the transaction is still open, before the
                // finally block completes it.
                return new ResultForFindMerge(
                    applyResult.AppliedChanges,
                    CmConnection.Get().GetWorkspaceTreeHandler().GetChangesTree(wkInfo));
            }
            finally
            {
                CommpleteWorkspaceTransactionForApplyChanges(wkInfo, applyResult);
            }
        }

        public static ResultForGluon ApplyInMemoryForGluon(
            WorkspaceInfo wkInfo, MovedMatchingOptions movedMatchingOptions)
        {
            ApplyLocalChangesResult applyResult = null;

            TransactionManager.Get().CreateMainWorkspaceTransaction(
                wkInfo, LockingOperationType.ApplyLocalChanges);
            try
            {
                applyResult = ApplyInMemory(wkInfo, movedMatchingOptions);

                return new ResultForGluon(
                    applyResult.AppliedChanges,
                    LocalTreeLoader.GetLocalConfigurationTree(wkInfo),
                    CmConnection.Get().GetWorkspaceTreeHandler().GetChangesTree(wkInfo));
            }
            finally
            {
                CommpleteWorkspaceTransactionForApplyChanges(wkInfo, applyResult);
            }
        }

        /// <summary>
        /// Applies a caller-given list of changes instead of scanning the workspace, and discards
        /// the result; failed checkouts are ignored only when the caller asks for it.
        /// </summary>
        public static void ApplyForProcessMerge(
            WorkspaceInfo wkInfo, List<ChangeInfo> changeInfos,
            MovedMatchingOptions movedMatchingOptions,
            bool ignoreFailedCheckouts)
        {
            ApplyLocalChangesCmdImpl applyImpl = new ApplyLocalChangesCmdImpl(
                wkInfo, null);

            ApplyLocalChangesOptions applyOptions = BuildOptions(
                movedMatchingOptions, ignoreFailedCheckouts, false);

            applyImpl.ApplyChanges(changeInfos, applyOptions);
        }

        /// <summary>
        /// Returns true only when at least one path was applied; failed checkouts are always
        /// ignored here, and ignoredErrors is null when ApplyChanges returns null.
        /// </summary>
        public static bool ApplyForGluon(
            WorkspaceInfo wkInfo,
            List<ChangeInfo> changeInfos,
            MovedMatchingOptions movedMatchingOptions,
            out List<ItemError> ignoredErrors)
        {
            ApplyLocalChangesCmdImpl applyImpl = new ApplyLocalChangesCmdImpl(
                wkInfo, null);

            ApplyLocalChangesOptions applyOptions = BuildOptions(
                movedMatchingOptions, true, false);

            ApplyLocalChangesResult result =
                applyImpl.ApplyChanges(changeInfos, applyOptions);

            ignoredErrors = result == null ? null : result.IgnoredErrors;

            if (result == null || result.AppliedPaths == null || result.AppliedPaths.Count == 0)
                return false;

            return true;
        }

        public static ApplyLocalChangesResult ApplyForCheckin(
            WorkspaceInfo wkInfo, MovedMatchingOptions movedMatchingOptions)
        {
            ApplyLocalChangesOptions applyOptions = BuildOptions(
                movedMatchingOptions, false, false);
            // Checkin keeps failed locks as errors, while shelve sets this flag to true; that is
            // the only difference between the two variants.
            applyOptions.bIgnoreFailedLocks = false;

            return DoApply(wkInfo, movedMatchingOptions, applyOptions);
        }

        public static ApplyLocalChangesResult ApplyForShelve(
            WorkspaceInfo wkInfo, MovedMatchingOptions movedMatchingOptions)
        {
            ApplyLocalChangesOptions applyOptions = BuildOptions(
                movedMatchingOptions, false, false);
            applyOptions.bIgnoreFailedLocks = true;

            return DoApply(wkInfo, movedMatchingOptions, applyOptions);
        }

        /// <summary>
        /// Passes bTmpChangesToUndo as true; both callers wrap this call in a main workspace
        /// transaction.
        /// </summary>
        static ApplyLocalChangesResult ApplyInMemory(
            WorkspaceInfo wkInfo, MovedMatchingOptions movedMatchingOptions)
        {
            return DoApply(
                wkInfo,
                movedMatchingOptions,
                BuildOptions(movedMatchingOptions, false, true));
        }

        /// <summary>
        /// Scans the whole workspace from its client path and applies what it finds. Local move
        /// detection is requested only when AllowedChangesPerUnit is positive, matching the
        /// LocallyMoved type added in BuildOptions; for example, null options or a value of 0 leave
        /// moves neither calculated nor applied.
        /// </summary>
        static ApplyLocalChangesResult DoApply(
            WorkspaceInfo wkInfo, MovedMatchingOptions movedMatchingOptions,
            ApplyLocalChangesOptions applyLocalOptions)
        {
            ApplyLocalChangesCmdImpl applyImpl = new ApplyLocalChangesCmdImpl(
                wkInfo, null);

            WorkspaceStatusOptions statusOptions =
                WorkspaceStatusOptions.FindChanged |
                WorkspaceStatusOptions.FindLocallyDeleted;

            if (movedMatchingOptions != null &&
                movedMatchingOptions.AllowedChangesPerUnit > 0)
                statusOptions |= WorkspaceStatusOptions.CalculateLocalMoves;

            return applyImpl.ApplyLocalChanges(
                new List<string> { wkInfo.ClientPath },
                statusOptions, applyLocalOptions);

        }

        /// <summary>
        /// Builds the options every variant shares: dependencies included, changed and locally
        /// deleted types always applied. A null movedMatchingOptions becomes a default instance for
        /// MatchingOptions, but the LocallyMoved check tests the original argument, so null still
        /// means no moves.
        /// </summary>
        static ApplyLocalChangesOptions BuildOptions(
            MovedMatchingOptions movedMatchingOptions,
            bool ignoreFailedCheckouts, bool bTmpChangesToUndo)
        {
            ApplyLocalChangesOptions result = new ApplyLocalChangesOptions();

            result.bIgnoreFailedCOs = ignoreFailedCheckouts;
            result.bIncludeDependencies = true;
            result.bTmpChangesToUndo = bTmpChangesToUndo;
            result.MatchingOptions = movedMatchingOptions ?? new MovedMatchingOptions();
            result.Operation = DependenciesOperation.ApplyLocalChanges;

            result.TypesToApply =
                ChangeTypes.LocallyDeleted |
                ChangeTypes.Changed;

            if (movedMatchingOptions != null &&
                movedMatchingOptions.AllowedChangesPerUnit > 0)
                result.TypesToApply |= ChangeTypes.LocallyMoved;

            return result;
        }

        /// <summary>
        /// Rolls back when at least one change was applied, so those changes are not kept. It
        /// commits when the result is null, its AppliedChanges is null, or the list is empty.
        /// </summary>
        static void CommpleteWorkspaceTransactionForApplyChanges(
            WorkspaceInfo wkInfo, ApplyLocalChangesResult result)
        {
            if (result != null &&
                result.AppliedChanges != null &&
                result.AppliedChanges.Count > 0)
            {
                TransactionManager.Get().RollbackMainWorkspaceTransaction(wkInfo);
                return;
            }

            TransactionManager.Get().CommitMainWorkspaceTransaction(wkInfo);
        }
    }
}
