/*
 * Runs merges for the API and reports their outcome. Merge resolves the workspace and the source
 * spec, then picks shelve or regular-merge machinery from the sign of the source changeset id. It
 * refuses to start a new merge over pending changes unless the client config allows it, finds the
 * merge with a shared solved-conflict array, and applies it silently. ApplyShelve does the same
 * find-and-apply for a shelve whose source, mount and tree the caller already has. MergeStatus
 * turns the resulting MergeResultStatus into the success-or-failure shape shared with
 * OperationStatus.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.Cm.Commands;
using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Common;

namespace Codice.Client.Api.Operations
{
    public static class MergeImpl
    {
        public static MergeResultStatus Merge(
            string wkName,
            string source,
            ObjectInfoProvider objectInfoProvider,
            IUnityOrgResolver unityOrgResolver)
        {
            // The workspace is looked up by name, and the repository is the one loaded at the
            // workspace root path.
            WorkspaceInfo wkInfo = objectInfoProvider.GetWorkspaceInfo(wkName);

            IWorkspaceTreeHandler wkTree = CmConnection.Get().GetWorkspaceTreeHandler();
            RepositoryInfo repInfo = wkTree.GetRepositoryFromPath(wkInfo, wkInfo.ClientPath);
            RepositorySpec repSpec = repInfo.GetRepSpec();

            // Resolves the source text into an object spec, using the workspace repository as
            // context. A source that cannot be resolved raises INVALID_MERGESPEC carrying that
            // text.
            RepObjectSpec repObjectSpec = MergeSpecResolver.ResolveMergeSourceSpec(source, repSpec, unityOrgResolver);
            if (repObjectSpec == null)
                throw new CmClientException("INVALID_MERGESPEC", source);

            // The spec is also rejected when neither the workspace nor the spec supplies a
            // repository.
            if (repInfo == null && repObjectSpec.repSpec == null)
                throw new CmClientException("INVALID_MERGESPEC", source);

            // Only bDoMerge and bSilent are set here. Every other option keeps its default, and
            // the later checks on cherry-picking, destination and resolution read those defaults.
            Cm.Commands.Merge.MergeUserOptions options = new Cm.Commands.Merge.MergeUserOptions()
            {
                bDoMerge = true,
                bSilent = true
            };

            // A branch source combined with cherry-picking switches the merge to interval mode.
            if (repObjectSpec is BranchSpec branchSpec && options.bCherryPicking)
                options.bInterval = true;

            // Stays empty and is handed to MergeResultFilter below.
            List<string> paths = new List<string>();

            MountPointWithPath mwp;
            // Also outputs the mount point and path that the merge targets, which every later step
            // uses.
            MergeSource mergeSource = MergeCmd.GetMergeSource(
                repInfo, wkInfo, source, repObjectSpec, options, null, out mwp);

            StoreMergeProgress storeMergeProgress;
            ApplyMerge applyMerger;

            // A negative source changeset id selects the shelve machinery. For example, -5 takes
            // this branch, while 0 or 120 take the regular-merge branch.
            if (mergeSource.srcCsetId < 0)
            {
                storeMergeProgress = BuildMerge.ProgressForShelve(wkInfo);
                applyMerger = BuildMerge.ApplyMergeForShelveWithMergeProgress(wkInfo, null, storeMergeProgress);
            }
            else
            {
                storeMergeProgress = BuildMerge.ProgressForMerge(wkInfo);
                applyMerger = BuildMerge.ApplyMergeForRegularMergeWithMergeProgress(wkInfo, null, storeMergeProgress);
            }

            // The same array goes to IsStartingMerge, FindWithSolvedConflicts and ProcessMerges,
            // so all three see the same solved conflicts.
            MergeConflictArray solvedMergeConflicts = new MergeConflictArray();

            bool startingMerge = BaseCommands.MergeCmdImpl.IsStartingMerge(
                storeMergeProgress, mwp.Mount, mergeSource, solvedMergeConflicts);

            // Pending changes block only a merge that is starting, and only when the config
            // forbids merging with pending changes and no destination is set. A merge already in
            // progress skips this check.
            if (startingMerge &&
                !ClientConfig.Get().MergeWithPendingChanges() &&
                String.IsNullOrEmpty(options.destination))
            {
                WorkspaceStatusResult wkStatus = MergeCmd.GetWorkspaceStatus(wkInfo);

                // Any pending change, even a single modified file, aborts with the localized
                // message before anything is merged.
                if (wkStatus.Changes.Count > 0)
                {
                    throw new Exception(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.MergeWithPendingChangesErrorMessage));
                }
            }

            // Only a merge that is starting is marked as such.
            if (startingMerge)
                mergeSource.mergeOptions |= MergeOptions.StartingMerge;

            // Computes the merge against the workspace's changes tree, reusing the progress store
            // chosen above.
            MergeResult mergeResult = FindMerge.FindWithSolvedConflicts(
                wkInfo, mergeSource, mwp.Mount,
                wkTree.GetChangesTree(wkInfo),
                storeMergeProgress,
                solvedMergeConflicts,
                false,
                CmConnection.Get().GetOperationsHandler(),
                wkTree,
                null);

            // An invalid result returns its status here instead of throwing, so nothing is
            // applied.
            if (!IsValidMergeResultStatus.Check(mergeResult))
                return mergeResult.ResultStatus;

            // Runs only after the status is known to be valid and before ProcessMerges.
            AssertNoPendingDirectoryConflicts.Check(mergeResult);

            // Built from the default user options, with empty encoding and comparison strings.
            MergeResolutionOptions resolutionOptions = new MergeResolutionOptions(
                options.mergeResolutionType,
                options.contributor,
                options.bSkipPromotedCheck,
                options.bInteractiveFileConflictsResolutionDisabled)
            {
                DefaultEncoding = string.Empty,
                ResultEncoding = string.Empty,
                ComparisonMethod = string.Empty
            };

            // The filtered result is passed to ProcessMerges alongside the full result.
            var mergeForMergeinfo = MergeResultFilter.FilterChangedOnSourceAndDestination(
                mergeResult, mwp, paths, true);

            // Applies the merge with no file checkout mode and with fresh conflict and error
            // collections.
            applyMerger.ProcessMerges(
                mergeSource,
                mergeForMergeinfo,
                mergeResult,
                mwp,
                new MergeSolvedFileConflicts(),
                null,
                solvedMergeConflicts,
                resolutionOptions,
                MergeFileCheckoutMode.None,
                new List<ItemError>());

            // Returns the status from the find step, also after the merge has been applied.
            return mergeResult.ResultStatus;
        }
        /// <summary>
        /// Unlike Merge, this method takes the source, mount, tree, progress and resolution options
        /// from the caller and applies the merge through the shelve-specific merger. It returns the
        /// whole MergeResult rather than only its status.
        /// </summary>
        public static MergeResult ApplyShelve(
            WorkspaceInfo wkInfo,
            MergeSource mergeSource,
            MountPointWithPath mount,
            TreeChangedNode changedTree,
            StoreMergeProgress storeMergeProgress,
            MergeResolutionOptions mergeResolutionOptions)
        {
            BaseCommands.MergeCmdImpl mergeCmd = new BaseCommands.MergeCmdImpl(null);
            MergeConflictArray solvedMergeConflicts = new MergeConflictArray();

            // Runs before GetMergeResult so the merge source carries the workspace data when the
            // merge is computed.
            MergeCmd.FillMergeSourceWithWorkspaceInfo(
                wkInfo, mergeSource, mount);

            MergeResult mergeResult = mergeCmd.GetMergeResult(
                wkInfo, mergeSource, mount.Mount, changedTree,
                storeMergeProgress, null, solvedMergeConflicts, null, null);

            AssertNoPendingDirectoryConflicts.Check(mergeResult);

            ApplyMerge applyMerger = BuildMerge.ApplyMergeImplForShelve(
                wkInfo, null, null);

            mergeCmd.ProcessMerges(
                applyMerger, mergeSource, mergeResult, mount,
                solvedMergeConflicts, mergeResolutionOptions,
                MergeFileCheckoutMode.None, new List<string>(), new List<ItemError>());

            return mergeResult;
        }
    }

    /// <summary>
    /// Serialized with resultStatus written as an enum name and with success derived from Message.
    /// </summary>
    public class MergeStatus : OperationStatus
    {
        const string COMPLETED_STATUS = "Completed";

        [Newtonsoft.Json.JsonProperty("resultStatus")]
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public MergeResultStatus ResultStatus { get; private set; }

        /// <summary>
        /// Success is true exactly when Message is null or empty. MergeNotNeeded leaves an empty
        /// message and gives true, while any failed status puts its enum name in Message and gives
        /// false.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("success")]
        public bool Success { get { return string.IsNullOrEmpty(Message); } }

        public MergeStatus(MergeResultStatus status)
        {
            ResultStatus = status;

            // AncestorCalculated, MergeNotNeededAlreadyConnected and MergeNotNeeded count as completed. Every other status is
            // reported as failed, with the enum name as the message.
            if (status == MergeResultStatus.AncestorCalculated ||
                status == MergeResultStatus.MergeNotNeededAlreadyConnected ||
                status == MergeResultStatus.MergeNotNeeded)
            {
                Status = COMPLETED_STATUS;
                Message = string.Empty;
            }
            else
            {
                Status = FAILED_STATUS;
                Message = status.ToString();
            }
        }

        /// <summary>
        /// Status becomes Failed with the given message, and ResultStatus keeps the enum's default
        /// value.
        /// </summary>
        public MergeStatus(string errorMessage) : base(errorMessage) { }
    }
}
