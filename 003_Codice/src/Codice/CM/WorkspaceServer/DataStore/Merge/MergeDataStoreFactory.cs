/*
 * Gives callers interface-typed access to a workspace's merge data stores without exposing the
 * static classes behind them. The parameterless builders return small nested adapters that hold no
 * state and forward each call unchanged to MergeProgressDataStore, MergesToCheckinDataStore,
 * MergesChangesDataStore or the incoming-changes progress store. The two builders that take a
 * WorkspaceInfo read the stored merge changes list at build time and hand it to the object they
 * construct.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.WorkspaceServer.Tree;
using Codice.Client.Commands.Merge;

namespace Codice.CM.WorkspaceServer.DataStore.Merge
{
    public static class MergeDataStoreFactory
    {
        /// <summary>
        /// A new adapter per call; adapters carry no state, so any number can be used side by side.
        /// </summary>
        public static IStoreMergeProgress BuildMergeProgressStorer()
        {
            return new MergeProgress();
        }

        public static IStoreMergeLinksToCheckin BuildMergesToCheckinStorer()
        {
            return new MergesToCheckin();
        }

        public static IWriteMergeChanges BuildMergesChangesWriter()
        {
            return new MergeChangesWriter();
        }

        public static IStoreIncomingChangesProgress BuildIncomingChangesProgress()
        {
            return new IncomingChangesProgress();
        }

        /// <summary>
        /// ChangedItemsMergesFinder indexes this list once in its constructor, so changes added
        /// later through the writer are seen only by a finder built afterwards.
        /// </summary>
        public static IChangedItemsMergesFinder BuildChangedItemsMergesFinder(WorkspaceInfo wkInfo)
        {
            var mergesChanges =
                MergesChangesDataStore.ReadMergeChangesInfoList(wkInfo);

            return new ChangedItemsMergesFinder(mergesChanges);
        }

        public static IMergesChangesReader BuildMergesChangesReader(WorkspaceInfo wkInfo)
        {
            var readMergesChanges =
                MergesChangesDataStore.ReadMergeChangesInfoList(wkInfo);

            // The reader also receives the workspace tree from WorkspaceTreeCache, fetched at
            // build time.
            WorkspaceTree workspaceTree =
                WorkspaceTreeCache.GetWorkspaceTree(wkInfo);

            return new MergesChangesReader(workspaceTree, readMergesChanges);
        }

        /// <summary>
        /// Every method is an explicit interface implementation, reachable only through the
        /// IStoreMergeProgress reference BuildMergeProgressStorer returns.
        /// </summary>
        class MergeProgress : IStoreMergeProgress
        {
            void IStoreMergeProgress.CleanMount(
                WorkspaceInfo wkInfo,
                CM.Common.Mount.MountPoint mount)
            {
                MergeProgressDataStore.CleanMount(wkInfo, mount);
            }

            Common.Merge.PendingMergeLink IStoreMergeProgress.GetInProgressMergeLink(
                WorkspaceInfo wkInfo, CM.Common.Mount.MountPoint mount)
            {
                return MergeProgressDataStore.GetInProgressMergeLink(wkInfo, mount);
            }

            IDictionary<Common.Mount.MountPoint, Common.Merge.PendingMergeLink> 
                IStoreMergeProgress.GetInProgressMergeLinks(WorkspaceInfo wkInfo)
            {
                return MergeProgressDataStore.GetInProgressMergeLinks(wkInfo);
            }

            MergeProgressInfo IStoreMergeProgress.ReadMergeProgress(
                WorkspaceInfo wkInfo, CM.Common.Mount.MountPoint mount)
            {
                return MergeProgressDataStore.ReadMergeProgress(wkInfo, mount);
            }

            void IStoreMergeProgress.SaveMergeProgress(WorkspaceInfo wkInfo, MergeProgressInfo progress)
            {
                MergeProgressDataStore.SaveMergeProgress(wkInfo, progress);
            }
        }

        class MergeChangesWriter : IWriteMergeChanges
        {
            void IWriteMergeChanges.AddChanges(
                WorkspaceInfo wkInfo,
                CM.Common.Mount.MountPointId mountId,
                CM.Common.Merge.PendingMergeLink merge,
                System.Collections.Generic.IList<CM.Common.MergeChange> mergeChanges)
            {
                MergesChangesDataStore.AddChanges(wkInfo, mountId, merge, mergeChanges);
            }
        }

        class MergesToCheckin : IStoreMergeLinksToCheckin
        {
            void IStoreMergeLinksToCheckin.AddMerge(
                WorkspaceInfo wkInfo,
                CM.Common.Mount.MountPoint mount,
                CM.Common.Merge.PendingMergeLink merge)
            {
                MergesToCheckinDataStore.AddMerge(wkInfo, mount, merge);
            }

            System.Collections.Generic.List<CM.Common.Merge.PendingMergeLink> 
                IStoreMergeLinksToCheckin.GetMerges(
                    WorkspaceInfo wkInfo, CM.Common.Mount.MountPoint mount)
            {
                return MergesToCheckinDataStore.GetMerges(wkInfo, mount);
            }
        }

        /// <summary>
        /// Forwards to the static Progress member of StoreIncomingChanges, which Start and
        /// IsInProgress act on for the given workspace.
        /// </summary>
        class IncomingChangesProgress : IStoreIncomingChangesProgress
        {
            void IStoreIncomingChangesProgress.Start(WorkspaceInfo wkInfo)
            {
                DataStore.IncomingChanges.StoreIncomingChanges.Progress.Start(wkInfo);
            }

            bool IStoreIncomingChangesProgress.IsInProgress(WorkspaceInfo wkInfo)
            {
                return DataStore.IncomingChanges.StoreIncomingChanges.Progress.IsInProgress(wkInfo);
            }
        }
    }
}
