/*
 * Names one directory recorded as fully checked: a mount point id paired with the item id.
 */
using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Partial
{
    public class FullyCheckedDirectory
    {
        public readonly MountPointId MountId;
        public readonly long ItemId;

        public FullyCheckedDirectory(MountPointId mountId, long itemId)
        {
            MountId = mountId;
            ItemId = itemId;
        }
    }
}
