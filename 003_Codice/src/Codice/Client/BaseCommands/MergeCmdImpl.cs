/*
 * Carries out the merge steps a client command needs. It decides whether a merge is starting, runs
 * a server-side merge-to, calculates or reloads a merge result, and applies a filtered result to a
 * mount. Merge results and solved conflicts can be kept in files between runs through
 * MergeStorage. A later call given the same files therefore resumes from the saved result instead
 * of recalculating it. Null or empty file paths turn this saving off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using Codice.Client.Common;
using Codice.Client.Common.Threading;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands
{
    public class MergeCmdImpl : CmdImpl
    {
        public MergeCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {
        }

        /// <summary>
        /// Checks run in a fixed order. Any solved conflict means the merge is already under way. A
        /// nonzero destination branch id counts as starting regardless of stored progress.
        /// Otherwise the merge is starting only if no merge is in progress on the mount and the
        /// current one has not completed.
        /// </summary>
        public static bool IsStartingMerge(
            StoreMergeProgress storeMergeProgress,
            MountPoint mount,
            MergeSource mergeSource,
            MergeConflictArray solvedConflicts)
        {
            if (solvedConflicts != null && solvedConflicts.Count > 0)
                return false;

            if (mergeSource.dstBrId != 0)
                return true;

            if (storeMergeProgress.IsMergeInProgress(mount))
                return false;

            return !storeMergeProgress.IsCurrentMergeCompleted(mount, mergeSource);
        }

        /// <summary>
        /// Merges on the server, runs the after-triggers for the same transaction guid, and reports
        /// the created changeset id. It always returns 0, and exceptions from the server calls
        /// propagate to the caller.
        /// </summary>
        public int ExecuteInternalServerSideMergeTo(
            MergeSource mergeSource,
            string comment)
        {
            // The new guid identifies the transaction for both MergeTo and ExecuteAfterTrigger.
            // Its two halves fill the Id and ItemId of the revision attached to the root changed
            // node, which has an empty path and Normal status and is set as wkChanges.
            System.Guid trnGuid = Guid.NewGuid();
            RevisionInfo dummyRevInfo = new RevisionInfo();
            Utils.ConfigurationSection.GuidToLongs(trnGuid, out dummyRevInfo.Id, out dummyRevInfo.ItemId);
            mergeSource.wkChanges = new CM.Common.Tree.ChangedNode("", dummyRevInfo, TreeNodeStatus.Normal);

            string server = mergeSource.repInfo.Server;

            MergeToResult result =
                Codice.Client.Common.CmConnection.Get().GetItemHandler(server)
                    .MergeTo(mergeSource, comment, trnGuid);

            Codice.Client.Common.CmConnection.Get().GetTriggerHandler(server)
                .ExecuteAfterTrigger(trnGuid);

            NotifyRawMessage(
                string.Format(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CreatedChangesetNumber),
                result.CreatedChangesetId), "CHANGESET", result.CreatedChangesetId);

            return 0;
        }

        /// <summary>
        /// A result already saved in mergeResultFile wins. The given solved conflicts are applied
        /// to it, and it is returned with nothing recalculated or written. Only when no saved
        /// result exists is the merge found again and both files written back.
        /// </summary>
        public MergeResult GetMergeResult(
            WorkspaceInfo wkInfo,
            MergeSource mergeSource,
            MountPoint mount,
            TreeChangedNode changedTree,
            StoreMergeProgress storeMergeProgress,
            ICloakedRulesLoader cloakedRulesLoader,
            MergeConflictArray solvedConflicts,
            string mergeResultFile,
            string solvedConflictsFile)
        {
            MergeResult result = MergeStorage.ReadMergeResult(mergeResultFile);

            if (result != null)
            {
                SolvedConflicts.Update(result, solvedConflicts);
                return result;
            }

            result = FindMerge(
                wkInfo, mergeSource, mount,
                changedTree, storeMergeProgress,
                solvedConflicts, cloakedRulesLoader);

            SaveSolvedConflict(result, solvedConflicts, mergeResultFile, solvedConflictsFile);

            return result;
        }

        /// <summary>
        /// Delegates to FindWithSolvedConflicts with the operations and workspace tree handlers
        /// from the shared connection. Unlike GetMergeResult, it reads and writes no files.
        /// </summary>
        public MergeResult FindMerge(
            WorkspaceInfo wkInfo,
            MergeSource mergeSource,
            MountPoint mount,
            TreeChangedNode changedTree,
            StoreMergeProgress storeMergeProgress,
            MergeConflictArray resolvedConflicts,
            ICloakedRulesLoader cloakedRulesLoader)
        {
            return Merge.FindMerge.FindWithSolvedConflicts(
                wkInfo,
                mergeSource,
                mount,
                changedTree,
                storeMergeProgress,
                resolvedConflicts,
                false,
                Client.Common.CmConnection.Get().GetOperationsHandler(),
                Client.Common.CmConnection.Get().GetWorkspaceTreeHandler(),
                cloakedRulesLoader);
        }

        /// <summary>
        /// The result is first narrowed by MergeResultFilter using the mount and
        /// fileConflictsToResolve. ApplyMerge then receives both the filtered result and the full
        /// original one, plus a new solved-file-conflicts object created for each call.
        /// </summary>
        public bool ProcessMerges(
            ApplyMerge applyMerge,
            MergeSource mergeSource,
            MergeResult mergeResult,
            MountPointWithPath mount,
            IList solvedConflicts,
            MergeResolutionOptions resolutionOptions,
            MergeFileCheckoutMode fileCheckoutMode,
            List<string> fileConflictsToResolve,
            List<ItemError> errors)
        {
            MergeResult filteredResult =
                MergeResultFilter.FilterChangedOnSourceAndDestination(
                    mergeResult,
                    mount,
                    fileConflictsToResolve,
                    true);

            return applyMerge.ProcessMerges(
                mergeSource,
                filteredResult,
                mergeResult,
                mount,
                new MergeSolvedFileConflicts(),
                null,
                solvedConflicts,
                resolutionOptions,
                fileCheckoutMode,
                errors);
        }

        /// <summary>
        /// The solved-conflicts path controls both writes. Without it neither file is written, even
        /// when mergeResultFile is set.
        /// </summary>
        public static void SaveSolvedConflict(
            MergeResult result,
            MergeConflictArray solvedConflicts,
            string mergeResultFile,
            string solvedConflictsFile)
        {
            if (string.IsNullOrEmpty(solvedConflictsFile))
                return;

            MergeStorage.SaveSolvedConflicts(solvedConflictsFile, solvedConflicts);
            MergeStorage.SaveMergeResult(mergeResultFile, result);
        }

        /// <summary>
        /// With no path, or when the file does not exist, the result is an empty array, so a first
        /// run starts with no solved conflicts.
        /// </summary>
        public static MergeConflictArray GetSolvedConflicts(string solvedConflictsFile)
        {
            if (string.IsNullOrEmpty(solvedConflictsFile))
                return new MergeConflictArray();

            return new MergeConflictArray(
                new ArrayList(MergeStorage.ReadSolvedConflicts(solvedConflictsFile)));
        }
    }

    /// <summary>
    /// File helpers in which a null or empty path means no saving. Reads then return null or an
    /// empty list, and writes do nothing.
    /// </summary>
    static class MergeStorage
    {
        internal static MergeResult ReadMergeResult(string mergeResultFile)
        {
            if (!IsValidFile(mergeResultFile) || !BaseServices.FileExists(mergeResultFile))
            {
                return null;
            }
            return SerializeWithClientWritableXlinks.Deserialize.ForMergeResult(mergeResultFile);
        }

        /// <summary>
        /// A null result leaves any existing merge result file untouched.
        /// </summary>
        internal static void SaveMergeResult(string mergeResultFile, MergeResult result)
        {
            if (result == null)
                return;

            if (!IsValidFile(mergeResultFile))
                return;

            SerializeWithClientWritableXlinks.Serialize.ForMergeResult(mergeResultFile, result);
        }

        internal static IList ReadSolvedConflicts(string solvedConflictsFile)
        {
            if (!IsValidFile(solvedConflictsFile) || !BaseServices.FileExists(solvedConflictsFile))
            {
                return new ArrayList();
            }
            return SerializeWithClientWritableXlinks.Deserialize.ForSolvedConflicts(solvedConflictsFile);
        }

        internal static void SaveSolvedConflicts(string solvedConflictsFile, MergeConflictArray solvedConflicts)
        {
            // A null list leaves the file as it was, unlike an empty list, which rewrites it.
            if (solvedConflicts == null)
                return;

            if (!IsValidFile(solvedConflictsFile))
                return;

            // An empty conflict list is not serialized. Instead the file is deleted if present and
            // recreated with zero bytes, so it still exists afterwards but holds no data.
            if (solvedConflicts.Count == 0)
            {
                if (BaseServices.FileExists(solvedConflictsFile))
                    BaseServices.DeleteFile(solvedConflictsFile);

                // Write an empty file.
                BaseServices.WriteFile(solvedConflictsFile, new byte[] { });
                return;
            }

            SerializeWithClientWritableXlinks.Serialize.ForSolvedConflicts(solvedConflictsFile, solvedConflicts);
        }

        private static bool IsValidFile(string filePath)
        {
            return filePath != null && filePath != String.Empty;
        }
    }
}
