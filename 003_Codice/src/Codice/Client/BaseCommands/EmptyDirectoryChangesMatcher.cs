/*
 * Pairs a removed empty directory with a candidate change that is also an empty directory with the
 * same file name, and gives every match a score of 1. IsMatch applies the base validity check,
 * then the empty-directory and name tests, then the path-level check. GetMatches collects every
 * match at zero levels. ProcessMatch scans from the end of the list, turns the first match into a
 * move and stops.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.Client.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    internal class EmptyDirectoryChangesMatcher : DirectoryChangesMatcher
    {
        internal bool IsMatch(
            ChangeInfo removedDir,
            string removedDirName,
            ChangeInfo candidate,
            int lvlsToMatch,
            out int matchedPathLvls)
        {
            // Stays -1 whenever one of the earlier checks rejects the candidate before the path
            // levels are compared.
            matchedPathLvls = -1;

            if (!IsValidCandidate(removedDir, candidate))
                return false;

            if (!candidate.bIsEmptyDir)
                return false;

            if (!PathHelper.IsSameCleanPath(removedDirName, Path.GetFileName(candidate.Path)))
            {
                return false;
            }

            return IsValidPathLvlsMatch(
                removedDir.Path, candidate.Path, lvlsToMatch, out matchedPathLvls);
        }

        protected override IList<ChangeInfo> GetMatches(
            ChangeInfo removedDir,
            IList<ChangeInfo> changes)
        {
            string removedDirName = Path.GetFileName(removedDir.Path);

            IList<ChangeInfo> privateEmptyDirMatchesFolders = new List<ChangeInfo>();

            foreach (ChangeInfo candidate in changes)
            {
                int unused;

                if (!IsMatch(removedDir, removedDirName, candidate, 0, out unused))
                    continue;

                double matchScore = 1;

                privateEmptyDirMatchesFolders.Add(
                    CreateMovedChange(removedDir, candidate, matchScore));
            }

            return privateEmptyDirMatchesFolders;
        }

        protected override bool ProcessMatch(
            ChangeInfo removedDir,
            IList<ChangeInfo> changes,
            int lvlsToMatch)
        {
            string removedDirName = Path.GetFileName(removedDir.Path);

            // Scans from last to first, so among several matching candidates the one nearest the
            // end of the list wins.
            for (int i = changes.Count - 1; i >= 0; i--)
            {
                ChangeInfo candidate = changes[i];

                int matchedPathLvl;

                if (!IsMatch(removedDir, removedDirName, candidate,
                    lvlsToMatch, out matchedPathLvl))
                {
                    // Rejected candidates still report how many path levels they matched, so the
                    // best level seen so far is recorded for the removed directory.
                    SetBestPathLvlMatch(removedDir, matchedPathLvl);
                    continue;
                }

                double matchScore = 1;

                CombineRemovedAndPrivatedIntoMove(
                    removedDir, candidate, matchScore, i, changes);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Only removed directories flagged as empty take part in this matcher.
        /// </summary>
        protected override bool CanMatched(
            ChangeInfo removedDir, int lvlsToMatch)
        {
            return removedDir.bIsEmptyDir;
        }
    }
}
