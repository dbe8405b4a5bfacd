// STAND-IN: the lock lists of the stand-in repository server (stubs/RepositoryServer) that cm lock
// list, fileinfo and status ask for, and the legacy unlock by item guids.
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Stubs.RepositoryServer
{
    partial class LockHandler
    {
        public void UnLock(uint orgId, LockItem[] locks, Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                foreach (RepositoryData rep in mStore.GetRepositories())
                {
                    foreach (LockItem item in locks)
                        rep.Locks.RemoveAll(l => l.ItemGuid == item.ItemGuid);
                }
            }
        }

        public List<LockInfo> ListAllLocks(
            uint orgId, ListLockOptions options, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                List<LockInfo> result = new List<LockInfo>();
                foreach (RepositoryData rep in mStore.GetRepositories())
                    result.AddRange(Filter(rep.Locks, options));
                return result;
            }
        }

        public List<LockInfo> ListLocks(
            uint orgId, RepId repId, long workingBranchId, ListLockOptions options,
            Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return Filter(mStore.GetRepository(repId).Locks, options);
        }

        static List<LockInfo> Filter(List<LockInfo> locks, ListLockOptions options)
        {
            return locks.FindAll(l => (options & ListLockOptions.OnlyLocked) == 0 ||
                l.Status == LockInfo.LockStatus.Locked);
        }
    }
}
