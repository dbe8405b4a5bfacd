/*
 * Trims a shelve merge result in place so that only the differences, conflicts and warnings
 * touching user-chosen paths remain. Filter splits the requested paths by mount, and FilterMerges
 * walks every category of one mount's MergeTreeResult. IsDifferenceToApply both decides whether an
 * item matches and records the matched paths in a pathsApplied set shared by all categories of
 * that mount. Resolved writable xlink conflicts claim the paths under their xlinked mount and are
 * filtered recursively with them. A requested path that matched nothing raises a path-not-found
 * exception.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;

using Codice.Client.Commands.Merge;
using Codice.Client.Common;
using Codice.Client.Common.EventTracking;

namespace Codice.Client.BaseCommands.Merge
{
    public static class FilterShelveToApply
    {
        public static void Filter(
            MountPointWithPath mount,
            MergeTreeResult merges,
            List<string> pathsToApply)
        {
            // A null or empty path list means no filtering, so the merge result is left exactly as
            // computed.
            if (pathsToApply == null || pathsToApply.Count == 0)
                return;

            TrackFeatureUseEvent.For(
                mount.RepSpec, "apply filtered shelveset");

            // Works on a copy because FilterMountPaths and FilterWritableConflictsMerges remove
            // the paths they claim from the list they receive, and the caller's list must stay
            // untouched.
            List<string> mountPathsToApply = new List<string>(pathsToApply);

            // For the root mount the requested paths are used directly and no split by mount path
            // is needed.
            if (mount.IsRoot)
            {
                FilterMerges(mount, merges, mountPathsToApply);
                return;
            }

            // Moves the paths lying under this mount's path into a new list; whatever remains in
            // mountPathsToApply lies outside the mount.
            List<string> mountRelativePathsToApply =
                FilterMountPaths(mount, mountPathsToApply);

            // A leftover path cannot belong to this mount's merge, so the first one is reported as
            // not found.
            if (mountPathsToApply.Count > 0)
                throw BuildPathNotFoundError(mountPathsToApply[0]);

            FilterMerges(mount, merges, mountRelativePathsToApply);
        }

        /// <summary>
        /// Filters one mount's merge tree in place. Writable xlink conflicts are handled first
        /// because they remove from mountPathsToApply the paths under each xlinked mount, and only
        /// the paths that remain become this mount's set to match. Every category then shares one
        /// pathsApplied set, so a path matched in any category counts as found. CheckNotFoundPaths
        /// therefore has to run after all categories have been seen.
        /// </summary>
        static void FilterMerges(
            MountPointWithPath mount,
            MergeTreeResult merges,
            List<string> mountPathsToApply)
        {
            // With no merge tree there is nothing to match, so the first requested path is
            // reported.
            if (merges == null)
                throw BuildPathNotFoundError(mountPathsToApply[0]);

            FilterWritableConflictsMerges(
                mount, merges.WritableXlinkConflicts, mountPathsToApply);

            // Paths become mount-relative here so they can be looked up against the Path of the
            // differences in this mount's tree.
            HashSet<string> pathsToApply = GetRelativePathsToApply(
                mount, mountPathsToApply);

            HashSet<string> pathsApplied =
                new HashSet<string>(PathHelper.GetPathComparer());

            FilterDifferences(
                merges.AddDependencies, pathsToApply, pathsApplied);
            FilterDirectoryConflicts(
                merges.AddMoveConflicts, pathsToApply, pathsApplied);
            FilterDifferences(
                merges.AddsToApply, pathsToApply, pathsApplied);
            FilterDirectoryConflicts(
                merges.ChangeDeleteConflicts, pathsToApply, pathsApplied);
            FilterDirectoryConflicts(
                merges.CyleMoveConflicts, pathsToApply, pathsApplied);
            FilterDirectoryConflicts(
                merges.DeleteChangeConflicts, pathsToApply, pathsApplied);
            FilterDeleteDeleteWarning(
                merges.DeleteDeleteWarnings, pathsToApply, pathsApplied);
            FilterDirectoryConflicts(
                merges.DeleteMoveConflicts, pathsToApply, pathsApplied);
            FilterDirectoryConflicts(
                merges.DeleteMoveSourceConflicts, pathsToApply, pathsApplied);
            FilterDifferences(
                merges.DeletesToApply, pathsToApply, pathsApplied);
            FilterDifferences(
                merges.DestinationMoves, pathsToApply, pathsApplied);
            FilterDifferences(
                merges.DiscardedAddsWarnings, pathsToApply, pathsApplied);
            FilterDifferences(
                merges.DiscardedChangedsWarnings, pathsToApply, pathsApplied);
            FilterDifferences(
                merges.DiscardedDeletesWarnings, pathsToApply, pathsApplied);
            FilterDifferences(
                merges.DiscardedFSProtectionsWarnings, pathsToApply, pathsApplied);
            FilterDifferences(
                merges.DiscardedMovesWarnings, pathsToApply, pathsApplied);
            FilterDirectoryConflicts(merges.DivergentMoveConflicts, pathsToApply, pathsApplied);
            FilterDirectoryConflicts(
                merges.EvilTwins, pathsToApply, pathsApplied);
            FilterFileConflicts(
                merges.FileConflicts, pathsToApply, pathsApplied);
            FilterFileConflicts(
                merges.FilesModifiedOnSource, pathsToApply, pathsApplied);
            FilterDifferences(
                merges.FSProtectionsToApply, pathsToApply, pathsApplied);
            FilterDirectoryConflicts(
                merges.LoadedTwiceConflicts, pathsToApply, pathsApplied);
            FilterDirectoryConflicts(
                merges.MoveAddConflicts, pathsToApply, pathsApplied);
            FilterDirectoryConflicts(
                merges.MoveDeleteConflicts, pathsToApply, pathsApplied);
            FilterDifferences(
                merges.MoveDependencies, pathsToApply, pathsApplied);
            FilterDirectoryConflicts(
                merges.MovedEvilTwins, pathsToApply, pathsApplied);
            FilterDirectoryConflicts(
                merges.MoveSourceDeleteConflicts, pathsToApply, pathsApplied);

            FilterDifferences(
                merges.MovesToApply, pathsToApply, pathsApplied);

            FilterPathInConflictWarning(
                merges.PathInConflicWarnings, pathsToApply, pathsApplied);

            FilterDirectoryConflicts(
                merges.ReadonlyXlinkConflicts, pathsToApply, pathsApplied);

            FilterDifferences(
                merges.SourceMoves, pathsToApply, pathsApplied);

            // Runs only after every category has been filtered, so a path matched in any of them
            // is already recorded.
            CheckNotFoundPaths(mount, pathsToApply, pathsApplied);
        }

        /// <summary>
        /// Walks backwards so RemoveAt never shifts entries still to be visited. Unresolved
        /// conflicts are dropped outright. A resolved conflict is kept only if some requested path
        /// lies under the xlink's mount, built from the parent mount. In that case those paths are
        /// taken out of the caller's mountPathsToApply, and the xlink's nested ResultConflicts is
        /// filtered recursively with them.
        /// </summary>
        static void FilterWritableConflictsMerges(
            MountPointWithPath mount,
            MergeConflictArray writableXlinkConflicts,
            List<string> mountPathsToApply)
        {
            for (int i = writableXlinkConflicts.Count - 1; i >= 0; i--)
            {
                ClientWritableXlinkConflict writableXlinkConflict =
                    (ClientWritableXlinkConflict)writableXlinkConflicts[i];

                if (!writableXlinkConflict.IsResolved())
                {
                    writableXlinkConflicts.RemoveAt(i);
                    continue;
                }

                MountPointWithPath conflictMount = XlinkMountPointBuilder.
                    BuildXlinkMountPointWithServerPath(writableXlinkConflict, mount);

                List<string> conflictMountPathsToApply =
                    FilterMountPaths(conflictMount, mountPathsToApply);

                if (conflictMountPathsToApply.Count == 0)
                {
                    writableXlinkConflicts.RemoveAt(i);
                    continue;
                }

                FilterMerges(conflictMount,
                    writableXlinkConflict.XlinkMergeResult.ResultConflicts,
                    conflictMountPathsToApply);
            }
        }

        /// <summary>
        /// Throws for the first unmatched path in set enumeration order, turning it back into a
        /// full repository path of this mount for the message.
        /// </summary>
        static void CheckNotFoundPaths(
            MountPointWithPath mount,
            HashSet<string> mountRelativePathsToApply,
            HashSet<string> mountRelativePathsApplied)
        {
            foreach (string mountPath in mountRelativePathsToApply)
            {
                if (mountRelativePathsApplied.Contains(mountPath))
                    continue;

                throw BuildPathNotFoundError(mount.GetFullCmPath(mountPath));
            }
        }

        /// <summary>
        /// Builds, but does not throw, a plain Exception carrying the localized path-not-found
        /// message for the given path.
        /// </summary>
        static Exception BuildPathNotFoundError(string path)
        {
            return new Exception(string.Format(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.PathNotFound), path));
        }

        /// <summary>
        /// Keeps a delete-delete warning when its source delete or its destination delete matches a
        /// requested path; otherwise removes it in place.
        /// </summary>
        static void FilterDeleteDeleteWarning(
            System.Collections.ArrayList deleteDeleteWarnings,
            HashSet<string> pathsToApply,
            HashSet<string> pathsApplied)
        {
            for (int i = deleteDeleteWarnings.Count - 1; i >= 0; i--)
            {
                DeleteDeleteWarning warning =
                    (DeleteDeleteWarning)deleteDeleteWarnings[i];

                if (IsDifferenceToApply(warning.SrcDelete, pathsToApply, pathsApplied) ||
                    IsDifferenceToApply(warning.DstDelete, pathsToApply, pathsApplied))
                    continue;

                deleteDeleteWarnings.RemoveAt(i);
            }
        }

        /// <summary>
        /// Keeps a path-in-conflict warning only when its single difference matches.
        /// </summary>
        static void FilterPathInConflictWarning(
            System.Collections.ArrayList pathInConflicWarnings,
            HashSet<string> pathsToApply,
            HashSet<string> pathsApplied)
        {
            for (int i = pathInConflicWarnings.Count - 1; i >= 0; i--)
            {
                PathInConflictWarning warning =
                    (PathInConflictWarning)pathInConflicWarnings[i];

                if (IsDifferenceToApply(warning.Diff, pathsToApply, pathsApplied))
                    continue;

                pathInConflicWarnings.RemoveAt(i);
            }
        }

        /// <summary>
        /// Removes non-matching file conflicts in place, iterating from the end so indexes of
        /// unvisited entries stay valid.
        /// </summary>
        static void FilterFileConflicts(
            MergeConflictArray fileConflicts,
            HashSet<string> pathsToApply,
            HashSet<string> pathsApplied)
        {
            for (int i = fileConflicts.Count - 1; i >= 0; i--)
            {
                if (IsFileConflictToApply(
                    (FileConflict)fileConflicts[i], pathsToApply, pathsApplied))
                    continue;

                fileConflicts.RemoveAt(i);
            }
        }

        /// <summary>
        /// Keeps a directory conflict when either side's difference matches, using the same
        /// in-place backward removal as the file conflict filter.
        /// </summary>
        static void FilterDirectoryConflicts(
            MergeConflictArray dirConflicts,
            HashSet<string> pathsToApply,
            HashSet<string> pathsApplied)
        {
            for (int i = dirConflicts.Count - 1; i >= 0; i--)
            {
                if (IsDirectoryConflictToApply(
                    (DirectoryConflict)dirConflicts[i], pathsToApply, pathsApplied))
                    continue;

                dirConflicts.RemoveAt(i);
            }
        }


        /// <summary>
        /// Generic over the difference type so one filter serves every list of Difference subtypes
        /// in the merge tree.
        /// </summary>
        static void FilterDifferences<T>(
            List<T> diffs,
            HashSet<string> pathsToApply,
            HashSet<string> pathsApplied)
            where T : Difference
        {
            for (int i = diffs.Count - 1; i >= 0; i--)
            {
                if (IsDifferenceToApply(diffs[i], pathsToApply, pathsApplied))
                    continue;

                diffs.RemoveAt(i);
            }
        }

        /// <summary>
        /// Both sides are evaluated into locals before being combined, so each side that matches
        /// records its path in pathsApplied.
        /// </summary>
        static bool IsDirectoryConflictToApply(
            DirectoryConflict conflict,
            HashSet<string> pathsToApply,
            HashSet<string> pathsApplied)
        {
            bool bDstDiffToApply = IsDifferenceToApply(
                conflict.DstDiff, pathsToApply, pathsApplied);

            bool bSrcDiffToApply = IsDifferenceToApply(
                conflict.SrcDiff, pathsToApply, pathsApplied);

            // if any of the differences must be applied, apply the conflict resolution
            return bDstDiffToApply || bSrcDiffToApply;
        }

        /// <summary>
        /// A file conflict matches on its source difference. Only when that fails is the
        /// destination checked, and a null destination difference counts as no match.
        /// </summary>
        static bool IsFileConflictToApply(
            FileConflict conflict,
            HashSet<string> pathsToApply,
            HashSet<string> pathsApplied)
        {
            if (IsDifferenceToApply(conflict.SrcDiff, pathsToApply, pathsApplied))
                return true;

            return conflict.DstDiff != null && IsDifferenceToApply(
                conflict.DstDiff, pathsToApply, pathsApplied);
        }

        /// <summary>
        /// Matches a difference by its path, or for a move also by its source path, and records
        /// what matched. Example: a move from /a to /b with /b requested records both /b and /a and
        /// returns true. With only /a requested, it records /a and still returns true, so
        /// requesting either end of a move keeps the whole move.
        /// </summary>
        static bool IsDifferenceToApply(
            Difference diff,
            HashSet<string> pathsToApply,
            HashSet<string> pathsApplied)
        {
            if (pathsToApply.Contains(diff.Path))
            {
                pathsApplied.Add(diff.Path);

                if (diff.Status == Difference.DiffNodeStatus.Moved)
                    pathsApplied.Add(((DiffMoved)diff).SrcPath);

                return true;
            }

            if (diff.Status != Difference.DiffNodeStatus.Moved)
                return false;

            string srcPath = ((DiffMoved)diff).SrcPath;

            if (!pathsToApply.Contains(srcPath))
                return false;

            pathsApplied.Add(srcPath);

            return true;
        }

        /// <summary>
        /// Splits paths by mount: each path that starts with the mount path plus '/' is moved from
        /// paths into the result, compared with the path comparison from PathHelper. Backward
        /// iteration keeps RemoveAt safe and puts the moved paths in reverse order. A path equal to
        /// the mount path itself, with no trailing separator, does not match. Null or empty input
        /// gives an empty list.
        /// </summary>
        static List<string> FilterMountPaths(
            MountPointWithPath mount, List<string> paths)
        {
            List<string> mountPathsToApply = new List<string>();

            if (paths == null || paths.Count == 0)
                return mountPathsToApply;

            string mountPathWithSeparatorEnd = mount.MountPath + "/";
            StringComparison pathComparison = PathHelper.GetPathComparison();

            for (int i = paths.Count - 1; i >= 0; i--)
            {
                string path = paths[i];

                if (!path.StartsWith(
                        mountPathWithSeparatorEnd, pathComparison))
                    continue;

                mountPathsToApply.Add(path);
                paths.RemoveAt(i);
            }

            return mountPathsToApply;
        }

        /// <summary>
        /// Root-mount paths are taken as they are; for other mounts each path is converted with
        /// GetRelativeCmPath. The set uses PathHelper's comparer, so lookups follow the same case
        /// rules as the mount split.
        /// </summary>
        static HashSet<string> GetRelativePathsToApply(
            MountPointWithPath mount, List<string> mountPathsToApply)
        {
            if (mount.IsRoot)
                return new HashSet<string>(
                    mountPathsToApply, PathHelper.GetPathComparer());

            HashSet<string> result = new HashSet<string>(PathHelper.GetPathComparer());

            foreach (string mountPath in mountPathsToApply)
                result.Add(mount.GetRelativeCmPath(mountPath));

            return result;
        }
    }
}
