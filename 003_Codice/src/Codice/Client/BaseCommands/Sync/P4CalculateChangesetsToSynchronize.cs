/*
 * Sizes up a synchronization with the p4 depot. It counts the depot changelists after the last
 * synchronized one that have no local mapping and hands the outgoing side to
 * P4CalculateChangesetsToPush. Result turns the two sides into a SyncStatus. CheckMultiheads
 * separately rejects branches that have more than one unmerged head.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.Client.BaseCommands.Sync.Storage;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Foreign;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Sync
{
    public static class P4CalculateChangesetsToSynchronize
    {
        internal class Result
        {
            internal SyncStatus GetSyncStatus()
            {
                if (IncomingCsetsCount == 0 &&
                    OutgoingCsets.Count == 0)
                    return SyncStatus.Nothing;

                if (OutgoingCsets.Count == 0)
                    return SyncStatus.Pull;

                if (IncomingCsetsCount == 0)
                    return SyncStatus.Push;

                return SyncStatus.PullAndPush;
            }

            internal int IncomingCsetsCount = 0;
            internal List<ChangelistToPush> OutgoingCsets = new List<ChangelistToPush>();
            internal List<BranchInfo> BranchesToPush = new List<BranchInfo>();
        }

        internal static Result Calculate(
            RepositoryInfo repInfo,
            string skipPlasticBranchesFile,
            int lastDepotChangelistId,
            int lastSynchronizedChangelistId,
            bool bOnlyMainBranch,
            SyncStorage storage)
        {
            Result result = new Result();

            // Ids below 1 are treated as 0, so the incoming range below starts at 1 at the
            // earliest.
            if (lastDepotChangelistId < 1)
                lastDepotChangelistId = 0;

            if (lastSynchronizedChangelistId < 1)
                lastSynchronizedChangelistId = 0;

            // A depot whose newest changelist is below the last synchronized one cannot be
            // reconciled, so the calculation stops with an exception.
            if(lastDepotChangelistId < lastSynchronizedChangelistId)
            {
                string msg = $"The last synchronized changeslist ({lastSynchronizedChangelistId}) was deleted in the p4 depot (last: {lastDepotChangelistId})" +
                             $"The sync cannot continue";
                mLog.ErrorFormat(msg);
                throw new System.Exception(msg);
            }

            // Example: last synchronized 10 and depot at 13 check 11, 12 and 13. If 12 already has
            // a mapping (anything but -1), the incoming count is 2.
            for (int i = lastSynchronizedChangelistId + 1; i <= lastDepotChangelistId; i++)
            {
                if (storage.GetChangesetMapping(i.ToString()) != -1)
                    continue;

                result.IncomingCsetsCount++;
            }

            result.OutgoingCsets = P4CalculateChangesetsToPush.Calculate(
                repInfo, skipPlasticBranchesFile, storage,
                bOnlyMainBranch, out result.BranchesToPush);

            return result;
        }

        /// <summary>
        /// Asks the server for the unmerged heads of each branch and gathers the branches with two
        /// or more. One such branch raises the singular error key, and several raise the plural key
        /// with the names joined by commas.
        /// </summary>
        internal static void CheckMultiheads(RepositoryInfo repInfo, List<BranchInfo> brInfos)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

            List<string> multiBranches = new List<string>();

            foreach (BranchInfo brInfo in brInfos)
            {
                IList<ChangesetInfo> multipleHeadsOnBranch =
                    itemHandler.GetNotMergedHeadsOnBranch(repInfo.Id, brInfo.Id);

                if (multipleHeadsOnBranch == null ||
                    multipleHeadsOnBranch.Count < 2)
                    continue;

                multiBranches.Add(brInfo.Name);
            }

            if (multiBranches.Count == 0)
                return;

            if (multiBranches.Count == 1)
                throw new CmClientException("SYNC_BRANCH_WITH_MULTIPLE_HEADS", multiBranches[0]);

            throw new CmClientException("SYNC_BRANCHES_WITH_MULTIPLE_HEADS", 
                string.Join(", ", multiBranches));
        }

        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("sync");
    }
}
