using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

namespace Codice.Client.Commands.Merge
{
    public interface IStoreMergeProgress
    {
        void CleanMount(WorkspaceInfo wkInfo, MountPoint mount);
        PendingMergeLink GetInProgressMergeLink(WorkspaceInfo wkInfo, MountPoint mount);
        IDictionary<MountPoint, PendingMergeLink> GetInProgressMergeLinks(WorkspaceInfo wkInfo);
        MergeProgressInfo ReadMergeProgress(WorkspaceInfo wkInfo, MountPoint mount);
        void SaveMergeProgress(WorkspaceInfo wkInfo, MergeProgressInfo progress);
    }
}
