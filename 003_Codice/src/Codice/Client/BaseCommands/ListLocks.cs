/*
 * Reads lock information from a server's lock handler, either every lock the server reports under
 * the given options or only the locks for one repository and working branch. Each call gets the
 * handler afresh from the shared connection, so the class keeps no state.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands
{
    public static class ListLocks
    {
        public static List<LockInfo> ListAllLocks(
            string repServer,
            ListLockOptions options)
        {
            ILockHandler LockHandler =
                Client.Common.CmConnection.Get().GetLockHandler(repServer);

            return LockHandler.ListAllLocks(options);
        }

        public static List<LockInfo> List(
            RepositoryInfo repInfo,
            long workingBranchId,
            ListLockOptions options)
        {
            ILockHandler LockHandler =
                Client.Common.CmConnection.Get().GetLockHandler(repInfo.Server);

            return LockHandler.ListLocks(repInfo.Id, workingBranchId, options);
        }
    }
}
