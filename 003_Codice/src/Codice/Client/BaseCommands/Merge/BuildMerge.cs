/*
 * Assembles ApplyMerge instances and the StoreMergeProgress they use for regular merges, incoming
 * changes and shelves. Every ApplyMerge gets a StoreMergedChanges plus the workspace tree handler
 * and operations handler from CmConnection.Get(). Regular merges write merged changes through
 * MergeDataStoreFactory.BuildMergesChangesWriter, while the incoming-changes and shelve builders
 * use a new TmpMergeChangesDataStore. The Progress methods produce the StoreMergeProgress that the
 * WithMergeProgress builders take. Each builder passes either a command notifier or a progress
 * notifier and null for the other, except ApplyMergeImplForShelve, which passes both.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.WorkspaceServer.DataStore.Merge;

using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Merge
{
    public static class BuildMerge
    {
        /// <summary>
        /// Reports through the command notifier; the progress notifier argument is null.
        /// </summary>
        public static ApplyMerge ApplyMergeForRegularMergeWithMergeProgress(
            WorkspaceInfo wkInfo,
            ICmdNotifier cmdNotifier,
            StoreMergeProgress storeMergeProgress)
        {
            StoreMergedChanges storeMergedChanges = new StoreMergedChanges(
                wkInfo, MergeDataStoreFactory.BuildMergesChangesWriter());

            return new ApplyMerge(
                cmdNotifier,
                wkInfo,
                storeMergeProgress,
                storeMergedChanges,
                null,
                CmConnection.Get().GetWorkspaceTreeHandler(),
                CmConnection.Get().GetOperationsHandler());
        }

        /// <summary>
        /// Uses the same regular-merge stores, but reports through a progress notifier and passes
        /// no command notifier.
        /// </summary>
        public static ApplyMerge ApplyMergeForRegularMergeWithMergeProgressAndProgressNotifier(
            WorkspaceInfo wkInfo,
            StoreMergeProgress storeMergeProgress,
            IProgressNotifier progressNotifier)
        {
            StoreMergedChanges storeMergedChanges = new StoreMergedChanges(
                wkInfo, MergeDataStoreFactory.BuildMergesChangesWriter());

            return new ApplyMerge(
                null,
                wkInfo,
                storeMergeProgress,
                storeMergedChanges,
                progressNotifier,
                CmConnection.Get().GetWorkspaceTreeHandler(),
                CmConnection.Get().GetOperationsHandler());
        }

        /// <summary>
        /// Like the regular-merge builder with a progress notifier, except merged changes go to a
        /// TmpMergeChangesDataStore instead of the factory writer.
        /// </summary>
        public static ApplyMerge ApplyMergeForIncomingChangesWithMergeProgressAndProgressNotifier(
            WorkspaceInfo wkInfo,
            StoreMergeProgress storeMergeProgress,
            IProgressNotifier progressNotifier)
        {
            StoreMergedChanges storeMergedChanges = new StoreMergedChanges(
                wkInfo, new TmpMergeChangesDataStore());

            return new ApplyMerge(
                null,
                wkInfo,
                storeMergeProgress,
                storeMergedChanges,
                progressNotifier,
                CmConnection.Get().GetWorkspaceTreeHandler(),
                CmConnection.Get().GetOperationsHandler());
        }

        public static StoreMergeProgress ProgressForMerge(WorkspaceInfo wkInfo)
        {
            return StoreMergeProgress.BuildForMerge(
                wkInfo,
                MergeDataStoreFactory.BuildMergeProgressStorer(),
                MergeDataStoreFactory.BuildMergesToCheckinStorer(),
                MergeDataStoreFactory.BuildIncomingChangesProgress());
        }

        /// <summary>
        /// Uses the same factory stores as ProgressForMerge; the two differ only in
        /// BuildForIncomingChanges versus BuildForMerge.
        /// </summary>
        public static StoreMergeProgress ProgressForIncomingChanges(WorkspaceInfo wkInfo)
        {
            return StoreMergeProgress.BuildForIncomingChanges(
                wkInfo,
                MergeDataStoreFactory.BuildMergeProgressStorer(),
                MergeDataStoreFactory.BuildMergesToCheckinStorer(),
                MergeDataStoreFactory.BuildIncomingChangesProgress());
        }

        /// <summary>
        /// Merge progress and merges-to-checkin go to Tmp stores instead of the factory storers;
        /// only incoming-changes progress still comes from the factory.
        /// </summary>
        public static StoreMergeProgress ProgressForShelve(WorkspaceInfo wkInfo)
        {
            return StoreMergeProgress.BuildForMerge(
                wkInfo,
                new TmpMergeProgressDataStore(),
                new TmpMergesToCheckinDataStore(),
                MergeDataStoreFactory.BuildIncomingChangesProgress());
        }

        /// <summary>
        /// Builds its progress store exactly as ProgressForShelve does, rather than taking one from
        /// the caller.
        /// </summary>
        public static ApplyMerge ApplyMergeImplForShelve(
            WorkspaceInfo wkInfo,
            ICmdNotifier cmdNotifier,
            IProgressNotifier progressNotifier)
        {
            StoreMergeProgress storeMergeProgress = StoreMergeProgress.BuildForMerge(
                wkInfo,
                new TmpMergeProgressDataStore(),
                new TmpMergesToCheckinDataStore(),
                MergeDataStoreFactory.BuildIncomingChangesProgress());

            StoreMergedChanges storeMergedChanges = new StoreMergedChanges(
                wkInfo, new TmpMergeChangesDataStore());

            return new ApplyMerge(
                cmdNotifier,
                wkInfo,
                storeMergeProgress,
                storeMergedChanges,
                progressNotifier,
                CmConnection.Get().GetWorkspaceTreeHandler(),
                CmConnection.Get().GetOperationsHandler());
        }

        /// <summary>
        /// Takes a caller-supplied progress store, such as one from ProgressForShelve, and reports
        /// through a progress notifier.
        /// </summary>
        public static ApplyMerge ApplyMergeForShelveWithMergeProgressAndProgressNotifier(
            WorkspaceInfo wkInfo,
            StoreMergeProgress mergeProgress,
            IProgressNotifier progressNotifier)
        {
            StoreMergedChanges storeMergedChanges = new StoreMergedChanges(
                wkInfo, new TmpMergeChangesDataStore());

            return new ApplyMerge(
                null,
                wkInfo,
                mergeProgress,
                storeMergedChanges,
                progressNotifier,
                CmConnection.Get().GetWorkspaceTreeHandler(),
                CmConnection.Get().GetOperationsHandler());
        }

        /// <summary>
        /// Same as the previous shelve builder but reports through a command notifier instead of a
        /// progress notifier.
        /// </summary>
        public static ApplyMerge ApplyMergeForShelveWithMergeProgress(
            WorkspaceInfo wkInfo,
            ICmdNotifier cmdNotifier,
            StoreMergeProgress storeMergeProgress)
        {
            StoreMergedChanges storeMergedChanges = new StoreMergedChanges(
                wkInfo, new TmpMergeChangesDataStore());

            return new ApplyMerge(
                cmdNotifier,
                wkInfo,
                storeMergeProgress,
                storeMergedChanges,
                null,
                CmConnection.Get().GetWorkspaceTreeHandler(),
                CmConnection.Get().GetOperationsHandler());
        }
    }
}
