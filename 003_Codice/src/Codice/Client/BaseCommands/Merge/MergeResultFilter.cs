/*
 * Narrows a merge result to the conflicts that touch a given list of paths, building a new
 * MergeResult that shares the ancestor ids and status and works on a clone of the conflict tree.
 * Paths are first split by mount, so each call keeps only the paths under its own mount. Resolved
 * writable xlink conflicts then recurse with their own mount and take the paths under it out of
 * the list. What remains is matched against the file conflicts by destination or source path.
 * Unmatched paths either throw a localized not-found error or are dropped, depending on
 * throwOnPathNotFound.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

using Codice.Client.Commands.Merge;
using Codice.Client.Common;
using Codice.Client.GameUI.Merge;

namespace Codice.Client.BaseCommands.Merge
{
    public class MergeResultFilter
    {
        public static MergeResult FilterChangedOnSourceAndDestination(
            MergeResult merges, MountPointWithPath mount,
            List<string> paths, bool throwOnPathNotFound)
        {
            // No paths means no filtering is requested, and that is signalled by null rather than
            // by an empty result.
            if (paths == null || paths.Count == 0)
                return null;

            // Copied because the recursion removes paths from this list as mounts claim them, and
            // the caller's list must stay unchanged.
            List<string> pendingPaths = new List<string>(paths);
            return DoFilterChangedOnSourceAndDestination(
                merges, mount, pendingPaths, throwOnPathNotFound, PathHelper.GetPathComparison());
        }

        static MergeResult DoFilterChangedOnSourceAndDestination(
            MergeResult merges, MountPointWithPath mount,
            List<string> pendingPaths,
            bool throwOnPathNotFound, StringComparison comparison)
        {
            MergeResult result = new MergeResult();
            result.AncestorCsetIds = merges.AncestorCsetIds;
            result.ResultStatus = merges.ResultStatus;

            // The xlink step below removes the paths it claims from this list, and for a root
            // mount this list is pendingPaths itself. Example: with a root mount, paths "/a.txt"
            // and "/xl/b.txt", and a resolved xlink mounted at "/xl", the xlink takes "/xl/b.txt"
            // and only "/a.txt" is looked up among the file conflicts here.
            List<string> mountedPaths = FilterMountedRelativePaths(mount, pendingPaths, comparison);

            if (merges.ResultConflicts == null)
            {
                result.ResultConflicts = null;
            }
            else
            {
                result.ResultConflicts = merges.ResultConflicts.Clone() as MergeTreeResult;
            }

            if (MergeConflictsAre.Empty(merges))
            {
                // With no conflicts, any path left for this mount cannot match anything; only the
                // first such path is reported.
                if (throwOnPathNotFound && mountedPaths.Count != 0)
                {
                    ThrowPathNotFound(mountedPaths[0], mount);
                }

                return result;
            }

            // Must run before the file conflict step so that paths under xlinked mounts are
            // removed from mountedPaths first.
            FilterWritableXlinkConflicts(
                merges.ResultConflicts.WritableXlinkConflicts, mountedPaths,
                mount, throwOnPathNotFound, comparison);

            FilterFileConflictList(
                result.ResultConflicts.FileConflicts,
                mountedPaths, mount, throwOnPathNotFound, comparison);

            return result;
        }

        static void FilterWritableXlinkConflicts(
            MergeConflictArray writableConflicts, List<string> pendingPaths,
            MountPointWithPath mount, bool throwOnPathNotFound, StringComparison comparison)
        {
            if (writableConflicts == null || writableConflicts.Count == 0)
                return;

            foreach (ClientWritableXlinkConflict writableXlinkConflict in writableConflicts)
            {
                // Only resolved xlink conflicts get a filtered subset, stored in
                // XlinkMergeSubSetResult; unresolved ones are left as they are.
                if (!writableXlinkConflict.IsResolved())
                    continue;

                writableXlinkConflict.XlinkMergeSubSetResult =
                   DoFilterChangedOnSourceAndDestination(
                       writableXlinkConflict.XlinkMergeResult,
                       XlinkMountPointBuilder.BuildXlinkMountPointWithServerPath(
                           writableXlinkConflict, mount),
                       pendingPaths, throwOnPathNotFound, comparison);
            }
        }

        static List<string> FilterMountedRelativePaths(
            MountPointWithPath mount,
            List<string> pendingPaths,
            StringComparison comparison)
        {
            List<string> result = new List<string>();

            if (pendingPaths == null || pendingPaths.Count == 0)
                return result;

            if (mount.IsRoot)
                return pendingPaths;

            // The trailing slash makes "/xl" claim "/xl/b.txt" but not "/xlother/c.txt".
            string mountPath = mount.MountPath + "/";

            // Walks backwards so RemoveAt does not shift entries still to be visited; as a result
            // the returned list is in reverse input order.
            for (int i = pendingPaths.Count - 1; i >= 0; --i)
            {
                string p = pendingPaths[i];

                if (!p.StartsWith(mountPath, comparison))
                    continue;

                result.Add(p);
                pendingPaths.RemoveAt(i);
            }

            return result;
        }

        static void FilterFileConflictList(
            MergeConflictArray allConflicts,
            List<string> paths,
            MountPointWithPath mount,
            bool throwOnPathNotFound, StringComparison comparison)
        {
            if (allConflicts.Count == 0)
                return;

            List<FileConflict> filteredConflicts = new List<FileConflict>();

            // Result order follows the path list, and two paths that hit the same conflict add it
            // twice.
            foreach (string path in paths)
            {
                FileConflict conflict = GetFileConflictByPath(
                    allConflicts, path, mount, comparison);

                if (conflict == null && throwOnPathNotFound)
                    ThrowPathNotFound(path, mount);

                if (conflict != null)
                    filteredConflicts.Add(conflict);
            }

            // Replaces the cloned array's contents in place, so conflicts not named by any path
            // disappear from the result.
            allConflicts.Clear();
            allConflicts.AddRange(filteredConflicts);
        }

        static FileConflict GetFileConflictByPath(
            MergeConflictArray allConflicts,
            string path,
            MountPointWithPath mount,
            StringComparison comparison)
        {
            string relativeCmPath = mount.GetRelativeCmPath(path);

            foreach (FileConflict conflict in allConflicts)
            {
                // The destination path is tried before the source path, and the first conflict
                // matching either one wins.
                if (relativeCmPath.Equals(conflict.Dst.Path, comparison))
                    return conflict;

                if (relativeCmPath.Equals(conflict.Src.Path, comparison))
                    return conflict;
            }
            return null;
        }

        /// <summary>
        /// The message shows the full path built from the mount, not the relative one.
        /// </summary>
        static void ThrowPathNotFound(string path, MountPointWithPath mount)
        {
            throw new Exception(string.Format(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.PathNotFound),
                mount.GetFullCmPath(path)));
        }
    }
}
