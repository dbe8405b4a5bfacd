/*
 * Converts the files of one p4 changelist into import changes for a branch, with paths made
 * relative to the branch depot path. FromP4Files walks the file metadata once. Deletes, edits,
 * adds and move/adds become changes at once. Branch and integrate entries are collected and
 * resolved afterwards by ProcessCopiedChanges, through one batched history query and the revision
 * storage. Content changes are emitted only when the data puller already holds the file on disk,
 * so the changelist data must be pulled before this runs. The result is ordered with
 * DependenciesSorter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using static Codice.Client.BaseCommands.Import.Commit;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Foreign;
using Codice.Foreign.P4;
using Codice.Foreign.P4.Tasks.CommandLine;

using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync
{
    internal static class BuildP4CommitChanges
    {
        /// <summary>
        /// Files that cannot be imported are reported through ReportSkippedChange instead of
        /// failing the whole changelist. Every depot path in p4Files must start with branchPath,
        /// because relative paths are cut by length.
        /// </summary>
        internal static List<Change> FromP4Files(
            int changelistId,
            string branchPath,
            List<P4FileMetaData> p4Files,
            P4Params p4Params,
            P4RevisionStorage revisionStorage,
            P4ChangesetDataPuller dataPuller,
            StringComparison pathComparison,
            Foreign.SyncReport report)
        {
            var result = new List<Change>();
            // Branch and integrate files wait here so that their copy sources can be looked up
            // together after the loop.
            var p4FilesToResolveCopied = new List<P4FileMetaData>();
            // Built lazily on the first move/add, so changelists without moves never build it;
            // when built, it is given the whole file list.
            P4MoveSourceFinder moveSourceFinder = null;
            foreach (var p4File in p4Files)
            {
                if (IsSymlink(p4File.HeadType))
                {
                    ReportSkippedChange(changelistId, p4File, "Symlinks are ignored at the moment.", report);
                    continue;
                }

                if (p4File.HeadAction == P4FileAction.None)
                    continue;

                // The delete half of a move adds nothing here; the rename is emitted from the
                // move/add side, whose source path the move finder resolves.
                if (p4File.HeadAction == P4FileAction.MoveDelete)
                    continue;

                if (p4File.HeadAction == P4FileAction.Branch ||
                    p4File.HeadAction == P4FileAction.Integrate)
                {
                    // Branch and integrate files still need their content on disk, because a copy
                    // whose source cannot be resolved falls back to a plain content change in
                    // ProcessCopiedChanges.
                    if (!dataPuller.ContainsBlob(p4File.DepotPath))
                    {
                        ReportSkippedChange(changelistId, p4File, "The file content cannot be downloaded from p4.", report);
                        continue;
                    }

                    p4FilesToResolveCopied.Add(p4File);
                    continue;
                }

                string relativePath = GetBranchRelativePath(p4File.DepotPath, branchPath);

                if (p4File.HeadAction == P4FileAction.Delete)
                {
                    result.Add(BuildDeletedChange(relativePath));
                    continue;
                }

                int fsProtection = GetFsProtection(p4File.HeadTypeModifiers);

                if (p4File.HeadAction == P4FileAction.Edit ||
                    p4File.HeadAction == P4FileAction.Add)
                {
                    if (!dataPuller.ContainsBlob(p4File.DepotPath))
                    {
                        ReportSkippedChange(changelistId, p4File, "The file content cannot be downloaded from p4.", report);
                        continue;
                    }

                    result.Add(BuildModifiedContentChange(relativePath, fsProtection));
                    continue;
                }

                if (p4File.HeadAction != P4FileAction.MoveAdd)
                {
                    ReportSkippedChange(changelistId, p4File, "The change type is not supported.", report);
                    continue;
                }

                if (moveSourceFinder == null)
                    moveSourceFinder = P4MoveSourceFinder.Build(p4Files, p4Params);

                // If the source is not found, or lies outside the branch, the file is imported as
                // a plain add with content: the rename link is lost but the file is kept.
                if (!moveSourceFinder.TryGetMoveSourcePath(p4File.DepotPath, out var srcDepotPath))
                {
                    mLog.WarnFormat("Changelist {0} - Change '{1}' {2} is imported as added because its source is not found.",
                        changelistId, p4File.DepotPath, p4File.HeadAction);
                    result.Add(BuildModifiedContentChange(relativePath, fsProtection));
                    continue;
                }

                // This check must come before GetBranchRelativePath, which would otherwise cut a
                // path from another location by the branch length and give a path unrelated to the
                // branch.
                if (!IsP4DepotPathUnderFolder.IsUnder(srcDepotPath, branchPath, pathComparison))
                {
                    mLog.WarnFormat("Changelist {0} - Change '{1}' {2} is imported as added because its source is not under the branch '{3}'.",
                        changelistId, p4File.DepotPath, p4File.HeadAction, branchPath);
                    result.Add(BuildModifiedContentChange(relativePath, fsProtection));
                    continue;
                }

                // A move with content produces two changes on the same destination path, a Renamed
                // and a ModifiedContent, and the sort below puts the rename first. A move without
                // downloadable content keeps only the rename.
                result.Add(
                    BuildRenamedChange(
                        GetBranchRelativePath(srcDepotPath, branchPath),
                        relativePath));

                if (!dataPuller.ContainsBlob(p4File.DepotPath))
                {
                    mLog.WarnFormat("Changelist {0} - Change '{1}' {2} is imported without content change because the content is not available.",
                        changelistId, p4File.DepotPath, p4File.HeadAction);
                    continue;
                }

                result.Add(BuildModifiedContentChange(relativePath, fsProtection));
            }

            if (p4FilesToResolveCopied.Count > 0)
            {
                var copiedChanges = ProcessCopiedChanges(
                    changelistId, branchPath,
                    p4FilesToResolveCopied, p4Params, revisionStorage);
                result.AddRange(copiedChanges);
            }

            // Sorts by path so that, on the same path, a deletion comes before a rename and a
            // rename before a content change.
            if (result.Count > 1)
                result.Sort(new DependenciesSorter());

            return result;
        }

        /// <summary>
        /// Records the skip in the sync report and logs it as an error. The description combines
        /// depot path and head action, as in '//depot/a.txt' (Edit).
        /// </summary>
        internal static void ReportSkippedChange(
            int changelistId,
            P4FileMetaData p4File,
            string reason,
            Foreign.SyncReport report)
        {
            var fileDescription = string.Format("'{0}' ({1})", p4File.DepotPath, p4File.HeadAction);

            report.AddSkippedChange(changelistId, fileDescription, reason);

            mLog.ErrorFormat("Changelist {0} - Skipped change {1}. {2}",
                changelistId, fileDescription, reason);
        }

        /// <summary>
        /// Asks p4 for the history of every copied file at its head revision in one call, indexes
        /// the answers by depot path, then maps each file to a Copied change that points at its
        /// source revision's id in revision storage. A file whose source is not found, or is not in
        /// revision storage, becomes a ModifiedContent change, so its content is uploaded as new.
        /// </summary>
        static List<Change> ProcessCopiedChanges(
            int changelistId,
            string branchPath,
            List<P4FileMetaData> copiedFilesToResolve,
            P4Params p4Params,
            P4RevisionStorage revisionStorage)
        {
            List<Change> result = new List<Change>();

            var fileSpecs = copiedFilesToResolve.Select(
                c => new P4RevisionSpec(c.DepotPath, c.HeadRev)).ToList();
            var fileHistories = P4CommandLine.GetFilesHistory(
                fileSpecs, 1, p4Params);

            Dictionary<string, P4FileHistory> indexedHistories =
                new Dictionary<string, P4FileHistory>();
            // If two histories share a depot path, the later one wins.
            foreach (var history in fileHistories)
                indexedHistories[history.DepotPath] = history;

            foreach (var p4File in copiedFilesToResolve)
            {
                string relativePath = GetBranchRelativePath(p4File.DepotPath, branchPath);

                int fsProtection = GetFsProtection(p4File.HeadTypeModifiers);

                var sourceFileRevision = FindSourceRevision(
                    p4File.DepotPath, indexedHistories, p4File.HeadAction);

                if (!TryGetRevisionIdFromSource(
                        sourceFileRevision, revisionStorage, out long srcRevId))
                {
                    result.Add(BuildModifiedContentChange(relativePath, fsProtection));
                    continue;
                }

                result.Add(BuildCopiedChange(
                    relativePath, srcRevId, fsProtection, p4File.HeadAction,
                    new P4RevisionSpec(
                        sourceFileRevision.FilePath, sourceFileRevision.RevNumber)));
            }

            return result;
        }

        /// <summary>
        /// Returns the first integration record whose kind matches the action: 'branch from' for
        /// Branch, and 'copy from' for any other action, which from ProcessCopiedChanges means
        /// Integrate. Null means no usable source, including when the file has no history entry at
        /// all.
        /// </summary>
        static P4RevisionIntegrationSummary FindSourceRevision(
            string depotPath,
            Dictionary<string, P4FileHistory> histories,
            P4FileAction action)
        {
            if (!histories.TryGetValue(depotPath, out var history))
                return null;

            if (history.IntegrationSummaries == null ||
                history.IntegrationSummaries.Count == 0)
                return null;

            var filter = action == P4FileAction.Branch ?
                "branch from" : "copy from";

            return history.IntegrationSummaries.FirstOrDefault(
                e => e.How == filter);
        }

        /// <summary>
        /// A null source gives false with revId -1, which makes the caller fall back to a content
        /// change.
        /// </summary>
        static bool TryGetRevisionIdFromSource(
            P4RevisionIntegrationSummary source,
            P4RevisionStorage revisionStorage,
            out long revId)
        {
            if (source == null)
            {
                revId = -1;
                return false;
            }

            return revisionStorage.TryGetRevisionIdFromSpec(
                new P4RevisionSpec(source.FilePath, source.RevNumber),
                out revId);
        }

        static Change BuildRenamedChange(
            string srcRelativePath,
            string dstRelativePath)
        {
            var result = new Codice.Client.BaseCommands.Import.Commit.Renamed();
            result.SrcPath = srcRelativePath;
            result.DstPath = dstRelativePath;
            return result;
        }

        static Change BuildDeletedChange(string relativePath)
        {
            var result = new Codice.Client.BaseCommands.Import.Commit.Deleted();
            result.Path = relativePath;
            return result;
        }

        static ModifiedContent BuildModifiedContentChange(
            string relativePath,
            int fsProtection)
        {
            var result = new Codice.Client.BaseCommands.Import.Commit.ModifiedContent();
            result.Chmod = fsProtection;
            result.Path = relativePath;
            return result;
        }

        /// <summary>
        /// IsReplaced is true only for Integrate actions; Branch actions give false. The p4 source
        /// spec is kept next to the resolved revision id.
        /// </summary>
        static P4Commit.Copied BuildCopiedChange(
            string relativePath,
            long revId,
            int fsProtection,
            P4FileAction action,
            P4RevisionSpec p4SourceRevSpec)
        {
            var result = new P4Commit.Copied();
            result.Chmod = fsProtection;
            result.Path = relativePath;
            result.RevId = revId;
            result.IsReplaced = action == P4FileAction.Integrate;
            result.P4SourceRevisionSpec = p4SourceRevSpec;
            return result;
        }

        /// <summary>
        /// Cuts the branch prefix by length without checking it. With branch //depot/main, the path
        /// //depot/main/src/a.c becomes /src/a.c and keeps its leading slash.
        /// </summary>
        static string GetBranchRelativePath(string p4FileDepotPath, string branchPath)
        {
            return p4FileDepotPath.Substring(branchPath.Length);
        }

        /// <summary>
        /// Every file gets read-only permissions; only the Exec modifier adds the execute bits.
        /// </summary>
        static int GetFsProtection(P4FileTypeModifier headTypeModifiers)
        {
            return
                (headTypeModifiers & P4FileTypeModifier.Exec) == P4FileTypeModifier.Exec ?
                    365 : 292; // 0555 : 0444
        }

        /// <summary>
        /// Tests only the Symlink flag bit, so a type that combines it with other flags still
        /// counts as a symlink.
        /// </summary>
        static bool IsSymlink(P4BaseFileType type)
        {
            return (type & P4BaseFileType.Symlink) == P4BaseFileType.Symlink;
        }

        static readonly ILog mLog = LogManager.GetLogger("sync");
    }
}
