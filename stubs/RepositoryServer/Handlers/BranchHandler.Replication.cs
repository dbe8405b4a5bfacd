// STAND-IN: the branch calls of the stand-in repository server (stubs/RepositoryServer) that
// fast-export and sync make: the list of a repository's branches.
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
    }
}
