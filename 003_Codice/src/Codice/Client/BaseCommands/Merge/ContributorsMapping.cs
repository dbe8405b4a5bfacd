/*
 * Chooses the source, destination and base changesets used to resolve a file conflict. Normal
 * conflicts use the merge's own source and destination and its single common ancestor.
 * Recursive-merge conflicts look up a virtual ancestor whose Id equals the changeset of the
 * intermediate result revision and use that ancestor's changesets. When no ancestor matches, the
 * normal set is used.
 */
using System.Collections.Generic;

using log4net;

using Codice.Utils;

using Codice.CM.Common;
using Codice.CM.Common.Merge;

namespace Codice.Client.BaseCommands.Merge
{
    public class ContributorsMapping
    {
        internal static ContributorsMapping Create(MergeSource mergeSource, MergeResult mergeResult)
        {
            return new ContributorsMapping(mergeSource.srcCsetId, mergeSource.dstCsetId,
                mergeResult.AncestorCsetIds, mergeResult.VirtualAncestors);
        }

        internal ContributorsMapping(long srcCsetId, long dstCsetId, long[] baseCsetIds,
            List<VirtualAncestor> virtualAncestors)
        {
            mSrcCsetId = srcCsetId;
            mDstCsetId = dstCsetId;
            mBaseCsetIds = baseCsetIds;
            mVirtualAncestors = virtualAncestors;
        }

        internal Contributors GetContributors(FileConflict fileConflict)
        {
            if (SymbolicInfoHelper.IsRecursiveMerge(fileConflict))
            {
                // For recursive merges the conflict is expected to be an IntermediateFileConflict,
                // and its result revision supplies the changeset to match.
                IntermediateFileConflict intermediateFileConflict = fileConflict as IntermediateFileConflict;

                return GetVirtualContributors(
                    intermediateFileConflict.ResultRevision.Changeset,
                    GetNormalContributors(),
                    mVirtualAncestors);
            }

            return GetNormalContributors();
        }

        internal Contributors GetNormalContributors()
        {
            Contributors contributors = new Contributors();

            contributors.SrcCsetId = mSrcCsetId;
            contributors.DstCsetId = mDstCsetId;

            // A base is set only when exactly one ancestor exists. For example, {12} gives 12,
            // while {12, 15} or an empty array gives -1.
            contributors.BaseCsetId = mBaseCsetIds.Length == 1 ?
                mBaseCsetIds[0] : -1;

            return contributors;
        }

        static Contributors GetVirtualContributors(
            long csetId,
            Contributors contributors,
            List<VirtualAncestor> virtualAncestors)
        {
            VirtualAncestor selectedVirtualAncestor = FindVirtualAncestor(
                csetId, virtualAncestors);

            // With no matching virtual ancestor, the normal contributors are returned unchanged.
            if (selectedVirtualAncestor == null)
                return contributors;

            Contributors virtualContributors = new Contributors();
            virtualContributors.SrcCsetId = selectedVirtualAncestor.SrcChangeset;
            virtualContributors.DstCsetId = selectedVirtualAncestor.DstChangeset;
            virtualContributors.BaseCsetId = selectedVirtualAncestor.UsedAncestor;
            return virtualContributors;
        }

        static VirtualAncestor FindVirtualAncestor(long csetId,
            List<VirtualAncestor> virtualAncestors)
        {
            // A null or empty list means recursive conflicts always fall back to the normal
            // contributors.
            if (virtualAncestors == null || virtualAncestors.Count == 0)
                return null;

            // Will not search by map to decouple completely the relation between virtual
            // ancestors and the result revisions: design is open to change how this
            // works in terms of changesets.
            foreach (VirtualAncestor virtualAncestor in virtualAncestors)
            {
                if (virtualAncestor.Id == csetId)
                    return virtualAncestor;
            }

            return null;
        }

        long[] mBaseCsetIds;
        long mSrcCsetId;
        long mDstCsetId;
        List<VirtualAncestor> mVirtualAncestors;
    }

    internal class Contributors
    {
        internal long SrcCsetId;
        internal long DstCsetId;
        internal long BaseCsetId;
    }
}
