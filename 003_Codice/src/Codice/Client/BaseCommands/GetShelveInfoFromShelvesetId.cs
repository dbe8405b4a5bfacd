/*
 * Fetches a shelve's changeset info from the repository's server by its positive shelve id, and
 * throws SHELVE_DOESNTEXIST, reporting the id the caller passed, when the server returns null.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public static class GetShelveInfoFromShelvesetId
    {
        public static ChangesetInfo Get(RepositoryInfo repInfo, long shelveId)
        {
            IItemHandler itemHandler = CmConnection.Get(
                ).GetItemHandler((repInfo.Server));

            // The server is queried with the negated id, so shelve 5 is looked up as changeset -5.
            long shelveSpecId = -shelveId;
            ChangesetInfo shelveInfo = itemHandler.GetChangesetInfo(repInfo.Id,
                shelveSpecId);

            if (shelveInfo == null)
                throw new CmException("SHELVE_DOESNTEXIST", shelveId);

            return shelveInfo;
        }
    }
}
