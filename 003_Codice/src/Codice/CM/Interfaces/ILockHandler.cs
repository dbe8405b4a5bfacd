/*
 * Declares releasing locks and listing them, either server-wide or for one repository and working
 * branch.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface ILockHandler
    {
        void UnLock(LockItem[] locks);

        List<LockInfo> ListAllLocks(ListLockOptions options);

        List<LockInfo> ListLocks(RepId repId, long workingBranchId, ListLockOptions options);
    }
}
