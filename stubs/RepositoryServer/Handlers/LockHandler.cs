// STAND-IN: the repository server's LockHandler (IServerLockHandler) for the stand-in repository server
// (stubs/RepositoryServer). Members that no job calls yet throw NotSupportedException naming
// the method; an area implements a member in its own partial file and drops it here.
using System;
using System.Collections.Generic;
using Codice.CM.Interfaces;

namespace Stubs.RepositoryServer
{
    partial class LockHandler : IServerLockHandler
    {
        public LockHandler(Store store)
        {
            mStore = store;
        }

        public void UnLock(
            uint orgId,
            Codice.CM.Common.LockItem[] locks,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("UnLock");
        }

        public List<Codice.CM.Common.LockInfo> ListAllLocks(
            uint orgId,
            Codice.CM.Common.ListLockOptions options,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("ListAllLocks");
        }

        public List<Codice.CM.Common.LockInfo> ListLocks(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long workingBranchId,
            Codice.CM.Common.ListLockOptions options,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("ListLocks");
        }

        readonly Store mStore;
    }
}
