/*
 * Reports whether the checkin tree's head changeset still equals the branch's current changeset on
 * the server. It looks the branch up through the connection's branch handler and throws when the
 * branch is not found.
 */
using Codice.Client.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.GameUI.Checkin
{
    internal static class BranchHeadChecker
    {
        internal static bool IsHeadUpToDate(
            CheckinTree ciTree)
        {
            IBranchHandler branchHandler = CmConnection.Get().GetBranchHandler(ciTree.RepInfo.Server);

            var branchInfo = branchHandler.GetBranchInfo(
                ciTree.RepInfo.Id,
                ciTree.GetBranchId());

            // The message argument is formatted as branchId@repository spec.
            if (branchInfo == null)
                throw new CmClientException("BRANCH_DOESNOTEXIST",
                    string.Format("{0}@{1}", ciTree.GetBranchId(), ciTree.RepInfo.GetRepSpec().ToDisplayString()));

            return branchInfo.Changeset == ciTree.HeadChangeset;
        }
    }
}
