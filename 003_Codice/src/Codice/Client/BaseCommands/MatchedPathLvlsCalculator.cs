/*
 * Counts how many parent directory names are equal in two paths, walking up from the item and
 * stopping at the first difference or at maxLvlsToMatch.
 */
using System.IO;

using Codice.Client.Common;
using PathHelper = Codice.Client.Common.PathHelper;

namespace Codice.Client.BaseCommands
{
    internal static class MatchedPathLvlsCalculator
    {
        internal static int GetMatchedPathLvls(
            string originalPath, string candidatePath, int maxLvlsToMatch)
        {
            return GetMatchedPathLvls(originalPath, candidatePath, maxLvlsToMatch, Path.DirectorySeparatorChar);
        }

        internal static int GetMatchedPathLvls(
            string originalPath, string candidatePath, int maxLvlsToMatch, char directorySeparator)
        {
            int matchedPathLvls = 0;

            if (maxLvlsToMatch == 0)
                return matchedPathLvls;

            string[] originalLvls = originalPath.Split(directorySeparator);
            string[] candidateLvls = candidatePath.Split(directorySeparator);

            // Index Length - 1 is the item name, so i starts at 2, the direct parent. For
            // a/b/c/f.txt against x/b/c/f.txt with limit 5, the count is capped at 4 entries,
            // matches c and then b, stops at a against x, and returns 2.
            maxLvlsToMatch++; // path lvl 0 is base dir

            if (originalLvls.Length < maxLvlsToMatch)
                maxLvlsToMatch = originalLvls.Length;

            if (candidateLvls.Length < maxLvlsToMatch)
                maxLvlsToMatch = candidateLvls.Length;

            for (int i = 2; i <= maxLvlsToMatch; i++)
            {
                string originalItemName = originalLvls[originalLvls.Length - i];
                string candidateItemName = candidateLvls[candidateLvls.Length - i];

                if (!PathHelper.IsSameCleanPath(originalItemName, candidateItemName))
                    return matchedPathLvls;

                matchedPathLvls++;
            }

            return matchedPathLvls;
        }
    }
}
