/*
 * Helpers for shelves. RunShelveOperation hands the checkin parameters to a ShelveOperation
 * limited to the given local paths and returns its result. Delete checks the id, confirms the
 * shelve exists on the server, and then deletes it.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.BaseCommands.CheckIn;
using Codice.Client.Commands;
using Codice.Client.Commands.CheckIn;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public static class ShelvesetCommon
    {
        public static CheckinResult RunShelveOperation(
            WorkspaceInfo wkInfo,
            CheckinParams ciParams,
            List<string> localPathsToInclude,
            ICmdNotifier notifier)
        {
            ShelveOperation shelveOperation = new ShelveOperation(notifier, localPathsToInclude);

            return shelveOperation.Run(wkInfo, ciParams);
        }

        public static bool Delete(RepositoryInfo repInfo, long shelveId)
        {
            // Zero and negative ids are rejected before any server call, because the positive id
            // is negated below.
            if (shelveId < 1)
            {
                throw new CmClientException(
                    "SHELVE_ID_GREATER_THAN_ZERO");
            }

            Codice.CM.Interfaces.IItemHandler itemHandler = CmConnection.Get(
                ).GetItemHandler(repInfo.Server);

            // The server addresses shelves by negated id, so deleting shelve 3 targets changeset
            // -3.
            long shelveIdNegative = -shelveId;

            // Existence is checked first, so a missing shelve raises SHELVE_DOESNTEXIST with the
            // positive id the user gave. Otherwise the outcome would depend only on
            // DeleteChangeset's return value.
            if (itemHandler.GetChangesetInfo(repInfo.Id, shelveIdNegative) == null)
            {
                throw new CmException(
                    "SHELVE_DOESNTEXIST", shelveId);
            }

            return itemHandler.DeleteChangeset(repInfo.Id, shelveIdNegative);
        }
    }
}
