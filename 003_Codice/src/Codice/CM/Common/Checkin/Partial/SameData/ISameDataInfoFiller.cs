/*
 * Collects filtered changes together with their change node, recorded per mount point either by
 * numeric item id or by xlink Guid.
 */
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial.SameData
{
    public interface ISameDataInfoFiller<T> where T : ChangedNode
    {
        void AddFilteredChange(
            MountPointId mountId,
            long itemId,
            T chgNode);

        void AddFilteredXlinkChange(
            MountPointId mountId,
            System.Guid xlinkId,
            T chgNode);
    }
}
