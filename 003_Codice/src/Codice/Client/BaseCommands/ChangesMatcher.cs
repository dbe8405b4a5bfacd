/*
 * Abstract base for pairing removed (locally deleted) entries with private candidates and
 * recording them as local moves. Subclasses decide which entries can be matched, how a match is
 * handled and which file system conditions apply. The base supplies two drivers. ProcessMatches
 * lets subclasses change the lists in place and collects the unmatched entries in pending.
 * GetMatches gathers new moved entries and appends each of them to both the result and the changes
 * list. Shared helpers check candidates, count matched path levels, keep each entry's best level,
 * and turn a removed/private pair into a LocallyMoved entry.
 */
using System.Collections.Generic;

using Codice.CM.Common;

using log4net;

namespace Codice.Client.BaseCommands
{
    internal abstract class ChangesMatcher
    {
        /// <summary>
        /// An entry goes to pending when CanMatched rejects it or ProcessMatch finds nothing;
        /// ProcessMatch is not called at all when CanMatched returns false.
        /// </summary>
        internal virtual void ProcessMatches(
            IList<ChangeInfo> removedChanges, IList<ChangeInfo> changes, int lvlsToMatch, out IList<ChangeInfo> pending)
        {
            pending = new List<ChangeInfo>();

            foreach (ChangeInfo removed in removedChanges)
            {
                if (CanMatched(removed, lvlsToMatch) &&
                    ProcessMatch(removed, changes, lvlsToMatch))
                {
                    continue;
                }

                pending.Add(removed);
            }
        }

        /// <summary>
        /// CanMatched is asked with zero levels here. Each new match is also appended to changes,
        /// so removed entries handled later see it in the list.
        /// </summary>
        internal virtual IList<ChangeInfo> GetMatches(
            IList<ChangeInfo> removed, IList<ChangeInfo> changes)
        {
            List<ChangeInfo> matches = new List<ChangeInfo>();

            foreach (ChangeInfo removedChange in removed)
            {
                if (!CanMatched(removedChange, 0))
                    continue;

                IList<ChangeInfo> rmMatches = GetMatches(removedChange, changes);
                AddRmMatches(rmMatches, matches, changes);
            }

            return matches;
        }

        /// <summary>
        /// A valid candidate is non-null, private, not missing locally, accepted by the subclass
        /// file system check, and on the same mount as the removed entry.
        /// </summary>
        protected bool IsValidCandidate(ChangeInfo removed, ChangeInfo candidate)
        {
            if (candidate == null)
                return false;

            // Search only on private changes, not in other
            if (!ChangeTypesOperator.AreAllSet(candidate.ChangeTypes, ChangeTypes.Private))
            {
                return false;
            }

            if (candidate.LocalInfo.IsMissing)
                return false;

            if (!IsFsValidCandidate(removed, candidate))
                return false;

            return candidate.Mount.Equals(removed.Mount);
        }

        /// <summary>
        /// The out value is set even on failure; for example, with lvlsToMatch 2 and only 1 matched
        /// level, the method returns false and matchedPathLvls is 1.
        /// </summary>
        protected bool IsValidPathLvlsMatch(
            string originalPath, string candidatePath, int lvlsToMatch, out int matchedPathLvls)
        {
            matchedPathLvls = MatchedPathLvlsCalculator.GetMatchedPathLvls(originalPath, candidatePath, lvlsToMatch);
            return matchedPathLvls >= lvlsToMatch;
        }

        /// <summary>
        /// Only raises the stored value and never lowers it: a current value of 2 with a new value
        /// of 1 stays 2.
        /// </summary>
        protected void SetBestPathLvlMatch(ChangeInfo removed, int matchedPathLvls)
        {
            if (removed.BestLvlMatch >= matchedPathLvls)
                return;
            removed.BestLvlMatch = matchedPathLvls;
        }

        /// <summary>
        /// Turns the removed entry itself into the move; match must sit at matchIndex in changes.
        /// </summary>
        protected void CombineRemovedAndPrivatedIntoMove(ChangeInfo removed, ChangeInfo match, 
            double similarityPerUnit, int matchIndex, IList<ChangeInfo> changes)
        {
            removed.ChangeTypes = ChangeTypesOperator.RemoveTypes(
                removed.ChangeTypes, ChangeTypes.LocallyDeleted);

            // If the removed entry also carries Moved, a copy with its current flags and path
            // takes the private entry's slot at matchIndex, and Moved is cleared from the removed
            // entry.
            if (ChangeTypesOperator.AreAllSet(removed.ChangeTypes, ChangeTypes.Moved))
            {
                ChangeInfo tempChange = new ChangeInfo();
                tempChange.ChangeTypes = removed.ChangeTypes;
                tempChange.Path = removed.Path;
                tempChange.OldPath = removed.OldPath;
                tempChange.LocalInfo = removed.LocalInfo;
                tempChange.Mount = removed.Mount;
                tempChange.WkLocalInfo = removed.WkLocalInfo;
                tempChange.RevInfo = removed.RevInfo;
                tempChange.DataType = removed.DataType;
                tempChange.RemovedLvl = removed.RemovedLvl;
                tempChange.bIsEmptyDir = removed.bIsEmptyDir;
                tempChange.ReplacedRevInfo = removed.ReplacedRevInfo;

                changes[matchIndex] = tempChange;

                removed.ChangeTypes = ChangeTypesOperator.RemoveTypes(
                    removed.ChangeTypes, ChangeTypes.Moved);
            }
            else
            {
                // Otherwise the private entry is removed, which shifts the index of every later
                // entry down by one.
                changes.RemoveAt(matchIndex);
            }

            // OldPath takes the current path, then Path and LocalInfo come from the private match,
            // so the order of these assignments matters.
            removed.ChangeTypes = removed.ChangeTypes | ChangeTypes.LocallyMoved;
            removed.OldPath = removed.Path;
            removed.Path = match.Path;
            removed.ClearExtension();
            removed.LocalInfo = match.LocalInfo;
            removed.SimilarityPerUnit = similarityPerUnit;
        }

        /// <summary>
        /// Builds a separate LocallyMoved entry and leaves the removed entry unchanged.
        /// </summary>
        protected ChangeInfo CreateMovedChange(ChangeInfo removed, ChangeInfo match, double similarityPerUnit)
        {
            ChangeInfo movedChange = new ChangeInfo();
            movedChange.ChangeTypes = ChangeTypes.LocallyMoved;
            movedChange.OldPath = removed.Path;
            movedChange.Path = match.Path;
            movedChange.LocalInfo = match.LocalInfo;
            movedChange.RevInfo = removed.RevInfo;
            movedChange.Mount = removed.Mount;
            movedChange.WkLocalInfo = removed.WkLocalInfo;
            movedChange.SimilarityPerUnit = similarityPerUnit;
            movedChange.ReplacedRevInfo = removed.ReplacedRevInfo;
            movedChange.DataType = removed.DataType;
            return movedChange;
        }

        /// <summary>
        /// Clamps to 1 so that non-negative input gives a result from 0 to 1: 0.25 gives 0.75, and
        /// 1.4 gives 0.
        /// </summary>
        protected double GetSimilarityPerUnit(double changesPerUnit)
        {
            if (changesPerUnit > 1)
                changesPerUnit = 1;
            return 1 - changesPerUnit;
        }

        /// <summary>
        /// Null or empty match lists add nothing.
        /// </summary>
        private void AddRmMatches(
            IList<ChangeInfo> rmMatches, IList<ChangeInfo> matches,
            IList<ChangeInfo> changes)
        {
            if (rmMatches == null || rmMatches.Count == 0)
                return;

            foreach (ChangeInfo rmMatch in rmMatches)
            {
                matches.Add(rmMatch);
                changes.Add(rmMatch);
            }
        }

        protected abstract bool ProcessMatch(
            ChangeInfo removed, IList<ChangeInfo> changes, int lvlsToMatch);

        protected abstract bool CanMatched(ChangeInfo removed, int lvlsToMatch);
        protected abstract bool IsFsValidCandidate(ChangeInfo removed, ChangeInfo candidate);
        protected abstract IList<ChangeInfo> GetMatches(ChangeInfo removed, IList<ChangeInfo> changes);
    }
}
