/*
 * Decides whether a removed item and a candidate change are the same item under another path, by
 * equal file name and equal data type, and rates how similar they are from their change size. The
 * public IsMatch tests one candidate with zero parent levels to match. ProcessMatch walks a change
 * list with a given level count and turns the first accepted candidate into a move. Rejected
 * candidates still report how many path levels matched, and CanMatched turns text files away
 * before the base rules apply.
 */
using System.IO;

using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    internal class BinaryFileChangesNameMatcher : FileChangesMatcher
    {
        /// <summary>
        /// Similarity comes from the base size ratio with a 1.0 limit, and a negative value is
        /// clamped to 0 so the out value never goes below zero.
        /// </summary>
        internal override bool IsMatch(ChangeInfo removedFile, ChangeInfo candidate, out double similarityPerUnit)
        {
            similarityPerUnit = 0;

            int matchedPathLvls;

            if (!IsMatch(removedFile, Path.GetFileName(removedFile.Path), candidate, 0, out matchedPathLvls))
                return false;

            similarityPerUnit = GetSimilarityPerUnit(
                GetBinChangesPerUnit(removedFile, candidate, 1.0f));

            if (similarityPerUnit < 0)
                similarityPerUnit = 0;

            return true;
        }

        bool IsMatch(
            ChangeInfo removedFile,
            string removedFileName,
            ChangeInfo candidate,
            int lvlsToMatch,
            out int matchedPathLvls)
        {
            // Stays -1 when the candidate is rejected before the path-level check, and that -1 is
            // what reaches SetBestPathLvlMatch.
            matchedPathLvls = -1;

            if (!IsValidCandidate(removedFile, candidate))
                return false;

            if (removedFile.DataType == EnumRevisionType.enSymLink)
                return false;

            if (removedFile.DataType != candidate.DataType)
                return false;

            // Only the last path segment is compared here; the parent directories are judged by
            // IsValidPathLvlsMatch below.
            if (!PathHelper.IsSameCleanPath(removedFileName, Path.GetFileName(candidate.Path)))
                return false;

            return IsValidPathLvlsMatch(
                removedFile.Path, candidate.Path,
                lvlsToMatch, out matchedPathLvls);
        }

        protected override bool ProcessMatch(
            ChangeInfo removedFile, System.Collections.Generic.IList<ChangeInfo> changes, int lvlsToMatch)
        {
            string removedFileName = Path.GetFileName(removedFile.Path);

            int matchedPathLvls;

            // The first accepted candidate wins, so the order of changes decides which one becomes
            // the move.
            for(int i = 0; i < changes.Count; i++)
            {
                ChangeInfo candidate = changes[i];

                if (!IsMatch(removedFile, removedFileName, candidate, lvlsToMatch, out matchedPathLvls))
                {
                    SetBestPathLvlMatch(removedFile, matchedPathLvls);
                    continue;
                }

                CombineRemovedAndPrivatedIntoMove(
                    removedFile,
                    candidate,
                    GetSimilarityPerUnit(GetBinChangesPerUnit(removedFile, candidate, 1.0f)),
                    i,
                    changes);

                return true;
            }

            return false;
        }

        protected override bool CanMatched(ChangeInfo removedFile, int lvlsToMatch)
        {
            if (removedFile.DataType == EnumRevisionType.enTextFile)
                return false;

            return base.CanMatched(removedFile, lvlsToMatch);
        }
    }
}
