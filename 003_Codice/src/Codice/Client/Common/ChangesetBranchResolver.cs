/*
 * Finds the branch that holds a changeset with two server calls: one for the changeset, then one
 * for its branch id, each through the handler for the repository's server.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public static class ChangesetBranchResolver
    {
        public static BranchInfo GetChangesetBranchInfo(RepositoryInfo repInfo, long changesetId)
        {
            ChangesetInfo csInfo = GetChangesetInfo(repInfo, changesetId);

            return GetBranchInfo(repInfo, csInfo);
        }

        static ChangesetInfo GetChangesetInfo(RepositoryInfo repInfo, long changesetId)
        {
            return CmConnection.Get().GetItemHandler(repInfo.Server).GetChangesetInfo(
                repInfo.Id, changesetId);
        }

        static BranchInfo GetBranchInfo(RepositoryInfo repInfo, ChangesetInfo csInfo)
        {
            // An unknown changeset gives null instead of a second call.
            if (csInfo == null)
                return null;

            return CmConnection.Get().GetBranchHandler(repInfo.Server).GetBranchInfo(
                repInfo.Id, csInfo.BranchId);
        }
    }
}
