/*
 * Pairs parsed per-path file conflict resolutions with the file conflicts of a merge result. Match
 * first indexes every file conflict by full server path, descending through resolved xlink
 * conflicts so that files in xlinked repositories are indexed under their own mount. It then
 * checks every resolution before acting on any. Resolutions by contributor go into the returned
 * dictionary, keyed by the conflict. Resolutions with a result file are registered in the solved
 * conflicts by mount and destination item id and do not appear in the dictionary.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.Merge;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands.Merge.MergeTo.FileConflictsResolution
{
    /// <summary>
    /// Matches the user-provided resolutions (one per <see cref="MergeToFileConflictResolution"/>) with the file
    /// conflicts of the merge result, producing the contributor MergeTo must keep for the conflicts resolved by
    /// type – and registering the user-provided result for the conflicts resolved by result file.
    /// </summary>
    public static class MatchMergeToFileConflictResolutions
    {
        public static Dictionary<FileConflict, MergeContributorType> Match(
            List<MergeToFileConflictResolution> fileConflictResolutions,
            MergeSource mergeSource,
            MergeResult mergeResult,
            MergeSolvedFileConflicts solvedFileConflicts)
        {
            Dictionary<string, MountFileConflict> conflictsByPath =
                new Dictionary<string, MountFileConflict>(System.StringComparer.Ordinal);
            CollectFileConflictsByPath(
                MountPointWithPath.BuildNotLoadedRootMountPoint(mergeSource.repInfo),
                mergeResult,
                conflictsByPath);
            // All resolutions are validated first, so an invalid one throws before any result file
            // is registered in solvedFileConflicts.
            CheckFileConflictResolutions(fileConflictResolutions, conflictsByPath);

            Dictionary<FileConflict, MergeContributorType> contributorsToKeepByConflict =
                new Dictionary<FileConflict, MergeContributorType>();

            foreach (MergeToFileConflictResolution fileConflictResolution in fileConflictResolutions)
            {
                // This lookup cannot miss, because CheckFileConflictResolutions has confirmed that
                // each path is a key.
                MountFileConflict mountFileConflict = conflictsByPath[fileConflictResolution.Path];

                if (!fileConflictResolution.HasResultFile)
                {
                    contributorsToKeepByConflict.Add(
                        mountFileConflict.FileConflict,
                        fileConflictResolution.ContributorToKeep);

                    continue;
                }

                // Registered by mount id and destination item id; conflicts solved this way get no
                // entry in the returned dictionary.
                solvedFileConflicts.AddUserProvidedResultFile(
                    mountFileConflict.MountId,
                    mountFileConflict.FileConflict.Dst.RevInfo.ItemId,
                    fileConflictResolution.ResultFile);
            }

            return contributorsToKeepByConflict;
        }

        static void CollectFileConflictsByPath(
            MountPointWithPath mount, MergeResult mergeResult, Dictionary<string, MountFileConflict> conflictsByPath)
        {
            foreach (ClientWritableXlinkConflict xlinkConflict in
                mergeResult.ResultConflicts.WritableXlinkConflicts)
            {
                // Unresolved xlink conflicts and those without a merge source are skipped, so
                // their inner file conflicts cannot be matched by path.
                if (!xlinkConflict.IsResolved() ||
                    xlinkConflict.XlinkMergeSource == null)
                    continue;

                CollectFileConflictsByPath(
                    XlinkMountPointBuilder.BuildXlinkMountPointWithServerPath(xlinkConflict, mount),
                    xlinkConflict.XlinkMergeSubSetResult != null ?
                        xlinkConflict.XlinkMergeSubSetResult :
                        xlinkConflict.XlinkMergeResult,
                    conflictsByPath);
            }

            foreach (FileConflict fileConflict in mergeResult.ResultConflicts.FileConflicts)
            {
                // Assigning through the indexer lets a later conflict with the same full path
                // replace an earlier one; nested mounts are collected first, so this mount's own
                // conflicts win.
                conflictsByPath[mount.GetFullCmPath(fileConflict.Dst.Path)] =
                    new MountFileConflict(mount.Mount.Id, fileConflict);
            }
        }

        static void CheckFileConflictResolutions(
            List<MergeToFileConflictResolution> fileConflictResolutions,
            Dictionary<string, MountFileConflict> conflictsByPath)
        {
            foreach (MergeToFileConflictResolution fileConflictResolution in fileConflictResolutions)
            {
                if (!conflictsByPath.ContainsKey(fileConflictResolution.Path))
                {
                    throw new CmClientException(
                        "MERGE_TO_FILE_CONFLICT_RESOLUTION_NOT_A_FILE_CONFLICT",
                        fileConflictResolution.Path);
                }

                // A result file must be openable at this point; the check opens and closes it
                // without reading it.
                if (fileConflictResolution.HasResultFile &&
                    !IsReadableFile(fileConflictResolution.ResultFile))
                {
                    throw new CmClientException(
                        "MERGE_TO_FILE_CONFLICT_RESOLUTION_RESULT_FILE_NOT_READABLE",
                        fileConflictResolution.Path,
                        fileConflictResolution.ResultFile);
                }
            }
        }

        static bool IsReadableFile(string path)
        {
            try
            {
                // Any failure to open, such as a missing file or denied access, counts as
                // unreadable.
                using (System.IO.File.OpenRead(path))
                {
                    return true;
                }
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Pairs a conflict with its mount, which is needed to register a result file for that
        /// conflict.
        /// </summary>
        class MountFileConflict
        {
            internal readonly MountPointId MountId;
            internal readonly FileConflict FileConflict;

            internal MountFileConflict(MountPointId mountId, FileConflict fileConflict)
            {
                MountId = mountId;
                FileConflict = fileConflict;
            }
        }
    }
}
