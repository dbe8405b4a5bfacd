// STAND-IN: the branch lookups of the stand-in repository server that solving a workspace
// selector, switching and the checkin need beside those of BranchHandler.Objects.cs: by guid and
// by a list of ids. An unknown branch answers null, which the client takes as "not found".
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Stubs.RepositoryServer
{
    partial class BranchHandler
    {
        public BranchInfo GetBranchInfo(
            uint orgId, RepId repId, Guid brGuid, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return mStore.GetRepository(repId).FindBranch(brGuid);
        }

        public List<BranchInfo> GetBranchInfos(
            uint orgId, RepId repId, List<long> branchIds, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                List<BranchInfo> result = new List<BranchInfo>();
                foreach (long id in branchIds)
                {
                    BranchInfo branch = rep.FindBranch(id);
                    if (branch != null)
                        result.Add(branch);
                }
                return result;
            }
        }
    }
}
