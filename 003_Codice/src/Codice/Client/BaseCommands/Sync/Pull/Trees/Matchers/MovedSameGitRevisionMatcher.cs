/*
 * Pairs deleted and added nodes of a change tree into moved nodes, asking a
 * SameGitRevisionCandidateFinder built from the supplied revision map and translator for each
 * deleted node's added match. Two entry points run the same algorithm, one on directories and one
 * on files. MovedCandidatesSearcher groups the candidates by level, and the levels are then
 * processed from deepest to shallowest. At each level, three passes of decreasing strictness try
 * to pair the deleted nodes, and the ones left unmatched drop to the next shallower level. Matched
 * nodes with children then have their contents resolved by UnneededMovedChildrenCleaner and
 * MovedDirsPathMatcher.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal static class MovedSameGitRevisionMatcher
    {
        internal static void MatchAddedDirectoriesByGitRevision(
            TreeChangedNode chgTree,
            PlasticNodeConverter nodeConverter,
            IRevisionTranslator revTranslator,
            Dictionary<TreeChangedNode, string> gitRevisionByChgNode)
        {
            MatchByGitRevision(chgTree, nodeConverter, revTranslator, gitRevisionByChgNode, true);
        }

        internal static void MatchAddedFilesByGitRevision(
           TreeChangedNode chgTree,
           PlasticNodeConverter nodeConverter,
           IRevisionTranslator revTranslator,
           Dictionary<TreeChangedNode, string> gitRevisionByChgNode)
        {
            MatchByGitRevision(chgTree, nodeConverter, revTranslator, gitRevisionByChgNode, false);
        }

        static void MatchByGitRevision(
            TreeChangedNode chgTree,
            PlasticNodeConverter nodeConverter,
            IRevisionTranslator revTranslator,
            Dictionary<TreeChangedNode, string> gitRevisionByChgNode,
            bool bIsDirectoryMatching)
        {
            IList<PotentialList<TreeChangedNode>> addedCandidatesByLvl = new List<PotentialList<TreeChangedNode>>();
            IList<PotentialList<TreeChangedNode>> deletedCandidatesByLvl = new List<PotentialList<TreeChangedNode>>();

            MovedCandidatesSearcher.FillCandidates(
                chgTree, bIsDirectoryMatching, addedCandidatesByLvl, deletedCandidatesByLvl);

            // With no added or no deleted candidates nothing can pair; this check also keeps
            // EqualizeLastCandidatesLvl from indexing level -1.
            if (addedCandidatesByLvl.Count == 0 || deletedCandidatesByLvl.Count == 0)
                return;

            // After this call both lists have the same level count, so addedCandidatesByLvl[i]
            // below is valid for every deleted level i.
            MovedCandidatesSearcher.EqualizeLastCandidatesLvl(
                addedCandidatesByLvl, deletedCandidatesByLvl);

            SameGitRevisionCandidateFinder addedCandidateFinder =
                new SameGitRevisionCandidateFinder(
                    gitRevisionByChgNode, revTranslator);

            // From the deepest level up; the finder keeps the added candidates of every level
            // already visited, so at level i a deleted node can pair with added nodes of level i
            // or deeper.
            for (int i = deletedCandidatesByLvl.Count - 1; i >= 0; i--)
            {
                addedCandidateFinder.AddAddedCandidates(addedCandidatesByLvl[i]);

                PotentialList<TreeChangedNode> deletedCandidates = deletedCandidatesByLvl[i];

                // Passes widen from renamed only to same name only to any; a node matched in one
                // pass has been delay-removed, so the next pass no longer enumerates it, because
                // enumeration applies pending removals first.
                MatchCandidates(
                    deletedCandidates, i,
                    SameGitRevisionCandidateFinder.AllowedCandidates.RenamedOnly,
                    addedCandidateFinder, nodeConverter);

                MatchCandidates(
                    deletedCandidates, i,
                    SameGitRevisionCandidateFinder.AllowedCandidates.SameNameOnly,
                    addedCandidateFinder, nodeConverter);

                MatchCandidates(
                    deletedCandidates, i,
                    SameGitRevisionCandidateFinder.AllowedCandidates.Any,
                    addedCandidateFinder, nodeConverter);

                if (i == 0)
                    return;

                // Enumerating the list applies delayed removals, so only unmatched deleted nodes
                // move one level up; for example, a deleted node left unmatched at level 2 is
                // retried at level 1 and then at level 0.
                deletedCandidatesByLvl[i - 1].AddRange(deletedCandidates);
            }
        }

        static void MatchCandidates(
            PotentialList<TreeChangedNode> deletedCandidates,
            int lvlsToMatch,
            SameGitRevisionCandidateFinder.AllowedCandidates allowed,
            SameGitRevisionCandidateFinder addedCandidateFinder,
            PlasticNodeConverter nodeConverter)
        {
            foreach (TreeChangedNode deleted in deletedCandidates)
            {
                // A deleted candidate that no longer has a parent is dropped instead of matched.
                if (IsOutOfDate(deleted))
                {
                    // DelayedRemove only records the removal, so the linked list is not modified
                    // while this foreach walks it.
                    deletedCandidates.DelayedRemove(deleted);
                    continue;
                }

                TreeChangedNode added = addedCandidateFinder.FindAddedFor(
                    deleted, lvlsToMatch, allowed);

                if (added == null)
                    continue;

                deletedCandidates.DelayedRemove(deleted);

                TreeChangedNode movedDir = nodeConverter.ConvertDeletedPlusAddedToMoved(deleted, added);

                // Only a result with children needs its contents cleaned and matched by name.
                if (!movedDir.HasChildren)
                    continue;

                UnneededMovedChildrenCleaner.CleanUnneedMovedUnderDirectory(movedDir, nodeConverter);
                MovedDirsPathMatcher.MatchMovedDirectoryContentByPath(movedDir, nodeConverter);
            }
        }

        static bool IsOutOfDate(TreeChangedNode deleted)
        {
            return deleted.Parent == null;
        }
    }
}
