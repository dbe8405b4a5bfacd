// STAND-IN: the branch calls of the stand-in repository server (stubs/RepositoryServer) that
// fast-export and sync make: the list of a repository's branches, moving a branch's head.
using System;

using Codice.CM.Common;

namespace Stubs.RepositoryServer
{
    partial class BranchHandler
    {
        public BranchInfo[] GetBranchList(uint orgId, RepId repId, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return mStore.GetRepository(repId).Branches.ToArray();
        }

        public void UpdateBranchHead(
            uint orgId, RepId repId, long branchId, long changesetId, Guid trId, SEID user,
            string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                BranchInfo branch = rep.FindBranch(branchId);
                if (branch == null)
                    throw new CmException("BRANCH_NOT_FOUND", branchId.ToString());
                if (rep.FindChangeset(changesetId) == null)
                    throw new CmException("CS_NOT_FOUND", changesetId.ToString());
                branch.Changeset = changesetId;
            }
        }
    }
}
