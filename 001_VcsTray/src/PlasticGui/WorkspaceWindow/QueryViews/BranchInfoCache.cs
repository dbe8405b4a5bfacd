// The query views show branch names of rows that only hold a branch id. This cache keeps the
// lookups of one BranchResolver.
using Codice.Client.Common;
using Codice.CM.Common;

namespace PlasticGui.WorkspaceWindow.QueryViews
{
    public static class BranchInfoCache
    {
        public static BranchInfo GetBranch(RepositorySpec repSpec, long branchId)
        {
            return mResolver.GetBranchInfo(repSpec, branchId);
        }

        static readonly BranchResolver mResolver = new BranchResolver();
    }
}
