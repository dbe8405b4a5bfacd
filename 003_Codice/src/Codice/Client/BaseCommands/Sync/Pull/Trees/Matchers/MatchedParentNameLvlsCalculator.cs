/*
 * Counts how many consecutive ancestor names are equal between a deleted and an added node. It
 * walks both parent chains upward from their direct parents and stops at a mismatch, at either
 * root, or at lvlsToMatch.
 */
using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal static class MatchedParentNameLvlsCalculator
    {
        internal static int GetMatchedParentNameLvls(
            TreeChangedNode deleted,
            TreeChangedNode added,
            int lvlsToMatch)
        {
            int matchedLvls = 0;

            TreeChangedNode currentDeleted = deleted.Parent;
            TreeChangedNode currentAdded = added.Parent;

            while (currentDeleted != null
                && currentAdded != null
                && matchedLvls < lvlsToMatch)
            {
                // Example: deleted a/b/x, added c/b/y, lvlsToMatch 2: parents b and b match (1),
                // then a and c differ, so 1 is returned.
                if (currentDeleted.Name != currentAdded.Name)
                    return matchedLvls;

                matchedLvls++;

                currentDeleted = currentDeleted.Parent;
                currentAdded = currentAdded.Parent;
            }

            return matchedLvls;
        }
    }
}
