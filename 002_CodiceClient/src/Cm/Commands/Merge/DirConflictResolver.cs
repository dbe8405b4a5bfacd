/*
 * Applies a user-chosen resolution to one directory conflict picked by its 1-based number, then
 * recomputes the merge when that resolution changes it. Numbering runs first through the merge's
 * own unsolved directory conflicts. It then goes depth first through those inside each resolved
 * writable xlink conflict's nested merge, with a running baseIndex carrying how many numbers
 * earlier lists used. The resolved conflict is recorded in the solved list of the merge it belongs
 * to, and that list is passed to FindMerge when the result must be recalculated.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;

using Codice.Client.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Commands.Merge;
using Codice.Client.Commands.Tree;
using Codice.Client.BaseCommands.Merge;

namespace Codice.Client.Cm.Commands.Merge
{
    static class DirConflictResolver
    {
        internal static MergeResult ResolveConflict(
            WorkspaceInfo wkInfo,
            MergeCmdImpl mergeCmdImpl,
            MergeSource mergeSource,
            MergeResult mergeResult,
            MountPoint mount,
            TreeChangedNode changedTree,
            StoreMergeProgress storeMergeProgress,
            ICloakedRulesLoader cloakedRulesLoader,
            MergeConflictArray solvedConflicts,
            string conflictToResolve,
            string resolutionOption,
            string resolutionInfo)
        {
            // Turns the user's 1-based text into a 0-based index, throwing for anything that is
            // not a positive integer.
            int conflictIndex = GetConflictToResolveIndex(conflictToResolve);
            // No numbers have been consumed yet at the top level.
            int baseIndex = 0;

            return DoResolveConflict(
                wkInfo, mergeCmdImpl, mergeSource,
                mergeResult, mount,
                changedTree, storeMergeProgress,
                cloakedRulesLoader, solvedConflicts,
                conflictIndex,
                resolutionOption, resolutionInfo,
                ref baseIndex);
        }

        static MergeResult DoResolveConflict(
            WorkspaceInfo wkInfo,
            MergeCmdImpl mergeCmdImpl,
            MergeSource mergeSource,
            MergeResult mergeResult,
            MountPoint mount,
            TreeChangedNode changedTree,
            StoreMergeProgress storeMergeProgress,
            ICloakedRulesLoader cloakedRulesLoader,
            MergeConflictArray solvedConflicts,
            int conflictIndex,
            string resolutionOption,
            string resolutionInfo,
            ref int baseIndex)
        {
            if (mergeResult == null ||
                mergeResult.ResultConflicts == null)
            {
                return null;
            }

            IList directoryConflicts = mergeResult.ResultConflicts.GetUnsolvedDirectoryConflicts();
            // conflictIndex minus baseIndex is the position within this merge's own list. For
            // example, index 4 with baseIndex 0 and five unsolved conflicts picks the fifth one.
            if (conflictIndex - baseIndex < directoryConflicts.Count)
            {
                DirectoryConflict conflictToResolve = directoryConflicts[conflictIndex - baseIndex] as DirectoryConflict;
                DoResolveConflict(
                    mergeSource,
                    mergeResult,
                    solvedConflicts,
                    conflictToResolve,
                    resolutionOption,
                    resolutionInfo);

                return UpdateMergeResultIfNeeded(
                    wkInfo, mergeCmdImpl, mergeSource,
                    mergeResult, mount,
                    changedTree, storeMergeProgress,
                    solvedConflicts, conflictToResolve,
                    cloakedRulesLoader);
            }

            // The target lies beyond this merge's own list, so those numbers are counted as used
            // before the xlinks are searched.
            baseIndex += directoryConflicts.Count;

            if (mergeResult.ResultConflicts.WritableXlinkConflicts.Count == 0)
            {
                throw new CmClientException("WRONG_CONFLICT_TO_RESOLVE", conflictIndex);
            }

            // Example: index 4 with three top-level conflicts leaves baseIndex at 3. A first
            // resolved xlink holding one unsolved conflict gives 4-3 >= 1, so baseIndex becomes 4.
            // A second holding two gives 4-4 = 0, and the search recurses into it.
            foreach (ClientWritableXlinkConflict xlinkConflict in mergeResult.ResultConflicts.WritableXlinkConflicts)
            {
                // Unresolved xlink conflicts are skipped here and in
                // CountUnsolvedDirectoryConflicts, so the search and the count use the same
                // numbering.
                if (!xlinkConflict.IsResolved())
                    continue;

                // The count includes conflicts in xlinks nested inside this one, so a whole
                // subtree can be skipped at once.
                int xlinkConflictsCount = CountUnsolvedDirectoryConflicts(xlinkConflict.XlinkMergeResult);
                if (conflictIndex - baseIndex >= xlinkConflictsCount)
                {
                    baseIndex += xlinkConflictsCount;
                    continue;
                }

                // The recursive call gets the xlink's own merge source, mount point and solved
                // list, and advances the shared baseIndex as it goes.
                MergeResult xlinkMerge = DoResolveConflict(
                    wkInfo,
                    mergeCmdImpl,
                    xlinkConflict.XlinkMergeSource,
                    xlinkConflict.XlinkMergeResult,
                    XlinkMountPointBuilder.BuildXlinkMountPoint(xlinkConflict, mount),
                    changedTree,
                    storeMergeProgress,
                    cloakedRulesLoader,
                    xlinkConflict.ResolvedConflicts,
                    conflictIndex,
                    resolutionOption,
                    resolutionInfo,
                    ref baseIndex);

                if (xlinkMerge == null)
                    continue;

                // Stores the possibly recalculated nested result on the xlink conflict. The outer
                // result object returned is the same one that was passed in.
                xlinkConflict.XlinkMergeResult = xlinkMerge;
                return mergeResult;
            }

            // Reached when the index exceeds every countable conflict, e.g. "9" when only six are
            // numbered.
            throw new CmClientException("WRONG_CONFLICT_TO_RESOLVE", conflictIndex);
        }

        /// <summary>
        /// Counts with the same rules the search uses: this merge's unsolved directory conflicts
        /// plus, recursively, those of its resolved xlinks. A null result counts as zero.
        /// </summary>
        static int CountUnsolvedDirectoryConflicts(MergeResult mergeResult)
        {
            if (mergeResult == null || mergeResult.ResultConflicts == null)
                return 0;

            int count = mergeResult.ResultConflicts.GetUnsolvedDirectoryConflicts().Count;

            foreach (ClientWritableXlinkConflict xlinkConflict in mergeResult.ResultConflicts.WritableXlinkConflicts)
            {
                if (!xlinkConflict.IsResolved())
                    continue;

                count += CountUnsolvedDirectoryConflicts(xlinkConflict.XlinkMergeResult);
            }

            return count;
        }

        static MergeResult UpdateMergeResultIfNeeded(
            WorkspaceInfo wkInfo,
            MergeCmdImpl mergeCmdImpl,
            MergeSource mergeSource,
            MergeResult mergeResult,
            MountPoint mount,
            TreeChangedNode changedTree,
            StoreMergeProgress storeMergeProgress,
            MergeConflictArray solvedConflicts,
            DirectoryConflict conflict,
            ICloakedRulesLoader cloakedRulesLoader)
        {
            // The merge is recalculated only when the conflict ended up resolved and reports that
            // its resolution affects the merge result; otherwise the existing result is kept.
            if (!conflict.IsResolved() || !conflict.ResolutionChangesMergeResult())
            {
                return mergeResult;
            }

            return mergeCmdImpl.FindMerge(wkInfo, mergeSource, mount, changedTree,
                storeMergeProgress, solvedConflicts, cloakedRulesLoader);
        }

        static void DoResolveConflict(
            MergeSource mergeSource,
            MergeResult mergeResult,
            IList solvedConflicts,
            DirectoryConflict conflict,
            string resolutionOption,
            string resolutionInfo)
        {
            // Records a merge event for the conflict against the merge source's repository before
            // the resolution is applied.
            TrackMergeEvent.DirectoryConflict(mergeSource.repInfo.GetRepSpec(), conflict);

            DoResolveConflict(
                conflict,
                resolutionOption,
                resolutionInfo);

            // Resolving the same conflict again updates it in place without adding a second entry
            // to the solved list.
            if (solvedConflicts.Contains(conflict))
                return;

            solvedConflicts.Add(conflict);
        }

        static void DoResolveConflict(
            DirectoryConflict conflict,
            string resolutionOption,
            string resolutionInfo)
        {
            // Null is rejected here because ToLower is called on the option next.
            if (resolutionOption == null)
            {
                throw new CmClientException("WRONG_RESOLUTION_OPTION", resolutionOption);
            }

            // Options match case-insensitively. src and dst need a conflict that can keep a side,
            // and rename needs one that can rename. A mismatch or an unknown option throws
            // WRONG_RESOLUTION_OPTION.
            switch (resolutionOption.ToLower())
            {
                case "src":
                    KeepSrcDstResolutionConflict cfSrc = conflict as KeepSrcDstResolutionConflict;

                    if (cfSrc == null)
                    {
                        throw new CmClientException("WRONG_RESOLUTION_OPTION", resolutionOption);
                    }

                    cfSrc.KeepSource();
                    return;

                case "dst":
                    KeepSrcDstResolutionConflict cfDst = conflict as KeepSrcDstResolutionConflict;

                    if (cfDst == null)
                    {
                        throw new CmClientException("WRONG_RESOLUTION_OPTION", resolutionOption);
                    }

                    cfDst.KeepDestination();
                    return;

                case "rename":
                    IRenameResolution cfRename = conflict as IRenameResolution;

                    if (cfRename == null)
                    {
                        throw new CmClientException("WRONG_RESOLUTION_OPTION", resolutionOption);
                    }

                    // Rename uses the resolution info as the new destination name, so the info
                    // must not be empty.
                    if (resolutionInfo == null || resolutionInfo == string.Empty)
                    {
                        throw new CmClientException("WRONG_RESOLUTION_INFO", resolutionInfo, resolutionOption);
                    }

                    cfRename.RenameDestination(resolutionInfo);
                    return;

                default:
                    throw new CmClientException("WRONG_RESOLUTION_OPTION", resolutionOption);
            }
        }

        static int GetConflictToResolveIndex(string conflictToResolve)
        {
            if (conflictToResolve == null || conflictToResolve == string.Empty)
            {
                throw new CmClientException("WRONG_CONFLICT_TO_RESOLVE", conflictToResolve);
            }

            int intIndex = -1;

            try
            {
                // Subtracts one to make the number 0-based: "1" gives 0, while "0" gives -1, which
                // the next check rejects. Non-numeric or out-of-range text throws in Parse and is
                // rethrown as the same client error.
                intIndex = (int.Parse(conflictToResolve) - 1);
            }
            catch
            {
                throw new CmClientException("WRONG_CONFLICT_TO_RESOLVE", conflictToResolve);
            }

            if (intIndex < 0)
            {
                throw new CmClientException("WRONG_CONFLICT_TO_RESOLVE", conflictToResolve);
            }

            return intIndex;
        }
    }
}
