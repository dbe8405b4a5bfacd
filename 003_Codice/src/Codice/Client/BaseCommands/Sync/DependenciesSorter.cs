/*
 * Orders import changes so that changes touching the same path are applied in a fixed sequence.
 */
using System;
using System.Collections.Generic;

using static Codice.Client.BaseCommands.Import.Commit;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Sync
{
    internal class DependenciesSorter :
        IComparer<Change>
    {
        /// <summary>
        /// Compares by path, using a rename's destination, with the platform path sorter. On a tie
        /// a deletion goes first and a Modified change last, with renames between them. For
        /// example, Deleted /a, Renamed to /a and a Modified change of /a sort in that order.
        /// </summary>
        public int Compare(Change x, Change y)
        {
            if (x == y)
                return 0;

            int comparison = mComparer.Compare(GetPath(x), GetPath(y));

            if (comparison != 0)
                return comparison;

            if (x is Deleted)
                return -1;

            if (y is Deleted)
                return 1;

            if (x is Modified)
                return 1;

            if (y is Modified)
                return -1;

            return 0;
        }

        string GetPath(Change change)
        {
            Renamed renamed = change as Renamed;

            if (renamed != null)
                return renamed.DstPath;

            Deleted deleted = change as Deleted;

            if (deleted != null)
                return deleted.Path;

            Modified modified = change as Modified;

            if (modified != null)
                return modified.Path;

            // Any change type other than the three handled stops the sort with
            // NotSupportedException.
            throw new NotSupportedException();
        }

        StringComparer mComparer = PathHelper.GetPathSorter();
    }
}
