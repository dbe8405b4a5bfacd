/*
 * Applies a merge-to and rolls it back when it fails. It first checks for pending conflicts. It
 * then applies the file conflict resolutions and, for a negative source changeset id, a promote
 * step, adding their conflicts to the solved list. Next it commits through MergeToCommitter, which
 * records each changeset it creates in the result's CreatedCsets list. If the commit fails, those
 * changesets are deleted and the exception is rethrown, so the outer catch also removes the server
 * data of the file conflicts. Local file-conflict data is removed only after a successful commit.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Merge.MergeTo
{
    public static class MergeToApplier
    {
        public static ClientMergeToResult ApplyMergeTo(
            MergeSource mergeSource,
            MergeResult mergeResult,
            MergeConflictArray solvedConflicts,
            string comment,
            MergeSolvedFileConflicts solvedFileConflicts,
            IOperationsHandler opHandler)
        {
            // This check runs before the try, so an exception here propagates without any
            // server-side cleanup.
            MergeToPendingsConflictChecker.CheckMergeToPendingConflicts(
                mergeSource, mergeResult, solvedConflicts, solvedFileConflicts);

            // Any exception from the steps below reaches the catch at the end and deletes the
            // server data of the solved file conflicts before rethrowing. That includes the one
            // rethrown by the inner catch.
            try
            {
                // ORDER IS IMPORTANT SINCE A CSET CAN BE IDENTICAL OR EMPTY
                // BUT WE STILL NEED TO GO FOR IT!
                solvedConflicts.AddRange(
                    MergeToFileConflictApplier.ApplyMergeToFileConflictResolutions(
                        mergeSource, mergeResult, solvedConflicts, solvedFileConflicts));

                // Only a negative source changeset id selects the promote step. Its returned
                // conflicts join the list so the commit sees them.
                if (mergeSource.srcCsetId < 0)
                {
                    solvedConflicts.AddRange(
                        MergeToPromoteShelveCopiedFiles.Promote(mergeSource, mergeResult));
                }

                // The result is created before the commit so that its CreatedCsets list stays
                // reachable in the catch. CommitMergeTo fills that list as it goes, so after a
                // part-way failure it holds exactly what must be deleted.
                ClientMergeToResult mergeToResult = new ClientMergeToResult();
                try
                {
                    mergeToResult.MergeToResult = MergeToCommitter.CommitMergeTo(
                        mergeSource,
                        solvedConflicts,
                        comment,
                        mergeToResult.CreatedCsets,
                        mergeToResult.NeededMerges,
                        opHandler);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Error checking in the merge-to. Error:{0}",
                        ex.Message);

                    mLog.DebugFormat("Stack trace:{0}{1}",
                        Environment.NewLine, ex.StackTrace);

                    // This removes every changeset recorded so far, children and root alike. The
                    // bare throw then keeps the original stack and lets the outer catch run its
                    // cleanup as well.
                    DeletedCreatedXlinkChangesets(mergeToResult.CreatedCsets);
                    throw;
                }

                // This runs only on success; after a failure the local file-conflict data is left
                // in place.
                MergeToFileConflictCleaner.DeleteMergeToFileConflictsLocalData(
                    solvedFileConflicts);

                return mergeToResult;
            }
            catch
            {
                MergeToFileConflictCleaner.DeleteMergeToFileConflictsServerData(
                    mergeSource, solvedConflicts);

                throw;
            }
        }

        /// <summary>
        /// Each delete runs in its own try, so a failed delete is logged and the loop moves on to
        /// the next changeset. No delete failure escapes, so the caller's original commit exception
        /// is the one rethrown. An empty list returns at once.
        /// </summary>
        static void DeletedCreatedXlinkChangesets(List<ClientMergeToResult.CreatedCsInfo> createdXlinkChangesets)
        {
            if (createdXlinkChangesets.Count == 0)
                return;

            foreach (ClientMergeToResult.CreatedCsInfo changesetInfo in createdXlinkChangesets)
            {
                try
                {
                    IItemHandler itemHandler = CmConnection.Get().GetItemHandler(
                        changesetInfo.Mount.RepSpec.Server);

                    RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(
                        changesetInfo.Mount.RepSpec);

                    itemHandler.DeleteChangeset(repInfo.Id, changesetInfo.ChangesetId);

                    mLog.InfoFormat("Deleted changeset in merge-to rollback (cs:{0}@rep:{1})",
                        changesetInfo.ChangesetId,
                        changesetInfo.Mount.RepSpec.Name);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Error deleting changeset in merge-to rollback " +
                        "(cs:{0}@rep:{1}). Error:{2}",
                        changesetInfo.ChangesetId,
                        changesetInfo.Mount.RepSpec.Name,
                        ex.Message);

                    mLog.DebugFormat("Stack trace:{0}{1}",
                        Environment.NewLine, ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Shared by both methods for commit errors and rollback messages.
        /// </summary>
        static ILog mLog = LogManager.GetLogger("MergeTo");
    }
}
