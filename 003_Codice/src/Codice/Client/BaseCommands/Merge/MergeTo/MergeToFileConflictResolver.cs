using System.IO;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.LogWrapper;
using Codice.Client.Commands.Merge;

namespace Codice.Client.BaseCommands.Merge.MergeTo
{
    /// <summary>
    /// Resolves merge-to file conflicts mount by mount, recursing into each resolved writable xlink
    /// before handling the file conflicts at that level. Each file is merged from downloaded
    /// contributors, possibly through the external merge tool. Its result file path is recorded in
    /// solvedFiles under the mount id and destination item id. Conflicts already present in
    /// solvedFiles are skipped, so a later run continues where an earlier one stopped. A progress
    /// event is raised before and after each attempted file. The result is true only when every
    /// conflict at every level has a result.
    /// </summary>
    public static class MergeToFileConflictResolver
    {
        public static bool TrySolveMergeToFileConflicts(
            MergeSource mergeSource,
            MergeResult mergeResult,
            MergeResolutionOptions resolutionOptions,
            MergeSolvedFileConflicts solvedFiles,
            IToolLauncher xMergeLauncher,
            MergeToFileTypeChecker fileTypeChecker,
            IProgressNotifier progressNotifier)
        {
            // The walk starts at the not-loaded root mount point of the merge source repository.
            return TrySolveMountFileConflicts(
                MountPointWithPath.BuildNotLoadedRootMountPoint(mergeSource.repInfo),
                mergeSource,
                mergeResult,
                resolutionOptions,
                solvedFiles,
                xMergeLauncher,
                fileTypeChecker,
                progressNotifier);
        }

        static bool TrySolveMountFileConflicts(
            MountPointWithPath mount,
            MergeSource mergeSource,
            MergeResult mergeResult,
            MergeResolutionOptions resolutionOptions,
            MergeSolvedFileConflicts solvedFiles,
            IToolLauncher xMergeLauncher,
            MergeToFileTypeChecker fileTypeChecker,
            IProgressNotifier progressNotifier)
        {
            bool bAllConflictsSolved = true;
            foreach (ClientWritableXlinkConflict writableXlinkConflict in
                     mergeResult.ResultConflicts.WritableXlinkConflicts)
            {
                // An xlink that is unresolved or has no merge source cannot be descended into, so
                // the whole result becomes false while the remaining xlinks are still tried.
                if (!writableXlinkConflict.IsResolved() ||
                    writableXlinkConflict.XlinkMergeSource == null)
                {
                    bAllConflictsSolved = false;
                    continue;
                }

                MountPointWithPath xlinkMpWithPath = XlinkMountPointBuilder.BuildXlinkMountPointWithServerPath(writableXlinkConflict, mount);

                // The subset result is preferred over the full xlink merge result whenever it is
                // present.
                if (TrySolveMountFileConflicts(
                        xlinkMpWithPath, 
                        writableXlinkConflict.XlinkMergeSource,
                        writableXlinkConflict.XlinkMergeSubSetResult != null ? writableXlinkConflict.XlinkMergeSubSetResult : writableXlinkConflict.XlinkMergeResult, 
                        resolutionOptions,
                        solvedFiles, xMergeLauncher, fileTypeChecker, 
                        progressNotifier))
                    continue;

                bAllConflictsSolved = false;
            }

            // The non-short-circuit & makes this level's file conflicts get attempted even after
            // an xlink has failed, so as many results as possible are recorded.
            return bAllConflictsSolved & TrySolveFileConflicts(
                mount,
                mergeResult.ResultConflicts.FileConflicts,
                resolutionOptions,
                ContributorsMapping.Create(
                    mergeSource, mergeResult),
                solvedFiles,
                xMergeLauncher,
                fileTypeChecker,
                progressNotifier);
        }

        static bool TrySolveFileConflicts(
            MountPointWithPath mount,
            MergeConflictArray fileConflicts,
            MergeResolutionOptions resolutionOptions,
            ContributorsMapping contributorsMapping,
            MergeSolvedFileConflicts solvedFiles,
            IToolLauncher xMergeLauncher,
            MergeToFileTypeChecker fileTypeChecker,
            IProgressNotifier progressNotifier)
        {
            // With no conflicts there is nothing to report, and no server handler is created.
            if (fileConflicts.Count == 0)
                return true;

            // One event object is reused for every file, so Current and Total let a progress
            // consumer show a position such as 3 of 5.
            MergeProgressEventArgs e = new MergeProgressEventArgs();
            e.Current = 0;
            e.Total = fileConflicts.Count;

            IItemHandler itemHandler =
                CmConnection.Get().GetItemHandler(mount.RepSpec.Server);

            // A single item handler and symbolic info helper are shared by all files of this
            // mount.
            SymbolicInfoHelper symbolicInfoHelper =
                new SymbolicInfoHelper(mount.RepSpec, itemHandler, null);

            bool bAllConflictsSolved = true;
            foreach (FileConflict fileConflict in fileConflicts)
            {
                // The counter advances even for skipped files, so it reflects each file's position
                // in the list rather than how many were merged.
                e.Current++;

                if (solvedFiles.IsResolved(mount.Mount.Id, fileConflict.Dst.RevInfo.ItemId))
                {
                    // This file conflict was solved on a previous execution
                    continue;
                }

                e.ProgressText = string.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.MergingFile),
                    e.Current,
                    e.Total,
                    mount.GetFullCmPath(fileConflict.Dst.Path));

                e.FileConflict = fileConflict;
                e.Status = MergeProgressStatus.Processing;

                SetProgress(progressNotifier, e);

                // The current conflict is recorded with the mount-point id and the base item id,
                // before the cancel check.
                solvedFiles.SetCurrentConflict(new MergeSolvedFileConflicts.CurrentConflict(
                    mount.Id, fileConflict.Base.ItemId, e.Current));

                // The notifier can set Cancel while handling the Processing event. Cancelling
                // stops at once, but results already added to solvedFiles stay recorded.
                if (e.Cancel)
                    return false;

                string resultFile;
                if (!TrySolveFileConflict(
                        mount,
                        fileConflict,
                        e,
                        resolutionOptions,
                        contributorsMapping,
                        symbolicInfoHelper,
                        xMergeLauncher,
                        fileTypeChecker,
                        progressNotifier,
                        itemHandler,
                        out resultFile))
                {
                    // A failed file does not stop the loop, so the other conflicts still get a
                    // chance to be resolved.
                    bAllConflictsSolved = false;
                    continue;
                }

                // Recording the result under mount and destination item id is what lets later
                // runs, the checker and the applier find it.
                solvedFiles.AddResolveFile(mount.Mount.Id, fileConflict.Dst.RevInfo.ItemId, resultFile);
            }

            return bAllConflictsSolved;
        }

        /// <summary>
        /// Downloads the contributors, merges them with the resolution and contributor type chosen
        /// for this conflict, and returns the result file path. It returns false if the merge was
        /// not produced.
        /// </summary>
        static bool TrySolveFileConflict(
            MountPointWithPath mount,
            FileConflict fileConflict,
            MergeProgressEventArgs e,
            MergeResolutionOptions resolutionOptions,
            ContributorsMapping contributorsMapping,
            SymbolicInfoHelper symbolicInfoHelper,
            IToolLauncher xMergeLauncher,
            MergeToFileTypeChecker fileTypeChecker,
            IProgressNotifier progressNotifier,
            IItemHandler itemHandler,
            out string resultFile)
        {
            string fileCmPath = mount.GetFullCmPath(fileConflict.Dst.Path);

            string resolutionType = resolutionOptions.GetMergeResolutionType(fileConflict);
            MergeContributorType contributorType = resolutionOptions.GetMergeContributorType(fileConflict);

            // The downloader is given the server, the file's extension and the shared item
            // handler. The temp files it creates are removed in the finally block.
            ContributorFileDownloader contributorFileDownloader = new ContributorFileDownloader(
                 mount.RepSpec.Server,
                 Path.GetExtension(fileCmPath),
                 itemHandler);

            try
            {
                MergeFile.RevisionsToMerge fileRevisions =
                    MergeFile.RevisionsToMerge.FromFileConflict(
                        fileConflict,
                        fileCmPath,
                        fileTypeChecker.GetFileType(fileCmPath, fileConflict.Dst.RevInfo.Type),
                        contributorsMapping,
                        contributorFileDownloader,
                        symbolicInfoHelper,
                        e);

                bool bOperationCancelled;
                if (!MergeFile.TryMergeFile(
                        mount.RepSpec,
                        fileRevisions,
                        fileCmPath,
                        resolutionType,
                        contributorType,
                        resolutionOptions,
                        resolutionOptions.IsInteractiveFileConflictsResolutionDisabled,
                        contributorFileDownloader,
                        xMergeLauncher,
                        out resultFile,
                        out bOperationCancelled))
                {
                    mLog.InfoFormat("Conflict file '{0}' ({1}) has not been merged",
                        fileCmPath, fileConflict.SrcDiff.ItemId);
                    return false;
                }

                // The result file is marked as preserved so CleanTmpFiles in the finally block
                // keeps it while removing the other contributor files.
                contributorFileDownloader.PreserveTmpFile(resultFile);
                return true;
            }
            finally
            {
                // This runs on success, on failure and on an exception, so temp files are cleaned
                // up and a Processed event follows every Processing event sent for an attempted
                // file.
                contributorFileDownloader.CleanTmpFiles();

                e.Status = MergeProgressStatus.Processed;

                SetProgress(progressNotifier, e);
            }
        }

        /// <summary>
        /// A null notifier is allowed and simply disables progress reporting.
        /// </summary>
        static void SetProgress(IProgressNotifier progressNotifier, MergeProgressEventArgs e)
        {
            if (progressNotifier == null)
                return;

            progressNotifier.SetProgressElement(e);
        }

        static readonly ILog mLog = LogManager.GetLogger("Merge");
    }
}
