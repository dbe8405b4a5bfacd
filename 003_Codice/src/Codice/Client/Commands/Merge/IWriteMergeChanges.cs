using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

namespace Codice.Client.Commands.Merge
{
    public interface IWriteMergeChanges
    {
        void AddChanges(
            WorkspaceInfo wkInfo,
            MountPointId mountId,
            PendingMergeLink merge,
            IList<MergeChange> mergeChanges);
    }
}
