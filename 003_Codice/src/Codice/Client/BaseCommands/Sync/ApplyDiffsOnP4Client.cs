/*
 * ApplyChanges first sorts the changeset's diffs into per-kind lists, checking move and add
 * targets against the paths the same diffs free. It then brings the affected paths into the p4
 * client. After that it deletes files and directories, moves items, and integrates or edits
 * changed files. It writes the needed contents into the client root through the downloader, and
 * adds new files last, once their content is on disk. Per-path failures go to the SyncReport as
 * skipped changes and to the log; they do not stop the run.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands.Download;
using Codice.Client.BaseCommands.Sync.Storage;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Interfaces;
using Codice.Foreign;
using Codice.Foreign.P4;
using Codice.Foreign.P4.Tasks.CommandLine;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Sync
{
    /// <summary>
    /// Opens the differences of a changeset on the p4 client (delete, move, edit, add; a changed
    /// file merged from a revision already in p4 is integrated from it instead of edited) and
    /// writes their content into the client root, ready to be submitted.
    /// </summary>
    internal static class ApplyDiffsOnP4Client
    {
        /// <summary>
        /// Returns true when at least one change reached p4: a deleted file, a directory delete
        /// issued, a move, an integrated or edited file, or an added file.
        /// </summary>
        internal static bool ApplyChanges(
            RepositoryInfo repInfo,
            DiffResult diffResult,
            int changesetId,
            string p4BranchPath,
            string p4ClientName,
            string p4ClientRootPath,
            bool bIsCaseInsensitive,
            int p4MaxThreads,
            P4Params p4Params,
            SyncStorage syncStorage,
            SyncReport report,
            FileDownloader downloader,
            IItemHandler itemHandler)
        {
            // Decides whether "A.txt" and "a.txt" count as one path when move destinations and
            // added paths are checked against freed paths.
            StringComparison pathComparison = bIsCaseInsensitive ?
                StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            // Paths released by this changeset's own diffs; used below to decide whether a move
            // destination or an added file may take a path.
            P4ReusedPaths.FreedPaths freedPaths =
                P4ReusedPaths.GetFreedPath(diffResult.Diffs, bIsCaseInsensitive);

            // Keyed by item id. A changed file with an entry here is integrated from those p4
            // revisions instead of being edited.
            Dictionary<long, List<ReusedP4Revision>> reusedRevisions =
                GetP4ReusedRevision.GetByItemId(
                    repInfo, diffResult, bIsCaseInsensitive, p4Params, syncStorage, itemHandler);

            List<string> deletedFiles = new List<string>();
            List<string> deletedDirs = new List<string>();
            List<DiffMoved> moved = new List<DiffMoved>();
            List<Difference> changed = new List<Difference>();
            List<Difference> added = new List<Difference>();
            List<string> pathsToSync = new List<string>();
            List<string> pathsToSyncOnDisk = new List<string>();

            foreach (Difference diff in diffResult.Diffs)
            {
                // diffs of a pending merge may come without revision
                if (diff.RevInfo == null)
                    continue;

                // Changed and added directories are skipped because p4 tracks only files; a
                // directory exists through the files under it.
                switch (diff.Status)
                {
                    case Difference.DiffNodeStatus.Deleted:
                        if (diff.IsDirectory)
                        {
                            // "/..." is the p4 wildcard for everything below a path. For example,
                            // "//depot/main" + "/src" + "/..." deletes every file under src.
                            deletedDirs.Add(p4BranchPath + diff.Path + "/...");
                            pathsToSync.Add(GetLocalPath(p4ClientRootPath, diff.Path) + "/...");
                            break;
                        }
                        deletedFiles.Add(p4BranchPath + diff.Path);
                        pathsToSync.Add(GetLocalPath(p4ClientRootPath, diff.Path));
                        break;

                    case Difference.DiffNodeStatus.Moved:
                        DiffMoved move = (DiffMoved)diff;
                        // A move whose destination fails the check is left out of all later steps.
                        if (!P4ReusedPaths.IsValidMovedDstPath(
                                changesetId, move.SrcPath, move.DstPath, move.IsDirectory,
                                freedPaths, pathComparison, report))
                            break;
                        moved.Add(move);
                        pathsToSyncOnDisk.Add(GetLocalPath(p4ClientRootPath, move.SrcPath) +
                            (move.IsDirectory ? "/..." : string.Empty));
                        break;

                    case Difference.DiffNodeStatus.Changed:
                        if (diff.IsDirectory)
                            break;
                        changed.Add(diff);
                        pathsToSync.Add(GetLocalPath(p4ClientRootPath, diff.Path));
                        break;

                    case Difference.DiffNodeStatus.Added:
                        if (diff.IsDirectory)
                            break;
                        if (!P4ReusedPaths.IsValidAddedFilePath(
                                changesetId, diff.Path, freedPaths, pathComparison, report))
                            break;
                        added.Add(diff);
                        break;
                }
            }

            // a new p4 client only knows the files it has: they must be in its 'have' list
            // before they can be opened (moves also need them on disk)
            if (pathsToSync.Count > 0)
                P4CommandLine.UpdatePathsMetadata(pathsToSync, p4ClientName, p4MaxThreads, p4Params);

            if (pathsToSyncOnDisk.Count > 0)
                P4CommandLine.ForceUpdatePaths(pathsToSyncOnDisk, p4ClientName, p4MaxThreads, p4Params);

            bool bApplied = false;
            List<Difference> contentsToWrite = new List<Difference>();
            List<string> failedPaths;

            if (!P4CommandLine.Delete(deletedFiles, p4ClientName, p4Params, out failedPaths))
                ReportFailed(changesetId, failedPaths, "The file cannot be deleted in p4", report);
            // Counts as applied only if fewer paths failed than were sent: 3 deletes with 1
            // failure count, 2 with 2 failures do not. A null failedPaths counts as none.
            bApplied |= deletedFiles.Count > Count(failedPaths);

            foreach (string deletedDir in deletedDirs)
                P4CommandLine.DeleteDirectory(deletedDir, p4ClientName, p4Params);
            // Any directory delete counts as applied, because DeleteDirectory's outcome is not
            // checked.
            bApplied |= deletedDirs.Count > 0;

            foreach (DiffMoved move in moved)
            {
                string suffix = move.IsDirectory ? "/..." : string.Empty;

                // Source and destination get the same suffix, so a directory move carries its
                // whole tree.
                if (!P4CommandLine.Move(
                        p4BranchPath + move.SrcPath + suffix,
                        p4BranchPath + move.DstPath + suffix,
                        p4ClientName, p4Params))
                {
                    report.AddSkippedChange(changesetId, move.DstPath, "The item cannot be moved in p4");
                    continue;
                }

                bApplied = true;

                // A moved file whose revision also changed needs its new content written; a pure
                // rename keeps the content p4 already has.
                if (!move.IsDirectory && move.SrcRevInfo.Id != move.DstRevInfo.Id)
                    contentsToWrite.Add(move);
            }

            List<Difference> toEdit = new List<Difference>();
            foreach (Difference diff in changed)
            {
                // If integration fails, or the item has no reused revision, the file falls back to
                // a plain edit.
                if (TryIntegrate(diff, p4BranchPath, p4ClientName, p4Params, reusedRevisions))
                    contentsToWrite.Add(diff);
                else
                    toEdit.Add(diff);
            }

            if (toEdit.Count > 0)
            {
                List<string> editPaths = GetLocalPaths(p4ClientRootPath, toEdit);
                if (!P4CommandLine.EditPaths(editPaths, p4ClientName, p4Params, out failedPaths))
                    ReportFailed(changesetId, failedPaths, "The file cannot be edited in p4", report);

                foreach (Difference diff in toEdit)
                {
                    // Files whose edit failed are left unwritten; the lookup builds the same local
                    // path form that was passed to EditPaths.
                    if (failedPaths != null && failedPaths.Contains(GetLocalPath(p4ClientRootPath, diff.Path)))
                        continue;
                    contentsToWrite.Add(diff);
                }
            }

            // Added files join the write list so they exist on disk before p4 add runs below.
            contentsToWrite.AddRange(added);

            foreach (Difference diff in contentsToWrite)
            {
                string localPath = GetLocalPath(p4ClientRootPath, diff.Path);
                // Clears any existing file first; files p4 syncs can be read-only and would block
                // the write.
                PrepareLocalPath(localPath);

                downloader.Download(
                    repInfo.Server, repInfo.Id,
                    diff.RevInfo.Id, diff.RevInfo.Size, diff.RevInfo.Hash, diff.RevInfo.Type,
                    localPath, itemHandler);
            }

            // p4 add below runs only after DownloadAll returns.
            downloader.DownloadAll();

            // contentsToWrite holds the added files plus the moved, integrated and edited ones.
            // More entries than added means one of those applied: 2 added + 1 edited gives 3 > 2.
            bApplied |= contentsToWrite.Count > added.Count;

            if (added.Count == 0)
                return bApplied;

            if (!P4CommandLine.AddWithFailedPaths(
                    GetLocalPaths(p4ClientRootPath, added), p4ClientName, p4Params, out failedPaths))
                ReportFailed(changesetId, failedPaths, "The file cannot be added in p4", report);

            // The adds count unless every one of them failed.
            return bApplied || added.Count > Count(failedPaths);
        }

        /// <summary>
        /// Integrates every reused p4 revision of the item into the target depot path. |= keeps
        /// trying the rest after a success, and the result is true if any one integration
        /// succeeded.
        /// </summary>
        static bool TryIntegrate(
            Difference diff,
            string p4BranchPath,
            string p4ClientName,
            P4Params p4Params,
            Dictionary<long, List<ReusedP4Revision>> reusedRevisions)
        {
            List<ReusedP4Revision> reused;
            if (!reusedRevisions.TryGetValue(diff.RevInfo.ItemId, out reused))
                return false;

            bool bIntegrated = false;
            foreach (ReusedP4Revision revision in reused)
            {
                bIntegrated |= P4CommandLine.IntegrateRevision(
                    new P4RevisionSpec(
                        revision.P4FileMetadata.DepotPath, revision.P4FileMetadata.HeadRev),
                    p4BranchPath + diff.Path,
                    p4ClientName,
                    p4Params);
            }

            return bIntegrated;
        }

        /// <summary>
        /// CreateDirectory does nothing when the folder exists. The read-only attribute is cleared
        /// because File.Delete refuses read-only files.
        /// </summary>
        static void PrepareLocalPath(string localPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(localPath));

            if (!File.Exists(localPath))
                return;

            File.SetAttributes(localPath, FileAttributes.Normal);
            File.Delete(localPath);
        }

        static void ReportFailed(
            int changesetId, List<string> failedPaths, string reason, SyncReport report)
        {
            // A null list means the command reported no failed paths.
            if (failedPaths == null)
                return;

            foreach (string failedPath in failedPaths)
            {
                report.AddSkippedChange(changesetId, failedPath, reason);
                mLog.WarnFormat("{0}: '{1}' (cs:{2})", reason, failedPath, changesetId);
            }
        }

        static int Count(List<string> paths)
        {
            return paths == null ? 0 : paths.Count;
        }

        static List<string> GetLocalPaths(string p4ClientRootPath, List<Difference> diffs)
        {
            List<string> result = new List<string>(diffs.Count);
            foreach (Difference diff in diffs)
                result.Add(GetLocalPath(p4ClientRootPath, diff.Path));
            return result;
        }

        /// <summary>
        /// Plain concatenation: root "C:\ws" and "/src/a.cs" give "C:\ws\src\a.cs" on Windows.
        /// </summary>
        static string GetLocalPath(string p4ClientRootPath, string cmPath)
        {
            return p4ClientRootPath + cmPath.Replace('/', Path.DirectorySeparatorChar);
        }

        static readonly ILog mLog = LogManager.GetLogger("sync");
    }
}
