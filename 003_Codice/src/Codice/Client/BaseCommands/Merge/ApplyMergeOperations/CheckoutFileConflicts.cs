/*
 * Checks out the workspace files of file conflicts before they are merged and reports which
 * conflicts could not be checked out. Files already checked out are not checked out again. For a
 * normal merge of a lockable path, the merge-specific checkout is used. Every other case uses a
 * plain checkout with IgnoreFailed, whose failures come back as skipped errors.
 * ProcessCheckoutResult points the conflict's destination at the checked-out revision. It records
 * lock failures when the mode allows, and rethrows any other failure, rewording lock errors when
 * the merge comes from the working branch head.
 */
using System.Collections.Generic;

using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Merge.ApplyMergeOperations
{
    internal static class CheckoutFileConflicts
    {
        internal static void Checkout(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            MergeSource mergeSource,
            List<FileConflict> fileConflicts,
            MergeResolutionOptions resolutionOptions,
            MergeFileCheckoutMode fileCheckoutMode,
            List<ItemError> errors,
            OperationsApplierPath operationsApplierPath,
            IOperationsHandler opHandler,
            IWorkspaceTreeHandler treeHandler,
            IItemHandler itemHandler,
            out List<FileConflict> conflictsNotCheckedOut)
        {
            // In DontCheckout mode the input list itself is returned, including conflicts that
            // have no workspace path.
            if (fileCheckoutMode == MergeFileCheckoutMode.DontCheckout)
            {
                conflictsNotCheckedOut = fileConflicts;
                return;
            }

            CheckLockMergeFileConflicts checkLock = CheckLockMergeFileConflicts.Build(
                wkInfo,
                mount,
                treeHandler,
                itemHandler);

            // Shared by every conflict in this call, so the xlink information gathered by the
            // checkout operations can be reused.
            HashSet<string> modifiableXlinkCache = new HashSet<string>();

            conflictsNotCheckedOut = new List<FileConflict>();

            // Conflicts with no workspace path are in neither outcome. A conflict is only added to
            // conflictsNotCheckedOut when CheckoutDestinationIfNeeded returns false, which happens
            // for a lock error in DontCheckoutIfLocked mode.
            foreach (FileConflict fileConflict in fileConflicts) {
                string path = operationsApplierPath.GetDiffWkPath(fileConflict.Src);
                if (string.IsNullOrEmpty(path))
                    continue;

                if (CheckoutDestinationIfNeeded(
                        wkInfo, mount, mergeSource, fileConflict, path,
                        resolutionOptions, fileCheckoutMode, errors, checkLock,
                        modifiableXlinkCache, opHandler, treeHandler, itemHandler))
                {
                    continue;
                }

                conflictsNotCheckedOut.Add(fileConflict);
            }
        }

        /// <summary>
        /// Returns true when the file is checked out, whether it already was or was checked out
        /// here. It returns false only when ProcessCheckoutResult records a lock error, and it
        /// throws on any other checkout failure.
        /// </summary>
        static bool CheckoutDestinationIfNeeded(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            MergeSource mergeSource,
            FileConflict fileConflict,
            string path,
            MergeResolutionOptions resolutionOptions,
            MergeFileCheckoutMode fileCheckoutMode,
            List<ItemError> errors,
            CheckLockMergeFileConflicts checkLock,
            HashSet<string> modifiableXlinkCache,
            IOperationsHandler opHandler,
            IWorkspaceTreeHandler treeHandler,
            IItemHandler itemHandler)
        {
            if (!HasToCheckout(wkInfo, fileConflict, path, treeHandler)) {
                return true;
            }

            WkCheckoutResult result;
            // Checkout with locking is only used for normal merges. Cherry-pick, subtractive,
            // interval and manual merges use the plain checkout even for lockable paths.
            if (IsNormalMerge(mergeSource.mergeOptions) && checkLock.NeedsLock(path)) {
                result = opHandler.OpCheckoutMergeFileConflict(
                    wkInfo,
                    mount,
                    path,
                    fileConflict.Src.RevInfo,
                    modifiableXlinkCache);

                return ProcessCheckoutResult(wkInfo, mount, mergeSource, fileConflict, fileCheckoutMode, itemHandler, treeHandler, result, errors);
            }

            result = opHandler.OpCheckout(
                wkInfo,
                new string[]{path},
                OpCheckoutOptions.IgnoreFailed);

            return ProcessCheckoutResult(wkInfo, mount, mergeSource, fileConflict, fileCheckoutMode, itemHandler, treeHandler, result, errors);
        }

        internal static void UpdateFileConflictWithCheckedOutRevision(
            FileConflict fileConflict, RevisionInfo revInfo)
        {
            fileConflict.SetDestinationRevisionInfo(
                CheckoutRevisionForMerge(revInfo));
        }

        /// <summary>
        /// Sets Id to -1 on the clone returned by RevisionInfoCloner, not on revInfo itself.
        /// </summary>
        internal static RevisionInfo CheckoutRevisionForMerge(
            RevisionInfo revInfo)
        {
            RevisionInfo clonedRevInfo = RevisionInfoCloner.CloneRevision(revInfo);
            clonedRevInfo.Id = -1;
            return clonedRevInfo;
        }

        /// <summary>
        /// The four key messages listed here are the ones treated as lock failures. This applies
        /// both to DontCheckoutIfLocked handling and to the merge-from-head rewording.
        /// </summary>
        internal static bool IsLockException(string keyMessage)
        {
            return keyMessage == "ITEM_LOCK_OUT_OF_DATE" ||
                keyMessage == "ITEM_ALREADY_LOCKED" ||
                keyMessage == "ITEM_SMART_LOCK_RETAINED_OUT_OF_DATE" ||
                keyMessage == "ITEM_SMART_LOCK_DIFFERENT_BRANCH_OUT_OF_DATE";
        }

        /// <summary>
        /// Returns true only when the path has no changed node, or has one that is not checked out.
        /// When the node is checked out and the conflict has a destination, it also updates the
        /// destination to the checked-out revision before returning false.
        /// </summary>
        static bool HasToCheckout(
            WorkspaceInfo wkInfo,
            FileConflict fileConflict,
            string path,
            IWorkspaceTreeHandler treeHandler)
        {
            // XLinks can have additions, so a file conflict for an XLink
            // would be checked-out already...
            if (fileConflict.DstDiff != null && fileConflict.DstDiff.RevInfo.CheckedOut)
                return false;

            TreeChangedNode changedNode = treeHandler.GetChangedNodeForPath(wkInfo, path);
            if (changedNode == null)
            {
                return true;
            }

            if (changedNode.CheckedOut && fileConflict.Dst != null)
            {
                UpdateFileConflictWithCheckedOutRevision(fileConflict, changedNode.RevInfo);
            }

            return !changedNode.CheckedOut;
        }

        static CmException GetError(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            MergeSource mergeSource,
            CmException cmException,
            IItemHandler itemHandler,
            IWorkspaceTreeHandler wkTreeHandler)
        {
            // If a file/folder has been locked because this is a merge from head (working branch)
            // we cannot checkout the file because it's already checked-out, and 
            // the message shown is misleading.
            // The right message is the lock is out of date or already locked because this merge
            // is a merge from head.

            if (!IsLockException(cmException.KeyMessage))
                return cmException;

            // The rewording only applies to a merge from the head of the working branch. Every
            // other case rethrows the original exception.
            if (!IsMergeFromHead(wkInfo, mount, mergeSource, itemHandler, wkTreeHandler))
                return cmException;

            // ITEM_LOCK_OUT_OF_DATE maps to its from-head variant. The other three lock keys all
            // map to ITEM_ALREADY_LOCKED_ON_MERGE_FROM_HEAD, and the original exception arguments
            // are kept.
            string keyMessage = cmException.KeyMessage == "ITEM_LOCK_OUT_OF_DATE" ?
                "ITEM_LOCK_OUT_OF_DATE_ON_MERGE_FROM_HEAD" :
                "ITEM_ALREADY_LOCKED_ON_MERGE_FROM_HEAD";

            return new CmClientException(keyMessage, cmException.GetExceptionArguments());
        }

        /// <summary>
        /// Only the first skipped error is inspected, and an error that is not a CmException is
        /// rethrown as it is. A lock error in DontCheckoutIfLocked mode is added to errors and
        /// gives false. A trigger failure is thrown. On success the destination revision is
        /// replaced by the revision of the first workspace node.
        /// </summary>
        static bool ProcessCheckoutResult(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            MergeSource mergeSource,
            FileConflict fileConflict,
            MergeFileCheckoutMode fileCheckoutMode,
            IItemHandler itemHandler,
            IWorkspaceTreeHandler wkTreeHandler,
            WkCheckoutResult result,
            List<ItemError> errors)
        {
            if (result.SkippedErrors.Count != 0)
            {
                CmException cmException = result.SkippedErrors[0].Error as CmException;
                if (cmException == null)
                    throw result.SkippedErrors[0].Error;

                if (fileCheckoutMode == MergeFileCheckoutMode.DontCheckoutIfLocked &&
                    IsLockException(cmException.KeyMessage))
                {
                    errors.Add(result.SkippedErrors[0]);
                    return false;
                }

                throw GetError(wkInfo, mount, mergeSource, cmException, itemHandler, wkTreeHandler);
            }

            if (result.HasTriggerFailed)
                throw result.AfterTriggerException;

            // Uses WkNodes[0] because every checkout here is for a single path.
            if (fileConflict.Dst != null)
                fileConflict.SetDestinationRevisionInfo(result.WkNodes[0].RevInfo);

            return true;
        }

        /// <summary>
        /// True only for a normal merge whose source changeset belongs to the working branch and is
        /// that branch's current head changeset. A null working branch or a negative branch id
        /// gives false before the branch is looked up on the server.
        /// </summary>
        static bool IsMergeFromHead(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            MergeSource mergeSource,
            IItemHandler itemHandler,
            IWorkspaceTreeHandler wkTreeHandler)
        {
            if (!IsNormalMerge(mergeSource.mergeOptions))
                return false;

            BranchInfo workingBranch = wkTreeHandler.GetWorkingBranch(wkInfo, mount);
            if (workingBranch == null)
                return false;

            ChangesetInfo sourceChangesetInfo =
                itemHandler.GetChangesetInfo(
                    mergeSource.repInfo.Id,
                    mergeSource.srcCsetId);

            if (sourceChangesetInfo.BranchId != workingBranch.BranchId)
                return false;

            if (sourceChangesetInfo.BranchId < 0)
                return false;

            BranchInfo branchInfo = CmConnection.Get().GetBranchHandler(
                mergeSource.repInfo.Server).GetBranchInfo(
                    mergeSource.repInfo.Id,
                    sourceChangesetInfo.BranchId);

            return branchInfo != null &&
                branchInfo.Changeset == mergeSource.srcCsetId;
        }

        /// <summary>
        /// A merge counts as normal when it is none of cherry-pick, subtractive, interval or
        /// manual.
        /// </summary>
        static bool IsNormalMerge(MergeOptions mergeOptions)
        {
            return !MergeOptionsChecker.IsCherrypick(mergeOptions) &&
                   !MergeOptionsChecker.IsSubstractive(mergeOptions) &&
                   !MergeOptionsChecker.IsInterval(mergeOptions) &&
                   !MergeOptionsChecker.IsManual(mergeOptions);
        }
    }
}
