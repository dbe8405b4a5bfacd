/*
 * Works out, for files changed in a diff result, which Perforce file revisions were brought in by
 * merges from other branches, returning them grouped by item id. It indexes the changed file
 * differences by item id and maps revision ids to item ids, resolving missing ones with one
 * batched revision query. It then groups the qualifying revision merges by merge link. For each
 * link, it builds depot paths from the source branch mapping, after adjusting each path for moves
 * between the merge's two changesets. It asks Perforce for file metadata at the mapped source
 * changelist and marks each hit as reusable or to be ignored. The revision-to-item map is shared
 * across these steps and is extended in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Interfaces;
using Codice.Foreign.P4.Tasks.CommandLine;
using Codice.Client.BaseCommands.Sync.Storage;

namespace Codice.Client.BaseCommands.Sync
{
    internal static class GetP4ReusedRevision
    {
        /// <summary>
        /// The result maps an item id to every reused Perforce revision found for it across all
        /// merge links. Merge changes, changed file differences or qualifying merges that are empty
        /// each end the search early with an empty dictionary.
        /// </summary>
        internal static Dictionary<long, List<ReusedP4Revision>> GetByItemId(
            RepositoryInfo repInfo, DiffResult diffResult, bool bIsCaseInsensitive,
            P4Params p4Params, SyncStorage syncStorage, IItemHandler itemHandler)
        {
            RevisionMerge[] changes = diffResult.MergeChanges;

            if (changes == null || changes.Length == 0)
                return new Dictionary<long, List<ReusedP4Revision>>(0);

            Dictionary<long, Difference> relevantDiffByItemId =
                IndexRelevantDifferencesByItemId(diffResult.Diffs);

            if (relevantDiffByItemId.Count == 0)
                return new Dictionary<long, List<ReusedP4Revision>>(0);

            // Built after the relevance check, so this indexing is skipped when there are no
            // changed files.
            Dictionary<long, long> itemIdByRevId =
                IndexFileItemIdByRevId(diffResult.Diffs);

            Dictionary<long, List<RevisionMerge>> relevantRevisionMergesByMerge =
                GetRelevantRevisionMergesByMerge(
                repInfo,
                changes, relevantDiffByItemId, itemIdByRevId,
                syncStorage, itemHandler);

            if (relevantRevisionMergesByMerge.Count == 0)
                return new Dictionary<long, List<ReusedP4Revision>>(0);

            // Sized by the number of changed files, which is an upper bound on the number of keys.
            Dictionary<long, List<ReusedP4Revision>> result =
                new Dictionary<long, List<ReusedP4Revision>>(relevantDiffByItemId.Count);

            // Each group holds revision merges of one merge link, so each iteration issues one
            // Perforce query.
            foreach (List<RevisionMerge> revisionMerges in relevantRevisionMergesByMerge.Values)
            {
                FindP4ReusedRevisions(
                    repInfo, revisionMerges,
                    relevantDiffByItemId, itemIdByRevId,
                    bIsCaseInsensitive,
                    p4Params, syncStorage, itemHandler,
                    result);
            }

            return result;
        }

        /// <summary>
        /// Keeps only added or changed merges that have a destination revision, come through a
        /// "merge" link between different branches whose source changeset has a mapping, and touch
        /// a file in relevantDiffByItemId. Survivors are grouped by link id.
        /// </summary>
        static Dictionary<long, List<RevisionMerge>> GetRelevantRevisionMergesByMerge(
            RepositoryInfo repInfo,
            RevisionMerge[] revisionMerges,
            Dictionary<long, Difference> relevantDiffByItemId,
            Dictionary<long, long> itemIdByRevId,
            SyncStorage syncStorage, IItemHandler itemHandler)
        {
            Dictionary<long, List<RevisionMerge>> result =
                new Dictionary<long, List<RevisionMerge>>();

            List<RevisionMerge> unkownItemIdRevisionMerges =
                new List<RevisionMerge>();

            foreach (RevisionMerge revisionMerge in revisionMerges)
            {
                if (revisionMerge.Type == MergeChangeType.Deleted ||
                    revisionMerge.Type == MergeChangeType.Moved)
                {
                    continue;
                }

                if (revisionMerge.DstRevId == -1)
                {
                    // This happens in the case of an item with media only in one of the two edges of merge.
                    continue;
                }

                if (revisionMerge.Link.LinkName != "merge")
                {
                    // See CloakNameResolver.ResolveFormerCloakAtContribution where base
                    // revisions are added with CloakChangeType.
                    continue;
                }

                // Both ends of a merge link are assumed to be changesets; another object type
                // would throw InvalidCastException here.
                ChangesetInfo source = (ChangesetInfo)revisionMerge.Link.SourceObject;
                ChangesetInfo target = (ChangesetInfo)revisionMerge.Link.DestinationObject;

                if (source.BranchId == target.BranchId)
                {
                    // See CloakNameResolver.ResolveFormerCloakAtContribution where the merge
                    // the source is really the target selector of the merge but set like that
                    // in order to trace the change.
                    continue;
                }

                if (!syncStorage.HasChangesetMapping(source.ChangesetId))
                {
                    // For some reason, some old changesets in the plastic repository 
                    // don't have a git mapping. 
                    continue;
                }

                long itemId;

                // Merges whose revisions are missing from the index are set aside, so they can be
                // resolved together in one query instead of one query each.
                if (!TryGetItemId(revisionMerge, itemIdByRevId, out itemId))
                {
                    unkownItemIdRevisionMerges.Add(revisionMerge);
                    continue;
                }

                if (!relevantDiffByItemId.ContainsKey(itemId))
                    continue;

                List<RevisionMerge> created;
                // Groups by link id, so several revision merges of the same merge end up in one
                // list.
                if (!result.TryGetValue(revisionMerge.Link.Id, out created))
                {
                    created = new List<RevisionMerge>(relevantDiffByItemId.Count);
                    result[revisionMerge.Link.Id] = created;
                }

                created.Add(revisionMerge);
            }

            if (unkownItemIdRevisionMerges.Count == 0)
                return result;

            // Adds entries to itemIdByRevId in place; those entries stay visible to
            // FindP4ReusedRevisions later on.
            SolveUnknownItemIds(
                repInfo,
                unkownItemIdRevisionMerges, itemIdByRevId, itemHandler);

            foreach (RevisionMerge revisionMerge in unkownItemIdRevisionMerges)
            {
                long itemId;

                // Merges that still cannot be resolved, or that resolve to an unchanged item, are
                // dropped.
                if (!TryGetItemId(revisionMerge, itemIdByRevId, out itemId))
                    continue;

                if (!relevantDiffByItemId.ContainsKey(itemId))
                    continue;

                List<RevisionMerge> created;
                if (!result.TryGetValue(revisionMerge.Link.Id, out created))
                {
                    created = new List<RevisionMerge>();
                    result[revisionMerge.Link.Id] = created;
                }

                created.Add(revisionMerge);
            }

            return result;
        }

        /// <summary>
        /// The destination revision is tried first; the source revision is used only when the
        /// destination is not indexed.
        /// </summary>
        static bool TryGetItemId(
            RevisionMerge revisionMerge, Dictionary<long, long> itemIdByRevId, out long itemId)
        {
            if (itemIdByRevId.TryGetValue(revisionMerge.DstRevId, out itemId))
                return true;
            return itemIdByRevId.TryGetValue(revisionMerge.SrcRevId, out itemId);
        }

        /// <summary>
        /// Looks up only destination revision ids, so a merge whose unknown id is on the source
        /// side alone stays unresolved.
        /// </summary>
        static void SolveUnknownItemIds(
            RepositoryInfo repInfo,
            List<RevisionMerge> unkownItemIdRevisionMerges,
            Dictionary<long, long> itemIdByRevId, IItemHandler itemHandler)
        {
            List<long> revisionIds = unkownItemIdRevisionMerges
                .Select(revisionMerge => revisionMerge.DstRevId)
                .ToList();

            List<RevisionInfo> revInfoList = itemHandler.GetRevisionsInfo(repInfo.Id, revisionIds);

            foreach (RevisionInfo revInfo in revInfoList)
            {
                // Revision ids the handler could not resolve come back as null entries and are
                // skipped.
                if (revInfo == null)
                    continue;

                itemIdByRevId[revInfo.Id] = revInfo.ItemId;
            }
        }


        // The revInfo.ParentId is added to the indexed Dictionary in order to
        // get the itemId in the case of dlteted and moved items.
        // - In case of moves, the destination revision exists in the real workoung tree
        //   but the source revision does not exist. So, if we add only revInfo.Id to the
        //   Dictionary, only the dst is indexed. With revInfo.ParentId, we also index
        //   the src revision.
        // - In case of deletes, only the source revision exists in the real workong tree.
        //   So, if we add only revInfo.Id to the Dictionary, nothing is indexed because
        //   revInfo.Id does not exist in the real working tree. With revInfo.ParentId, we
        //   index the src revision.
        static Dictionary<long, long> IndexFileItemIdByRevId(List<Difference> diffs)
        {
            // Only file differences are indexed, and the first item id recorded for a revision id
            // is kept. For example, a diff with revision 12 (parent 10) and base 10 (parent 7)
            // maps 12, 10 and 7 to the same item.
            Dictionary<long, long> result = new Dictionary<long, long>();

            foreach (Difference diff in diffs)
            {
                if (diff.RevInfo == null || diff.IsDirectory)
                    continue;

                if (!result.ContainsKey(diff.RevInfo.Id))
                    result[diff.RevInfo.Id] = diff.RevInfo.ItemId;

                // To get the corrrect forenRevision of the src revisions in
                // case of deletes and moves.
                if (diff.RevInfo.ParentId > -1 && !result.ContainsKey(diff.RevInfo.ParentId))
                    result[diff.RevInfo.ParentId] = diff.RevInfo.ItemId;

                // Differences without a base revision add only their own revision and its parent.
                if (diff.Base == null)
                    continue;

                if (!result.ContainsKey(diff.Base.Id))
                    result[diff.Base.Id] = diff.Base.ItemId;

                // In case of a move of a file, we need to index the "Data.ParentId"
                // dummy in order to be able to find the foreign revison in the DB.
                if (diff.Base.ParentId == -1 || result.ContainsKey(diff.Base.ParentId))
                    continue;

                result[diff.Base.ParentId] = diff.Base.ItemId;
            }

            return result;
        }

        static Dictionary<long, Difference> IndexRelevantDifferencesByItemId(List<Difference> diffs)
        {
            // If two changed differences share an item id, the later one replaces the earlier.
            Dictionary<long, Difference> result = new Dictionary<long, Difference>();

            foreach (Difference diff in diffs)
            {
                // Statuses such as added, deleted or moved are excluded; only Changed counts as
                // relevant.
                if (diff.Status != Difference.DiffNodeStatus.Changed)
                {
                    continue;
                }

                // changes of pending merge are mounted into the diff list only for git side.
                // The diff list for this action contains null values
                if (diff.RevInfo == null || diff.IsDirectory)
                    continue;

                result[diff.RevInfo.ItemId] = diff;
            }

            return result;
        }

        /// <summary>
        /// Every merge in the list shares one link, so the source changeset and branch are read
        /// from the first entry. The mapped changeset value must parse as an integer changelist
        /// number, and the source branch must map to a depot path; otherwise nothing is added for
        /// this link.
        /// </summary>
        static void FindP4ReusedRevisions(
            RepositoryInfo repInfo,
            List<RevisionMerge> mergeRevisionMerges,
            Dictionary<long, Difference> relevantDiffByItemId,
            Dictionary<long, long> itemIdByRevId,
            bool bIsCaseInsensitive,
            P4Params p4Params,
            SyncStorage syncStorage,
            IItemHandler itemHandler,
            Dictionary<long, List<ReusedP4Revision>> reusedP4RevisionsByItemId)
        {
            ChangesetInfo source = (ChangesetInfo)mergeRevisionMerges[0].Link.SourceObject;

            int srcChangesetId;
            string srcChangesetIdMappedValue;

            if (!syncStorage.TryGetChangesetMapping(
                source.ChangesetId, out srcChangesetIdMappedValue) ||
                !int.TryParse(srcChangesetIdMappedValue, out srcChangesetId))
            {
                return;
            }

            string srcPath;
            if (!syncStorage.TryGetBranchMapping(source.BranchId, out TranslatedForeignReference branchMapping))
                return;

            srcPath = branchMapping.Reference;

            // Moves between the merge's destination and source changesets are gathered once per
            // link and applied to every path below.
            List<DiffMoved> previousMovedRevisions =
                GetMovedToTransformPathOnSrcPath(repInfo, mergeRevisionMerges[0].Link, itemHandler);

            // Uses the same case rule as pathComparison, so depot paths returned by Perforce match
            // keys regardless of letter case when the repository is case-insensitive.
            Dictionary<string, RevisionMerge> revisionMergeByRemoteDepotPath =
                new Dictionary<string, RevisionMerge>(
                    mergeRevisionMerges.Count,
                    bIsCaseInsensitive ?
                        StringComparer.InvariantCultureIgnoreCase :
                        StringComparer.InvariantCulture);

            StringComparison pathComparison = bIsCaseInsensitive ?
                StringComparison.InvariantCultureIgnoreCase :
                StringComparison.InvariantCulture;

            foreach (RevisionMerge revisionMerge in mergeRevisionMerges)
            {
                Difference diff;
                if (!TryGetDifferenceFromRevisionMerge(
                    revisionMerge, itemIdByRevId, relevantDiffByItemId, out diff))
                {
                    continue;
                }
                string localPath = ConvertPathToSrcPath(
                    diff, previousMovedRevisions, pathComparison);

                // For example, a branch mapping of "//depot/main" and a converted path of
                // "/src/a.c" give "//depot/main/src/a.c".
                string remoteDepotPath = srcPath + localPath;
                // If two merges produce the same depot path, the later one replaces the earlier.
                revisionMergeByRemoteDepotPath[remoteDepotPath] = revisionMerge;
            }

            // One command asks Perforce for the files loaded at the source changelist for all of
            // this link's depot paths.
            List<P4FileMetaData> fileMetaDatas =
                P4CommandLine.GetFileMetaDataLoadedOnChangelistForPaths(
                    revisionMergeByRemoteDepotPath.Keys, srcChangesetId, p4Params);

            foreach (P4FileMetaData fileMetaData in fileMetaDatas)
            {
                RevisionMerge revisionMerge;
                // Metadata for paths not asked for in this link is skipped.
                if (!revisionMergeByRemoteDepotPath.TryGetValue(
                    fileMetaData.DepotPath, out revisionMerge))
                {
                    continue;
                }

                Difference diff;
                if (!TryGetDifferenceFromRevisionMerge(
                    revisionMerge, itemIdByRevId, relevantDiffByItemId, out diff))
                {
                    continue;
                }

                // The revision counts as reusable only when it is not a Merged change and source,
                // destination and the diff's current revision are all the same id. For example,
                // 40/40/40 is reusable, but a destination of 40 with a diff revision of 45 is
                // ignored.
                bool hasToBeIgnored =
                    revisionMerge.Type == MergeChangeType.Merged ||
                    revisionMerge.SrcRevId != revisionMerge.DstRevId ||
                    revisionMerge.DstRevId != diff.RevInfo.Id;
                List<ReusedP4Revision> created;
                // Lists are appended to rather than replaced, so an item hit by several merge
                // links collects one entry per hit.
                if (!reusedP4RevisionsByItemId.TryGetValue(diff.RevInfo.ItemId, out created))
                {
                    created = new List<ReusedP4Revision>(1);
                    reusedP4RevisionsByItemId[diff.RevInfo.ItemId] = created;
                }

                created.Add(new ReusedP4Revision(fileMetaData, hasToBeIgnored));
            }
        }

        /// <summary>
        /// Fails when neither revision id of the merge maps to an item, or when the item is not
        /// among the changed files.
        /// </summary>
        static bool TryGetDifferenceFromRevisionMerge(
            RevisionMerge revisionMerge,
            Dictionary<long, long> itemIdByRevId,
            Dictionary<long, Difference> relevantDiffByItemId,
            out Difference diff)
        {
            long itemId;
            if (!TryGetItemId(
                    revisionMerge, itemIdByRevId, out itemId))
            {
                diff = null;
                return false;
            }

            return relevantDiffByItemId.TryGetValue(itemId, out diff);
        }

        /// <summary>
        /// Rewrites a file's path using the move list. A file move of the same item returns that
        /// move's Path at once, and no later directory moves are applied. Directory moves rewrite a
        /// leading directory and build on each other in list order.
        /// </summary>
        static string ConvertPathToSrcPath(
            Difference diff,
            List<DiffMoved> movedToApply,
            StringComparison pathComparison)
        {
            if (movedToApply.Count == 0)
                return diff.Path;

            string result = diff.Path;

            foreach (DiffMoved diffMoved in movedToApply)
            {
                if (!diffMoved.IsDirectory)
                {
                    // Matches by item id, not by path, so a moved file is found even if its name
                    // changed.
                    if (diff.ItemId.Equals(diffMoved.ItemId))
                        return diffMoved.Path;

                    continue;
                }

                if (!result.StartsWith(diffMoved.SrcPath, pathComparison))
                    continue;

                // Matches whole path segments only, so a move of "/a" does not rewrite "/ab/x". If
                // the path equals SrcPath exactly, it is left as it is.
                if (result.Length <= diffMoved.SrcPath.Length ||
                    result[diffMoved.SrcPath.Length] != '/')
                    continue;

                // Found moved directory.
                result = diffMoved.DstPath + result.Substring(diffMoved.SrcPath.Length);
            }

            // For example, "/a/b/x.c" with a directory move from "/a" to "/z" becomes "/z/b/x.c".
            return result;
        }

        static List<DiffMoved> GetMovedToTransformPathOnSrcPath(
            RepositoryInfo repInfo,
            MergeLinkRealizationInfo merge,
            IItemHandler itemHandler)
        {
            // Both modifiers are passed together to this diff query.
            DiffModifiers modifiers = DiffModifiers.ReturnForApplying | DiffModifiers.DontAllowPrune;

            List<Difference> diffs = itemHandler.Diff(
                 repInfo.Id,
                 ((ChangesetInfo)merge.DestinationObject).ChangesetId,
                 ((ChangesetInfo)merge.SourceObject).ChangesetId,
                 modifiers).Diffs;

            List<DiffMoved> movedDiffs = new List<DiffMoved>();
            foreach (Difference diff in diffs)
            {
                // Only moved entries are kept; each is cast to DiffMoved so that its move paths
                // are available to ConvertPathToSrcPath.
                if (diff.Status != Difference.DiffNodeStatus.Moved)
                    continue;

                movedDiffs.Add((DiffMoved)diff);
            }
            return movedDiffs;
        }
    }
}
