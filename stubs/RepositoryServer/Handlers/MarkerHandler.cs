// STAND-IN: the repository server's MarkerHandler (IServerMarkerHandler) for the stand-in repository server
// (stubs/RepositoryServer). Members that no job calls yet throw NotSupportedException naming
// the method; an area implements a member in its own partial file and drops it here.
using System;
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Stubs.RepositoryServer
{
    partial class MarkerHandler : IServerMarkerHandler
    {
        public MarkerHandler(Store store)
        {
            mStore = store;
        }

        public bool CheckMarkerExists(
            uint orgId,
            RepId repId,
            MarkerInfo mkInfo,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("CheckMarkerExists");
        }

        public MarkerInfo CreateMarker(
            uint orgId,
            RepId repId,
            MarkerInfo mkInfo,
            ulong utcTimeTicks,
            SEID author,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            // fast-import's label: the date and author that the imported tag names
            MarkerInfo label = CreateMarker(orgId, repId, mkInfo, author, trId, author, clientMachine);
            label.UtcTimeStamp = new DateTime((long)utcTimeTicks, DateTimeKind.Utc);
            return label;
        }

        readonly Store mStore;
    }
}
