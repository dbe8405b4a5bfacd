/*
 * Declares lock calls that release LockItem arrays and list LockInfo entries. Each call takes
 * orgId first and ends with trId, SEID and clientMachine.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Interfaces
{
    public interface IServerLockHandler
    {
        void UnLock(
            uint orgId,
            Codice.CM.Common.LockItem[] locks,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// UnLock and ListAllLocks take no RepId, while ListLocks below adds a RepId and a
        /// workingBranchId to the same ListLockOptions.
        /// </summary>
        List<Codice.CM.Common.LockInfo> ListAllLocks(
            uint orgId,
            Codice.CM.Common.ListLockOptions options,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        List<Codice.CM.Common.LockInfo> ListLocks(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long workingBranchId,
            Codice.CM.Common.ListLockOptions options,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);
    }
}
