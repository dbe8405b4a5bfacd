/*
 * Pairs a deleted tree node with an added node that carries the same foreign revision string, and
 * hands out each added node at most once. AddAddedCandidates indexes the added nodes by the
 * revision found for them in the supplied map. A revision with one node sits in
 * mUniqueCandidateByGitRev; it moves to mMultipleCandidatesByGitRev once a second node arrives.
 * FindAddedFor translates the deleted node's revision id into that same key space and looks it up
 * in both dictionaries. It drops out-of-date candidates, then applies the validity and ranking
 * rules and removes the node it returns, so candidates must be added before lookups begin.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal class SameGitRevisionCandidateFinder
    {
        /// <summary>
        /// SameNameOnly requires an equal Name. RenamedOnly requires the same Parent reference and
        /// skips the name and level checks. Any applies only the type-compatibility and
        /// parent-level checks.
        /// </summary>
        internal enum AllowedCandidates
        {
            SameNameOnly,
            RenamedOnly,
            Any
        }

        internal SameGitRevisionCandidateFinder(
            Dictionary<TreeChangedNode, string> gitRevisionByChgNode,
            IRevisionTranslator revTranslator)
        {
            // Added nodes missing from this map are skipped when indexing, so FindAddedFor can
            // never return them.
            mGitRevisionByChgNode = gitRevisionByChgNode;
            mRevTranslator = revTranslator;
        }

        internal void AddAddedCandidates(IEnumerable<TreeChangedNode> addedCandidates)
        {
            foreach (TreeChangedNode added in addedCandidates)
            {
                string gitRev;
                if (!mGitRevisionByChgNode.TryGetValue(added, out gitRev))
                    continue;

                IList<TreeChangedNode> gitRevCandidates;
                // A revision key lives in at most one of the two dictionaries, so once a key has a
                // list, every later node with that key is appended to it.
                if (mMultipleCandidatesByGitRev.TryGetValue(gitRev, out gitRevCandidates))
                {
                    gitRevCandidates.Add(added);
                    continue;
                }

                TreeChangedNode candidate;
                if (!mUniqueCandidateByGitRev.TryGetValue(gitRev, out candidate))
                {
                    mUniqueCandidateByGitRev.Add(gitRev, added);
                    continue;
                }

                // Promotion on the second node: adding A then B with revision r gives unique
                // {r:A}, then multiple {r:[A,B]}, and r is removed from unique.
                gitRevCandidates = new List<TreeChangedNode>();
                gitRevCandidates.Add(candidate);
                gitRevCandidates.Add(added);
                mMultipleCandidatesByGitRev.Add(gitRev, gitRevCandidates);
                mUniqueCandidateByGitRev.Remove(gitRev);
            }
        }

        internal TreeChangedNode FindAddedFor(
            TreeChangedNode deleted,
            int lvlsToMatch,
            AllowedCandidates allowed)
        {
            // The translated value must match the strings stored in mGitRevisionByChgNode, or
            // neither dictionary lookup can succeed.
            string foreignRev = mRevTranslator.GetForeignRevision(deleted.RevInfo.Id);

            TreeChangedNode added;
            if (mUniqueCandidateByGitRev.TryGetValue(foreignRev, out added))
            {
                // A node with a null Parent counts as out of date; it is dropped for good, not
                // just skipped for this call.
                if (IsOutOfDateCandidate(added))
                {
                    mUniqueCandidateByGitRev.Remove(foreignRev);
                    return null;
                }

                // A candidate that fails for this deleted node stays indexed, so a later call with
                // other lvlsToMatch or allowed values can still claim it.
                if (!IsValidCandidate(deleted, added, lvlsToMatch, allowed))
                    return null;

                mUniqueCandidateByGitRev.Remove(foreignRev);
                return added;
            }

            IList<TreeChangedNode> gitRevAddedCandidates;
            if (!mMultipleCandidatesByGitRev.TryGetValue(foreignRev, out gitRevAddedCandidates))
                return null;

            // This prunes the stored list in place, so removed nodes are gone for future lookups
            // as well.
            FilterOutOfDateCandidates(gitRevAddedCandidates);
            if (gitRevAddedCandidates.Count == 0)
            {
                mMultipleCandidatesByGitRev.Remove(foreignRev);
                return null;
            }

            added = GetBestCandidate(
                deleted,
                gitRevAddedCandidates,
                lvlsToMatch,
                allowed);

            if (added == null)
                return null;

            // Removing the winner keeps each added node matched at most once, and an emptied list
            // is dropped from the dictionary.
            gitRevAddedCandidates.Remove(added);
            if (gitRevAddedCandidates.Count == 0)
                mMultipleCandidatesByGitRev.Remove(foreignRev);

            return added;
        }

        static void FilterOutOfDateCandidates(IList<TreeChangedNode> gitRevCandidates)
        {
            for (int i = gitRevCandidates.Count - 1; i >= 0; i--)
            {
                if (!IsOutOfDateCandidate(gitRevCandidates[i]))
                    continue;

                gitRevCandidates.RemoveAt(i);
            }
        }

        static bool IsOutOfDateCandidate(TreeChangedNode added)
        {
            return added.Parent == null;
        }

        /// <summary>
        /// Narrows in a fixed order: valid candidates first, then the same RevInfo.Type, then the
        /// same extension compared without regard to case. Ties go to list order, which is the
        /// order the nodes were added. A deleted directory takes the first valid candidate at once.
        /// </summary>
        static TreeChangedNode GetBestCandidate(
            TreeChangedNode deleted,
            IList<TreeChangedNode> gitRevCandidates,
            int lvlsToMatch,
            AllowedCandidates allowed)
        {
            IList<TreeChangedNode> candidates = new List<TreeChangedNode>();
            foreach (TreeChangedNode gitRevCandidate in gitRevCandidates)
            {
                if (!IsValidCandidate(deleted, gitRevCandidate, lvlsToMatch, allowed))
                    continue;

                candidates.Add(gitRevCandidate);
            }

            if (candidates.Count == 0)
                return null;

            if (candidates.Count == 1 || deleted.IsDirectory())
                return candidates[0];

            // Example: deleted x.txt of text type, candidates [a.txt text, b.bin binary, c.txt
            // text] gives same-type [a.txt, c.txt]. The extension filter then returns a.txt. If no
            // candidate shares the type, the whole list goes on to the extension step.
            IList<TreeChangedNode> candidatesSameType = GetSameTypeCandidates(deleted, candidates);
            if (candidatesSameType.Count > 0)
            {
                if (candidatesSameType.Count == 1)
                    return candidatesSameType[0];

                candidates = candidatesSameType;
            }

            IList<TreeChangedNode> candidatesSameExtension = GetSameExtensionCandidates(deleted, candidates);
            if (candidatesSameExtension.Count > 0)
                return candidatesSameExtension[0];

            return candidates[0];
        }

        static IList<TreeChangedNode> GetSameTypeCandidates(
            TreeChangedNode deleted, IList<TreeChangedNode> candidates)
        {
            IList<TreeChangedNode> candidatesSameType = new List<TreeChangedNode>();
            foreach (TreeChangedNode candidate in candidates)
            {
                if (deleted.RevInfo.Type != candidate.RevInfo.Type)
                    continue;
                candidatesSameType.Add(candidate);
            }

            return candidatesSameType;
        }

        static IList<TreeChangedNode> GetSameExtensionCandidates(
            TreeChangedNode deleted, IList<TreeChangedNode> candidates)
        {
            string extension = ExtensionProvider.GetExtension(deleted.Name);
            IList<TreeChangedNode> candidatesSameExtension = new List<TreeChangedNode>();
            foreach (TreeChangedNode candidate in candidates)
            {
                if (!StringComparer.InvariantCultureIgnoreCase.Equals(
                        extension, ExtensionProvider.GetExtension(candidate.Name)))
                    continue;
                candidatesSameExtension.Add(candidate);
            }
            return candidatesSameExtension;
        }

        /// <summary>
        /// The parent-name check needs an exact match. With lvlsToMatch 2, the calculator, capped
        /// at 2, must report 2 matched levels; a result of 1 rejects the candidate, and lvlsToMatch
        /// 0 disables the check.
        /// </summary>
        static bool IsValidCandidate(
            TreeChangedNode deleted,
            TreeChangedNode added,
            int lvlsToMatch,
            AllowedCandidates allowed)
        {
            if (!GitNodeTypeComparer.AreCompatibleNodeTypes(deleted, added))
                return false;

            if (allowed == AllowedCandidates.RenamedOnly)
            {
                return deleted.Parent == added.Parent;
            }

            if (allowed == AllowedCandidates.SameNameOnly &&
                deleted.Name != added.Name)
                return false;

            if (lvlsToMatch == 0)
                return true;

            return lvlsToMatch == MatchedParentNameLvlsCalculator.GetMatchedParentNameLvls(deleted, added, lvlsToMatch);
        }

        readonly Dictionary<TreeChangedNode, string> mGitRevisionByChgNode;
        readonly IRevisionTranslator mRevTranslator;

        /// <summary>
        /// Holds revisions that so far have exactly one added node.
        /// </summary>
        readonly Dictionary<string, TreeChangedNode> mUniqueCandidateByGitRev =
            new Dictionary<string, TreeChangedNode>();

        /// <summary>
        /// Holds revisions with several added nodes; a list may shrink to one entry after matches
        /// and still stay here.
        /// </summary>
        readonly Dictionary<string, IList<TreeChangedNode>> mMultipleCandidatesByGitRev =
            new Dictionary<string, IList<TreeChangedNode>>();
    }
}
