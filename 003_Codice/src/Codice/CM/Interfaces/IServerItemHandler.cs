/*
 * Declares the repository-content calls of the server: revision and item metadata, object data by
 * segment, check-in and trial check-in, queries, changeset lookups and trees, diffs, merges,
 * annotations, archiving, locks, binding files and purges. Every call takes orgId first and ends
 * with trId, the caller's SEID and clientMachine. Most calls name a repository with a RepId. The
 * merge calls and GetChangesetTreeForVirtualRevision take a MergeSource instead, GetAnnotate takes
 * a RevisionInfo, and GetLockRule takes a repository name. Three purge calls take only a purge
 * Guid, and GetPurgeHistory takes neither. Several reads come in single and batch forms, and
 * several tree calls have a cloaked form.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Interfaces
{
    public interface IServerItemHandler
    {
        /// <summary>
        /// Single form: one long revision id returns one RevisionInfo.
        /// </summary>
        Codice.CM.Common.RevisionInfo GetRevisionInfo(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long revisionId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Batch form of GetRevisionInfo: a List&lt;long&gt; goes in and a List&lt;RevisionInfo&gt;
        /// comes out.
        /// </summary>
        List<Codice.CM.Common.RevisionInfo> GetRevisionsInfo(
            uint orgId,
            Codice.CM.Common.RepId repId,
            List<long> revisionIds,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Reads data for revId selected by an EnumDataType and a UInt64 segment, and returns it as
        /// a DataPacket.
        /// </summary>
        Codice.CM.Common.Serialization.DataPacket GetObjectData(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64 revId,
            Codice.CM.Common.EnumDataType dataType,
            UInt64 segment,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Batch read that takes three arrays side by side, revIds, types and segments, and returns
        /// a single DataPacket.
        /// </summary>
        Codice.CM.Common.Serialization.DataPacket GetObjectsData(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64[] revIds,
            Codice.CM.Common.EnumDataType[] types,
            UInt64[] segments,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Write counterpart of GetObjectData: it takes a BaseObjectDataInfo for revId and a
        /// segment, and returns nothing.
        /// </summary>
        void SetObjectData(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64 revId,
            Codice.CM.Common.BaseObjectDataInfo data,
            UInt64 segment,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Batch write with arrays of revision ids, data and segments. SetObjectsDataPacket below
        /// takes a whole DataPacket instead, the same type GetObjectsData returns.
        /// </summary>
        void SetObjectsData(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64[] revId,
            Codice.CM.Common.BaseObjectDataInfo[] data,
            UInt64[] segment,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        void SetObjectsDataPacket(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.Serialization.DataPacket packet,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Takes only revision ids; no data type or segment is given.
        /// </summary>
        void RemoveFilesData(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64[] revIds,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Returns a ChildItem array for one directory revision id.
        /// </summary>
        Codice.CM.Common.ChildItem[] GetRevisionChildren(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long directoryRevisionId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// TryCheckIn and its legacy-hash form share the same parameters. Both take
        /// TryCheckinSource and TryCheckinOptions with no author, and both return a
        /// CheckinException array rather than a CheckInResult.
        /// </summary>
        Codice.CM.Common.Tree.CheckinException[] TryCheckInLegacyHashSupport(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64 brId,
            Codice.CM.Common.Tree.ChangedNode changedTree,
            Codice.CM.Common.TryCheckinSource tryCiSource,
            Codice.CM.Common.TryCheckinOptions options,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.Tree.CheckinException[] TryCheckIn(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64 brId,
            Codice.CM.Common.Tree.ChangedNode changedTree,
            Codice.CM.Common.TryCheckinSource tryCiSource,
            Codice.CM.Common.TryCheckinOptions options,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Takes CheckinSource, CheckinOptions and an author SEID and returns CheckInResult. Its
        /// parameters match those of the ChangedNode CheckIn overload below.
        /// </summary>
        Codice.CM.Common.CheckInResult CheckInLegacyHashSupport(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64 brId,
            Codice.CM.Common.Tree.ChangedNode changedTree,
            Codice.CM.Common.CheckinSource ciSource,
            Codice.CM.Common.CheckinOptions options,
            Codice.CM.Common.SEID author,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.CheckInResult CheckIn(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64 brId,
            Codice.CM.Common.Tree.ChangedNode changedTree,
            Codice.CM.Common.CheckinSource ciSource,
            Codice.CM.Common.CheckinOptions options,
            Codice.CM.Common.SEID author,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Overload that takes an Int64 rootRevId in place of the ChangedNode tree.
        /// </summary>
        Codice.CM.Common.CheckInResult CheckIn(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64 brId,
            Int64 rootRevId,
            Codice.CM.Common.CheckinSource ciSource,
            Codice.CM.Common.CheckinOptions options,
            Codice.CM.Common.SEID author,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Returns the history of one item id as a HistoryBase array.
        /// </summary>
        Codice.CM.Common.HistoryBase[] GetRevisionHistory(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long itemId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.ItemInfo GetItemInfo(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long itemId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Takes an array of item ids and returns a string array of names.
        /// </summary>
        String[] GetLastItemNames(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64[] itemIds,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        void ChangeRevisionType(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long itemId,
            Codice.CM.Common.EnumRevisionType type,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Bounds the data by utcStartTicks and utcEndTicks as signed longs, while
        /// ResetRepositoryDateIfEmpty and GetMergeLinks take ulong ticks, so callers may need to
        /// convert between the two.
        /// </summary>
        Codice.CM.Common.BranchExplorerData GetBranchExplorer(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long utcStartTicks,
            long utcEndTicks,
            Codice.CM.Common.BranchExplorerOptions options,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Returns a bare Object. The offset form adds an EnumQueryDirection and returns a
        /// QueryResultWithOffset. The batch overload takes a RepId array and a Query array and
        /// returns an Object array.
        /// </summary>
        Object ExecuteSimpleQuery(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.Query query,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.QueryResultWithOffset ExecuteSimpleQueryWithOffsetResult(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.Query query,
            Codice.CM.Common.EnumQueryDirection direction,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Object[] ExecuteSimpleQuery(
            uint orgId,
            Codice.CM.Common.RepId[] repIds,
            Codice.CM.Common.Query[] queries,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Takes the query as a string rather than a Query object, and returns nothing.
        /// </summary>
        void ExecuteQuery(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string query,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Resolves a RevSpec to a RevisionInfo within the given repository.
        /// </summary>
        Codice.CM.Common.RevisionInfo ResolveRevSpec(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.RevSpec spec,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Takes the whole RepObjectInfo, with no separate id parameter.
        /// </summary>
        void UpdateObject(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.RepObjectInfo repObjInfo,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// GetChangesetInfo has a long csNumber form and a Guid csGuid form. GetChangesetsInfo
        /// likewise has a List&lt;long&gt; form that returns a List and, further down, an
        /// IList&lt;Guid&gt; form that returns an IList.
        /// </summary>
        Codice.CM.Common.ChangesetInfo GetChangesetInfo(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long csNumber,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        List<Codice.CM.Common.ChangesetInfo> GetChangesetsInfo(
            uint orgId,
            Codice.CM.Common.RepId repId,
            List<long> csNumbers,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.ChangesetInfo GetChangesetInfo(
            uint orgId,
            Codice.CM.Common.RepId repId,
            System.Guid csGuid,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// CalculateMerge and InternalCalculateMergeToForXlink take the same parameters and differ
        /// only in return type: MergeResult against Merge.CalculateMergeResult.
        /// </summary>
        Codice.CM.Common.MergeResult CalculateMerge(
            uint orgId,
            Codice.CM.Common.MergeSource mergeSource,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.Merge.CalculateMergeResult InternalCalculateMergeToForXlink(
            uint orgId,
            Codice.CM.Common.MergeSource mergeSource,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// MergeTo takes a comment and a triggersGuid. InternalMergeToWithEncryption adds an
        /// EncryptionSettings after them and otherwise matches.
        /// </summary>
        Codice.CM.Common.MergeToResult MergeTo(
            uint orgId,
            Codice.CM.Common.MergeSource mergeSource,
            System.String comment,
            System.Guid triggersGuid,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.MergeToResult InternalMergeToWithEncryption(
            uint orgId,
            Codice.CM.Common.MergeSource mergeSource,
            System.String comment,
            System.Guid triggersGuid,
            Codice.CM.Common.EncryptionSettings encryptionSettings,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Annotates from a RevisionInfo, which takes the place of the RepId. The two graph forms
        /// below take ids and differ only in brId versus csetId.
        /// </summary>
        Codice.CM.Common.AnnotateNode GetAnnotate(
            uint orgId,
            Codice.CM.Common.RevisionInfo revInfo,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.AnnotateNode GetAnnotateGraphForBranchDifferences(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long brId,
            long itemId,
            long revId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.AnnotateNode GetAnnotateGraphForChangesetDifferences(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long csetId,
            long itemId,
            long revId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Archives an ArchiveSegment array to a volume Guid with a comment and a baseFileName.
        /// UnarchiveData takes revision ids instead of segments.
        /// </summary>
        void ArchiveData(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.ArchiveSegment[] segments,
            System.Guid volume,
            System.String comment,
            System.String baseFileName,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        void UnarchiveData(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64[] revIds,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Four changeset lookups: first, parent and last on a branch by brId, and newest for the
        /// repository without a branch.
        /// </summary>
        Codice.CM.Common.ChangesetInfo GetFirstChangesetOnBranch(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long brId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.ChangesetInfo GetParentChangesetForBranch(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long brId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.ChangesetInfo GetLastChangesetOnBranch(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64 brId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.ChangesetInfo GetNewestChangesetForRepository(
            uint orgId,
            Codice.CM.Common.RepId repId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Returns the TreeNode of a changeset number under cmpath. The cloaked form adds a list of
        /// cloakedRules, a mountPath and CloakedOptions, and its options parameter is named
        /// treeOptions.
        /// </summary>
        Codice.CM.Common.Tree.TreeNode GetChangesetTree(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64 csetNumber,
            System.String cmpath,
            Codice.CM.Common.TreeOptions options,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.Tree.TreeNode GetChangesetCloakedTree(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64 csetNumber,
            System.String cmpath,
            Codice.CM.Common.TreeOptions treeOptions,
            System.Collections.Generic.List<System.String> cloakedRules,
            System.String mountPath,
            Codice.CM.Common.CloakedOptions cloakedOptions,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// The branch-based tree calls return SelectorContent rather than TreeNode, and have the
        /// same cloaked extension as the changeset forms.
        /// </summary>
        Codice.CM.Common.Tree.SelectorContent GetLastChangesetTreeOnBranch(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64 brId,
            System.String cmpath,
            Codice.CM.Common.TreeOptions options,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.Tree.SelectorContent GetLastChangesetCloakedTreeOnBranch(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64 brId,
            System.String cmpath,
            Codice.CM.Common.TreeOptions treeOptions,
            System.Collections.Generic.List<System.String> cloakedRules,
            System.String mountPath,
            Codice.CM.Common.CloakedOptions cloakedOptions,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Trees for a revision come in three forms: by revId with no path, by RevSpec, and a
        /// cloaked RevSpec form that also takes cmPath.
        /// </summary>
        Codice.CM.Common.Tree.TreeNode GetChangesetTreeForRevision(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64 revId,
            Codice.CM.Common.TreeOptions options,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.Tree.TreeNode GetChangesetTreeForRevisionByRevSpec(
            uint orgId,
            Codice.CM.Common.RepId repId,
            RevSpec revSpec,
            Codice.CM.Common.TreeOptions options,
            Guid trId,
            SEID user,
            string clientMachine);

        Codice.CM.Common.Tree.TreeNode GetChangesetCloakedTreeForRevisionByRevSpec(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.RevSpec revSpec,
            System.String cmPath,
            Codice.CM.Common.TreeOptions treeOptions,
            System.Collections.Generic.List<System.String> cloakedRules,
            System.String mountPath,
            Codice.CM.Common.CloakedOptions cloakedOptions,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Takes only a changeset id, with no path and no TreeOptions, unlike the other tree calls.
        /// </summary>
        Codice.CM.Common.Tree.TreeNode GetPartialChangesetTree(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64 csetId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Takes an int size and returns a List&lt;long&gt;.
        /// </summary>
        List<long> GetNewRepositoryIds(
            uint orgId,
            Codice.CM.Common.RepId repId,
            int size,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// All three diffs compare srcCsetId with dstCsetId under DiffModifiers and return
        /// DiffResult. DiffWithChanges adds a ChangedNode for each side and a MergeCloakedInfo, and
        /// SubtreeDiff adds a cmPath.
        /// </summary>
        Codice.CM.Common.DiffResult Diff(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64 srcCsetId,
            Int64 dstCsetId,
            Codice.CM.Common.Merge.DiffModifiers flags,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.DiffResult DiffWithChanges(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64 srcCsetId,
            Int64 dstCsetId,
            Codice.CM.Common.Tree.ChangedNode srcChangedTree,
            Codice.CM.Common.Tree.ChangedNode dstChangedTree,
            Codice.CM.Common.Merge.DiffModifiers flags,
            Codice.CM.Common.MergeCloakedInfo cloakedInfo,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        Codice.CM.Common.DiffResult SubtreeDiff(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64 srcCsetId,
            Int64 dstCsetId,
            System.String cmPath,
            Codice.CM.Common.Merge.DiffModifiers flags,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// MoveChangeset returns nothing, while DeleteChangeset returns a bool.
        /// </summary>
        void MoveChangeset(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long changesetId,
            long branchId,
            Guid trId,
            SEID user,
            string clientMachine);

        bool DeleteChangeset(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long changesetId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes the UTC ticks as a ulong.
        /// </summary>
        void ResetRepositoryDateIfEmpty(
            uint orgId,
            Codice.CM.Common.RepId repId,
            ulong utcTimeTicks,
            Guid trId,
            SEID user,
            string clientMachine);

        IList<Codice.CM.Common.ChangesetInfo> GetChangesetsInfo(
            uint orgId,
            Codice.CM.Common.RepId repId,
            IList<Guid> csets,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Returns the heads of one brId as an IList&lt;ChangesetInfo&gt;.
        /// </summary>
        IList<Codice.CM.Common.ChangesetInfo > GetNotMergedHeadsOnBranch(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long brId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Both overloads take baseCsets and heads. Without options the result is an
        /// IList&lt;ChangesetInfo&gt;; with ChangesetWalkOptions it is a ChangesetWalkResult.
        /// </summary>
        IList<Codice.CM.Common.ChangesetInfo > GetUnlinkedFromBaseChangesets(
            uint orgId,
            Codice.CM.Common.RepId repId,
            IList<long> baseCsets,
            IList<long> heads,
            Guid trId,
            SEID user,
            string clientMachine);

        Codice.CM.Common.ChangesetWalkResult GetUnlinkedFromBaseChangesets(
            uint orgId,
            Codice.CM.Common.RepId repId,
            IList<long> baseCsets,
            IList<long> heads,
            Codice.CM.Common.ChangesetWalkOptions options,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes its starting point as ulong UTC ticks and returns an IList of MergeLink.
        /// </summary>
        IList<Codice.CM.Common.MergeLink> GetMergeLinks(
            uint orgId,
            Codice.CM.Common.RepId repId,
            ulong fromUtcTicks,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Takes a MergeSource and an item id in place of a RepId and a changeset.
        /// </summary>
        Codice.CM.Common.Tree.TreeNode GetChangesetTreeForVirtualRevision(
            uint orgId,
            Codice.CM.Common.MergeSource mergeSource,
            long itemId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Maps an array of long object ids to a Guid array.
        /// </summary>
        Guid[] GetObjectGuids(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long[] objIds,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Reads the lock rule by repository name as a string, while AddLockRule takes a RepId, a
        /// newRule string and a dryRun flag.
        /// </summary>
        Codice.CM.Common.LockRule GetLockRule(
            uint orgId,
            string repname,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        void AddLockRule(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string newRule,
            bool dryRun,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Takes an ExtendedLockRepSource and LockOptions. EditLockedItems below takes a brId, a
        /// LockRepItem array, a wkGuid and an EditLockType.
        /// </summary>
        void LockExtendedItems(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.ExtendedLockRepSource lockSource,
            Codice.CM.Common.LockOptions options,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        void EditLockedItems(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64 brId,
            Codice.CM.Common.LockRepItem[] lockItems,
            Guid wkGuid,
            Codice.CM.Common.EditLockType editLockType,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// Narrows the merges of one object id by ObjectType and MergeChangeType, and returns a
        /// RevisionMerge array.
        /// </summary>
        Codice.CM.Common.RevisionMerge[] GetRevisionMerges(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64 objId,
            Codice.CM.Common.ObjectType type,
            Codice.CM.Common.MergeChangeType changeType,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine);

        /// <summary>
        /// For binding files, ListBindingsFiles returns FileWithSize entries, UploadBindingsFile
        /// sends one ObjectDataInfoWithSize, and DownloadBindingsFiles takes a List of names and
        /// returns one DataPacket.
        /// </summary>
        List<FileWithSize> ListBindingsFiles(
            uint orgId,
            RepId repId,
            System.Guid trId,
            SEID user,
            string clientMachine);

        void UploadBindingsFile(
            uint orgId,
            RepId repId,
            ObjectDataInfoWithSize file,
            System.Guid trId,
            SEID user,
            string clientMachine);

        DataPacket DownloadBindingsFiles(
            uint orgId,
            RepId repId,
            List<string> names,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Returns a Guid. TryUnregisterPurgeRequest, GetPurgeReport and TryExecutePurge take a
        /// Guid purgeId and no RepId, and both Try calls return a bool.
        /// </summary>
        Guid RegisterPurgeRequest(
            uint orgId,
            Codice.CM.Common.RepId repId,
            List<Codice.CM.Common.Purge.PurgeFileTypeRequest> fileTypes,
            Guid trId,
            SEID user,
            string clientMachine);

        bool TryUnregisterPurgeRequest(
            uint orgId,
            Guid purgeId,
            Guid trId,
            SEID user,
            string clientMachine);

        Codice.CM.Common.Purge.PurgeReport GetPurgeReport(
            uint orgId,
            Guid purgeId,
            Codice.CM.Common.Purge.PurgeReportOptions options,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Pages the purge history with an int start and limit, an OrderType sort and
        /// PurgeHistoryOptions.
        /// </summary>
        Codice.CM.Common.Purge.PurgeHistoryResult GetPurgeHistory(
            uint orgId,
            int start,
            int limit,
            Codice.CM.Common.OrderType sort,
            Codice.CM.Common.Purge.PurgeHistoryOptions options,
            Guid trId,
            SEID user,
            string clientMachine);

        bool TryExecutePurge(
            uint orgId,
            Guid purgeId,
            Guid trId,
            SEID user,
            string clientMachine);
    }
}
