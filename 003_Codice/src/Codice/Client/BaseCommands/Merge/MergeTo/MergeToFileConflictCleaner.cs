/*
 * Removes the data left behind by merge-to conflict resolution: the local temporary result files,
 * and the server content uploaded for intermediate file conflicts. Server cleanup gathers the
 * intermediate file conflicts at one level and recurses into writable xlink conflicts using their
 * own merge source and ResolvedConflicts. It then asks UploadedDataCleaner to remove each uploaded
 * revision by its id and size.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Merge;
using Codice.Client.BaseCommands.CheckIn;
using Codice.Client.Commands.Merge;

namespace Codice.Client.BaseCommands.Merge.MergeTo
{
    public static class MergeToFileConflictCleaner
    {
        public static void DeleteMergeToFileConflictsLocalData(
            MergeSolvedFileConflicts solvedFileConflicts)
        {
            BaseServices.DeleteTmpFiles(solvedFileConflicts.GetTemporaryResultFiles());
        }

        internal static void DeleteMergeToFileConflictsServerData(
            MergeSource mergeSource,
            MergeConflictArray solvedConflicts)
        {
            List<IntermediateFileConflict> intermediateFileConflicts =
                new List<IntermediateFileConflict>();

            for (int i = 0; i < solvedConflicts.Count; i++)
            {
                IntermediateFileConflict fileConflict =
                    solvedConflicts[i] as IntermediateFileConflict;

                // An intermediate file conflict is only collected here, and its deletion happens
                // after the loop together with the rest at this level.
                if (fileConflict != null)
                {
                    intermediateFileConflicts.Add(fileConflict);
                    continue;
                }

                ClientWritableXlinkConflict writableXlinkConflict =
                    solvedConflicts[i] as ClientWritableXlinkConflict;

                if (writableXlinkConflict == null)
                    continue;

                // An xlink conflict that already has a ResultDiff is left alone, together with
                // everything nested in its ResolvedConflicts.
                if (writableXlinkConflict.ResultDiff != null)
                    continue;

                DeleteMergeToFileConflictsServerData(
                    writableXlinkConflict.XlinkMergeSource,
                    writableXlinkConflict.ResolvedConflicts);
            }

            // One removal request is made per level, after its nested xlinks have been handled,
            // even when the list is empty.
            DeleteFileConflictsServerData(mergeSource.repInfo, intermediateFileConflicts);
        }

        static void DeleteFileConflictsServerData(
            RepositoryInfo repInfo,
            List<IntermediateFileConflict> solvedFileConflicts)
        {
            List<UploadedDataCleaner.DataInfo> dataInfoToDelete =
                new List<UploadedDataCleaner.DataInfo>();

            foreach (IntermediateFileConflict intermediateFileConflict in solvedFileConflicts)
            {
                // A result identical to the destination was not uploaded: it keeps the
                // destination revision's id, whose stored content must stay.
                if (intermediateFileConflict.ResultRevision.Id ==
                        intermediateFileConflict.Dst.RevInfo.Id)
                    continue;

                dataInfoToDelete.Add(new UploadedDataCleaner.DataInfo(
                    intermediateFileConflict.ResultRevision.Id,
                    intermediateFileConflict.ResultRevision.Size));
            }

            UploadedDataCleaner.RemoveUploadedFiles(repInfo, dataInfoToDelete);
        }
    }
}
