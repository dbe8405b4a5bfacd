/*
 * Walks the unsolved directory conflicts of a merge result one at a time. It applies a configured
 * resolution when the configurator supplies one, and otherwise prompts at the console for skip,
 * destination, source or, for rename conflicts, a new name. When a resolution changes the merge,
 * the merge is recalculated with every conflict solved so far and the queue is rebuilt from the
 * new result, because recalculation can add or remove conflicts. After the top level, each
 * resolved writable xlink conflict goes through the same process against its own nested merge. The
 * caller's solved-conflicts array is appended to throughout, and the final merge result is
 * returned.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.GameUI.Merge;
using Codice.Client.Commands;
using Codice.Client.Commands.Merge;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;

namespace Codice.Client.Cm.Commands.Merge
{
    internal class InteractiveDirConflictsResolver
    {
        /// <summary>
        /// Optional hook run on each recalculated merge result, before the conflict queue is
        /// rebuilt from it.
        /// </summary>
        public interface IFilterMergeResult
        {
            void Filter(
                MountPointWithPath mount,
                MergeResult mergeResult);
        }

        public InteractiveDirConflictsResolver(
            WorkspaceInfo wkInfo,
            ICmdNotifier cmdNotifier,
            IConsoleReader cmdReader,
            StoreMergeProgress storeMergeProgress,
            AutomaticConflictConfigurator configurator,
            IFilterMergeResult filter)
        {
            mConfigurator = configurator;
            mCmdNotifier = cmdNotifier;
            mCmdReader = cmdReader;
            mWkInfo = wkInfo;
            mMergeProgress = storeMergeProgress;
            mFilter = filter;
        }

        /// <summary>
        /// Returns mergeResult unchanged when there is no merge source or no conflicts.
        /// </summary>
        public MergeResult ResolveConflicts(
            MergeSource mergeSource,
            MergeResult mergeResult,
            MountPointWithPath mount,
            MergeConflictArray solvedConflicts,
            Codice.Client.Commands.Tree.TreeChangedNode changedTree,
            Codice.Client.Commands.ICloakedRulesLoader cloakedRulesLoader)
        {
            MergeResult result = mergeResult;

            if (mergeSource == null ||
                MergeConflictsAre.Empty(mergeResult))
                return result;

            List<MergeConflict> unsolvedDirConflicts =
                result.ResultConflicts.GetUnsolvedDirectoryConflicts();

            IOperationsHandler operationsHandler =
                CmConnection.Get().GetOperationsHandler();

            IWorkspaceTreeHandler wkTreeHanlder =
                CmConnection.Get().GetWorkspaceTreeHandler();

            bool bIsCherrypickMerge = MergeOptionsChecker.IsCherrypick(mergeSource.mergeOptions);

            Queue conflictsQueue = GenerateConflictsQueue(result);

            // The loop ends only when the queue is empty: a skipped conflict goes to the back and
            // is asked again after the others.
            while (conflictsQueue.Count > 0)
            {
                DirectoryConflict conflict = conflictsQueue.Dequeue() as DirectoryConflict;

                if (!ResolveConflict(conflict, mount, bIsCherrypickMerge))
                {
                    conflictsQueue.Enqueue(conflict);
                    continue;
                }

                TrackMergeEvent.DirectoryConflict(mount.RepSpec, conflict);

                // Prevents a duplicate entry when a conflict comes through the loop again, for
                // example after a failed recalculation put it back in the queue.
                if (!solvedConflicts.Contains(conflict))
                {
                    solvedConflicts.Add(conflict);
                }

                // Resolutions that do not alter the merge need no recalculation; the loop moves on
                // to the next queued conflict.
                if (!conflict.IsResolved() || !conflict.ResolutionChangesMergeResult())
                    continue;

                // The merge source carries the solved list, so the recalculation takes earlier
                // decisions into account.
                mergeSource.PreviousSolvedConflicts = solvedConflicts;

                try
                {
                    result = FindMerge.FindWithSolvedConflicts(
                        mWkInfo,
                        mergeSource,
                        mount.Mount,
                        changedTree,
                        mMergeProgress,
                        solvedConflicts,
                        false,
                        operationsHandler,
                        wkTreeHanlder,
                        cloakedRulesLoader);
                }
                catch (CmConflictCannotBeResolvedException e)
                {
                    mCmdNotifier.NotifyError(e.Message);

                    // The chosen resolution cannot be applied: put the conflict back
                    // as unresolved so the user can pick a different resolution.
                    conflictsQueue.Enqueue(conflict);
                    solvedConflicts.RemoveAt(solvedConflicts.Count - 1);
                    continue;
                }

                if (mFilter != null)
                    mFilter.Filter(mount, result);

                unsolvedDirConflicts.Remove(conflict);

                // Rebuilt from the new result because the old queue may hold conflicts that no
                // longer exist or lack new ones.
                conflictsQueue = GenerateConflictsQueue(result);
            }

            // With no writable xlink conflicts there is no nested merge to resolve.
            if (result.ResultConflicts.WritableXlinkConflicts.Count == 0)
            {
                return result;
            }

            // Unresolved xlink conflicts are left as they are. For each resolved one, its nested
            // merge is resolved recursively against a mount built from the xlink, using the
            // xlink's own solved list, and the returned nested result replaces the old one.
            foreach (ClientWritableXlinkConflict xlinkConflict in
                     result.ResultConflicts.WritableXlinkConflicts)
            {
                if (!xlinkConflict.IsResolved())
                {
                    continue;
                }

                MountPointWithPath xlinkMount =
                    XlinkMountPointBuilder.BuildXlinkMountPointWithServerPath(xlinkConflict, mount);

                xlinkConflict.XlinkMergeResult = ResolveConflicts(
                    xlinkConflict.XlinkMergeSource,
                    xlinkConflict.XlinkMergeResult,
                    xlinkMount,
                    xlinkConflict.ResolvedConflicts,
                    changedTree,
                    cloakedRulesLoader);
            }

            return result;
        }

        /// <summary>
        /// Copies the unsolved directory conflicts into a new queue in list order; a null result,
        /// conflict tree or list gives an empty queue, which ends the caller's loop at once.
        /// </summary>
        Queue GenerateConflictsQueue(MergeResult mergeResult)
        {
            Queue queue = new Queue();

            if (mergeResult == null ||
                mergeResult.ResultConflicts == null)
            {
                return queue;
            }

            IList conflictList = mergeResult.ResultConflicts.GetUnsolvedDirectoryConflicts();

            if (conflictList == null)
                return queue;

            foreach (DirectoryConflict conflict in conflictList)
            {
                queue.Enqueue(conflict);
            }

            return queue;
        }

        /// <summary>
        /// Prints a conflict header and the conflict's description, whose wording depends on
        /// whether the merge is a cherry-pick, before asking for a resolution.
        /// </summary>
        bool ResolveConflict(
            DirectoryConflict conflict, 
            MountPointWithPath mount,
            bool bIsCherrypickMerge)
        {
            mCmdNotifier.NotifyMessage(
                string.Format("\n{0}", BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.LABEL_CONFLICT_DETECTED)));

            mCmdNotifier.NotifyMessage(
                MergePrinter.GetConflictString(conflict, mount, bIsCherrypickMerge));

            return ResolveConflict(conflict);
        }

        /// <summary>
        /// Returns true once the conflict is resolved and false only on an explicit skip. Input is
        /// trimmed and lowercased, so " DST " becomes "dst" and keeps the destination. Input that
        /// matches no option changes nothing, and the prompt repeats.
        /// </summary>
        bool ResolveConflict(DirectoryConflict conflict)
        {
            if (TryConfiguredResolution(conflict))
            {
                mCmdNotifier.NotifyMessage(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.LABEL_CONFIGURED_RESOLUTION));
                return true;
            }

            do
            {
                mCmdNotifier.NotifyMessage(string.Format(
                    "{0} \n\t0. {1}  1. {2}  2. {3}",
                    string.Format(BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.LABEL_CONFLICT_RESOLVE_CONFLICT),
                        conflict.SrcDiff.Path),
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.LABEL_CONFLICT_SKIP_OPTION),
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.LABEL_CONFLICT_DESTINATION_OPTION),
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.LABEL_CONFLICT_SOURCE_OPTION)));

                // Only conflicts that support renaming get the extra option line and accept "3".
                bool bIsRenameConflict = conflict is IRenameResolution;

                if (bIsRenameConflict)
                {
                    mCmdNotifier.NotifyMessage(string.Format("\t{0}",
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.LABEL_CONFLICT_RENAME_DEST_OPTION)));
                }

                string strResolution = mCmdReader.ReadLine();

                strResolution = strResolution.Trim().ToLower();

                if (strResolution == "skip" || strResolution == "0")
                {
                    return false;
                }

                if (strResolution == "1" || strResolution == BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.LABEL_CONFLICT_DESTINATION_OPTION) ||
                    strResolution == "dst")
                {
                    (conflict as IKeepSrcDstResolution).KeepDestination();
                }

                if (strResolution == "2" || strResolution == BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.LABEL_CONFLICT_SOURCE_OPTION) ||
                    strResolution == "src")
                {
                    (conflict as IKeepSrcDstResolution).KeepSource();
                }

                if (bIsRenameConflict)
                {
                    if (strResolution == "3")
                    {
                        mCmdNotifier.NotifyMessage(BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.LABEL_CONFLICT_PATH_TYPE));
                        // The new name is trimmed but not lowercased, so its case is kept.
                        strResolution = mCmdReader.ReadLine().Trim();
                        (conflict as IRenameResolution).RenameDestination(strResolution);
                    }
                }
            }
            while (!conflict.IsResolved());

            return true;
        }

        /// <summary>
        /// A configured keep-source or keep-destination choice is applied without prompting; any
        /// other resolution type returns false and the caller falls back to the console.
        /// </summary>
        bool TryConfiguredResolution(DirectoryConflict conflict)
        {
            MergeContributorType resolutionType = mConfigurator.GetResolutionType(conflict);

            if (resolutionType == MergeContributorType.KeepSource)
            {
                (conflict as IKeepSrcDstResolution).KeepSource();
                return true;
            }

            if (resolutionType == MergeContributorType.KeepDestination)
            {
                (conflict as IKeepSrcDstResolution).KeepDestination();
                return true;
            }

            return false;
        }

        readonly WorkspaceInfo mWkInfo;
        readonly StoreMergeProgress mMergeProgress;
        readonly ICmdNotifier mCmdNotifier;
        readonly AutomaticConflictConfigurator mConfigurator;
        readonly IConsoleReader mCmdReader;
        /// <summary>
        /// May be null; ResolveConflicts then skips filtering.
        /// </summary>
        readonly IFilterMergeResult mFilter;
    }
}
