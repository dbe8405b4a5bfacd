/*
 * A callback that stores a new integer filesystem protection value for an item, identified by
 * mount point and item id, in its checkin data.
 */
using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Checkin.Partial.DifferencesApplier
{
    public interface IUpdateCiDataFsProtection
    {
        void Update(
            MountPointId mountId,
            object itemId,
            int fsProtection);
    }
}
