// STAND-IN: the repository server's BranchHandler (IServerBranchHandler) for the stand-in repository server
// (stubs/RepositoryServer). Members that no job calls yet throw NotSupportedException naming
// the method; an area implements a member in its own partial file and drops it here.
using System;
using System.Collections.Generic;
using Codice.CM.Interfaces;

namespace Stubs.RepositoryServer
{
    partial class BranchHandler : IServerBranchHandler
    {
        public BranchHandler(Store store)
        {
            mStore = store;
        }

        public Codice.CM.Common.BranchInfo CreateBranch(
            uint orgId,
            Codice.CM.Common.BranchInfo info,
            ulong utcTimeTicks,
            Codice.CM.Common.SEID author,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("CreateBranch");
        }

        public bool CheckBranchExists(
            uint orgId,
            Codice.CM.Common.BranchInfo info,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("CheckBranchExists");
        }

        public long PromoteBranch(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long branchId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("PromoteBranch");
        }

        public bool IsBranchEmpty(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long branchId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("IsBranchEmpty");
        }

        readonly Store mStore;
    }
}
