/*
 * Contract for the operations that change a workspace: add, check in, shelve, checkout, remove,
 * move, copy, revision-type changes, xlink edits, locks, loads and merge-link bookkeeping.
 * OpCheckIn and OpShelve take one CheckinOperationData, and OpMergeTo takes only a merge source
 * and a comment. Every other member takes the WorkspaceInfo it acts on as its first argument.
 * Several queries come in pairs: one form works on a single mount point, and the other returns
 * results grouped in a dictionary keyed by mount point.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;

using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.Client.Commands
{
    public interface IOperationsHandler
    {
        /// <summary>
        /// Adds several items in one call from a list of AddInfo entries and reports the outcome in
        /// a single WkAddResult.
        /// </summary>
        WkAddResult AddItem(
            WorkspaceInfo wkInfo,
            List<AddInfo> info,
            OpAddOptions options);

        void OpCleanMergeLinks(
            WorkspaceInfo wkInfo);

        /// <summary>
        /// Check-in and shelve share the same input type, CheckinOperationData, and the same result
        /// type, WkCheckInResult.
        /// </summary>
        WkCheckInResult OpCheckIn(CheckIn.CheckinOperationData ciData);
        WkCheckInResult OpShelve(CheckIn.CheckinOperationData ciData);

        WkCheckoutResult OpCheckout(
            WorkspaceInfo wkInfo,
            string[] paths,
            OpCheckoutOptions options);

        /// <summary>
        /// Checkout for a merge file conflict, addressed by mount and workspace path, with the
        /// source revision. The caller supplies and owns the modifiableXlinkCache string set.
        /// </summary>
        WkCheckoutResult OpCheckoutMergeFileConflict(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            string wkPath,
            RevisionInfo srcRevInfo,
            HashSet<string> modifiableXlinkCache);

        void OpRebaseCheckedOutItem(
            WorkspaceInfo wkInfo,
            RevisionInfo rebasedRevision,
            string path);

        /// <summary>
        /// Paths and protections arrive as two separate lists rather than as pairs.
        /// </summary>
        void OpSetItemFsProtection(
            WorkspaceInfo wkInfo,
            IList<string> paths,
            IList<int> fsProtections);

        MergeResult OpFindMergeFromToWorkspace(
            WorkspaceInfo wkInfo,
            MergeSource mergeSource,
            ChangedNode mountChangedNode);

        /// <summary>
        /// The only member not scoped by a WorkspaceInfo; it works from the merge source and a
        /// comment string alone.
        /// </summary>
        MergeToResult OpMergeTo(MergeSource mergeSource, string comment);

        /// <summary>
        /// The per-mount form returns an array, while the overload below without a mount returns
        /// lists grouped in a dictionary keyed by MountPoint.
        /// </summary>
        PendingMergeLink[] GetPendingMergesToCheckin(
            WorkspaceInfo wkInfo,
            MountPoint mount);

        IDictionary<MountPoint, IList<PendingMergeLink>> GetPendingMergesToCheckin(
            WorkspaceInfo wkInfo);

        /// <summary>
        /// Returns a single link for one mount; GetInProgressMergeLinks below gives at most one
        /// link per MountPoint key.
        /// </summary>
        PendingMergeLink GetInProgressMergeLink(
            WorkspaceInfo wkInfo,
            MountPoint mount);

        bool IsIncomingChangesInProgress(WorkspaceInfo wkInfo);

        IDictionary<MountPoint, PendingMergeLink> GetInProgressMergeLinks(
            WorkspaceInfo wkInfo);

        /// <summary>
        /// The dictionary form groups IList values by MountPoint, while the per-mount overload
        /// below returns a concrete List.
        /// </summary>
        IDictionary<MountPoint, IList<PendingMergeLink>> GetAllPendingMergeLinks(
                    WorkspaceInfo wkInfo);

        List<PendingMergeLink> GetAllPendingMergeLinks(
            WorkspaceInfo wkInfo,
            MountPoint mount);

        void UpdateCheckoutBranch(
            WorkspaceInfo wkInfo,
            BranchInfo targetBranch);

        void OpRemove(
            WorkspaceInfo wkInfo,
            string[] paths,
            OpRemoveOptions options);

        void OpMove(
            WorkspaceInfo wkInfo,
            string srcpath,
            string dstpath,
            OpMoveOptions options);

        void OpCopy(
            WorkspaceInfo wkInfo,
            IList<WorkspaceTreeNode> copiedWkNodes);

        /// <summary>
        /// Two overloads: one addresses the item by workspace path, the other by mount point and
        /// item id.
        /// </summary>
        void OpChangeRevisionType(
            WorkspaceInfo wkInfo,
            string path,
            EnumRevisionType revType);

        void OpChangeRevisionType(
            WorkspaceInfo wkInfo,
            MountPointWithPath mount,
            long itemId,
            EnumRevisionType revType);

        void OpUnloadItem(
            WorkspaceInfo wkInfo,
            string path);

        void OpMoveWithoutCreatingChanges(
            WorkspaceInfo wkInfo,
            string srcpath,
            string dstpath);

        /// <summary>
        /// Xlink creation and edits each return a WkTriggerResult; creation also takes an item
        /// file-system protection value.
        /// </summary>
        WkTriggerResult CreateXlink(
            WorkspaceInfo wkInfo,
            string path,
            ClientXlink xlink,
            int itemFsProtection);

        WkTriggerResult EditXlink(
            WorkspaceInfo wkInfo,
            string path,
            ClientXlink xlink);

        /// <summary>
        /// Takes paths and xlinks as two separate lists.
        /// </summary>
        WkTriggerResult EditXlinks(
            WorkspaceInfo wkInfo,
            List<string> paths,
            List<ClientXlink> xlinks);
        void OpGenerateStructureChange(
            WorkspaceInfo wkInfo,
            string cmPath);

        void OpCleanStructureChanges(
            WorkspaceInfo wkInfo);

        void LockNonCheckedOutItems(
            WorkspaceInfo wkInfo,
            List<string> paths);

        /// <summary>
        /// Paths and revision infos are passed as two separate lists.
        /// </summary>
        void LockCopiedItems(
            WorkspaceInfo wkInfo,
            IList<string> paths,
            IList<RevisionInfo> revInfos);

        /// <summary>
        /// Reports failures through its arguments rather than a return value: errors is a list the
        /// caller passes in, and failedNodes is an out parameter that C# requires the method to
        /// assign before returning.
        /// </summary>
        void TryLockCopiedItems(
            WorkspaceInfo wkInfo,
            List<WorkspaceTreeNode> wkNodes,
            List<ItemError> errors,
            out List<WorkspaceTreeNode> failedNodes);

        void UnLockItems(
                    WorkspaceInfo wkInfo,
                    IList<string> paths,
                    IList<RevisionInfo> revInfos);

        /// <summary>
        /// Same shape as UnLockItems, with an explicit mount added.
        /// </summary>
        void UnLockMountItems(
                WorkspaceInfo wkInfo,
                MountPointWithPath mount,
                IList<string> paths,
                IList<RevisionInfo> revInfos);

        void OpLoadItems(
            WorkspaceInfo wkInfo,
            IList<WorkspaceTreeNode> loadedNodes);

        /// <summary>
        /// Returns the resulting ClientXlink. UpdateExpansionRulesWithoutCreatingChange takes the
        /// same arguments and returns nothing.
        /// </summary>
        ClientXlink UpdateXlinkExpansionRules(
            WorkspaceInfo wkInfo,
            string xlinkPath,
            IList<ExpansionRule> rules);

        void UpdateExpansionRulesWithoutCreatingChange(
            WorkspaceInfo wkInfo,
            string xlinkPath,
            IList<ExpansionRule> rules);

        /// <summary>
        /// Takes merges grouped by MountPointId, not by MountPoint as the merge-link queries above
        /// do.
        /// </summary>
        void OpCleanMerges(
            WorkspaceInfo wkInfo,
            Dictionary<MountPointId, List<PendingMergeLink>> merges);

        /// <summary>
        /// Receives an ITransactionManager from the caller along with the file timestamp entries.
        /// </summary>
        void UpdateLocalTimestamps(
            WorkspaceInfo wkInfo,
            List<FileWithContentUnchangedAndTimestampModified> fileTimestamps,
            ITransactionManager trManager);
    }
}
