/*
 * Works out what applying a shelveset after a switch would do, before the workspace is touched. It
 * merges the shelveset into the changeset now loaded for the repository's mount point, taking the
 * workspace's pending changes tree into account. It then wraps the result, together with
 * everything used to compute it, in a CliApplyShelveAfterSwitchOperations. The caller uses that
 * object to check for conflicts, print them or apply the shelve.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Merge;

using Codice.Client.Commands;
using Codice.Client.Commands.Tree;

using Codice.Client.Common;

using L10N = Codice.Client.BaseCommands.BaseCommandsLocalization;

namespace Codice.Client.Cm.Commands
{
    using Commands = Codice.Client.Commands;

    public sealed class CliCalculateApplyShelveAfterSwitchOperations :
        Commands.ICalculateApplyShelveAfterSwitchOperations
    {
        public CliCalculateApplyShelveAfterSwitchOperations(
            IProgressNotifier progressNotifier,
            ICmdNotifier notifier,
            IConsoleReader reader)
        {
            mProgressNotifier = progressNotifier;
            mNotifier = notifier;
            mReader = reader;
        }

        Commands.IApplyShelveAfterSwitchOperations
            Commands.ICalculateApplyShelveAfterSwitchOperations.CalculateApplyShelve(
                WorkspaceInfo wkInfo,
                RepositoryInfo repInfo,
                long shelvesetId)
        {
            NotifyCmdStage.Notify(
                mNotifier,
                mProgressNotifier,
                L10N.Name.LoadingShelvesetMessage, -shelvesetId);

            // The same tree handler supplies the mount point, the loaded changeset and the changes
            // tree, so all three describe the workspace's current state.
            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            MountPointWithPath mountWithDestination =
                GetMountPointForRep.Get(wkInfo, repInfo, null, wkTreeHandler);

            // The shelveset is the merge source, and the changeset currently loaded at the mount
            // point is the destination.
            MergeSource sourceToMerge = new MergeSource();
            sourceToMerge.repInfo = repInfo;
            sourceToMerge.srcCsetId = shelvesetId;
            sourceToMerge.dstCsetId = wkTreeHandler.GetLoadedChangeset(
                wkInfo, mountWithDestination);

            sourceToMerge.mergeOptions =
                MergeOptions.InitializeMergeRelationship |
                MergeOptions.RecalculateMergeLinks |
                MergeOptions.SkipAssistantDirectories;

            // The merge command, progress store, conflict array and changes tree are passed to
            // GetMergeResult and then handed to the returned object rather than rebuilt, so its
            // later work uses the same instances as this calculation.
            MergeCmdImpl mergeCmd = new MergeCmdImpl(mNotifier);
            BaseCommands.Merge.StoreMergeProgress progressControl = BaseCommands.Merge.BuildMerge.ProgressForShelve(wkInfo);
            MergeConflictArray mergeConflictArray = new MergeConflictArray();

            TreeChangedNode changesTree = wkTreeHandler.GetChangesTree(wkInfo);

            MergeResult mergeResult = mergeCmd.GetMergeResult(
                wkInfo,
                sourceToMerge,
                mountWithDestination.Mount,
                changesTree,
                progressControl,
                null,
                mergeConflictArray,
                null,
                null);

            // The shelveset's changeset info is looked up on the repository's server by repository
            // id and shelveset id before being bundled in.
            return new CliApplyShelveAfterSwitchOperations(
                wkInfo,
                mergeCmd,
                sourceToMerge,
                mergeResult,
                mountWithDestination,
                CmConnection.Get().GetItemHandler(repInfo.Server).GetChangesetInfo(
                    repInfo.Id, shelvesetId),
                changesTree,
                progressControl,
                mergeConflictArray,
                mNotifier,
                mReader);
        }

        readonly IProgressNotifier mProgressNotifier;
        readonly ICmdNotifier mNotifier;
        readonly IConsoleReader mReader;
    }
}
