/*
 * Looks up the checkin data of an item within a mount point, and reports whether that item has
 * changed.
 */
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    public interface IChangesFinder
    {
        CheckinItemData GetCiData(MountPointId mountId, object itemId);

        bool IsItemChanged(
            MountPointId mountId,
            object itemId);
    }
}
