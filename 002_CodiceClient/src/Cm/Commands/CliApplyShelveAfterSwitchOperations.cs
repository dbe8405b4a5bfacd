/*
 * Applies a shelve to the workspace after a switch, using merge state that the caller has already
 * computed and passed to the constructor. ApplyShelve first lets the user resolve directory
 * conflicts on the console. It prints the merge operations again if any conflict was solved, then
 * processes the file merges with forced options that merge the contributors. When merge processing
 * succeeds, the shelve is deleted from the server, and errors collected along the way are printed
 * either way. HasConflicts and PrintConflicts read the merge result given to the constructor, not
 * the one ApplyShelve produces.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.Cm.Commands.Merge;
using Codice.Client.Commands.Tree;

namespace Codice.Client.Cm.Commands
{
    sealed class CliApplyShelveAfterSwitchOperations : IApplyShelveAfterSwitchOperations
    {
        bool IApplyShelveAfterSwitchOperations.HasConflicts
        {
            get { return mMergeResult.ResultConflicts.HasConflicts(); }
        }

        internal CliApplyShelveAfterSwitchOperations(
            WorkspaceInfo wkInfo,
            MergeCmdImpl mergeCmdImpl,
            MergeSource mergeSource,
            MergeResult mergeResult,
            MountPointWithPath mountPointWithPath,
            ObjectInfo objectInfo,
            TreeChangedNode changedTree,
            StoreMergeProgress storeMergeProgress,
            MergeConflictArray solvedConflicts,
            ICmdNotifier notifier,
            IConsoleReader reader)
        {
            mWkInfo = wkInfo;
            mMergeCmdImpl = mergeCmdImpl;
            mMergeSource = mergeSource;
            mMergeResult = mergeResult;
            mMountPointWithPath = mountPointWithPath;
            mObjectInfo = objectInfo;
            mChangedTree = changedTree;
            mStoreMergeProgress = storeMergeProgress;
            mSolvedConflicts = solvedConflicts;
            mNotifier = notifier;
            mReader = reader;
        }

        void IApplyShelveAfterSwitchOperations.ApplyShelve()
        {
            NotifyCmdStage.Notify(
                mNotifier, null, BaseCommandsLocalization.Name.ShelveApplyStage,
                -mMergeSource.srcCsetId);

            // The count is taken before resolution because the resolver receives mSolvedConflicts.
            // A different count afterwards means the list changed during resolution, so the
            // updated operations are printed again.
            int lPrevSolvedConflictsCount = mSolvedConflicts.Count;
            MergeResult mergeResult = InteractiveDirectoryConflictResolution(
                mWkInfo, mMergeSource, mMergeResult,
                mMountPointWithPath, mChangedTree, mStoreMergeProgress, mSolvedConflicts);
            if (lPrevSolvedConflictsCount != mSolvedConflicts.Count)
                PrintMergeOperations(mMergeSource, mergeResult,
                    mMountPointWithPath, mNotifier);

            // Checked after interactive resolution and before ProcessMerges, so file merging works
            // on the resolved result.
            AssertNoPendingDirectoryConflicts.Check(mergeResult);

            // Files are merged with forced options, merging the contributors, so
            // applying does not ask for file-level input.
            MergeResolutionOptions options = new MergeResolutionOptions(
                "Forced",
                MergeContributorType.MergeContributors,
                false,
                false);

            ApplyMerge apply = BuildMerge.ApplyMergeImplForShelve(
                mWkInfo, mNotifier, null);

            List<ItemError> errors = new List<ItemError>();
            // Merges the resolved result, not mMergeResult. Item-level problems are collected in
            // errors, and bSuccess alone decides whether the shelve is deleted.
            bool bSuccess = mMergeCmdImpl.ProcessMerges(
                apply, mMergeSource,
                mergeResult, mMountPointWithPath,
                mSolvedConflicts, options,
                MergeFileCheckoutMode.None,
                new List<string>(), errors);

            if (bSuccess)
            {
                // The constructor's object info is read as a ChangesetInfo to get the repository
                // id and changeset id to delete. The call goes to the server of the mount's
                // repository spec.
                ChangesetInfo shelveInfo = (ChangesetInfo)(object)mObjectInfo;
                CmConnection.Get().GetItemHandler(mMountPointWithPath.RepSpec.Server).DeleteChangeset(
                    shelveInfo.RepId, shelveInfo.ChangesetId);
            }

            PrintErrors(mNotifier, errors);
        }

        void IApplyShelveAfterSwitchOperations.PrintConflicts()
        {
            PrintMergeOperations(mMergeSource, mMergeResult,
                mMountPointWithPath, mNotifier);
        }

        /// <summary>
        /// Builds a console-driven resolver from the workspace, notifier and reader, with an
        /// automatic conflict configurator created from null. It returns the merge result the
        /// resolver produces, and solvedConflicts is handed to the resolver as well.
        /// </summary>
        MergeResult InteractiveDirectoryConflictResolution(
            WorkspaceInfo wkInfo,
            MergeSource mergeSource,
            MergeResult mergeResult,
            MountPointWithPath mount,
            TreeChangedNode changedTree,
            StoreMergeProgress storeMergeProgress,
            MergeConflictArray solvedConflicts)
        {
            AutomaticConflictConfigurator autoConflictConfigurator =
                new AutomaticConflictConfigurator(null);

            InteractiveDirConflictsResolver dirConflictsResolver =
                new InteractiveDirConflictsResolver(
                    wkInfo, mNotifier, mReader,
                    storeMergeProgress, autoConflictConfigurator, null);

            MergeResult result = dirConflictsResolver.ResolveConflicts(
                mergeSource, mergeResult, mount, solvedConflicts, changedTree, null);

            return result;
        }

        static void PrintMergeOperations(
            MergeSource mergeSource, MergeResult mergeResult,
            MountPointWithPath mountPointWithPath, ICmdNotifier notifier)
        {
            MergePrinter mergePrinter = new MergePrinter(notifier);

            mergePrinter.PrintOperations(
                mergeSource, mergeResult, mountPointWithPath, null);
        }

        /// <summary>
        /// Each error's message is passed both as the raw text and as its detail, tagged "ERROR".
        /// An empty list prints nothing.
        /// </summary>
        static void PrintErrors(ICmdNotifier notifier, List<ItemError> errors)
        {
            foreach (ItemError itemError in errors)
                notifier.NotifyRawError(
                    itemError.Error.Message,
                    "ERROR", itemError.Error.Message);
        }

        /// <summary>
        /// State captured by the constructor. mSolvedConflicts is shared by the resolver and
        /// ProcessMerges within one ApplyShelve call.
        /// </summary>
        WorkspaceInfo mWkInfo;
        MergeCmdImpl mMergeCmdImpl;
        MergeSource mMergeSource;
        MergeResult mMergeResult;
        MountPointWithPath mMountPointWithPath;
        ObjectInfo mObjectInfo;
        TreeChangedNode mChangedTree;
        StoreMergeProgress mStoreMergeProgress;
        MergeConflictArray mSolvedConflicts;

        ICmdNotifier mNotifier;
        IConsoleReader mReader;
    }
}
