/*
 * Checks the paths a changeset's deletes and moves free up against the paths it adds or moves
 * into. GetFreedPath collects the freed paths into a file set and a directory set.
 * IsValidAddedFilePath and IsValidMovedDstPath reject reuse where the kind changes or where a
 * freed file becomes a parent directory, and report each rejection as a skipped change.
 * IsReusedPath reports whether a new path falls on, or under, a freed path of the right kind.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Merge;
using Codice.LogWrapper;
using Codice.Foreign.P4.Tasks.CommandLine;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    internal class P4ReusedPaths
    {
        /// <summary>
        /// Both sets use the comparer chosen in GetFreedPath, so membership tests follow the case
        /// rule the diffs were gathered with.
        /// </summary>
        internal class FreedPaths
        {
            internal readonly HashSet<string> Files;
            internal readonly HashSet<string> Dirs;

            internal FreedPaths(HashSet<string> freedFilePaths, HashSet<string> freedDirPaths)
            {
                Files = freedFilePaths;
                Dirs = freedDirPaths;
            }
        }

        /// <summary>
        /// A deleted item frees its own path, while a moved item frees its source path. For
        /// example, moving /a.txt to /b.txt frees /a.txt. Other statuses are ignored.
        /// </summary>
        internal static FreedPaths GetFreedPath(
            List<Difference> diffs, bool bIsCaseInsensitive)
        {
            StringComparer pathComparer = bIsCaseInsensitive ?
                StringComparer.InvariantCultureIgnoreCase : StringComparer.InvariantCulture;

            HashSet<string> freedFilePaths = new HashSet<string>(pathComparer);
            HashSet<string> freedDirPaths = new HashSet<string>(pathComparer);

            foreach (Difference diff in diffs)
            {
                if (diff.Status != Difference.DiffNodeStatus.Deleted &&
                    diff.Status != Difference.DiffNodeStatus.Moved)
                    continue;

                string affectedPath = diff.Status == Difference.DiffNodeStatus.Moved ?
                    ((DiffMoved)diff).SrcPath : diff.Path;

                if (diff.IsDirectory)
                    freedDirPaths.Add(affectedPath);
                else
                    freedFilePaths.Add(affectedPath);
            }

            return new FreedPaths(freedFilePaths, freedDirPaths);
        }

        /// <summary>
        /// Rejects a file added at a freed directory path, or under a freed file path. For example,
        /// if /docs was a deleted file, adding /docs/readme.txt is rejected. Adding at the exact
        /// path of a freed file is allowed.
        /// </summary>
        internal static bool IsValidAddedFilePath(
            int changesetId,
            string filePath,
            FreedPaths freedPaths,
            StringComparison pathComparison,
            SyncReport report)
        {
            if (freedPaths.Dirs.Contains(filePath))
            {
                string reason = string.Format(
                    "Cannot add file '{0}' because it reuses a deleted/moved dir '{0}'.",
                    filePath);

                report.AddSkippedChange(changesetId, filePath, reason);
                mLog.Warn(reason);
                return false;
            }

            string freedParentPath;
            if (!TryGetReusedParentPath(
                filePath, freedPaths.Files, pathComparison, out freedParentPath))
                return true;

            string parentReason = string.Format(
                "Cannot add file '{0}' because its parent dir '{1}' reuses a deleted/moved file.",
                filePath, freedParentPath);

            report.AddSkippedChange(changesetId, filePath, parentReason);
            mLog.Warn(parentReason);
            return false;
        }

        /// <summary>
        /// A directory cannot take a freed file path and a file cannot take a freed directory path,
        /// while same-kind reuse is allowed. Any destination under a freed file path is rejected.
        /// </summary>
        internal static bool IsValidMovedDstPath(
            int changesetId,
            string srcPath,
            string dstPath,
            bool bIsDirectory,
            FreedPaths freedPaths,
            StringComparison pathComparison,
            SyncReport report)
        {
            HashSet<string> freedPathCollection = bIsDirectory ?
                freedPaths.Files : freedPaths.Dirs;

            if (freedPathCollection.Contains(dstPath))
            {
                string reason = string.Format(
                    "Cannot move {0} '{1}' to '{2}' because destination reuses a deleted/moved {3}.",
                    (bIsDirectory) ? "dir" : "file", srcPath, dstPath,
                    (bIsDirectory) ? "file" : "dir");

                report.AddSkippedChange(changesetId, dstPath, reason);
                mLog.Warn(reason);
                return false;
            }

            string parentPath;
            if (!TryGetReusedParentPath(
                 dstPath, freedPaths.Files, pathComparison, out parentPath))
                return true;

            string parentReason = string.Format(
                "Cannot move {0} '{1}' to '{2}' because destination parent dir " +
                "reuses the deleted/moved file '{3}'.",
                (bIsDirectory) ? "dir" : "file",
                srcPath,
                dstPath,
                parentPath);

            report.AddSkippedChange(changesetId, dstPath, parentReason);
            mLog.Warn(parentReason);
            return false;
        }

        /// <summary>
        /// A new path counts as reused when it equals a freed path of the same kind or lies under
        /// any freed directory.
        /// </summary>
        internal static bool IsReusedPath(
            string newPath, bool bIsDirectory, FreedPaths freedPaths, StringComparison pathComparison)
        {
            return bIsDirectory ?
                IsReusedPathForDir(newPath, freedPaths, pathComparison) :
                IsReusedPathForFile(newPath, freedPaths, pathComparison);
        }

        static bool IsReusedPathForFile(
            string newFilePath, FreedPaths freedPaths, StringComparison pathComparison)
        {
            if (freedPaths.Files.Contains(newFilePath))
                return true;

            return IsUnderFreeDirectoryPath(newFilePath, freedPaths.Dirs, pathComparison);
        }

        static bool IsReusedPathForDir(
            string newDirPath, FreedPaths freedPaths, StringComparison pathComparison)
        {
            if (freedPaths.Dirs.Contains(newDirPath))
                return true;

            return IsUnderFreeDirectoryPath(newDirPath, freedPaths.Dirs, pathComparison);
        }

        static bool IsUnderFreeDirectoryPath(
            string newPath, HashSet<string> freeDirPaths, StringComparison pathComparison)
        {
            foreach (string freeDirPath in freeDirPaths)
            {
                if (!IsP4DepotPathUnderFolder.IsUnder(newPath, freeDirPath, pathComparison))
                    continue;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the first match in the set's enumeration order; when several freed paths are
        /// ancestors, which one is reported is not fixed.
        /// </summary>
        static bool TryGetReusedParentPath(
            string newPath,
            HashSet<string> freedPaths,
            StringComparison pathComparison,
            out string reusedPath)
        {
            foreach (string freedPath in freedPaths)
            {
                if (!IsP4DepotPathUnderFolder.IsUnder(newPath, freedPath, pathComparison))
                    continue;

                reusedPath = freedPath;
                return true;
            }

            reusedPath = null;
            return false;
        }

        static ILog mLog = LogManager.GetLogger("sync");
    }

    /// <summary>
    /// Pairs the p4 metadata of a reused revision with whether its content changed.
    /// </summary>
    internal struct ReusedP4Revision
    {
        internal readonly P4FileMetaData P4FileMetadata;
        internal readonly bool IsContentChanged;

        internal ReusedP4Revision(P4FileMetaData p4FileMetadata, bool bIsContentChanged)
        {
            P4FileMetadata = p4FileMetadata;
            IsContentChanged = bIsContentChanged;
        }
    }
}
