/*
 * Pairs added and deleted files that SimilarFileCandidateFinder, built from the given diff options
 * and downloader, reports as similar, and converts each pair into a moved node. The level scheme
 * matches MovedSameGitRevisionMatcher. MovedCandidatesSearcher supplies the candidates with
 * directories excluded, levels are walked from deepest to shallowest, and the finder keeps the
 * added files of every level it has seen. Deleted files left unmatched fall to the next shallower
 * level.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync.Pull.Data;
using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal static class MovedSimilarFilesMatcher
    {
        internal static void MatchSimilarFiles(
            TreeChangedNode chgTree,
            DiffOptions diffOptions,
            PlasticNodeConverter nodeConverter,
            IPlasticCachedDownloader plasticDataDownloader)
        {
            IList<PotentialList<TreeChangedNode>> addedCandidatesByLvl = new List<PotentialList<TreeChangedNode>>();
            IList<PotentialList<TreeChangedNode>> deletedCandidatesByLvl = new List<PotentialList<TreeChangedNode>>();

            // Passing false keeps non-directory nodes only.
            MovedCandidatesSearcher.FillCandidates(
                chgTree, false, addedCandidatesByLvl, deletedCandidatesByLvl);

            if (addedCandidatesByLvl.Count == 0 || deletedCandidatesByLvl.Count == 0)
                return;

            MovedCandidatesSearcher.EqualizeLastCandidatesLvl(
                addedCandidatesByLvl, deletedCandidatesByLvl);

            SimilarFileCandidateFinder addedCandidateFinder =
                new SimilarFileCandidateFinder(diffOptions, plasticDataDownloader);

            for (int i = deletedCandidatesByLvl.Count - 1; i >= 0; i--)
            {
                addedCandidateFinder.AddAddedCandidates(addedCandidatesByLvl[i]);

                PotentialList<TreeChangedNode> deletedCandidates = deletedCandidatesByLvl[i];

                // Three passes per level: renamed with the same extension, then same name, then
                // same extension; a file matched in an earlier pass is skipped by later ones
                // because enumeration applies its delayed removal first.
                MatchCandidates(
                    deletedCandidates, i,
                    SimilarFileCandidateFinder.AllowedCandidates.RenamedWithSameExtensionOnly,
                    addedCandidateFinder, nodeConverter);

                MatchCandidates(
                    deletedCandidates, i,
                    SimilarFileCandidateFinder.AllowedCandidates.SameNameOnly,
                    addedCandidateFinder, nodeConverter);

                MatchCandidates(
                    deletedCandidates, i,
                    SimilarFileCandidateFinder.AllowedCandidates.SameExtensionOnly,
                    addedCandidateFinder, nodeConverter);

                if (i == 0)
                    return;

                // Enumerating here drops the matched files, so only unmatched ones are retried one
                // level up.
                deletedCandidatesByLvl[i - 1].AddRange(deletedCandidates);
            }
        }

        static void MatchCandidates(
            PotentialList<TreeChangedNode> deletedCandidates,
            int lvlsToMatch,
            SimilarFileCandidateFinder.AllowedCandidates allowed,
            SimilarFileCandidateFinder addedCandidateFinder,
            PlasticNodeConverter nodeConverter)
        {
            foreach (TreeChangedNode deleted in deletedCandidates)
            {
                TreeChangedNode added = addedCandidateFinder.FindAddedFor(
                    deleted, lvlsToMatch, allowed);

                if (added == null)
                    continue;

                // Recording the removal instead of removing keeps the list unchanged during this
                // foreach; the moved node returned by the converter is not used here.
                deletedCandidates.DelayedRemove(deleted);
                nodeConverter.ConvertDeletedPlusAddedToMoved(deleted, added);
            }
        }
    }
}
