using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

namespace Codice.Client.Commands.Merge
{
    public interface IStoreMergeLinksToCheckin
    {
        void AddMerge(WorkspaceInfo wkInfo, MountPoint mount, PendingMergeLink merge);
        List<PendingMergeLink> GetMerges(WorkspaceInfo wkInfo, MountPoint mount);
    }
}
