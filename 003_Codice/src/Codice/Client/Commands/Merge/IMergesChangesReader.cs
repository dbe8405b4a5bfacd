using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

namespace Codice.Client.Commands.Merge
{
    public interface IMergesChangesReader
    {
        IList<MergeChange> GetMergeChanges(MountPointId mountId);
        void FillMergeChanges(MountPointId mountId, PendingMergeLink[] pendingLinks);
    }
}
