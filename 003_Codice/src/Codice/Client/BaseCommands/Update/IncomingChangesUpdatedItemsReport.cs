/*
 * Gathers the differences a merge applies and hands them to trigger code as a list of updated-item
 * strings. GetUpdatedItemsReport collects them from the stored merge result and passes them, with
 * the workspace client path, to ConvertDifferencesToUpdatedItemsReport. Collection takes the adds,
 * deletes and moves to apply, then the source side of each file modified on source. It then
 * recurses into the merge result of each writable xlink conflict, appending everything to one
 * shared list.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.Client.BaseCommands.Triggers;
using Codice.CM.Common;
using Codice.CM.Common.Merge;

namespace Codice.Client.BaseCommands.Update
{
    internal class IncomingChangesUpdatedItemsReport : TriggerManager.IUpdatedItems
    {
        internal IncomingChangesUpdatedItemsReport(WorkspaceInfo wkInfo, MergeResult merges)
        {
            mWkInfo = wkInfo;
            mMerges = merges;
        }

        List<string> TriggerManager.IUpdatedItems.GetUpdatedItemsReport()
        {
            List<Difference> differences = GetAllDifferences(mMerges);

            return ConvertDifferencesToUpdatedItemsReport.Convert(mWkInfo.ClientPath, differences);
        }

        static List<Difference> GetAllDifferences(MergeResult mergeResult)
        {
            List<Difference> result = new List<Difference>();

            FillDifferences(mergeResult, result);

            return result;
        }

        static void FillDifferences(MergeResult mergeResult, List<Difference> differences)
        {
            // A null result, or one without conflicts, adds nothing; this also ends the recursion
            // for an xlink whose merge result is null.
            if (mergeResult == null || mergeResult.ResultConflicts == null)
                return;

            differences.AddRange(mergeResult.ResultConflicts.AddsToApply.Cast<Difference>().ToList());

            differences.AddRange(mergeResult.ResultConflicts.DeletesToApply.Cast<Difference>().ToList());

            differences.AddRange(mergeResult.ResultConflicts.MovesToApply.Cast<Difference>().ToList());

            MergeTreeResult mergeResultTree = mergeResult.ResultConflicts;

            foreach (FileConflict fileModifiedOnSource in mergeResultTree.FilesModifiedOnSource)
                differences.Add(fileModifiedOnSource.Src);

            foreach (Client.Commands.Merge.ClientWritableXlinkConflict xlinkConflict in
                mergeResultTree.WritableXlinkConflicts)
            {
                // Nested entries go after the parent's, so the list holds the parent's differences
                // first and then each xlink's in turn.
                FillDifferences(xlinkConflict.XlinkMergeResult, differences);
            }
        }

        WorkspaceInfo mWkInfo;
        MergeResult mMerges;
    }
}
