/*
 * Declares the server-side contract for repository item work: reading and writing revision data,
 * check-ins, item history, changeset and tree retrieval, merge and diff calculation, annotation,
 * archiving, locking, bindings files and purge requests. Most methods take a RepId first to pick
 * the repository. The merge methods take a MergeSource instead, GetLockRule takes a repository
 * name, and most purge methods take only a purge Guid. Several operations come as single and batch
 * pairs, where the batch form takes arrays or lists of the single form's parameter types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.Utils;

using Purge = Codice.CM.Common.Purge;

namespace Codice.CM.Interfaces
{
    public interface IItemHandler
    {
        #region Revisions
        /// <summary>
        /// GetRevisionsInfo is the batch form of GetRevisionInfo: it takes a List&lt;long&gt; of
        /// revision ids and returns a List&lt;RevisionInfo&gt;.
        /// </summary>
        RevisionInfo GetRevisionInfo(RepId repId, long revisionId);
        List<RevisionInfo> GetRevisionsInfo(RepId repId, List<long> revisionIds);

        /// <summary>
        /// Returns one DataPacket for a single object, chosen by an EnumDataType and a ulong
        /// segment.
        /// </summary>
        DataPacket GetObjectData(
            RepId repId,
            long objId,
            EnumDataType dataType,
            ulong segment);

        /// <summary>
        /// Batch read that takes arrays of the same element types as GetObjectData's scalar
        /// parameters and returns a single DataPacket rather than one packet per object.
        /// </summary>
        DataPacket GetObjectsData(
            RepId repId,
            long[] revIds,
            EnumDataType[] types,
            ulong[] segments);

        /// <summary>
        /// Write counterpart of GetObjectData. The data argument is the base type
        /// BaseObjectDataInfo, so a caller can pass either of the kinds named in the inline note.
        /// </summary>
        void SetObjectData(
            RepId repId,
            long objId, /* object id */
            BaseObjectDataInfo data, /* attribute or revision info */
            ulong segment);

        /// <summary>
        /// Batch write taking arrays of the same element types as SetObjectData's scalar
        /// parameters.
        /// </summary>
        void SetObjectsData(
            RepId repId,
            long[] objId, /* object id */
            BaseObjectDataInfo[] data, /* attribute or revision infos */
            ulong[] segment);

        /// <summary>
        /// Takes a whole DataPacket, the same type that GetObjectData and GetObjectsData return.
        /// </summary>
        void SetObjectsDataPacket(RepId repId, DataPacket packet);
        void RemoveFilesData(RepId repId, long[] objIds);

        ChildItem[] GetRevisionChildren(
            RepId repId,
            long directoryRevisionId);
        #endregion

        #region Checkins
        /// <summary>
        /// Returns an array of CheckinException values instead of a CheckInResult. It also takes
        /// its own TryCheckinSource and TryCheckinOptions types, so it is a separate call from
        /// CheckIn and not an overload of it.
        /// </summary>
        CheckinException[] TryCheckIn(
            RepId repId,
            long brId,
            ChangedNode changedTree,
            TryCheckinSource tryCiSource,
            TryCheckinOptions options);

        /// <summary>
        /// The two CheckIn overloads differ only in how the new content is given: this one takes a
        /// ChangedNode tree, and the next takes the id of a root revision.
        /// </summary>
        CheckInResult CheckIn(
            RepId repId,
            long brId,
            ChangedNode changedTree,
            CheckinSource ciSource,
            CheckinOptions options);

        CheckInResult CheckIn(
            RepId repId,
            long brId,
            long rootRevId,
            CheckinSource ciSource,
            CheckinOptions options);
        #endregion

        HistoryBase[] GetRevisionHistory(RepId repId, long itemId);
        ItemInfo GetItemInfo(RepId repId, long itemId);
        /// <summary>
        /// Takes an array of item ids and returns a string array of names.
        /// </summary>
        string[] GetLastItemNames(RepId repId, long[] itemIds);

        void ChangeRevisionType(
            RepId repId,
            long itemId,
            EnumRevisionType type);

        /// <summary>
        /// The time window is two long UTC tick values.
        /// </summary>
        BranchExplorerData GetBranchExplorer(
            RepId repId,
            long utcStartTicks,
            long utcEndTicks,
            BranchExplorerOptions options);

        /// <summary>
        /// The array overload pairs a RepId array with a Query array and returns an object array.
        /// ExecuteQuery takes a raw query string and returns nothing.
        /// </summary>
        object ExecuteSimpleQuery(RepId repId, Query query);
        object[] ExecuteSimpleQuery(RepId[] repIds, Query[] queries);
        void ExecuteQuery(RepId repId, string query);
        RevisionInfo ResolveRevSpec(RepId repId, RevSpec spec);

        #region Changesets

        void UpdateObject(RepId repId, RepObjectInfo repObjInfo);

        /// <summary>
        /// GetChangesetInfo is overloaded by changeset number (long) and by changeset Guid.
        /// GetChangesetsInfo has a List&lt;long&gt; form here and an IList&lt;Guid&gt; form further
        /// down.
        /// </summary>
        ChangesetInfo GetChangesetInfo(RepId repId, long csNumber);

        List<ChangesetInfo> GetChangesetsInfo(
            RepId repId,
            List<long> csNumbers);

        ChangesetInfo GetChangesetInfo(RepId repId, Guid csGuid);

        #endregion

        #region Merge results

        MergeResult CalculateMerge(MergeSource mergeSource);

        /// <summary>
        /// Unlike CalculateMerge, MergeTo also takes a comment and a triggers Guid, and it returns
        /// a MergeToResult.
        /// </summary>
        MergeToResult MergeTo(
            MergeSource mergeSource,
            string comment,
            Guid triggersGuid);

        /// <summary>
        /// GetAnnotate starts from a RevisionInfo. The two graph variants instead take a RepId plus
        /// a branch or changeset id, an item id and a revision id.
        /// </summary>
        AnnotateNode GetAnnotate(RevisionInfo revInfo);

        AnnotateNode GetAnnotateGraphForBranchDifferences(
            RepId repId,
            long brId,
            long itemId,
            long revId);

        AnnotateNode GetAnnotateGraphForChangesetDifferences(
            RepId repId,
            long csetId,
            long itemId,
            long revId);
        #endregion

        /// <summary>
        /// ArchiveData takes an array of ArchiveSegment, a volume Guid, a comment and a base file
        /// name. UnarchiveData takes only revision ids.
        /// </summary>
        void ArchiveData(
            RepId repId,
            ArchiveSegment[] segments,
            Guid volume,
            string comment,
            string baseFileName);

        void UnarchiveData(RepId repId, long[] revIds);

        ChangesetInfo GetFirstChangesetOnBranch(RepId repId, long brId);
        ChangesetInfo GetParentChangesetForBranch(RepId repId, long brId);

        ChangesetInfo GetLastChangesetOnBranch(RepId repId, long brId);

        ChangesetInfo GetNewestChangesetForRepository(RepId repId);

        TreeNode GetChangesetTree(
            RepId repId,
            long csetNumber,
            string cmpath,
            TreeOptions options);

        /// <summary>
        /// Cloaked variant of GetChangesetTree. It adds a list of cloaked rule strings, a mount
        /// path and CloakedOptions. The same extra parameters appear on the other Cloaked methods
        /// below.
        /// </summary>
        TreeNode GetChangesetCloakedTree(
            RepId repId,
            long csetNumber,
            string cmpath,
            TreeOptions treeOptions,
            List<string> cloakedRules,
            string mountPath,
            CloakedOptions cloakedOptions);

        /// <summary>
        /// Unlike the changeset-number tree methods, the branch-based ones return SelectorContent
        /// rather than TreeNode.
        /// </summary>
        SelectorContent GetLastChangesetTreeOnBranch(
            RepId repId,
            long brId,
            string cmpath,
            TreeOptions options);

        SelectorContent GetLastChangesetCloakedTreeOnBranch(
            RepId repId,
            long brId,
            string cmpath,
            TreeOptions treeOptions,
            List<string> cloakedRules,
            string mountPath,
            CloakedOptions cloakedOptions);

        TreeNode GetChangesetTreeForRevision(
            RepId repId,
            long revId,
            TreeOptions options);

        TreeNode GetChangesetTreeForRevisionByRevSpec(
            RepId repId,
            RevSpec revSpec,
            TreeOptions options);

        TreeNode GetChangesetCloakedTreeForRevisionByRevSpec(
            RepId repId,
            RevSpec revSpec,
            string cmPath,
            TreeOptions treeOptions,
            List<string> cloakedRules,
            string mountPath,
            CloakedOptions cloakedOptions);

        TreeNode GetPartialChangesetTree(RepId repId, long csetId);

        /// <summary>
        /// Returns a non-generic IList sized by the int argument.
        /// </summary>
        IList GetNewRepositoryIds(RepId repId, int size);

        DiffResult Diff(
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            DiffModifiers flags);

        /// <summary>
        /// DiffWithChanges extends Diff with a ChangedNode for each side and a MergeCloakedInfo.
        /// SubtreeDiff instead limits the diff with a cmPath.
        /// </summary>
        DiffResult DiffWithChanges(
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            ChangedNode srcChangedTree,
            ChangedNode dstChangedTree,
            DiffModifiers flags,
            MergeCloakedInfo cloakedInfo);

        DiffResult SubtreeDiff(
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            string cmPath,
            DiffModifiers flags);

        void MoveChangeset(RepId repId, long changesetId, long branchId);
        /// <summary>
        /// DeleteChangeset returns a bool, while MoveChangeset returns nothing.
        /// </summary>
        bool DeleteChangeset(RepId repId, long changesetId);

        void ResetRepositoryDateIfEmpty(RepId repId, ulong utcTimeTicks);

        IList<ChangesetInfo> GetChangesetsInfo(
            RepId repId,
            IList<Guid> csets);

        /// <summary>
        /// Head queries return IList&lt;ChangesetInfo&gt;. GetUnlinkedFromBaseChangesets takes two
        /// lists of changeset ids: the bases and the heads.
        /// </summary>
        IList<ChangesetInfo> GetNotMergedHeadsOnBranch(RepId repId, long brId);

        IList<ChangesetInfo> GetUnlinkedFromBaseChangesets(
            RepId repId,
            IList<long> baseCsets,
            IList<long> heads);

        /// <summary>
        /// Returns merge links from a ulong UTC tick value onward.
        /// </summary>
        IList<MergeLink> GetMergeLinks(RepId repId, ulong fromUtcTicks);

        /// <summary>
        /// Takes a MergeSource, not a RepId, like CalculateMerge.
        /// </summary>
        TreeNode GetChangesetTreeForVirtualRevision(
            MergeSource mergeSource,
            long itemId);

        Guid[] GetObjectGuids(RepId repId, long[] objIds);

        /// <summary>
        /// The only lock-rule method that takes a repository name string instead of a RepId.
        /// </summary>
        LockRule GetLockRule(string repname);

        /// <summary>
        /// AddLockRule takes a dryRun flag alongside the new rule text.
        /// </summary>
        void AddLockRule(
            RepId repId,
            string newRule,
            bool dryRun);

        void LockItems(RepId repId, LockRepSource lockSource);

        /// <summary>
        /// The extended variant takes its own source type plus LockOptions. EditLockedItems also
        /// takes a branch id, a workspace Guid and an EditLockType.
        /// </summary>
        void LockExtendedItems(
            RepId repId,
            ExtendedLockRepSource lockSource,
            LockOptions options);

        void EditLockedItems(
            RepId repId,
            long brId,
            LockRepItem[] items,
            Guid wkGuid,
            EditLockType editLockType);

        #region History

        /// <summary>
        /// Returns merges for an object, filtered by ObjectType and MergeChangeType.
        /// </summary>
        RevisionMerge[] GetRevisionMerges(
            RepId repId,
            long objId,
            ObjectType type,
            MergeChangeType changeType);

        #endregion

        #region Bindings

        List<FileWithSize> ListBindingsFiles(RepId repId);

        /// <summary>
        /// Upload takes one ObjectDataInfoWithSize. Download takes a list of names and returns them
        /// together in one DataPacket.
        /// </summary>
        void UploadBindingsFile(
            RepId repId,
            ObjectDataInfoWithSize file);

        DataPacket DownloadBindingsFiles(
            RepId repId,
            List<string> names);

        #endregion Bindings

        #region Purge REST API

        /// <summary>
        /// Purge types come from the Codice.CM.Common.Purge namespace through the Purge alias.
        /// RegisterPurgeRequest returns a Guid. The unregister, report and execute calls take a
        /// Guid of that same type, and the two Try methods report the outcome as a bool.
        /// </summary>
        Guid RegisterPurgeRequest(
            RepId repId,
            List<Purge.PurgeFileTypeRequest> fileTypes);

        bool TryUnregisterPurgeRequest(Guid purgeId);

        Purge.PurgeReport GetPurgeReport(
            Guid purgeId,
            Purge.PurgeReportOptions options);

        /// <summary>
        /// Paged history: start and limit select the page, and OrderType sets the sort.
        /// </summary>
        Purge.PurgeHistoryResult GetPurgeHistory(
            int start,
            int limit,
            OrderType sort,
            Purge.PurgeHistoryOptions options);

        bool TryExecutePurge(Guid purgeId);

        #endregion
    }
}
