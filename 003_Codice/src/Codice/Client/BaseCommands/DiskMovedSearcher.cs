/*
 * Matches locally deleted changes against the rest of the change list through an ordered list of
 * ChangesMatcher instances that subclasses fill in their constructors. ProcessMoved groups the
 * deleted changes by RemovedLvl and walks the levels from the highest down to 0. Each level's
 * items go to every matcher in turn, and each matcher receives only what the previous one left
 * pending. Leftovers that carry a BestLvlMatch are moved into that level's batch. GetMatches
 * instead asks every matcher for all matches at once and merges them, dropping pairs with the same
 * Path and OldPath. Subclasses decide through IsValidSource which deleted changes qualify.
 */
using System.Collections.Generic;
using System.IO;

using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.Client.Common.Encryption;
using static Codice.Client.Common.FsReader;
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.Utils;
using Codice.Utils.Buffers;

using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    internal abstract class DiskMovedSearcher
    {
        internal virtual void ProcessMoved(IList<ChangeInfo> changes)
        {
            // Without matchers there is nothing to try, so the changes are left untouched.
            if (mOrderedMatchers == null || mOrderedMatchers.Count == 0)
                return;

            Dictionary<int, List<ChangeInfo>> removedByLvl =
                GetRemovedByLvl(changes);

            if (removedByLvl.Count == 0)
                return;

            IList<int> lvls = GetLvls(removedByLvl);

            // Highest level first; for example, keys {1, 3} give visits 3, 2, 1, 0, with 2 and 0
            // skipped because GetLevelRemoved returns null for them.
            foreach (int lvl in lvls)
            {
                IList<ChangeInfo> levelRemoved = GetLevelRemoved(lvl, removedByLvl);
                if (levelRemoved == null || levelRemoved.Count == 0)
                    continue;

                foreach (ChangesMatcher matcher in mOrderedMatchers)
                {
                    // levelRemoved is reassigned to the matcher's pending output, so the next
                    // matcher only sees what is still unmatched.
                    matcher.ProcessMatches(levelRemoved, changes, lvl, out levelRemoved);

                    if (levelRemoved == null || levelRemoved.Count == 0)
                        break;
                }

                PostponePendings(levelRemoved, removedByLvl);
            }
        }

        /// <summary>
        /// Unlike ProcessMoved this ignores levels: every deleted item goes to each matcher and all
        /// results are merged. It returns null when there are no matchers or no deleted items, and
        /// otherwise a list that may be empty.
        /// </summary>
        internal virtual List<ChangeInfo> GetMatches(IList<ChangeInfo> changes)
        {
            if (mOrderedMatchers == null || mOrderedMatchers.Count == 0)
                return null;

            IList<ChangeInfo> removed = GetRemoved(changes);
            if (removed == null || removed.Count == 0)
                return null;

            List<ChangeInfo> result = new List<ChangeInfo>();
            foreach (ChangesMatcher matcher in mOrderedMatchers)
            {
                IList<ChangeInfo> matches = matcher.GetMatches(removed, changes);
                AddMatches(result, matches);
            }

            return result;
        }

        /// <summary>
        /// Buckets the changes that have LocallyDeleted set and pass IsValidSource by their
        /// RemovedLvl; a result with no keys makes ProcessMoved stop early.
        /// </summary>
        protected virtual Dictionary<int, List<ChangeInfo>> GetRemovedByLvl(
            IList<ChangeInfo> changes)
        {
            Dictionary<int, List<ChangeInfo>> result = new Dictionary<int, List<ChangeInfo>>();
            foreach (ChangeInfo change in changes)
            {
                if (!ChangeTypesOperator.AreAllSet(change.ChangeTypes, ChangeTypes.LocallyDeleted))
                    continue;

                if (!IsValidSource(change))
                    continue;

                List<ChangeInfo> removedChanges;
                if (!result.TryGetValue(change.RemovedLvl, out removedChanges))
                {
                    removedChanges = new List<ChangeInfo>();
                    result.Add(change.RemovedLvl, removedChanges);
                }

                removedChanges.Add(change);
            }
            return result;
        }

        /// <summary>
        /// Same filter as GetRemovedByLvl, but as a flat list in input order, for GetMatches.
        /// </summary>
        protected virtual IList<ChangeInfo> GetRemoved(
            IList<ChangeInfo> changes)
        {
            List<ChangeInfo> result = new List<ChangeInfo>();
            foreach (ChangeInfo change in changes)
            {
                if (!ChangeTypesOperator.AreAllSet(change.ChangeTypes, ChangeTypes.LocallyDeleted))
                    continue;

                if (!IsValidSource(change))
                    continue;

                result.Add(change);
            }

            return result;
        }

        protected abstract bool IsValidSource(ChangeInfo change);

        IList<ChangeInfo> GetLevelRemoved(
            int lvl,
            Dictionary<int, List<ChangeInfo>> removedByLvl)
        {
            List<ChangeInfo> removedChanges;
            if (removedByLvl.TryGetValue(lvl, out removedChanges))
                return removedChanges;

            return null;
        }

        /// <summary>
        /// Builds the descending sequence from the largest key down to 0 inclusive, including
        /// levels with no entries. maxLvl starts at 0, so negative keys never appear in it.
        /// </summary>
        IList<int> GetLvls(Dictionary<int, List<ChangeInfo>> removedByLvl)
        {
            int maxLvl = 0;
            foreach (int lvl in removedByLvl.Keys)
            {
                if (lvl <= maxLvl)
                    continue;

                maxLvl = lvl;
            }

            List<int> result = new List<int>(maxLvl+1);
            for (int i = maxLvl; i >= 0; i--)
            {
                result.Add(i);
            }

            return result;
        }

        /// <summary>
        /// Moves each pending change with a BestLvlMatch other than -1 into that level's bucket,
        /// creating the bucket if needed, and resets BestLvlMatch to -1 so the next attempt starts
        /// fresh. The bucket is read again only if ProcessMoved's loop has not yet reached that
        /// level; changes with -1 get no further pass.
        /// </summary>
        void PostponePendings(
            IList<ChangeInfo> pending,
            Dictionary<int, List<ChangeInfo>> removedByLvl)
        {
            foreach (ChangeInfo change in pending)
            {
                if (change.BestLvlMatch == -1)
                    continue;

                List<ChangeInfo> bestMatchesList;
                if (!removedByLvl.TryGetValue(change.BestLvlMatch, out bestMatchesList))
                {
                    bestMatchesList = new List<ChangeInfo>();
                    removedByLvl[change.BestLvlMatch] = bestMatchesList;
                }

                change.BestLvlMatch = -1;
                bestMatchesList.Add(change);
            }
        }

        void AddMatches(
            IList<ChangeInfo> result,
            IList<ChangeInfo> matches)
        {
            if (matches == null || matches.Count == 0)
                return;

            foreach (ChangeInfo match in matches)
            {
                if (IsDuplicated(match, result))
                    continue;

                result.Add(match);
            }
        }

        /// <summary>
        /// A match is a duplicate only when both its Path and its OldPath equal those of an
        /// existing entry under PathHelper.IsSamePath. The scan is linear, so merging n matches
        /// costs O(n²) comparisons.
        /// </summary>
        bool IsDuplicated(
            ChangeInfo newMatch,
            IList<ChangeInfo> matches)
        {
            foreach (ChangeInfo match in matches)
            {
                if (!PathHelper.IsSamePath(newMatch.Path, match.Path))
                    continue;

                if (PathHelper.IsSamePath(
                    newMatch.OldPath, match.OldPath))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Filled by subclass constructors; list order is the order in which matchers are tried.
        /// </summary>
        protected List<ChangesMatcher> mOrderedMatchers;
    }
}
