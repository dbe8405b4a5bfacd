/*
 * Declares marker operations in a repository: an existence check, creation, deletion, renaming,
 * attaching to a changeset, and lookup by id, by name or as a full list.
 */
using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface IMarkerHandler
    {
        bool CheckMarkerExists(RepId repId, MarkerInfo mkInfo);
        MarkerInfo CreateMarker(RepId repId, MarkerInfo mkInfo);
        /// <summary>
        /// This overload also takes a ulong UTC tick value.
        /// </summary>
        MarkerInfo CreateMarker(RepId repId, MarkerInfo mkInfo, ulong utcTimeTicks);
        void DeleteMarker(RepId repId, long markerId);
        void RenameMarker(RepId repId, long markerId, string newName);
        void MarkChangeset(RepId repId, long markerId, long csetId);
        MarkerInfo GetMarkerInfo(RepId repId, long markerId);
        MarkerInfo GetMarkerInfoByName(RepId repId, string markerName);
        MarkerInfo[] GetMarkerList(RepId repId);
    }
}
