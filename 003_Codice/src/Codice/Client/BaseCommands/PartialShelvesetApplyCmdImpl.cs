/*
 * Applies a shelveset's changes onto a partial workspace. Apply computes the diffs per mount and
 * returns at once if there are none. Otherwise it locks the workspace for a merge and, under a
 * tree reader lock, drops changes that cannot be applied and collects file conflicts. It then
 * optionally checks out the conflicting files, applies the shelve and resolves the remaining
 * conflicts with the given options and merge launcher. Errors from every stage build up in one
 * list, and an empty list is what CliApplyShelveAfterPartialSwitchOperations treats as success.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.Client.BaseCommands.Merge;
using Codice.Client.BaseCommands.Merge.ApplyMergeOperations;
using Codice.Client.BaseCommands.Config;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.GameUI.Shelve;
using Codice.CM.Common;
using Codice.CM.Common.Partial;
using Codice.CM.Common.Tree.Partial;
using Codice.Client.Commands.Tree;
using Codice.CM.WorkspaceServer;

namespace Codice.Client.BaseCommands
{
    public class PartialShelvesetApplyCmdImpl : CmdImpl
    {
        public PartialShelvesetApplyCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {
        }

        public List<ErrorMessage> Apply(
            WorkspaceInfo wkInfo,
            ChangesetInfo shelveInfo,
            MergeResolutionOptions mergeOptions,
            bool bDontCheckout,
            IToolLauncher xMergeLauncher,
            UpdateProgress updateProgress)
        {
            ApplicableWorkspaceCommandsChecker.CheckCommand(
                wkInfo, WorkspaceCommandType.Partial);

            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            List<ErrorMessage> errors;
            List<ChangesByMount> changesByMount = CalculateDiffsByMount.Calculate(
                wkInfo, shelveInfo, wkTreeHandler, out errors);

            // With no diffs, only the errors from the calculation are returned, and the workspace
            // is never locked.
            if (changesByMount.Count == 0)
                return errors;

            // The unlock in the finally block runs whatever happens after this lock is taken.
            TransactionManager.Get().LockWorkspace(wkInfo, LockingOperationType.Merge);

            try
            {
                List<GluonFileConflict> fileConflicts = new List<GluonFileConflict>();
                List<string> workspacePathsToResolveConflicts = new List<string>();

                wkTreeHandler.AcquireReaderLock(wkInfo);

                try
                {
                    // The cache is built from the first mount's id, and paths are split on the
                    // platform directory separator.
                    ChangedCache<TreeChangedNode> changesTree =
                        ChangedCache<TreeChangedNode>.Build(
                            changesByMount[0].Mount.Id,
                            wkTreeHandler.UnsafeGetInternalChangesTree(wkInfo),
                            Path.DirectorySeparatorChar);

                    List<ErrorMessage> notApplyErrors = FilterNonApplicableChanges.Filter(
                        wkInfo, changesByMount, changesTree, wkTreeHandler);

                    errors.AddRange(notApplyErrors);

                    foreach (ChangesByMount changes in changesByMount)
                    {
                        List<string> currentPathsToResolveConflicts;
                        // Conflicts and their workspace paths are gathered across all mounts, so
                        // checkout and resolution later run once over the combined lists.
                        fileConflicts.AddRange(ShelveFileConflicts.CalculateAndFilterFileConflicts(
                            changes.Mount, wkInfo, changes.Diffs, changesTree, wkTreeHandler, out currentPathsToResolveConflicts));

                        workspacePathsToResolveConflicts.AddRange(currentPathsToResolveConflicts);
                    }
                }
                finally
                {
                    // The reader lock covers only the filtering and conflict calculation;
                    // checkout, apply and resolution run under the workspace merge lock alone.
                    wkTreeHandler.ReleaseReaderLock(wkInfo);
                }

                IOperationsHandler operationsHandler = CmConnection.Get().GetOperationsHandler();

                // When bDontCheckout is set, no checkout is attempted and no conflicts are removed
                // for checkout failures; the same flag is passed on to ApplyPartialShelve.
                if (!bDontCheckout)
                {
                    List<ItemError> checkoutErrors =
                        ShelveFileConflicts.CheckOutFileConflicts(wkInfo, workspacePathsToResolveConflicts, operationsHandler);

                    ProcessAndFilterCheckoutErrors(wkInfo, checkoutErrors, errors, fileConflicts);
                }

                List<ErrorMessage> updateErrors = ApplyPartialShelve.Apply(
                    wkInfo, changesByMount, bDontCheckout, updateProgress, wkTreeHandler, operationsHandler);

                errors.AddRange(updateErrors);

                FileTypeChecker fileTypeChecker = new FileTypeChecker(GlobalConfig.Instance, wkInfo, true);

                ShelveFileConflicts.ResolveFileConflicts(
                    wkInfo, fileConflicts, fileTypeChecker, xMergeLauncher, mergeOptions);

                return errors;
            }
            finally
            {
                TransactionManager.Get().UnlockWorkspace(wkInfo);
            }
        }

        /// <summary>
        /// Adds every checkout failure to errors, using a workspace-relative path. A lock exception
        /// keeps its conflict for resolution. Any other failure puts its CM path into a set, and
        /// conflicts with that path are removed from fileConflicts.
        /// </summary>
        static void ProcessAndFilterCheckoutErrors(
            WorkspaceInfo wkInfo,
            List<ItemError> checkoutErrors,
            List<ErrorMessage> errors,
            List<GluonFileConflict> fileConflicts)
        {
            if (checkoutErrors.Count == 0)
                return;

            HashSet<string> cmPathsNotToResolve = new HashSet<string>();

            foreach (ItemError error in checkoutErrors)
            {
                errors.Add(new ErrorMessage(
                    WorkspacePath.GetWorkspaceRelativePath(wkInfo.ClientPath, error.Path),
                    error.Error.Message));

                CmException cmException = error.Error as CmException;

                if (cmException != null && CheckoutFileConflicts.IsLockException(cmException.KeyMessage))
                    continue;

                cmPathsNotToResolve.Add(WorkspacePath.ClientToCM(error.Path, wkInfo.ClientPath));
            }

            // Iterating backwards keeps RemoveAt from shifting conflicts that have not been
            // checked yet.
            for (int i = fileConflicts.Count - 1; i >= 0; i--)
                if (cmPathsNotToResolve.Contains(fileConflicts[i].CmPath))
                    fileConflicts.RemoveAt(i);
        }
    }
}
