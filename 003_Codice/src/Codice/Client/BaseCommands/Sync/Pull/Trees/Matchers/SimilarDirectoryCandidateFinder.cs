/*
 * Chooses, for an added directory, the deleted directory it most likely replaces, judging by where
 * its moved-in children came from. Children of the added directory that are move destinations are
 * grouped by the parent of their move source. Source parents that are not deleted, or whose
 * changes-per-unit score exceeds the allowed value, are discarded. When several remain, they are
 * ranked by sharing the added directory's parent, then by the most matching parent-name levels,
 * then by equal name, then by the lowest score. Every method is static and only reads the nodes,
 * building fresh collections on each call.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal static class SimilarDirectoryCandidateFinder
    {
        /// <summary>
        /// Returns null when no child was moved in, or when every source parent is filtered out; a
        /// single survivor is returned without ranking.
        /// </summary>
        internal static TreeChangedNode FindDeletedFor(TreeChangedNode addedDir, double allowedChangesPerUnit)
        {
            Dictionary<TreeChangedNode, IList<TreeChangedNode>> deletedByMoveSrcParentDir =
                GroupMovedBySrcParent(addedDir);

            if (deletedByMoveSrcParentDir.Count == 0)
                return null;

            FilterNotValidCandidates(deletedByMoveSrcParentDir, allowedChangesPerUnit);

            if (deletedByMoveSrcParentDir.Count == 0)
                return null;

            if (deletedByMoveSrcParentDir.Count == 1)
                return GetFirst(deletedByMoveSrcParentDir.Keys);

            return GetBestCandidate(addedDir, deletedByMoveSrcParentDir);
        }

        static Dictionary<TreeChangedNode, IList<TreeChangedNode>> GroupMovedBySrcParent(
            TreeChangedNode addedDir)
        {
            // Keys are compared with TreeChangedNodeReferenceComparer.Default, so each source
            // parent node gets its own group.
            Dictionary<TreeChangedNode, IList<TreeChangedNode>> movedBySrcParent =
                new Dictionary<TreeChangedNode, IList<TreeChangedNode>>(
                    TreeChangedNodeReferenceComparer.Default);

            foreach (TreeChangedNode childChg in addedDir.Children)
            {
                if (!childChg.MovedDst)
                    continue;

                TreeChangedNode movedDst = childChg;

                TreeChangedNode movedSrc = (TreeChangedNode)movedDst.GetMoveReference();

                IList<TreeChangedNode> groupedMoved;
                if (!movedBySrcParent.TryGetValue(movedSrc.Parent, out groupedMoved))
                {
                    groupedMoved = new List<TreeChangedNode>();
                    movedBySrcParent.Add(movedSrc.Parent, groupedMoved);
                }

                // A group is created only when a node is added to it, so no group is empty. Every
                // member has addedDir as Parent, which GetChangesPerUnit relies on through
                // moved[0].Parent.
                groupedMoved.Add(movedDst);
            }

            return movedBySrcParent;
        }

        static void FilterNotValidCandidates(
            Dictionary<TreeChangedNode, IList<TreeChangedNode>> movedBySrcParent,
            double allowedChangesPerUnit)
        {
            // Removal happens after the loop because changing a Dictionary while enumerating its
            // Keys throws InvalidOperationException.
            IList<TreeChangedNode> notValidCandidates = new List<TreeChangedNode>();

            foreach (TreeChangedNode srcParent in movedBySrcParent.Keys)
            {
                if (!srcParent.Deleted)
                {
                    notValidCandidates.Add(srcParent);
                    continue;
                }

                double changesPerUnit = GetChangesPerUnit(srcParent, movedBySrcParent[srcParent]);

                // The threshold is inclusive: a score equal to allowedChangesPerUnit keeps the
                // candidate.
                if (changesPerUnit <= allowedChangesPerUnit)
                    continue;

                notValidCandidates.Add(srcParent);
            }

            foreach (TreeChangedNode notValidCandidate in notValidCandidates)
                movedBySrcParent.Remove(notValidCandidate);
        }

        /// <summary>
        /// Returns the first key in enumeration order; null comes back only for an empty
        /// collection, which the caller has already ruled out.
        /// </summary>
        static TreeChangedNode GetFirst(ICollection<TreeChangedNode> srcParents)
        {
            foreach (TreeChangedNode srcParent in srcParents)
                return srcParent;
            return null;
        }

        static TreeChangedNode GetBestCandidate(
            TreeChangedNode addedDir,
            Dictionary<TreeChangedNode, IList<TreeChangedNode>> movedBySrcParent)
        {
            // Sharing addedDir's parent reference takes priority over parent-name levels; only
            // when no candidate shares it does the level ranking apply.
            IList<TreeChangedNode> sameParentCandidates = GetSameParentCandidates(addedDir, movedBySrcParent.Keys);

            if (sameParentCandidates.Count > 0)
            {
                if (sameParentCandidates.Count == 1)
                    return sameParentCandidates[0];

                return GetBestCandidate(
                    addedDir, sameParentCandidates, movedBySrcParent);
            }

            // Candidates that all match 0 levels tie at 0 and are all kept, so this list is never
            // empty while keys exist.
            IList<TreeChangedNode> bestSrcParentMatchedLvl = GetBestMatchedParentNameLvlsCandidates(
                addedDir, movedBySrcParent.Keys);
            if (bestSrcParentMatchedLvl.Count == 1)
                return bestSrcParentMatchedLvl[0];

            return GetBestCandidate(
                addedDir, bestSrcParentMatchedLvl, movedBySrcParent);
        }

        static IList<TreeChangedNode> GetSameParentCandidates(
            TreeChangedNode addedDir,
            ICollection<TreeChangedNode> deletedCandidates)
        {
            IList<TreeChangedNode> sameParentCandidates = new List<TreeChangedNode>();
            foreach (TreeChangedNode deletedCandidate in deletedCandidates)
            {
                if (addedDir.Parent != deletedCandidate.Parent)
                    continue;
                sameParentCandidates.Add(deletedCandidate);
            }
            return sameParentCandidates;
        }

        static IList<TreeChangedNode> GetBestMatchedParentNameLvlsCandidates(
            TreeChangedNode addedDir,
            ICollection<TreeChangedNode> deletedCandidates)
        {
            // Starting at 0 keeps candidates with no matched levels when none does better.
            int bestMatchedParentNameLvlsSoFar = 0;
            IList<TreeChangedNode> result = new List<TreeChangedNode>();
            foreach (TreeChangedNode deletedCandidate in deletedCandidates)
            {
                int matchedParentNameLevels = MatchedParentNameLvlsCalculator.GetMatchedParentNameLvls(
                    deletedCandidate, addedDir, int.MaxValue);

                // Example: levels [1, 3, 3, 0] for A, B, C, D give [A] with best 1, then B clears
                // it to [B], C gives [B, C], and D is skipped.
                if (matchedParentNameLevels < bestMatchedParentNameLvlsSoFar)
                    continue;

                if (matchedParentNameLevels > bestMatchedParentNameLvlsSoFar)
                {
                    bestMatchedParentNameLvlsSoFar = matchedParentNameLevels;
                    result.Clear();
                }

                result.Add(deletedCandidate);
            }
            return result;
        }

        static TreeChangedNode GetBestCandidate(
            TreeChangedNode addedDir,
            IList<TreeChangedNode> candidates,
            Dictionary<TreeChangedNode, IList<TreeChangedNode>> movedBySrcParent)
        {
            // An equal name beats a lower score; scores only decide among the same-name
            // candidates, or among all of them when none shares the name.
            IList<TreeChangedNode> sameNameCandidates = GetSameNameCandidates(addedDir, candidates);

            if (sameNameCandidates.Count == 0)
                return GetMostSimilarCandidate(candidates, movedBySrcParent);

            if (sameNameCandidates.Count == 1)
                return sameNameCandidates[0];

            return GetMostSimilarCandidate(sameNameCandidates, movedBySrcParent);
        }

        static IList<TreeChangedNode> GetSameNameCandidates(TreeChangedNode addedDir, IList<TreeChangedNode> candidates)
        {
            IList<TreeChangedNode> sameNameCandidates = new List<TreeChangedNode>();
            foreach (TreeChangedNode candidate in candidates)
            {
                if (candidate.Name != addedDir.Name)
                    continue;
                sameNameCandidates.Add(candidate);
            }

            return sameNameCandidates;
        }

        static TreeChangedNode GetMostSimilarCandidate(
            IList<TreeChangedNode> candidates,
            Dictionary<TreeChangedNode, IList<TreeChangedNode>> movedBySrcParent)
        {
            TreeChangedNode result = null;
            double minChangesPerUnit = double.MaxValue;
            foreach (TreeChangedNode candidate in candidates)
            {
                // Every candidate here came from the dictionary's keys, so the indexer lookup
                // finds its group.
                double changesPerUnit = GetChangesPerUnit(candidate, movedBySrcParent[candidate]);

                // Because only a strictly higher score is skipped, a tie replaces the current
                // result. With A at 0.5 and B at 0.5, B is returned, and a score of 0 returns at
                // once.
                if (changesPerUnit > minChangesPerUnit)
                    continue;

                result = candidate;
                minChangesPerUnit = changesPerUnit;

                if (minChangesPerUnit == 0)
                    return result;
            }

            return result;
        }

        // CHANGES PER UNIT = (changes on SrcParent + changes on DstParent) / total children of SrcParent
        //
        // changes = size of the children that are outside src parent While the others (those that are inside src parent)
        // remain untouched. So the other children are in the dir -OR- have moved to other folders. Not inside src parent.
        //
        // Note that we're doing a (normalized) edit distance caculation, but we're only considering
        // "moved in or out" as an edition operation. The intuition here is that if the resulting distance is high;
        // it is likely that src and dst parents are quite different dirs as too many files moved out or in.
        static double GetChangesPerUnit(TreeChangedNode srcParent, IList<TreeChangedNode> moved)
        {
            // Example: the source parent has 10 children, 4 of them moved into a destination with
            // 6 children. That gives (10-4)+(6-4) = 8, and 8/10 = 0.8.
            int changedOutsideSrcParent = srcParent.ChildrenCount - moved.Count;
            int changedOutsideDstParent = moved[0].Parent.ChildrenCount - moved.Count;

            return (changedOutsideSrcParent + changedOutsideDstParent) / (double)srcParent.ChildrenCount;
        }
    }
}
