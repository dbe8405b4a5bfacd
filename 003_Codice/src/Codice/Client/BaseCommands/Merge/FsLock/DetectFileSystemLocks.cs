/*
 * Before a merge is applied, checks whether the workspace files and directories it will touch are
 * held by another process, and throws an exception listing them. Check reads the client setting,
 * then has CalculatePaths gather repository paths from solved directory conflicts, moves, deletes,
 * source-modified files and file conflicts, recursing into writable xlinks. Each file is probed by
 * opening it for write, with platform-specific fallbacks based on the read-only attribute. Each
 * directory is probed by renaming it away and back. DecorateFilesWithLockingProcess adds locking
 * process details for up to ten files before the message is built.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.CM.Common.Mount;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.Merge;
using Codice.Client.Commands.Xlinks;

namespace Codice.Client.BaseCommands.Merge.FsLock
{
    public static class DetectFileSystemLocks
    {
        /// <summary>
        /// Returns without checking when the setting is off, when there are no result conflicts, or
        /// for dynamic workspaces. Throws only when at least one path is found to be held.
        /// </summary>
        public static void Check(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            MergeResult mergeResult,
            IList solvedConflicts,
            MergeResolutionOptions resolutionOptions,
            IWorkspaceTreeHandler wkTreeHandler)
        {
            ClientConfigData clientData = ClientConfig.Get().GetClientConfigData();
            if (!clientData.IsFileSystemLocksCheckBeforeMergeEnabled())
                return;

            if (mergeResult == null || mergeResult.ResultConflicts == null)
                return;

            // No support for dynamic workspaces
            if (wkInfo.IsDynamic)
                return;

            int startTime = Environment.TickCount;

            // Both dictionaries act as sets of repository paths: values are always null and
            // duplicate paths from different diffs or xlinks collapse into one key.
            Dictionary<string, object> filesToCheck =
                    new Dictionary<string, object>();

            Dictionary<string, object> directoriesToCheck =
                    new Dictionary<string, object>();

            WorkspaceXlinkList workspaceXlinksList =
                wkTreeHandler.GetWorkspaceXlinks(wkInfo);

            try
            {
                // A failure here is only logged. Any paths added before the exception are still
                // checked below.
                CalculatePaths.Calculate(
                    wkInfo, mount, mergeResult,
                    solvedConflicts, resolutionOptions, wkTreeHandler,
                    workspaceXlinksList,
                    filesToCheck, directoriesToCheck);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Paths cannot be calculated (to check if they are used by another process). Error: {0}",
                    ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }

            if (filesToCheck.Count == 0 && directoriesToCheck.Count == 0)
                return;

            List<string> paths = new List<string>();

            foreach (string path in filesToCheck.Keys)
            {
                // Maps the repository path onto the local workspace directory using the platform
                // separator.
                string wkPath = GetWorkspacePath(wkInfo.ClientPath, path);
                if (!IsFileLocked(wkPath))
                    continue;

                paths.Add(wkPath);
            }

            foreach (string path in directoriesToCheck.Keys)
            {
                string wkPath = GetWorkspacePath(wkInfo.ClientPath, path);
                if (!IsDirectoryLocked(wkPath))
                    continue;

                paths.Add(wkPath);
            }

            mLog.DebugFormat("Time checking the fs locks: {0} ms",
                Environment.TickCount - startTime);

            if (paths.Count == 0)
                return;

            // Sorting fixes the order of the message and decides which ten files
            // DecorateFilesWithLockingProcess picks.
            paths.Sort();

            paths = DecorateFilesWithLockingProcess.Decorate10FirstFiles(paths);

            StringBuilder message = new StringBuilder();
            message.AppendLine();
            message.AppendLine();
            foreach (string path in paths)
                message.AppendLine(WorkspacePath.GetWorkspaceRelativePath(wkInfo.ClientPath, path));

            // The message is the localized header, two line breaks, then one workspace-relative
            // path per line.
            throw new Exception(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.PathsFsLocked) +
                message);
        }

        /// <summary>
        /// Any platform that is neither Windows nor Mac uses the Linux check.
        /// </summary>
        static bool IsFileLocked(string path)
        {
            if (PlatformIdentifier.IsWindows())
                return IsFileLockedInWindows(path);

            if (PlatformIdentifier.IsMac())
                return IsFileLockedInMac(path);

            return IsFileLockedInLinux(path);
        }

        /// <summary>
        /// Windows file check: a write open that fails with a sharing or lock violation means
        /// locked. Any other failure, such as read-only access being denied, means not locked. A
        /// file that no longer exists is never reported.
        /// </summary>
        static bool IsFileLockedInWindows(string path)
        {
            try
            {
                // The stream is opened and closed at once; only whether the open succeeds matters.
                using (new FileStream(path, FileMode.Open, FileAccess.Write))
                {
                }

                return false;
            }
            catch (Exception ex)
            {
                // A file that no longer exists cannot be held, whatever the exception was.
                if (!File.Exists(path))
                    return false;

                if (ex is IOException &&
                    ExceptionCausedByFileLockInWindows(ex))
                {
                    mLog.DebugFormat("The file '{0}' is locked. Error: {1}",
                        path, ex.Message);
                    return true;
                }

                mLog.DebugFormat("The locked file check failed for path '{0}'. Error: {1}",
                    path, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Mac file check: an UnauthorizedAccessException on a writable file counts as locked. On a
        /// read-only file, the denial may come from the attribute alone, so the attribute toggle
        /// test decides.
        /// </summary>
        static bool IsFileLockedInMac(string path)
        {
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.Write))
                {
                }

                return false;
            }
            catch (Exception ex)
            {
                if (!File.Exists(path))
                    return false;

                // Any other exception type is logged and treated as not locked.
                if (!(ex is UnauthorizedAccessException))
                {
                    mLog.DebugFormat("The locked file check failed for path '{0}'. Error: {1}",
                        path, ex.Message);
                    return false;
                }

                // On a folder with readonly permission it fails to create the file stream
                // with UnauthorizedAccessException
                if (!BaseServices.IsReadOnly(path))
                {
                    mLog.DebugFormat("The file '{0}' is locked. Error: {1}",
                        path, ex.Message);
                    return true;
                }

                // The file is readonly and is whether locked or not
                // Try to remove readonly flag to determine if it is locked
                if (CheckFileIsLockedByTryingToChangeReadOnlyModeOnMac(path))
                {
                    mLog.DebugFormat("The file '{0}' is locked. Error: {1}",
                        path, ex.Message);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Linux file check: even when the write open succeeds, the file counts as locked if its
        /// attributes cannot be changed. A read-only file that refused the open is judged by the
        /// same attribute test.
        /// </summary>
        static bool IsFileLockedInLinux(string path)
        {
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.Write))
                {
                }

                // Only UnauthorizedAccessException is caught inside CanModifyAttributes. Other
                // exceptions it throws from this line reach the catch block below.
                return !CanModifyAttributes(path);
            }
            catch (Exception ex)
            {
                if (!File.Exists(path))
                    return false;

                if (!(ex is UnauthorizedAccessException))
                {
                    mLog.DebugFormat("The locked file check failed for path '{0}'. Error: {1}",
                        path, ex.Message);
                    return false;
                }

                // On a folder with readonly permission it fails to create the file stream
                // with UnauthorizedAccessException
                if (!BaseServices.IsReadOnly(path))
                {
                    mLog.DebugFormat("The file '{0}' is locked. Error: {1}",
                        path, ex.Message);
                    return true;
                }

                // The file is readonly and is whether locked or not
                // Check if it is possible to remove readonly flag 
                // to determine if it is locked
                return !CanModifyAttributes(path);
            }
        }

        /// <summary>
        /// Flips the ReadOnly flag and then writes back the original attributes, returning true
        /// only if both writes succeed. For example, attributes ReadOnly|Archive are first set to
        /// Normal and then restored to ReadOnly|Archive. Exceptions other than
        /// UnauthorizedAccessException propagate to the caller.
        /// </summary>
        static bool CanModifyAttributes(string path)
        {
            // Check if it is possible to modify attributes.
            // Windows: file or folder added to opened fs watcher
            //          won't modify attributes
            // Linux: the flag cannot be modified
            try
            {
                FileAttributes atts = File.GetAttributes(path);

                // Modify the flag to the inverse
                if ((atts & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    File.SetAttributes(path, FileAttributes.Normal);
                else
                    File.SetAttributes(path, FileAttributes.ReadOnly);

                // Recover the original attributes
                File.SetAttributes(path, atts);

                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                mLog.DebugFormat("The file '{0}' is locked. Error: {1}",
                path, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Clears the read-only attribute. If the file still reads as read-only, it counts as
        /// locked. Otherwise the attribute is set back to ReadOnly alone, not to the original
        /// attribute set. Any exception means not locked.
        /// </summary>
        static bool CheckFileIsLockedByTryingToChangeReadOnlyModeOnMac(string path)
        {
            try
            {
                File.SetAttributes(path, FileAttributes.Normal);
                if (BaseServices.IsReadOnly(path))
                    return true;

                File.SetAttributes(path, FileAttributes.ReadOnly);
                return false;
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("The locked file check failed for path '{0}'. Error: {1}",
                    path, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The low 16 bits of the HRESULT carry the Win32 error code. For example, 0x80070020 &amp;
        /// 0xFFFF = 0x20 = 32, the sharing violation code, which this method accepts along with 33.
        /// </summary>
        static bool ExceptionCausedByFileLockInWindows(Exception exception)
        {
            int hrForException = System.Runtime.InteropServices.Marshal
                .GetHRForException(exception);
            int errorCode = hrForException & 0xFFFF;

            bool bIsErrorSharingViolation = errorCode == 32;
            bool bIsErrorLockViolation = errorCode == 33;

            return bIsErrorSharingViolation || bIsErrorLockViolation;
        }

        // Windows: Move is failing with "Cannot create a file..." for read-only files
        //          change to readonly attribute can be disabled (user setting)
        //          change with explorer can be done
        //          file watcher are opened for files (move fails) and folders (doesn't fail)
        static bool IsDirectoryLocked(string path)
        {
            // bMovedAway records that the first rename succeeded, so a failure on the way back can
            // be told apart from a failure moving away.
            bool bMovedAway = false;
            try
            {
                // Picks a sibling name that does not exist yet, so the rename does not collide
                // with another directory.
                string findTmpPathPath = GetTmpPath(path, true);
                // Renames the folder away and back. A failure on the first rename, with the folder
                // still present, or on the second rename, means it is held open. If the second
                // rename fails, the folder is left under the temporary name.
                Directory.Move(path, findTmpPathPath);
                // From here on any exception counts as locked, because the directory is no longer
                // under its own name.
                bMovedAway = true;
                Directory.Move(findTmpPathPath, path);
                return false;
            }
            catch (Exception ex)
            {
                // If the directory does not exist we cannot know
                // if it is locked or not
                if (!bMovedAway && !Directory.Exists(path))
                    return false;

                // When the first rename fails, only IOException and UnauthorizedAccessException
                // count as locked; other exception types are logged as a failed check.
                if (bMovedAway || ex is IOException || ex is UnauthorizedAccessException)
                {
                    mLog.DebugFormat("The directory '{0}' is locked. Error: {1}",
                        path, ex.Message);
                    return true;
                }

                mLog.DebugFormat("The locked directory check failed for path '{0}'. Error: {1}",
                    path, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds a path in the same parent directory by appending a short GUID to the name. It
        /// retries until no directory (bIsDir true) or file of that name exists; for example, "src"
        /// becomes "src" followed by the GUID text.
        /// </summary>
        static string GetTmpPath(string path, bool bIsDir)
        {
            string folderPath = Path.GetDirectoryName(path);
            string nameToCheck = Path.GetFileName(path);

            string tmpPathToCheck = null;

            bool bExistsNameInPath = true;
            do
            {
                tmpPathToCheck = Path.Combine(folderPath, 
                    GetTmpName(nameToCheck));

                bExistsNameInPath = bIsDir ?
                    Directory.Exists(tmpPathToCheck)
                    : File.Exists(tmpPathToCheck);
            } while (bExistsNameInPath);

            return tmpPathToCheck;
        }

        static string GetTmpName(string name)
        {
            return name + ShortGuid.Get(Guid.NewGuid());
        }

        /// <summary>
        /// Turns a repository path into a local path under wkPath using the OS directory separator.
        /// </summary>
        static string GetWorkspacePath(string wkPath, string cmPath)
        {
            return WorkspacePath.GetWorkspacePathFromCmPath(
                wkPath, cmPath, Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Logs under the "Merge" logger, unlike CalculateLockingProcesses, which uses "FsLock".
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Merge");

        internal static class CalculatePaths
        {
            /// <summary>
            /// Collects the diffs that will touch disk, resolves each one to its current workspace
            /// path, and sorts it into the file or directory set. It then recurses into every
            /// writable xlink that has a merge result, passing that xlink's resolved conflicts and
            /// mount and filling the same two dictionaries.
            /// </summary>
            internal static void Calculate(
                WorkspaceInfo wkInfo,
                MountPointWithPath mount,
                MergeResult mergeResult,
                IList solvedConflicts,
                MergeResolutionOptions resolutionOptions,
                IWorkspaceTreeHandler wkTreeHandler,
                WorkspaceXlinkList xlinks,
                Dictionary<string, object> filesToCheck,
                Dictionary<string, object> directoriesToCheck)
            {
                List<Difference> diffs = new List<Difference>();
                GetDiffsFromSolvedConflicts(solvedConflicts, diffs);
                GetDiffsFromMergeResult(mergeResult.ResultConflicts,
                    resolutionOptions, diffs);

                WorkspaceNodeFinder finder =
                    MergePathResolverBuilder.BuildWorkspaceNodeFinder(
                        wkInfo, mount, wkTreeHandler);

                foreach (Difference diff in diffs)
                {
                    // Diffs whose item cannot be located in the workspace give null and are
                    // skipped.
                    string wkPath = GetValidPath(diff.Path, diff.ItemId, finder);
                    if (wkPath == null)
                        continue;

                    // A diff without revision info is treated as a directory and checked with the
                    // rename test.
                    if (diff.RevInfo == null ||
                        diff.RevInfo.Type == EnumRevisionType.enDirectory)
                    {
                        directoriesToCheck[wkPath] = null;
                        continue;
                    }

                    // Symbolic links are not checked at all.
                    if (diff.RevInfo.Type == EnumRevisionType.enSymLink)
                        continue;

                    filesToCheck[wkPath] = null;
                }

                foreach (ClientWritableXlinkConflict wXlinkConflict in
                         mergeResult.ResultConflicts.WritableXlinkConflicts)
                {
                    if (wXlinkConflict.XlinkMergeResult == null ||
                        wXlinkConflict.XlinkMergeResult.ResultConflicts == null)
                        continue;

                    // The xlink mount id combines the xlink GUID with the parent mount id. Xlinks
                    // not found in the workspace list are skipped.
                    WorkspaceXlink wkXlink = xlinks.GetById(
                        MountPointId.BuildForXlink(
                            GetXlinkIdFromConflict(wXlinkConflict),
                            mount.Mount.Id));

                    if (wkXlink == null)
                        continue;

                    MountPointWithPath xlinkMount = new MountPointWithPath(
                        wkXlink.MountId, wkXlink.RepSpec, wkXlink.Path);

                    Calculate(
                        wkInfo, xlinkMount,
                        wXlinkConflict.XlinkMergeResult,
                        wXlinkConflict.ResolvedConflicts,
                        resolutionOptions,
                        wkTreeHandler, xlinks,
                        filesToCheck, directoriesToCheck);
                }
            }

            /// <summary>
            /// Adds every move and delete to apply, the source diff of each file modified only on
            /// source, and the destination diff of each file conflict. File conflicts resolved as
            /// KeepDestination are skipped because the destination content is kept.
            /// </summary>
            static void GetDiffsFromMergeResult(MergeTreeResult merge,
                MergeResolutionOptions resolutionOptions,
                List<Difference> diffs)
            {
                if (merge == null)
                    return;

                foreach (Difference diff in merge.MovesToApply)
                    diffs.Add(diff);

                foreach (Difference diff in merge.DeletesToApply)
                    diffs.Add(diff);

                // Modified files in source must be checked
                // since there will be a merge with base independently
                // of the result (it has to set the resulting timestamp)
                foreach (MergeConflict conflict in merge.FilesModifiedOnSource)
                    diffs.Add(conflict.SrcDiff);

                foreach (FileConflict conflict in merge.FileConflicts)
                {
                    if (resolutionOptions.GetMergeContributorType(conflict) ==
                        MergeContributorType.KeepDestination)
                        continue;

                    diffs.Add(conflict.DstDiff);
                }
            }

            /// <summary>
            /// For each solved directory conflict, a merged operation that is a move or delete is
            /// checked on its own. Otherwise, apply operations with status Moved or Deleted and
            /// undo operations with status Moved or Added are checked. Every element must be a
            /// DirectoryConflict or the foreach cast throws.
            /// </summary>
            static void GetDiffsFromSolvedConflicts(IList solvedConflicts, List<Difference> diffs)
            {
                if (solvedConflicts == null || solvedConflicts.Count == 0)
                    return;

                foreach (DirectoryConflict conflict in solvedConflicts)
                {
                    Difference diffToApply = OperationsMerger.MergeConflictOperations(conflict);
                    if (HasToCheckDiffToApply(diffToApply))
                    {
                        diffs.Add(diffToApply);
                        continue;
                    }

                    foreach (Difference diff in conflict.GetOperationsToApply())
                    {
                        if (!HasToCheckDiffToApply(diff))
                            continue;

                        diffs.Add(diff);
                    }

                    foreach (Difference diff in conflict.GetOperationsToUndo())
                    {
                        if (!HasToCheckDiffToUndo(diff))
                            continue;

                        diffs.Add(diff);
                    }
                }
            }

            static bool HasToCheckDiffToApply(Difference diff)
            {
                if (diff == null)
                    return false;

                return (diff.Status == Difference.DiffNodeStatus.Moved ||
                        diff.Status == Difference.DiffNodeStatus.Deleted);
            }
            
            static bool HasToCheckDiffToUndo(Difference diff)
            {
                if (diff == null)
                    return false;

                return (diff.Status == Difference.DiffNodeStatus.Moved ||
                        diff.Status == Difference.DiffNodeStatus.Added);
            }

            /// <summary>
            /// Keeps the diff's path when the finder confirms it still belongs to the item.
            /// Otherwise the finder's current path for the item is used, which may be null.
            /// </summary>
            static string GetValidPath(
                string cmPath,
                object itemId,
                MergePathResolver.IPathFinder finder)
            {
                if (finder.IsValidPathForItem(cmPath, itemId))
                    return cmPath;

                return finder.GetItemPath(itemId);
            }

            /// <summary>
            /// A copy merge takes the xlink GUID from the source side; any other merge takes it
            /// from the destination side.
            /// </summary>
            static Guid GetXlinkIdFromConflict(WritableXlinkConflict wXlinkConflict)
            {
                return wXlinkConflict.IsCopyMerge ?
                    wXlinkConflict.Src.Xlink.GUID : wXlinkConflict.Dst.Xlink.GUID;
            }
        }

        internal static class DecorateFilesWithLockingProcess
        {
            /// <summary>
            /// Takes up to the first ten paths that exist as files, in the order given, and asks
            /// CalculateLockingProcesses for their holders. It returns the full list in the same
            /// order, with " (used by ...)" appended where a holder was found. For example, [a,
            /// dir, b] with holders [p, null] gives [a + suffix, dir, b]. Directories never qualify
            /// because File.Exists is false for them.
            /// </summary>
            internal static List<string> Decorate10FirstFiles(List<string> paths)
            {
                List<string> onlyFiles = new List<string>();
                foreach (string path in paths)
                {
                    if (File.Exists(path))
                        onlyFiles.Add(path);

                    if (onlyFiles.Count == 10)
                        break;
                }

                // If only folders are locked
                if (onlyFiles.Count == 0)
                    return paths;

                List<CalculateLockingProcesses.ProcessInfo> processes =
                    CalculateLockingProcesses.Calculate(onlyFiles);

                // Null means a non-Windows platform or a failed lookup, so the paths are returned
                // undecorated.
                if (processes == null)
                    return paths;

                List<string> result = new List<string>();

                foreach (string path in paths)
                {
                    // The index into onlyFiles is also the index into processes, because
                    // CalculateLockingProcesses returns one entry per input path in order.
                    int index = onlyFiles.IndexOf(path);
                    if (index == -1)
                    {
                        result.Add(path);
                        continue;
                    }

                    CalculateLockingProcesses.ProcessInfo process = processes[index];
                    if (process == null)
                    {
                        result.Add(path);
                        continue;
                    }

                    result.Add(path + GetProcessInfo(process));
                }

                return result;
            }

            /// <summary>
            /// Joins the parts that are present with ", ". For example, application "Editor",
            /// executable path ending in editor.exe and id 4120 give " (used by Editor, editor.exe,
            /// 4120)". The process id is always included.
            /// </summary>
            static string GetProcessInfo(CalculateLockingProcesses.ProcessInfo process)
            {
                List<string> info = new List<string>();
                if (!string.IsNullOrEmpty(process.ApplicationName))
                    info.Add(process.ApplicationName);

                if (!string.IsNullOrEmpty(process.FilePath))
                    info.Add(Path.GetFileName(process.FilePath));
                info.Add(process.ProcessId.ToString());
                return string.Format(" (used by {0})", string.Join(", ", info.ToArray()));
            }
        }
    }
}
