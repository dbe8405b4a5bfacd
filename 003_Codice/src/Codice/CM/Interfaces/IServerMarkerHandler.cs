/*
 * Declares the server-side operations on markers inside one repository, each addressed by orgId
 * and RepId and each ending with trId, a SEID user and the client machine name. Existence checks
 * and creation take a whole MarkerInfo, while delete, rename, changeset marking and single lookup
 * take a long markerId, and GetMarkerInfoByName looks a marker up by its string name.
 */
using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface IServerMarkerHandler
    {
        bool CheckMarkerExists(
            uint orgId,
            RepId repId,
            MarkerInfo mkInfo,
            System.Guid trId,
            SEID user,
            string clientMachine);

        MarkerInfo CreateMarker(
            uint orgId,
            RepId repId,
            MarkerInfo mkInfo,
            SEID author,
            System.Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Same as the overload above with an extra ulong utcTimeTicks placed before author; the
        /// two overloads differ only by that parameter, so a call with seven arguments binds to the
        /// first one.
        /// </summary>
        MarkerInfo CreateMarker(
            uint orgId,
            RepId repId,
            MarkerInfo mkInfo,
            ulong utcTimeTicks,
            SEID author,
            System.Guid trId,
            SEID user,
            string clientMachine);

        void DeleteMarker(
            uint orgId,
            RepId repId,
            long markerId,
            System.Guid trId,
            SEID user,
            string clientMachine);

        void RenameMarker(
            uint orgId,
            RepId repId,
            long markerId,
            string newName,
            System.Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes two long ids in a row, markerId then csetId, so a call with them swapped still
        /// compiles.
        /// </summary>
        void MarkChangeset(
            uint orgId,
            RepId repId,
            long markerId,
            long csetId,
            System.Guid trId,
            SEID user,
            string clientMachine);

        MarkerInfo GetMarkerInfo(
            uint orgId,
            RepId repId,
            long markerId,
            System.Guid trId,
            SEID user,
            string clientMachine);

        MarkerInfo GetMarkerInfoByName(
            uint orgId,
            RepId repId,
            string markerName,
            System.Guid trId,
            SEID user,
            string clientMachine);

        MarkerInfo[] GetMarkerList(
            uint orgId,
            RepId repId,
            System.Guid trId,
            SEID user,
            string clientMachine);
    }
}
