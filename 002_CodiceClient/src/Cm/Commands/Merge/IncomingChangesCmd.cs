/*
 * Computes incoming changes for a workspace and applies them. The source and destination
 * changesets become a merge source, and local workspace changes are overlaid in memory on the
 * tree. The merge between them is then calculated. Directory conflicts are resolved at the
 * console, which may recalculate the merge, before the local changes that touch the merge are
 * applied and the merge is processed into the workspace. The same progress store and cloaked-rules
 * loader go to every stage, and conflicts solved during resolution travel through one shared array
 * to the final apply step.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Config;
using Codice.Client.BaseCommands.Filters;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Codice.Client.Commands.Merge;

namespace Codice.Client.Cm.Commands.Merge
{
    internal static class IncomingChangesCmd
    {
        /// <summary>
        /// Entry point for a changeset pair; it always permits interactive conflicts, so FindMerge
        /// does not reject results that need user decisions.
        /// </summary>
        public static void RunFromCsets(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            long srcCset,
            long dstCset,
            ICmdNotifier cmdNotifier,
            IConsoleReader cmdReader,
            MergeResolutionOptions mergeOptions)
        {
            MergeSource mergeSource = BuildMergeSourceFromCsets(
                mount.Mount, srcCset, dstCset);

            RunFromMergeSource(
                wkInfo, mount, mergeSource, cmdNotifier, cmdReader,
                mergeOptions, true);
        }

        internal static void RunFromMergeSource(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            MergeSource mergeSource,
            ICmdNotifier cmdNotifier,
            IConsoleReader cmdReader,
            MergeResolutionOptions mergeOptions,
            bool bAllowInteractiveConflicts)
        {
            StoreMergeProgress mergeProgress =
                BuildMerge.ProgressForIncomingChanges(wkInfo);

            ICloakedRulesLoader cloakedRulesLoader = new CloakedRulesLoader(
                GlobalConfig.Instance, wkInfo, true);

            Codice.Client.BaseCommands.Merge.IncomingChanges.CheckCloakedChanges.Check(wkInfo);

            MovedMatchingOptions movedMatching = DefaultMovedMatchingOptions.Build();
            // The in-memory pass gives the changed tree, used by merge calculation, and the
            // applied changes, used later to choose which local changes take part in the merge.
            ApplyWorkspaceLocalChanges.ResultForFindMerge applyResult =
                ApplyWorkspaceLocalChanges.ApplyInMemoryForFindMerge(
                    wkInfo, movedMatching);

            MergeResult mergeResult = FindMerge(
                wkInfo,
                mount,
                mergeSource,
                applyResult.ChangedTree,
                mergeProgress,
                cloakedRulesLoader,
                bAllowInteractiveConflicts);

            // A null result means the merge status is not valid for processing, so the command
            // ends without touching the workspace; calculation failures throw inside FindMerge
            // instead.
            if (mergeResult == null)
                return;

            // Filled by the directory resolver and later passed to ProcessIncomingChanges, so both
            // work from the same resolutions.
            MergeConflictArray solvedConflicts = new MergeConflictArray();

            // May return a recalculated result when a chosen resolution changes the merge, so
            // every later step must use this value rather than the first one.
            mergeResult = SolvedDirectoryConflicts(
                wkInfo, mount, mergeSource, mergeResult, solvedConflicts,
                applyResult.ChangedTree, mergeProgress, cloakedRulesLoader,
                cmdNotifier, cmdReader);

            // Uses the post-resolution result, so local changes are matched against the final set
            // of merge items.
            List<ChangeInfo> changesInvolvedInMerge =
                CalculateLocalChangesInvolvedInMerge.Calculate(
                    applyResult.AppliedChanges, mergeResult);

            ApplyWorkspaceLocalChanges.ApplyForProcessMerge(
                wkInfo, changesInvolvedInMerge, movedMatching,
                /*bBackingUp*/false);

            ApplyMerge merger = BuildMerge.ApplyMergeForIncomingChangesWithMergeProgressAndProgressNotifier(
                wkInfo,
                mergeProgress,
                new ProgressNotifier(cmdNotifier));

            merger.ProcessIncomingChanges(
                mergeSource,
                null,
                mergeResult,
                mount,
                new MergeSolvedFileConflicts(),
                null,
                solvedConflicts,
                mergeOptions);
        }

        /// <summary>
        /// Order of checks matters: the interactive-conflict test runs first but treats a null
        /// result as having none, so a null result still reaches the cannot-calculate error. A
        /// calculated result whose status is not valid yields null rather than an exception.
        /// </summary>
        public static MergeResult FindMerge(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            MergeSource mergeSource,
            TreeChangedNode changedTree,
            StoreMergeProgress mergeProgress,
            ICloakedRulesLoader cloakedRulesLoader,
            bool bAllowInteractiveConflicts)
        {
            MergeResult mergeResult = Codice.Client.BaseCommands.Merge.FindMerge.Find(
                wkInfo,
                mergeSource,
                mount.Mount,
                changedTree,
                mergeProgress,
                true, //bSkipNotWithNewIdOnIdenticalItemIdConfict
                CmConnection.Get().GetOperationsHandler(),
                CmConnection.Get().GetWorkspaceTreeHandler(),
                cloakedRulesLoader);

            if (!bAllowInteractiveConflicts && HasInteractiveConflicts(mergeResult))
                throw new CmClientException("INCOMING_CHANGES_DONT_MERGE");

            if (mergeResult == null)
                throw new CmClientException("INCOMING_CHANGES_CANNOT_CALCULATE_MERGE");

            if (!IsValidMergeResultStatus.Check(mergeResult))
                return null;

            return mergeResult;
        }

        internal static MergeResolutionOptions BuildDefaultResolutionOptions()
        {
            return new MergeResolutionOptions(
                null,
                MergeContributorType.None,
                false,
                false);
        }

        /// <summary>
        /// The flags combine by bitwise OR: moved files are matched, interactive conflicts are
        /// allowed and the merge is marked as incoming changes; repository info is resolved from
        /// the mount's repository spec.
        /// </summary>
        public static MergeSource BuildMergeSourceFromCsets(MountPoint mount, long srcCset, long dstCset)
        {
            MergeSource mergeSource = new MergeSource();
            mergeSource.mergeOptions = MergeOptions.MatchMovedFiles;
            mergeSource.mergeOptions |= MergeOptions.AllowInteractiveConflicts;
            mergeSource.mergeOptions |= MergeOptions.IncomingChanges;
            mergeSource.repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(mount.RepSpec);
            mergeSource.srcCsetId = srcCset;
            mergeSource.dstCsetId = dstCset;
            return mergeSource;
        }

        /// <summary>
        /// Wraps InteractiveDirConflictsResolver with no result filter; solvedConflicts grows as
        /// conflicts are answered, and the returned result replaces mergeResult for the caller.
        /// </summary>
        public static MergeResult SolvedDirectoryConflicts(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            MergeSource mergeSource,
            MergeResult mergeResult,
            MergeConflictArray solvedConflicts,
            TreeChangedNode changedTree,
            StoreMergeProgress mergeProgress,
            ICloakedRulesLoader cloakedRulesLoader,
            ICmdNotifier cmdNotifier,
            IConsoleReader cmdReader)
        {
            InteractiveDirConflictsResolver resolver = new InteractiveDirConflictsResolver(
                wkInfo,
                cmdNotifier,
                cmdReader,
                mergeProgress,
                new AutomaticConflictConfigurator(string.Empty),
                null);

            return resolver.ResolveConflicts(mergeSource, mergeResult,
                mount, solvedConflicts, changedTree, cloakedRulesLoader);
        }

        /// <summary>
        /// Recursive: true when the tree has a directory conflict other than an xlink one, a
        /// read-only xlink conflict, a file conflict, or when any writable xlink's nested merge
        /// result has one. Example: no top-level conflicts but one writable xlink whose inner
        /// result has a file conflict gives true; a null result or null conflict tree gives false.
        /// </summary>
        static bool HasInteractiveConflicts(MergeResult result)
        {
            if (result == null || result.ResultConflicts == null)
                return false;

            Codice.CM.Common.Merge.MergeTreeResult treeResult = result.ResultConflicts;

            if (treeResult.GetAllDirectoryConflictsWithoutXlinkConflicts().Count > 0)
                return true;

            if (treeResult.ReadonlyXlinkConflicts.Count > 0)
                return true;

            if (treeResult.FileConflicts.Count > 0)
                return true;

            foreach (ClientWritableXlinkConflict writableXlinkConflict
                     in treeResult.WritableXlinkConflicts)
            {
                if (HasInteractiveConflicts(writableXlinkConflict.XlinkMergeResult))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Adapts merge progress to the command notifier: only progress text is forwarded, as raw
        /// messages, while progress ticks and total-work counts are dropped.
        /// </summary>
        class ProgressNotifier : IProgressNotifier
        {
            internal ProgressNotifier(
                ICmdNotifier notifier)
            {
                mCmdNotifier = notifier;
            }

            void IProgressNotifier.NotifyProgress()
            {
            }

            void IProgressNotifier.SetProgressElement(ProgressEventArgs e)
            {
                // A missing notifier or event is ignored instead of throwing.
                if (mCmdNotifier == null || e == null)
                    return;

                mCmdNotifier.NotifyRawMessage(e.ProgressText);
            }

            void IProgressNotifier.SetProgressTotalWork(int totalElements)
            {
            }

            readonly ICmdNotifier mCmdNotifier;
        }
    }
}
