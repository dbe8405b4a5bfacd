/*
 * Gathers file conflicts grouped by mount, for the full merge result and for its subset result,
 * walking depth-first from the workspace root into each resolved writable xlink. Nested mounts get
 * an id built from the parent mount id and the xlink GUID. The full list is returned and the
 * subset list comes back through the out parameter.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.Client.Commands.Merge;
using Codice.CM.Common.Serialization;

namespace Codice.Client.BaseCommands.Merge.IncomingChanges
{
    public static class WalkMergeResultForFileConflicts
    {
        /// <summary>
        /// Both lists are created here and filled by DoWalk, parent mounts before their xlinks.
        /// </summary>
        public static List<FileConflictsPerMount> Walk(
            MergeSource mergeSource, 
            MergeResult mergeResult,
            MergeResult mergeResultSubset,
            out List<FileConflictsPerMount> conflictInSubset)
        {
            List<FileConflictsPerMount> result = new List<FileConflictsPerMount>();
            conflictInSubset = new List<FileConflictsPerMount>();

            DoWalk(
                MountPointId.WORKSPACE_ROOT, 
                mergeSource, mergeResult, mergeResultSubset,
                result, conflictInSubset);

            return result;
        }

        static void DoWalk(
            MountPointId mountId, 
            MergeSource mergeSource, 
            MergeResult mergeResult, 
            MergeResult mergeResultSubset,
            List<FileConflictsPerMount> result,
            List<FileConflictsPerMount> conflictInSubset)
        {
            // mergeResult is not checked for null. Null ResultConflicts stop this branch,
            // including its subset entry and its nested xlinks.
            if (mergeResult.ResultConflicts == null)
                return;

            if (mergeResult.ResultConflicts.FileConflicts != null && 
                mergeResult.ResultConflicts.FileConflicts.Count > 0)
            {
                result.Add(new FileConflictsPerMount()
                {
                    MountId = mountId,
                    FileConflicts = Cast(mergeResult.ResultConflicts.FileConflicts),
                    AncestorCsetIds = mergeResult.AncestorCsetIds,
                    SourceCsetId = mergeSource.srcCsetId,
                    DestinationCsetId = mergeSource.dstCsetId
                });
            }

            if (mergeResultSubset != null &&
                mergeResultSubset.ResultConflicts != null &&
                mergeResultSubset.ResultConflicts.FileConflicts != null &&
                mergeResultSubset.ResultConflicts.FileConflicts.Count > 0)
            {
                // Subset entries take their ancestor ids from the full result, not from the
                // subset.
                conflictInSubset.Add(new FileConflictsPerMount()
                {
                    MountId = mountId,
                    FileConflicts = Cast(mergeResultSubset.ResultConflicts.FileConflicts),
                    AncestorCsetIds = mergeResult.AncestorCsetIds,
                    SourceCsetId = mergeSource.srcCsetId,
                    DestinationCsetId = mergeSource.dstCsetId
                });
            }

            foreach (ClientWritableXlinkConflict wXlinkConflict in 
                mergeResult.ResultConflicts.WritableXlinkConflicts)
            {
                // Unresolved xlink conflicts, and everything nested under them, are left out of
                // both lists.
                if (!wXlinkConflict.IsResolved())
                    continue;

                if (wXlinkConflict.XlinkMergeSource == null)
                    continue;

                // The nested call uses the xlink's own merge source, result and subset result.
                DoWalk(
                    BuildXlinkMountPoint(wXlinkConflict, mountId), 
                    wXlinkConflict.XlinkMergeSource,
                    wXlinkConflict.XlinkMergeResult,
                    wXlinkConflict.XlinkMergeSubSetResult,
                    result,
                    conflictInSubset);
            }
        }

        /// <summary>
        /// Copies the conflicts into a typed list. Every element must be a FileConflict or the
        /// foreach cast throws.
        /// </summary>
        static List<FileConflict> Cast(MergeConflictArray array)
        {
            List<FileConflict> result = new List<FileConflict>();
            foreach (FileConflict conflict in array)
                result.Add(conflict);
            return result;
        }

        static MountPointId BuildXlinkMountPoint(
            WritableXlinkConflict wXlinkConflict,
            MountPointId parentMount)
        {
            // Same side selection as GetXlinkIdFromConflict: source for a copy merge, destination
            // otherwise.
            DiffXlinkChanged xlink = wXlinkConflict.IsCopyMerge ? 
                wXlinkConflict.Src : wXlinkConflict.Dst;

            return MountPointId.BuildForXlink(xlink.Xlink.GUID, parentMount);
        }
    }
}
