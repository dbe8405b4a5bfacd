/*
 * Merges a list of file conflicts one at a time and collects the outcome for the caller. For each
 * conflict it finds the workspace path of the source difference and reports progress. It then
 * merges the file through ProcessMergeFile. After a successful merge, FinishMergeFileConflict
 * applies file protection, records the merged item and, when incoming changes are being applied,
 * rebases the checked-out item. The shared Result holds the conflicts processed, the subset left
 * with conflict markers, and the exception that stopped the loop, if any. Cancellation and
 * exceptions both end the loop early and return whatever was processed up to that point.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands.Config;
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Interfaces;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Merge.ApplyMergeOperations
{
    internal static class ApplyFileConflicts
    {
        /// <summary>
        /// Outcome of Apply. The lists only hold conflicts that completed before a cancel or
        /// failure. ConflictMarkersFileConflicts is always a subset of ProcessedFileConflicts,
        /// because both are filled at the same point.
        /// </summary>
        internal class Result
        {
            internal List<FileConflict> ProcessedFileConflicts = new List<FileConflict>();
            internal List<FileConflict> ConflictMarkersFileConflicts = new List<FileConflict>();
            /// <summary>
            /// Set only when an exception aborted the loop. It stays null when every conflict was
            /// handled and also when the user canceled.
            /// </summary>
            internal Exception Exception;
        }

        /// <summary>
        /// Conflicts with no loaded workspace path, and conflicts that the merge declines, are
        /// skipped and the loop continues. Neither kind appears in the result lists or in
        /// solvedFiles. Any exception ends the whole call.
        /// </summary>
        internal static Result Apply(
            MountPointId mountId,
            RepositorySpec repSpec,
            WorkspaceInfo wkInfo,
            IOperationsHandler opHandler,
            IItemHandler itemHandler,
            StoreMergedChanges changesStorer,
            NotifyMergeProgress progressNotifier,
            ApplyMerge.INotifyMessage notifyMergeMsg,
            ApplyMerge.MergeMode mergeMode,
            List<FileConflict> fileConflicts,
            ContributorsMapping contributorsMapping,
            MergeResolutionOptions resolutionOptions,
            OperationsApplierPath operationsApplierPath,
            MergeSolvedFileConflicts solvedFiles,
            IToolLauncher xMergeLauncher,
            UpdateProgress updateProgress)
        {
            // One event args instance is reused and changed for every progress report in the loop,
            // so its Current, Total, Status and text always reflect the latest conflict.
            MergeProgressEventArgs mergeProgressEventArgs = new MergeProgressEventArgs();

            Result result = new Result();

            // Counts from 1 and only advances for conflicts that have a workspace path, while
            // Total is the full list count. For example, with 5 conflicts where the second is not
            // loaded, the reports run 1, 2, 3, 4 of 5.
            int fileMergeIndex = 1;
            // These helpers are built once and shared by every ProcessMergeFile call in the loop.
            SymbolicInfoHelper symbolicInfoHelper = new SymbolicInfoHelper(
                repSpec, itemHandler, wkInfo);
            FileTypeChecker fileTypeChecker = new FileTypeChecker(
                GlobalConfig.Instance, wkInfo, true);
            foreach (FileConflict fileConflict in fileConflicts)
            {
                string fileMergePath = GetFileMergePath(
                    repSpec, operationsApplierPath, fileConflict, notifyMergeMsg);
                if (string.IsNullOrEmpty(fileMergePath))
                    continue;

                // Resolution type and contributor type are looked up separately for each conflict,
                // so different conflicts in one call can be resolved differently.
                string fileResolutionType = resolutionOptions.GetMergeResolutionType(fileConflict);
                MergeContributorType fileContributorType = resolutionOptions.GetMergeContributorType(fileConflict);

                mergeProgressEventArgs.Current = fileMergeIndex;
                mergeProgressEventArgs.Total = fileConflicts.Count;
                mergeProgressEventArgs.ProgressText = string.Format(
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MergingFile),
                    fileMergeIndex, fileConflicts.Count, fileMergePath);
                mergeProgressEventArgs.FileConflict = fileConflict;
                mergeProgressEventArgs.Status = MergeProgressStatus.Processing;
                progressNotifier.SetProgress(mergeProgressEventArgs);

                // The conflict is registered as current before the cancel check, so a cancel
                // leaves it set as current without it ever being added as a resolved file.
                solvedFiles.SetCurrentConflict(new MergeSolvedFileConflicts.CurrentConflict(
                    mountId, fileConflict.Base.ItemId, fileMergeIndex));

                // Cancellation is checked after the Processing report, so the canceled conflict is
                // announced but never merged. The returned result has a null Exception.
                if (progressNotifier.Canceled)
                    return result;

                Notify.GoingToMerge(fileMergePath, notifyMergeMsg);
                // Incremented before merging, so a conflict that is not merged still takes up its
                // index in later progress texts.
                fileMergeIndex++;

                bool bMerged = false;
                bool bHasConflictMarkers = false;

                try
                {
                    bMerged = ProcessMergeFile(
                        repSpec, notifyMergeMsg, fileConflict, fileMergePath,
                        fileResolutionType, fileContributorType, resolutionOptions,
                        contributorsMapping, mergeProgressEventArgs,
                        resolutionOptions.IsInteractiveFileConflictsResolutionDisabled,
                        itemHandler, symbolicInfoHelper, fileTypeChecker, xMergeLauncher,
                        out bHasConflictMarkers);

                    // The merge declined this conflict. It is logged and reported as not merged,
                    // and the loop skips it without finishing it or adding it to the result or
                    // solvedFiles.
                    if (!bMerged)
                    {
                        mLog.InfoFormat("Conflict item '{0}' ({1}) has not been merged",
                            fileConflict.SrcDiff.Path, fileConflict.SrcDiff.ItemId);
                        mergeProgressEventArgs.ProgressText = string.Format(
                            BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.NotMergedFile),
                            mergeProgressEventArgs.Current, mergeProgressEventArgs.Total, fileMergePath);
                        progressNotifier.SetProgress(mergeProgressEventArgs);
                        continue;
                    }

                    // Runs only after a successful merge, so the protection change and the merge
                    // record follow the merged content on disk.
                    FinishMergeFileConflict(
                        wkInfo, fileConflict, fileMergePath, fileContributorType, mergeMode,
                        changesStorer, opHandler);

                    mergeProgressEventArgs.Status = MergeProgressStatus.Processed;
                    mergeProgressEventArgs.ProgressText = string.Format(
                        BaseCommandsLocalization.GetString(
                            bHasConflictMarkers ?
                                BaseCommandsLocalization.Name.MergedFileWithConflictMarkers :
                                BaseCommandsLocalization.Name.FileMerged),
                        mergeProgressEventArgs.Current, mergeProgressEventArgs.Total,
                        fileMergePath);
                    progressNotifier.SetProgress(mergeProgressEventArgs);
                }
                catch (Exception ex)
                {
                    // Any failure while merging or finishing stops the remaining conflicts as
                    // well. Conflicts finished before this one stay in the result.
                    mLog.InfoFormat("An exception was thrown merging the file '{0}' ({1}). Error: {2}",
                        fileConflict.SrcDiff.Path, fileConflict.SrcDiff.ItemId, ex.Message);
                    mLog.DebugFormat("StackTrace:{0}{1}",
                        Environment.NewLine, ex.StackTrace);
                    result.Exception = ex;
                    return result;
                }

                // Reached only after success. The solved file is keyed by the destination item id,
                // while the log messages use the source item id.
                result.ProcessedFileConflicts.Add(fileConflict);
                if (bHasConflictMarkers) result.ConflictMarkersFileConflicts.Add(fileConflict);
                solvedFiles.AddResolveFile(
                    mountId, fileConflict.Dst.RevInfo.ItemId, fileMergePath);
                updateProgress.AddChangedPath(fileMergePath, false);
                // The notifier is optional, so the done message is only sent when one was given.
                if (notifyMergeMsg != null)
                    notifyMergeMsg.NotifyMsg(BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.CmdMsgMergeDone));
            }
            return result;
        }

        /// <summary>
        /// Returns true when the file counts as resolved. KeepDestination resolves at once and
        /// leaves the workspace file untouched. Otherwise the file is resolved when TryMergeFile
        /// produces a result path and ApplyResult applies it to filePath. bHasConflictMarkers comes
        /// from TryMergeFile and stays false for KeepDestination.
        /// </summary>
        static bool ProcessMergeFile(
            RepositorySpec repSpec,
            ApplyMerge.INotifyMessage notifyMergeMsg,
            FileConflict fileConflict,
            string filePath,
            string fileResolutionType,
            MergeContributorType fileContributorType,
            MergeResolutionOptions resolutionOptions,
            ContributorsMapping contributorsMapping,
            MergeProgressEventArgs e,
            bool bIsInteractiveFileConflictsResolutionDisabled,
            IItemHandler itemHandler,
            SymbolicInfoHelper symbolicInfoHelper,
            FileTypeChecker fileTypeChecker,
            IToolLauncher xMergeLauncher,
            out bool bHasConflictMarkers)
        {
            bHasConflictMarkers = false;

            if (fileContributorType == MergeContributorType.KeepDestination)
            {
                TrackMergeEvent.FileConflictKeepContributorResolution(
                    repSpec, filePath, fileConflict.DstDiff.RevInfo.Type, "destination");

                mLog.InfoFormat("Keep destination for item '{0}' ({1})",
                    fileConflict.DstDiff.Path, fileConflict.DstDiff.ItemId);

                return true;
            }

            // The downloader gets the file's extension. The temporary contributor files it creates
            // are removed in the finally block whether the merge succeeds, declines or throws.
            ContributorFileDownloader fileDownloader = new ContributorFileDownloader(
                repSpec.Server,
                Path.GetExtension(filePath),
                itemHandler);

            try
            {
                // The existing workspace file at filePath is registered as the contributor for the
                // destination revision.
                fileDownloader.AddWorkspaceFileContributor(
                    fileConflict.Dst.RevInfo, filePath);

                string resultPath;
                // The revision type passed on is derived from the path, the destination revision
                // type and the file type checker.
                MergeFile.RevisionsToMerge revisionsToMerge = MergeFile.RevisionsToMerge.FromFileConflict(
                    fileConflict,
                    filePath,
                    RevisionType.GetType(
                        filePath,
                        fileConflict.Dst.RevInfo.Type,
                        fileTypeChecker),
                    contributorsMapping,
                    fileDownloader,
                    symbolicInfoHelper,
                    e);

                if (!MergeFile.TryMergeFile(
                        repSpec, revisionsToMerge, filePath, fileResolutionType, fileContributorType,
                        resolutionOptions, bIsInteractiveFileConflictsResolutionDisabled,
                        fileDownloader, xMergeLauncher, out resultPath, out bHasConflictMarkers))
                {
                    // A declined merge returns false before ApplyResult, so nothing is written to
                    // filePath.
                    return false;
                }

                return MergeFileResultApplier.ApplyResult(
                    resultPath, filePath, fileConflict.Dst.RevInfo.Type, notifyMergeMsg);
            }
            finally
            {
                fileDownloader.CleanTmpFiles();
            }
        }

        /// <summary>
        /// Returns the workspace path for the source difference. When the item is not loaded in
        /// this workspace, it notifies, logs and returns null, and Apply then skips the conflict.
        /// </summary>
        static string GetFileMergePath(
            RepositorySpec repSpec,
            OperationsApplierPath operationsApplierPath,
            FileConflict fileConflict,
            ApplyMerge.INotifyMessage notifyMergeMsg)
        {
            string wkPath = operationsApplierPath.GetDiffWkPath(fileConflict.Src);
            if (!string.IsNullOrEmpty(wkPath))
                return wkPath;

            Notify.DiscardedNotLoadedItem(fileConflict.SrcDiff, repSpec, notifyMergeMsg);

            mLog.InfoFormat("Discarded conflict item '{0}' ({1}) because it is not loaded",
                fileConflict.SrcDiff.Path, fileConflict.SrcDiff.ItemId);
            return null;
        }

        /// <summary>
        /// Only when the content came from a merge rather than from keeping the destination, the
        /// source's file-system protection is applied on disk, with the writable flag set, and also
        /// registered with the operations handler. The merge record, the rebase and the log line
        /// then follow for every contributor type.
        /// </summary>
        static void FinishMergeFileConflict(
            WorkspaceInfo wkInfo,
            FileConflict fileConflict,
            string path,
            MergeContributorType fileContributorType,
            ApplyMerge.MergeMode mergeMode,
            StoreMergedChanges changesStorer,
            IOperationsHandler opHandler)
        {
            if (fileContributorType != MergeContributorType.KeepDestination)
            {
                bool bSetWritable = true;
                BaseServices.SetItemFSProtection(
                    path, false, fileConflict.Src.ItemFSProtection, bSetWritable);

                opHandler.OpSetItemFsProtection(
                    wkInfo, new string[]{path},
                    new int[]{fileConflict.Src.ItemFSProtection});
            }

            // Recorded for every contributor type, KeepDestination included, linking the
            // destination item to the source revision id.
            changesStorer.MergedItem(fileConflict.Dst.ItemId, fileConflict.Src.RevInfo.Id);
            // Only in ApplyIncomingChanges mode is the checked-out item rebased onto the source
            // revision.
            if (mergeMode == ApplyMerge.MergeMode.ApplyIncomingChanges)
            {
                opHandler.OpRebaseCheckedOutItem(
                    wkInfo, fileConflict.Src.RevInfo, path);
            }

            mLog.InfoFormat("Conflict item '{0}' ({1}) has been merged",
                fileConflict.SrcDiff.Path, fileConflict.SrcDiff.ItemId);
        }

        static readonly ILog mLog = LogManager.GetLogger("Merge");
    }
}
