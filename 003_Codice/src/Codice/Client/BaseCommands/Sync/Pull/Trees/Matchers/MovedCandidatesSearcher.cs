/*
 * Collects added and deleted nodes of a change tree as move candidates, keeping either directories
 * only or files only, and files each one under a level index. FillCandidates walks the tree
 * breadth-first and passes each match to AddCandidate. AddCandidate uses GetCandidateLvl to
 * compute the level and GetLvlCandidates to grow the per-level list as needed. Once both lists are
 * filled, EqualizeLastCandidatesLvl gives them the same number of levels by folding the extra deep
 * levels of the longer list into its last shared level.
 */
namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal static class MovedCandidatesSearcher
    {
        internal static void FillCandidates(
            Codice.Client.Commands.Tree.TreeChangedNode chgTree,
            bool bIsDiretoryMatching,
            System.Collections.Generic.IList<PotentialList<Codice.Client.Commands.Tree.TreeChangedNode>> addedCandidatesByLvl,
            System.Collections.Generic.IList<PotentialList<Codice.Client.Commands.Tree.TreeChangedNode>> deletedCandidatesByLvl)
        {
            // Breadth-first walk from the root; candidates are appended to whatever the caller's
            // lists already hold.
            System.Collections.Generic.Queue<Codice.Client.Commands.Tree.TreeChangedNode> nodesToProcess =
                new System.Collections.Generic.Queue<Codice.Client.Commands.Tree.TreeChangedNode>();

            nodesToProcess.Enqueue(chgTree);

            while (nodesToProcess.Count > 0)
            {
                Codice.Client.Commands.Tree.TreeChangedNode current = nodesToProcess.Dequeue();

                // A node without revision info is skipped together with its whole subtree, because
                // this check comes before its children are queued.
                if (current.RevInfo == null)
                    continue;

                if (current.HasChildren)
                {
                    foreach (Codice.Client.Commands.Tree.TreeChangedNode child in current.Children)
                        nodesToProcess.Enqueue(child);
                }

                // Children are queued before the type and status checks, so a directory's contents
                // are still visited when only files are matched, and a non-candidate node still
                // has its descendants examined.
                if (!IsValidCandidateType(current, bIsDiretoryMatching))
                    continue;

                if (current.Added)
                {
                    AddCandidate(current, addedCandidatesByLvl);
                    continue;
                }

                // A node that is neither added nor deleted gives no candidate.
                if (!current.Deleted)
                    continue;

                AddCandidate(current, deletedCandidatesByLvl);
            }
        }

        static bool IsValidCandidateType(
            Codice.Client.Commands.Tree.TreeChangedNode chg,
            bool bIsDiretoryMatching)
        {
            if (bIsDiretoryMatching)
                return chg.IsDirectory();

            return !chg.IsDirectory();
        }

        internal static void EqualizeLastCandidatesLvl(
            System.Collections.Generic.IList<PotentialList<Codice.Client.Commands.Tree.TreeChangedNode>> addedCandidatesByLvl,
            System.Collections.Generic.IList<PotentialList<Codice.Client.Commands.Tree.TreeChangedNode>> deletedCandidatesByLvl)
        {
            // Equal level counts need no folding.
            if (addedCandidatesByLvl.Count == deletedCandidatesByLvl.Count)
                return;

            if (addedCandidatesByLvl.Count > deletedCandidatesByLvl.Count)
            {
                // Example: added levels 0 to 3 and deleted levels 0 and 1 give lastAllowedLvl 1,
                // so added levels 3 and 2 are merged into added level 1; the shorter list needs at
                // least one level, which callers ensure by returning early on an empty list.
                SetCandidatesLastLvlTo(
                    deletedCandidatesByLvl.Count - 1,
                    addedCandidatesByLvl);
                return;
            }

            SetCandidatesLastLvlTo(
                addedCandidatesByLvl.Count - 1,
                deletedCandidatesByLvl);
        }

        static void SetCandidatesLastLvlTo(
            int lastAllowedLvl,
            System.Collections.Generic.IList<PotentialList<Codice.Client.Commands.Tree.TreeChangedNode>> candidatesByLvl)
        {
            // Works from the deepest level upwards, removing each level past lastAllowedLvl and
            // appending its nodes to that level, so the nodes of level 3 land before those of
            // level 2.
            for (int i = candidatesByLvl.Count - 1; i > lastAllowedLvl; i--)
            {
                PotentialList<Codice.Client.Commands.Tree.TreeChangedNode> candidatesLast = candidatesByLvl[i];
                candidatesByLvl.RemoveAt(i);
                candidatesByLvl[lastAllowedLvl].AddRange(candidatesLast);
            }
        }

        static void AddCandidate(
            Codice.Client.Commands.Tree.TreeChangedNode candidate,
            System.Collections.Generic.IList<PotentialList<Codice.Client.Commands.Tree.TreeChangedNode>> candidatesByLvl)
        {
            int candidateLvl = GetCandidateLvl(candidate);
            PotentialList<Codice.Client.Commands.Tree.TreeChangedNode> lvlCandidates =
                GetLvlCandidates(candidateLvl, candidatesByLvl);

            lvlCandidates.Add(candidate);
        }

        static PotentialList<Codice.Client.Commands.Tree.TreeChangedNode> GetLvlCandidates(
            int lvl,
            System.Collections.Generic.IList<PotentialList<Codice.Client.Commands.Tree.TreeChangedNode>> candidatesByLvl)
        {
            // Pads with empty lists so index lvl exists, which means levels can be empty; adding
            // at level 2 to an empty list first creates empty levels 0 and 1.
            while (candidatesByLvl.Count <= lvl)
                candidatesByLvl.Add(new PotentialList<Codice.Client.Commands.Tree.TreeChangedNode>());

            return candidatesByLvl[lvl];
        }

        /// <summary>
        /// The level is the count of consecutive ancestors that share the candidate's status: an
        /// added file under an added directory whose own parent is not added gets level 1, and a
        /// candidate whose parent has another status or no parent gets level 0.
        /// </summary>
        static int GetCandidateLvl(Codice.Client.Commands.Tree.TreeChangedNode candidate)
        {
            int candidateLvl = 0;

            Codice.Client.Commands.Tree.TreeChangedNode current = candidate;
            Codice.Client.Commands.Tree.TreeChangedNode parent;

            while (current != null)
            {
                parent = current.Parent;
                if (parent == null)
                    return candidateLvl;

                if (parent.Status != candidate.Status)
                    return candidateLvl;

                candidateLvl++;
                current = parent;
            }

            return candidateLvl;
        }
    }
}
