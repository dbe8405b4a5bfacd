/*
 * Locks a list of items on one branch through the repository server's item handler, with no
 * workspace attached. Each item id becomes an extended lock item, and the whole batch goes to the
 * server in a single LockExtendedItems call using the custom-creation option.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands
{
    public static class CreateSmartLock
    {
        public static void Create(
            RepositoryInfo repInfo,
            List<long> itemId,
            long branchId)
        {
            IItemHandler ItemHandler =
                Client.Common.CmConnection.Get().GetItemHandler(repInfo.Server);

            ExtendedLockRepSource lockRepSource = new ExtendedLockRepSource();
            lockRepSource.BranchId = branchId;
            lockRepSource.WorkspaceName = string.Empty;
            lockRepSource.WorkspaceGuid = System.Guid.Empty;
            // Every item id gets -1 for both numeric fields and an empty string, and the array
            // keeps the order of the input list.
            lockRepSource.LockItems = itemId.Select(
                i => new ExtendedLockRepItem(i, -1, -1, string.Empty)).ToArray();

            ItemHandler.LockExtendedItems(
                repInfo.Id, lockRepSource,
                LockOptions.CustomCreation);
        }
    }
}
