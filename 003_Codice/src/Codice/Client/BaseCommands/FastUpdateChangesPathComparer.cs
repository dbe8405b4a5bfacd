/*
 * Orders differences by path and, for equal paths, by status: Deleted, then Moved, then Added,
 * with Changed last. Moves are placed by their source path rather than their destination.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class FastUpdateChangesPathComparer : IComparer<Difference>
    {
        public int Compare(Difference diff1, Difference diff2)
        {
            if (ReferenceEquals(diff1, diff2))
                return 0;

            string path1 = GetPath(diff1);
            string path2 = GetPath(diff2);

            int compResult = mPathComparer.Compare(path1, path2);

            if (compResult != 0)
                return compResult;

            // With equal paths, e.g. an Added diff1 against a Deleted diff2 at /a: neither is
            // Changed, diff1 is not Deleted, diff2 is, so the result is 1 and the delete comes
            // first.
            if (diff1.Status == Difference.DiffNodeStatus.Changed)
                return 1;

            if (diff2.Status == Difference.DiffNodeStatus.Changed)
                return -1;

            if (diff1.Status == Difference.DiffNodeStatus.Deleted)
                return -1;

            if (diff2.Status == Difference.DiffNodeStatus.Deleted)
                return 1;

            if (diff1.Status == Difference.DiffNodeStatus.Moved)
                return -1;

            if (diff2.Status == Difference.DiffNodeStatus.Moved)
                return 1;

            if (diff1.Status == Difference.DiffNodeStatus.Added)
                return -1;

            if (diff2.Status == Difference.DiffNodeStatus.Added)
                return 1;

            return compResult;
        }
        
        /// <summary>
        /// A move is keyed on where it came from, so it sorts next to other changes at its old
        /// path; the cast relies on every Moved difference being a DiffMoved.
        /// </summary>
        private string GetPath(Difference diff)
        {
            if (diff.Status == Difference.DiffNodeStatus.Moved)
                return ((DiffMoved)diff).SrcPath;

            return diff.Path;
        }

        /// <summary>
        /// Path ordering comes from PathHelper.GetPathSorter; only the tie-breaking by status is
        /// decided in this class.
        /// </summary>
        StringComparer mPathComparer = PathHelper.GetPathSorter();
    }
}
