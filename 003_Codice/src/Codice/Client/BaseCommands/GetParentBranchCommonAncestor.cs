/*
 * Finds the changeset where a branch and its parent branch last met, returning it through
 * ancestorCsetId, which stays -1 on every false return. The parent branch comes from the branch's
 * ParentBranch id or, when that is -1, from the branch that owns the branch's parent changeset.
 * Equal heads give that head as the answer. Otherwise a merge of the branch head into the parent
 * head is calculated only for its common ancestor.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;
using System;

namespace Codice.Client.BaseCommands
{
    public static class GetParentBranchCommonAncestor
    {
        public static bool TryGet(
            RepositoryInfo repInfo,
            BranchInfo brInfo,
            IItemHandler itemHandler,
            IBranchHandler branchHandler,
            out long ancestorCsetId)
        {
            BranchInfo parentBranchInfo = GetParentBranch(repInfo.Id,
                brInfo, itemHandler, branchHandler);

            // The id is set only after the parent lookup, so an exception there leaves no value
            // assigned.
            ancestorCsetId = -1;

            if (parentBranchInfo == null)
                return false;

            // When both heads are the same changeset, that changeset is the ancestor.
            if (parentBranchInfo.Changeset == brInfo.Changeset)
            {
                ancestorCsetId = parentBranchInfo.Changeset;
                return true;
            }

            MergeResult mergeResult = itemHandler.CalculateMerge(
                BuildMergeSource(
                    repInfo,
                    parentBranchInfo.Changeset,
                    brInfo.Changeset));

            if (!IsValidMergeResult(mergeResult))
                return false;

            // When no merge is needed, the branch head is returned as the ancestor.
            if (mergeResult.ResultStatus == MergeResultStatus.MergeNotNeeded ||
                mergeResult.ResultStatus == MergeResultStatus.MergeNotNeededAlreadyConnected)
            {
                ancestorCsetId = brInfo.Changeset;
                return true;
            }

            if (mergeResult.AncestorCsetIds == null ||
                mergeResult.AncestorCsetIds.Length == 0)
                return false;

            // With several candidates the highest id wins; for example, [40, 57, 51] gives 57.
            ancestorCsetId = GetValidAncestor(mergeResult.AncestorCsetIds);
            return true;
        }

        static BranchInfo GetParentBranch(
            RepId repId,
            BranchInfo brInfo,
            IItemHandler itemHandler,
            IBranchHandler branchHandler)
        {
            // A ParentBranch of -1 means no recorded parent, so the branch of the changeset it
            // started from is used instead.
            if (brInfo.ParentBranch != -1)
            {
                return branchHandler.GetBranchInfo(repId, brInfo.ParentBranch);
            }

            ChangesetInfo parentCsetInfo = itemHandler.GetParentChangesetForBranch(
                repId, brInfo.Id);

            return branchHandler.GetBranchInfo(repId, parentCsetInfo.BranchId);
        }

        static MergeSource BuildMergeSource(
            RepositoryInfo repInfo,
            long parentBranchHead,
            long branchHead)
        {
            MergeSource result = new MergeSource();
            result.repInfo = repInfo;
            // The branch head is the merge source and the parent head is the destination.
            // GetOnlyCommonAncestor asks only for the ancestor, not for a full merge.
            result.srcCsetId = branchHead;
            result.dstCsetId = parentBranchHead;
            result.mergeOptions =
                MergeOptions.Recursive |
                MergeOptions.Merge |
                MergeOptions.GetOnlyCommonAncestor;
            return result;
        }

        static bool IsValidMergeResult(MergeResult mergeResult)
        {
            if (mergeResult == null)
                return false;

            // The enum's zero value is accepted along with the two not-needed statuses, and every
            // other status rejects the result.
            if (mergeResult.ResultStatus == default(MergeResultStatus))
                return true;

            if (mergeResult.ResultStatus == MergeResultStatus.MergeNotNeeded)
                return true;

            return mergeResult.ResultStatus ==
                MergeResultStatus.MergeNotNeededAlreadyConnected;
        }

        static long GetValidAncestor(long[] ancestorCsetIds)
        {
            // A single candidate is returned directly; otherwise the loop keeps the largest id
            // seen so far.
            if (ancestorCsetIds.Length == 1)
                return ancestorCsetIds[0];

            long max = ancestorCsetIds[0];

            for (int i = 1; i < ancestorCsetIds.Length; i++)
                max = Math.Max(max, ancestorCsetIds[i]);

            return max;
        }
    }
}
