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
            SEID author,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("CreateMarker");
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
            throw new NotSupportedException("CreateMarker");
        }

        public void DeleteMarker(
            uint orgId,
            RepId repId,
            long markerId,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("DeleteMarker");
        }

        public void RenameMarker(
            uint orgId,
            RepId repId,
            long markerId,
            string newName,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("RenameMarker");
        }

        public void MarkChangeset(
            uint orgId,
            RepId repId,
            long markerId,
            long csetId,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("MarkChangeset");
        }

        public MarkerInfo GetMarkerInfo(
            uint orgId,
            RepId repId,
            long markerId,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetMarkerInfo");
        }

        public MarkerInfo GetMarkerInfoByName(
            uint orgId,
            RepId repId,
            string markerName,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetMarkerInfoByName");
        }

        public MarkerInfo[] GetMarkerList(
            uint orgId,
            RepId repId,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetMarkerList");
        }

        readonly Store mStore;
    }
}
