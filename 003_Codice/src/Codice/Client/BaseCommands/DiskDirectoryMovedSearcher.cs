/*
 * Finds directories deleted from disk that reappear elsewhere, reusing the level-by-level search
 * of DiskMovedSearcher with two matchers tried in order: EmptyDirectoryChangesMatcher first, then
 * DirectoryChangesChangedMatcher. The base class collects the locally deleted directory changes,
 * and this subclass sorts every batch in reverse path order before matching. After the base pass,
 * the change list goes to CleanDeletedDirectoryChildren.Clean with the bNeedDeleted flag given at
 * construction.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    internal class DiskDirectoryMovedSearcher : DiskMovedSearcher
    {
        internal DiskDirectoryMovedSearcher(
            MovedMatchingOptions matchingOptions,
            ChangeTypes typesToSearch,
            bool bIsVfs,
            bool bNeedDeleted)
        {
            // The order matters because the base loop stops once a matcher leaves nothing pending,
            // so the empty-directory matcher gets first pick.
            mOrderedMatchers = new List<ChangesMatcher>();
            mOrderedMatchers.Add(new EmptyDirectoryChangesMatcher());
            mOrderedMatchers.Add(new DirectoryChangesChangedMatcher(
                matchingOptions, typesToSearch, bIsVfs));

            mbNeedDeleted = bNeedDeleted;
        }

        internal override void ProcessMoved(IList<ChangeInfo> changes)
        {
            base.ProcessMoved(changes);
            // Runs only after every level has been matched, so it sees the final set of moves.
            CleanDeletedDirectoryChildren.Clean(changes, mbNeedDeleted);
        }

        protected override Dictionary<int, List<ChangeInfo>> GetRemovedByLvl(
            IList<ChangeInfo> changes)
        {
            Dictionary<int, List<ChangeInfo>> result = base.GetRemovedByLvl(changes);

            foreach (List<ChangeInfo> removedChanges in result.Values)
            {
                // Sorted in place inside the dictionary, so the base loop reads each level in this
                // order.
                removedChanges.Sort(new ChangeInfoRemovedDirectoriesSorter());
            }

            return result;
        }

        protected override IList<ChangeInfo> GetRemoved(
            IList<ChangeInfo> changes)
        {
            IList<ChangeInfo> result = base.GetRemoved(changes);
            // Zero or one item needs no ordering and is returned as is; larger lists are copied
            // and the copy is sorted.
            if (result == null || result.Count <= 1)
                return result;

            List<ChangeInfo> sortedResult = new List<ChangeInfo>(result);
            sortedResult.Sort(new ChangeInfoRemovedDirectoriesSorter());
            return sortedResult;
        }

        protected override bool IsValidSource(ChangeInfo change)
        {
            return change.RevInfo.Type == EnumRevisionType.enDirectory;
        }

        class ChangeInfoRemovedDirectoriesSorter : IComparer<ChangeInfo>
        {
            public int Compare(ChangeInfo x, ChangeInfo y)
            {
                // Reverse because we want deeper dirs found first
                return -PathHelper.GetPathSorter().Compare(x.Path, y.Path);
            }
        }

        bool mbNeedDeleted;
    }
}
