/*
 * Sorts the files changed only on the merge source into three groups. Some can simply be copied,
 * some are xlinks, and some must be promoted to a full file conflict because the workspace copy
 * was changed locally. Classify maps each file to a workspace path, discards unloaded items with a
 * notice, reports progress and passes each file to ClassifyFile, which fills the output lists. The
 * time spent checking for local changes is added to timers.CheckIfPromoted.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Merge.ApplyMergeOperations
{
    internal static class ClassifyFilesModifiedOnSource
    {
        /// <summary>
        /// Pairs a conflict that needs promotion with the workspace path already resolved for it,
        /// so that path is not looked up again.
        /// </summary>
        internal class FileConflictToPromote
        {
            internal string WorkspacePath;
            internal FileConflict Conflict;

            internal FileConflictToPromote(string path, FileConflict c)
            {
                WorkspacePath = path;
                Conflict = c;
            }
        }

        internal static void Classify(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            MergeConflictArray filesModifiedOnSource,
            MergeResolutionOptions resolutionOptions,
            OperationsApplierPath operationsApplierPath,
            NotifyMergeProgress progressNotifier,
            ApplyMerge.INotifyMessage notifyMergeMsg,
            ApplyMerge.Timers timers,
            IWorkspaceTreeHandler treeHandler,
            out List<FileConflictToPromote> fileConflictsToPromote,
            out List<Difference> copied,
            out List<FileConflict> processedFileConflicts,
            out List<FileConflict> copiedXlinks)
        {
            fileConflictsToPromote = new List<FileConflictToPromote>();
            copied = new List<Difference>();
            processedFileConflicts = new List<FileConflict>();
            copiedXlinks = new List<FileConflict>();

            // Counts only loaded files already classified, so the first report for a list of 3
            // reads 0 of 3. Discarded files never advance the count.
            int currentFileCount = 0;
            ProgressEventArgs progressEventArgs = new ProgressEventArgs();
            foreach (FileConflict fileConflict in filesModifiedOnSource)
            {
                string wkPath = operationsApplierPath.GetDiffWkPath(fileConflict.Src);
                if (wkPath == null || wkPath == string.Empty)
                {
                    Notify.DiscardedNotLoadedItem(fileConflict.SrcDiff, mount.RepSpec, notifyMergeMsg);

                    mLog.InfoFormat("Discarded copied item '{0}' ({1}) because it is not loaded",
                        fileConflict.SrcDiff.Path, fileConflict.SrcDiff.ItemId);
                    continue;
                }

                progressEventArgs.ProgressText = string.Format(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.OnlyModifiedOnSource),
                        currentFileCount, filesModifiedOnSource.Count, wkPath);
                progressNotifier.SetProgress(progressEventArgs);

                // A cancel stops the loop after the report. The current file is not classified,
                // and the output lists keep only the files classified before it.
                if (progressNotifier.Canceled)
                    break;

                ClassifyFile(
                    wkInfo,
                    wkPath,
                    fileConflict,
                    resolutionOptions,
                    fileConflictsToPromote,
                    copied,
                    processedFileConflicts,
                    copiedXlinks,
                    treeHandler,
                    timers);

                currentFileCount++;

                progressEventArgs.ProgressText = string.Format(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.OnlyModifiedOnSource),
                        currentFileCount, filesModifiedOnSource.Count, wkPath);
            }
        }

        static void ClassifyFile(
            WorkspaceInfo wkInfo,
            string wkPath,
            FileConflict fileConflict,
            MergeResolutionOptions resolutionOptions,
            List<FileConflictToPromote> fileConflictsToPromote,
            List<Difference> copied,
            List<FileConflict> processedFileConflicts,
            IList<FileConflict> copiedXlinks,
            IWorkspaceTreeHandler treeHandler,
            ApplyMerge.Timers timers)
        {
            // Xlink changes go only to copiedXlinks and never to processedFileConflicts or copied.
            if (fileConflict.Src is DiffXlinkChanged)
            {
                copiedXlinks.Add(fileConflict);
                return;
            }

            // When promotion checks are skipped or the workspace is dynamic, the file is always
            // copied; otherwise it is copied only when not locally modified.
            if (resolutionOptions.SkipPromotedCheck || wkInfo.IsDynamic
                || !IsCopiedLocallyModified(wkInfo, wkPath, treeHandler, timers))
            {
                processedFileConflicts.Add(fileConflict);
                copied.Add(fileConflict.Src);

                return;
            }

            // The file was modified locally, but KeepSource is the default contributor, so it is
            // copied anyway and the workspace changes are lost.
            if (resolutionOptions.DefaultMergeContributorType == MergeContributorType.KeepSource)
            {
                mLog.InfoFormat(
                    "The copied item '{0}' ({1}) is locally modified but as the 'keep source' resolution is selected the workspace changes are discarded.",
                    fileConflict.SrcDiff.Path, fileConflict.SrcDiff.ItemId);

                processedFileConflicts.Add(fileConflict);
                copied.Add(fileConflict.Src);

                return;
            }

            mLog.InfoFormat(
                "Promoted copied item '{0}' ({1}) because it is changed on current workspace",
                fileConflict.SrcDiff.Path, fileConflict.SrcDiff.ItemId);

            // Promoted conflicts stay out of processedFileConflicts and copied, so they are
            // handled later as file conflicts.
            fileConflictsToPromote.Add(new FileConflictToPromote(wkPath, fileConflict));
            return;
        }

        /// <summary>
        /// The elapsed ticks are added in the finally block, so the timer is updated even when the
        /// change detector throws.
        /// </summary>
        static bool IsCopiedLocallyModified(
            WorkspaceInfo wkInfo,
            string wkPath,
            IWorkspaceTreeHandler treeHandler,
            ApplyMerge.Timers timers)
        {
            int currentTicks = Environment.TickCount;
            try
            {
                return FileConflictChangeDetector.IsFileConflictOnChanged(wkInfo, wkPath, treeHandler);
            }
            finally {
                timers.UpdateTimer(currentTicks, ref timers.CheckIfPromoted);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Merge");
    }
}
