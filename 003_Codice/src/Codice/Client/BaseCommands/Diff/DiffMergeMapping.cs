/*
 * Works out, for one entry of a diff, which recorded revision merges touched its item and whether
 * the item changed beyond that merge. GetMergeInfo checks that merges and the entry's revision
 * exist. On first use it builds a cache that groups the merges by the item of their source
 * revision. It then dispatches on the diff status to a handler that filters that item's merges by
 * change type, wraps them in an ItemDiffMerge and may mark it modified on the branch. Revision
 * data comes only from the IRevisionResolver given: one batch resolution of source revisions while
 * the cache is built, then single cached lookups or a branch query.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands.Diff
{
    public class DiffMergeMapping
    {
        /// <summary>
        /// Supplies revision data. ResolveRevisions is called once per mapping with the distinct
        /// source revision ids, and GetResolvedRevision looks one up afterwards.
        /// ContainsRevisionsOnBranch is asked only by the replaced check, and only when the diff is
        /// not a single changeset.
        /// </summary>
        public interface IRevisionResolver
        {
            List<RevisionInfo> ResolveRevisions(List<long> revIds);
            RevisionInfo GetResolvedRevision(long revId);
            bool ContainsRevisionsOnBranch(long itemId);
        };

        /// <summary>
        /// With no merges stored, GetMergeInfo returns null for every difference.
        /// </summary>
        public DiffMergeMapping()
        {
        }

        /// <summary>
        /// bIsChangesetDiff lets the replaced check finish without asking the resolver about the
        /// branch.
        /// </summary>
        public DiffMergeMapping(RevisionMerge[] revisionMerges, IRevisionResolver revisionResolver, bool bIsChangesetDiff)
        {
            mRevisionMerges = revisionMerges;
            mRevisionResolver = revisionResolver;
            mbIsChangesetDiff = bIsChangesetDiff;
        }

        /// <summary>
        /// Returns null when there are no merges, when the entry has no revision, for Moved or any
        /// status not listed, or when the handler finds nothing. The cache is built on the first
        /// call that passes the two null checks and is reused after that.
        /// </summary>
        public ItemDiffMerge GetMergeInfo(Difference diff)
        {
            if (mRevisionMerges == null)
                return null;

            if (diff.RevInfo == null)
                return null;

            if (!IsRevisionMergesByItemCacheInitialized())
                InitializeRevisionMergesByItemCache();

            switch (diff.Status)
            {
                case Difference.DiffNodeStatus.Deleted:
                    return GetItemMergeInfoForDelete(diff);

                case Difference.DiffNodeStatus.Added:
                    return GetItemMergeInfoForAdded(diff);

                case Difference.DiffNodeStatus.Changed:
                    return GetItemMergeInfoForChanged(diff);

                case Difference.DiffNodeStatus.Moved:
                    return null;
            }

            return null;
        }

        /// <summary>
        /// A deleted item only matches merges whose type lies within Deleted, and the result
        /// carries them without further checks.
        /// </summary>
        ItemDiffMerge GetItemMergeInfoForDelete(Difference diff)
        {
            List<RevisionMerge> revisionMerges = GetRevisionMergesForItem(
                diff.RevInfo.ItemId, MergeChangeType.Deleted);

            if (revisionMerges == null || revisionMerges.Count == 0)
                return null;

            return new ItemDiffMerge(revisionMerges);
        }

        /// <summary>
        /// An added item counts only if its merges make it copied; otherwise the result is null
        /// even when replaced or merged entries exist. When the file also changed after the copy,
        /// it is marked modified on the branch and given the copied source revision. That revision
        /// comes from the resolver and may be null if it was not resolved.
        /// </summary>
        ItemDiffMerge GetItemMergeInfoForAdded(Difference diff)
        {
            List<RevisionMerge> revisionMerges = GetRevisionMergesForItem(
                diff.RevInfo.ItemId, MergeChangeType.Copied | MergeChangeType.Replaced | MergeChangeType.Merged);

            if (revisionMerges == null || revisionMerges.Count == 0)
                return null;

            ItemDiffMerge itemDiffMerge = new ItemDiffMerge(revisionMerges);

            if (!itemDiffMerge.IsCopied)
                return null;

            if (!IsCopiedAlsoChanged(diff, revisionMerges))
                return itemDiffMerge;

            itemDiffMerge.SetModifiedOnBranch();

            RevisionMerge revMerge = GetFirstRevisionMergeOfType(revisionMerges, MergeChangeType.Copied);
            itemDiffMerge.SetCopiedRevision(ResolveRevisionId(revMerge.SrcRevId));

            return itemDiffMerge;
        }

        /// <summary>
        /// A merged item is returned as is. A replaced one is marked modified on the branch when
        /// IsReplacedAlsoChanged finds another change.
        /// </summary>
        ItemDiffMerge GetItemMergeInfoForChanged(Difference diff)
        {
            List<RevisionMerge> revisionMerges = GetRevisionMergesForItem(
                diff.RevInfo.ItemId, MergeChangeType.Replaced | MergeChangeType.Merged);

            if (revisionMerges == null || revisionMerges.Count == 0)
                return null;

            ItemDiffMerge itemDiffMerge = new ItemDiffMerge(revisionMerges);

            if (itemDiffMerge.IsMerged)
                return itemDiffMerge;

            if (IsReplacedAlsoChanged(diff, revisionMerges))
                itemDiffMerge.SetModifiedOnBranch();

            return itemDiffMerge;
        }

        /// <summary>
        /// Directories never count as changed. For a file, the copy counts as changed when its
        /// source and destination revisions differ, or when the destination is not the revision
        /// shown in the diff. Example: SrcRevId 40, DstRevId 40 and diff revision 52 give true.
        /// </summary>
        bool IsCopiedAlsoChanged(Difference diff, List<RevisionMerge> revisionMerges)
        {
            if (diff.IsDirectory)
                return false;

            List<RevisionMerge> copiedMerges = GetRevisionMergesOfType(revisionMerges, MergeChangeType.Copied);

            // There will always be one copied merge object
            RevisionMerge copiedMerge = copiedMerges[0];
            if (copiedMerge.SrcRevId != copiedMerge.DstRevId)
                return true;

            return copiedMerge.DstRevId != diff.RevInfo.Id;
        }

        /// <summary>
        /// Any merge whose source and destination differ means a change. If all are equal but none
        /// lands on the diff's revision, the item also changed. Only when one does land on it does
        /// the answer depend on the kind of diff. A single changeset against its parent means no
        /// change; otherwise it depends on whether the target branch holds revisions of the item.
        /// </summary>
        bool IsReplacedAlsoChanged(Difference diff, List<RevisionMerge> revisionMerges)
        {
            bool bIsReplacedEqualToCurrent = false;
            foreach (RevisionMerge revMerge in revisionMerges)
            {
                if (revMerge.SrcRevId != revMerge.DstRevId)
                    return true;

                if (revMerge.DstRevId == diff.RevInfo.Id)
                    bIsReplacedEqualToCurrent = true;
            }

            if (!bIsReplacedEqualToCurrent)
                return true;

            if (mbIsChangesetDiff)
                return false;

            return mRevisionResolver.ContainsRevisionsOnBranch(diff.RevInfo.ItemId);
        }

        /// <summary>
        /// Returns null when the item has no merges at all, and an empty list when it has some but
        /// none of the requested types.
        /// </summary>
        List<RevisionMerge> GetRevisionMergesForItem(long itemId, MergeChangeType types)
        {
            List<RevisionMerge> revisionMergesByItem;
            if (!mItemMerges.TryGetValue(itemId, out revisionMergesByItem))
                return null;

            return GetRevisionMergesOfType(revisionMergesByItem, types);
        }

        bool IsRevisionMergesByItemCacheInitialized()
        {
            return mItemMerges != null;
        }

        /// <summary>
        /// Merges are grouped by the item of their source revision, so a merge whose source did not
        /// resolve is left out. If the resolver returns null, the dictionary stays empty but
        /// non-null. It is then not rebuilt, and every lookup yields null.
        /// </summary>
        void InitializeRevisionMergesByItemCache()
        {
            mItemMerges = new Dictionary<long, List<RevisionMerge>>();
            Dictionary<long, RevisionInfo> revisionInfoBySrcRevId = GetResolvedRevisions(mRevisionMerges);
            if (revisionInfoBySrcRevId == null)
                return;

            foreach (RevisionMerge revMerge in mRevisionMerges)
            {
                RevisionInfo revInfo;
                if (!revisionInfoBySrcRevId.TryGetValue(revMerge.SrcRevId, out revInfo))
                    continue;

                List<RevisionMerge> revisionMergesByItem = null;
                if (!mItemMerges.TryGetValue(revInfo.ItemId, out revisionMergesByItem))
                {
                    revisionMergesByItem = new List<RevisionMerge>();
                    mItemMerges.Add(revInfo.ItemId, revisionMergesByItem);
                }

                revisionMergesByItem.Add(revMerge);
            }
        }

        /// <summary>
        /// Delegates to the resolver, which in this document only reads revisions stored by an
        /// earlier ResolveRevisions call.
        /// </summary>
        RevisionInfo ResolveRevisionId(long revId)
        {
            return mRevisionResolver.GetResolvedRevision(revId);
        }

        /// <summary>
        /// Keeps the input order and returns an empty list when nothing matches.
        /// </summary>
        List<RevisionMerge> GetRevisionMergesOfType(List<RevisionMerge> revMerges, MergeChangeType possibleTypes)
        {
            List<RevisionMerge> revisionsofPossibleTypes = new List<RevisionMerge>();

            foreach (RevisionMerge revMerge in revMerges)
            {
                if (!IsOfType(revMerge.Type, possibleTypes))
                    continue;

                revisionsofPossibleTypes.Add(revMerge);
            }

            return revisionsofPossibleTypes;
        }

        /// <summary>
        /// Returns null when no merge in the list has a type within the mask.
        /// </summary>
        RevisionMerge GetFirstRevisionMergeOfType(List<RevisionMerge> revMerges, MergeChangeType possibleTypes)
        {
            foreach (RevisionMerge revMerge in revMerges)
            {
                if (IsOfType(revMerge.Type, possibleTypes))
                    return revMerge;
            }

            return null;
        }

        /// <summary>
        /// True when every flag of type lies inside possibleTypes. Example: Copied against Copied |
        /// Replaced | Merged is true, while Deleted against the same mask is false.
        /// </summary>
        bool IsOfType(MergeChangeType type, MergeChangeType possibleTypes)
        {
            return (type & possibleTypes) == type;
        }

        /// <summary>
        /// Source ids are deduplicated so each one is sent once, in a single request. A null result
        /// from the resolver is passed on, and null entries in its list are skipped.
        /// </summary>
        Dictionary<long, RevisionInfo> GetResolvedRevisions(RevisionMerge[] revisionMerges)
        {
            Dictionary<long, object> uniqueSrcRevIds = new Dictionary<long, object>();
            foreach (RevisionMerge revMerge in revisionMerges)
            {
                if (uniqueSrcRevIds.ContainsKey(revMerge.SrcRevId))
                    continue;

                uniqueSrcRevIds.Add(revMerge.SrcRevId, null);
            }

            List<RevisionInfo> revisionInfos = mRevisionResolver.ResolveRevisions(
                new List<long>(uniqueSrcRevIds.Keys));

            if (revisionInfos == null)
                return null;

            Dictionary<long, RevisionInfo> resolvedRevisions = new Dictionary<long, RevisionInfo>();
            foreach (var revision in revisionInfos)
            {
                if (revision == null)
                    continue;

                resolvedRevisions.Add(revision.Id, revision);
            }

            return resolvedRevisions;
        }

        RevisionMerge[] mRevisionMerges;
        /// <summary>
        /// Maps an item id to the merges whose source revision belongs to that item. It is null
        /// until the first GetMergeInfo call that reaches the build step.
        /// </summary>
        Dictionary<long, List<RevisionMerge>> mItemMerges;

        IRevisionResolver mRevisionResolver;
        bool mbIsChangesetDiff;        
    }
}
