/*
 * Removes from a merge result every conflict and pending difference that the stored merge progress
 * says is already merged for the given mount. ApplyFilter gets one MergeProgressChecker from the
 * store and hands it, with the mount, to a filter for each list: directory conflicts, file
 * conflicts and typed difference lists. Each filter asks the checker's Contains about every entry
 * and removes the matches in place, so the caller's MergeResult is changed directly. Writable
 * xlink conflicts are filtered the same way. Each resolved one then has its own nested merge
 * result filtered by calling ApplyFilter again with a mount point built for that xlink.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.Client.Commands.Merge;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

namespace Codice.Client.BaseCommands.Merge
{
    /// <summary>
    /// Holds no state: every call works only on its arguments and changes the lists it is given.
    /// </summary>
    internal static class AlreadyMergedFilter
    {
        /// <summary>
        /// Returns with nothing changed when there is no result or no conflict set. Otherwise
        /// storeMergeProgress is used at once, before any list is visited.
        /// </summary>
        public static void ApplyFilter(
            WorkspaceInfo wkInfo,
            StoreMergeProgress storeMergeProgress,
            MergeSource source,
            MergeResult merges,
            MountPoint mount)
        {
            if (merges == null ||
                (merges.ResultConflicts == null))
                return;

            // This one checker is shared by every list below except the writable xlink list, which
            // fetches its own checker from the store.
            MergeProgressChecker mergeProgressChecker =
                storeMergeProgress.GetMergeProgressChecker();

            FilterDirectoryConflictList(
                mount,
                merges.ResultConflicts.DivergentMoveConflicts,
                mergeProgressChecker);

            FilterDirectoryConflictList(
                mount,
                merges.ResultConflicts.CyleMoveConflicts,
                mergeProgressChecker);

            FilterDirectoryConflictList(
                mount,
                merges.ResultConflicts.EvilTwins,
                mergeProgressChecker);

            FilterDirectoryConflictList(
                mount,
                merges.ResultConflicts.MovedEvilTwins,
                mergeProgressChecker);

            FilterDirectoryConflictList(
                mount,
                merges.ResultConflicts.AddMoveConflicts,
                mergeProgressChecker);

            FilterDirectoryConflictList(
                mount,
                merges.ResultConflicts.MoveAddConflicts,
                mergeProgressChecker);

            FilterDirectoryConflictList(
                mount,
                merges.ResultConflicts.ChangeDeleteConflicts,
                mergeProgressChecker);

            FilterDirectoryConflictList(
                mount,
                merges.ResultConflicts.MoveDeleteConflicts,
                mergeProgressChecker);

            FilterDirectoryConflictList(
                mount,
                merges.ResultConflicts.DeleteChangeConflicts,
                mergeProgressChecker);

            FilterDirectoryConflictList(
                mount,
                merges.ResultConflicts.DeleteMoveConflicts,
                mergeProgressChecker);

            FilterDirectoryConflictList(
                mount,
                merges.ResultConflicts.LoadedTwiceConflicts,
                mergeProgressChecker);

            FilterDirectoryConflictList(
                mount,
                merges.ResultConflicts.ReadonlyXlinkConflicts,
                mergeProgressChecker);

            // Handled apart from the other conflict lists because a resolved xlink conflict
            // carries a nested merge result that must be filtered too.
            FilterWritableXlinlConflictList(
                wkInfo,
                storeMergeProgress,
                mount,
                merges.ResultConflicts.WritableXlinkConflicts);

            FilterFileConflictList(
                mount,
                merges.ResultConflicts.FileConflicts,
                mergeProgressChecker);

            FilterFileConflictList(
                mount,
                merges.ResultConflicts.FilesModifiedOnSource,
                mergeProgressChecker);

            // The type argument matches each list's element type: moves are DiffMoved, and the
            // other three lists hold DiffChanged.
            FilterDifferencesList<DiffChanged>(
                mount,
                merges.ResultConflicts.AddsToApply,
                mergeProgressChecker);

            FilterDifferencesList<DiffMoved>(
                mount,
                merges.ResultConflicts.MovesToApply,
                mergeProgressChecker);

            FilterDifferencesList<DiffChanged>(
                mount,
                merges.ResultConflicts.DeletesToApply,
                mergeProgressChecker);

            FilterDifferencesList<DiffChanged>(
                mount,
                merges.ResultConflicts.FSProtectionsToApply,
                mergeProgressChecker);
        }

        /// <summary>
        /// First drops the xlink conflicts already merged at this mount. Then it recurses into each
        /// remaining resolved conflict. Unresolved ones stay in the list, and their nested results
        /// are left as they are.
        /// </summary>
        static void FilterWritableXlinlConflictList(
            WorkspaceInfo wkInfo,
            StoreMergeProgress storeMergeProgress,
            MountPoint mount,
            MergeConflictArray writableXlinkConflictList)
        {
            List<DirectoryConflict> directoryConflictsToExclude =
                GetDirectoryConflictsToExclude(
                    mount, writableXlinkConflictList,
                    storeMergeProgress.GetMergeProgressChecker());

            // Matches are gathered first and removed afterwards, so the list is not changed while
            // it is being enumerated. The cast expects every entry here to be a
            // ClientWritableXlinkConflict.
            foreach (ClientWritableXlinkConflict directoryConflict in directoryConflictsToExclude)
                writableXlinkConflictList.Remove(directoryConflict);

            foreach(ClientWritableXlinkConflict writableXlinkConflict in writableXlinkConflictList)
            {
                if (!writableXlinkConflict.IsResolved())
                    continue;

                // The nested result is checked against a mount point built from this conflict and
                // the parent mount, so its entries are matched against the xlink's own mount
                // rather than the outer one.
                MountPoint xlinkMount = XlinkMountPointBuilder.BuildXlinkMountPoint(
                    writableXlinkConflict, mount);

                // Recursion passes the same store, so nested xlinks inside this result are handled
                // the same way, level by level.
                ApplyFilter(
                    wkInfo,
                    storeMergeProgress,
                    writableXlinkConflict.XlinkMergeSource,
                    writableXlinkConflict.XlinkMergeResult,
                    xlinkMount);
            }
        }

        /// <summary>
        /// A null list yields an empty exclusion set, so nothing is removed and no call is made on
        /// the list itself.
        /// </summary>
        static void FilterDirectoryConflictList(
            MountPoint mount,
            MergeConflictArray directoryConflictList,
            MergeProgressChecker mergeProgressChecker)
        {
            List<DirectoryConflict> directoryConflictsToExclude =
                GetDirectoryConflictsToExclude(
                    mount, directoryConflictList, mergeProgressChecker);

            foreach (DirectoryConflict directoryConflict in directoryConflictsToExclude)
                directoryConflictList.Remove(directoryConflict);
        }

        static void FilterFileConflictList(
            MountPoint mount,
            MergeConflictArray fileConflictList,
            MergeProgressChecker mergeProgressChecker)
        {
            IList fileConflictsToExclude =
                GetFileConflictsToExclude(mount, fileConflictList, mergeProgressChecker);

            foreach (FileConflict fileConflict in fileConflictsToExclude)
            {
                fileConflictList.Remove(fileConflict);
            }
        }

        /// <summary>
        /// Walks from the end so that RemoveAt never shifts an entry not yet visited. For example,
        /// in a list of three where indexes 2 and 1 match, removing 2 and then 1 leaves index 0
        /// untouched.
        /// </summary>
        static void FilterDifferencesList<T>(
            MountPoint mount,
            List<T> differencesList,
            MergeProgressChecker mergeProgressChecker)
            where T : Difference
        {
            for (int i = differencesList.Count - 1; i >= 0; i--)
                if (IsExcluded(mount, differencesList[i], mergeProgressChecker))
                    differencesList.RemoveAt(i);
        }

        /// <summary>
        /// Returns a new list, empty when the input is null; the input is only read here, never
        /// changed.
        /// </summary>
        static List<DirectoryConflict> GetDirectoryConflictsToExclude(
            MountPoint mount,
            MergeConflictArray directoryConflictList,
            MergeProgressChecker mergeProgressChecker)
        {
            List<DirectoryConflict> alreadyMergedChanges =
                new List<DirectoryConflict>();

            if (directoryConflictList == null)
                return alreadyMergedChanges;

            foreach (DirectoryConflict directoryConflict in directoryConflictList)
                if (IsExcluded(mount, directoryConflict, mergeProgressChecker))
                    alreadyMergedChanges.Add(directoryConflict);

            return alreadyMergedChanges;
        }

        /// <summary>
        /// Same logic as the directory variant, typed for file conflicts. It is returned as IList,
        /// and the caller enumerates it with a FileConflict cast.
        /// </summary>
        static IList GetFileConflictsToExclude(
            MountPoint mount,
            MergeConflictArray fileConflictList,
            MergeProgressChecker mergeProgressChecker)
        {
            List<FileConflict> alreadyMergedChanges =
                new List<FileConflict>();

            if (fileConflictList == null)
                return alreadyMergedChanges;

            foreach (FileConflict fileConflict in fileConflictList)
                if (IsExcluded(mount, fileConflict, mergeProgressChecker))
                    alreadyMergedChanges.Add(fileConflict);

            return alreadyMergedChanges;
        }

        /// <summary>
        /// The three overloads differ only in argument type, so each call site binds to the
        /// matching Contains overload on the checker.
        /// </summary>
        static bool IsExcluded(
            MountPoint mount,
            DirectoryConflict directoryConflict,
            MergeProgressChecker mergeProgressChecker)
        {
            return mergeProgressChecker.Contains(mount, directoryConflict);
        }

        static bool IsExcluded(
            MountPoint mount,
            FileConflict fileConflict,
            MergeProgressChecker mergeProgressChecker)
        {
            return mergeProgressChecker.Contains(mount, fileConflict);
        }

        static bool IsExcluded(
            MountPoint mount,
            Difference difference,
            MergeProgressChecker mergeProgress)
        {
            return mergeProgress.Contains(mount, difference);
        }
    }
}
