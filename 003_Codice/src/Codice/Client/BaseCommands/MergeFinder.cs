/*
 * Computes a merge for an update by first building a progress store for the workspace from the
 * merge data stores. It then finds the merge of the source into a not-loaded root mount point of
 * the source repository, compared against the workspace's changes tree. Saved-state management is
 * turned off, and the shared connection's operations and workspace tree handlers are passed in.
 */
using Codice.CM.Common;
using Codice.CM.WorkspaceServer.DataStore.Merge;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.Common;
using Codice.Client.Commands.Merge;

namespace Codice.Client.BaseCommands
{
    public class MergeFinder : FastUpdateCmdImpl.IMergeFinder
    {
        MergeResult FastUpdateCmdImpl.IMergeFinder.FindMerge(
            WorkspaceInfo wkInfo,
            MergeSource source)
        {
            StoreMergeProgress mergeStorer = StoreMergeProgress.BuildForMerge(
                wkInfo,
                MergeDataStoreFactory.BuildMergeProgressStorer(),
                MergeDataStoreFactory.BuildMergesToCheckinStorer(),
                MergeDataStoreFactory.BuildIncomingChangesProgress());
            return Merge.FindMerge.Find(
                wkInfo, source,
                Codice.CM.Common.Mount.MountPoint.BuildNotLoadedRootMountPoint(
                    source.repInfo.GetRepSpec()),
                CmConnection.Get().GetWorkspaceTreeHandler().GetChangesTree(wkInfo),
                mergeStorer,
                false /*bSavedStateManaged*/,
                CmConnection.Get().GetOperationsHandler(),
                CmConnection.Get().GetWorkspaceTreeHandler(), null);
        }
    }
}
