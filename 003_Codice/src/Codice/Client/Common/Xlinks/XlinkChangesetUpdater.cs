/*
 * Points a client xlink at a different changeset given only its id. It resolves the xlink's
 * repository, asks that repository's server for the changeset's GUID, then stores both the GUID
 * and the id on the xlink.
 */
using Codice.CM.Common;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Interfaces;

namespace Codice.Client.Common.Xlinks
{
    public static class XlinkChangesetUpdater
    {
        public static void UpdateXlinkTargetCset(ClientXlink xlink, long csetId)
        {
            // The GUID is looked up first, so a changeset that does not exist throws
            // CHANGESET_DOESNTEXIST before the xlink is changed.
            xlink.SetNewChangeset(GetChangesetGuid(
                xlink.RepSpec, csetId));
            xlink.ChangesetId = csetId;
        }

        static System.Guid GetChangesetGuid(RepositorySpec repSpec, long csetId)
        {
            RepositoryInfo repInfo =
                RepositorySpecResolverProvider.Get().
                    GetRepInfo(repSpec);

            IItemHandler itemHandler =
                CmConnection.Get().GetItemHandler(
                    repInfo.Server);

            ChangesetInfo csetInfo =
                itemHandler.GetChangesetInfo(repInfo.Id, csetId);

            if (csetInfo == null)
                throw new CmException(
                    "CHANGESET_DOESNTEXIST", csetId);

            return csetInfo.GUID;
        }
    }
}
