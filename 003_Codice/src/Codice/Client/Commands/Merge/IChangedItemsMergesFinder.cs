using System.Collections.Generic;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

namespace Codice.Client.Commands.Merge
{
    public interface IChangedItemsMergesFinder
    {
        IList<PendingMergeLink> GetMergesForModifiedItem(MountPointId mountId, object itemId);
        IList<PendingMergeLink> GetMergesForAddedItem(MountPointId mountId, object itemId);
        IList<PendingMergeLink> GetMergesForDeletedItem(MountPointId mountId, object itemId);
        IList<PendingMergeLink> GetMergesForMovedItem(MountPointId mountId, object itemId);
    }
}
