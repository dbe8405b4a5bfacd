/*
 * Orders child items with null first, then directories before files, then by name ignoring case
 * under the current culture's rules.
 */
using System.Collections;
using System.Collections.Generic;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Differences
{
    public class ChildItemByDirAndByNameComparer : IComparer<ChildItem>
    {
        private static CaseInsensitiveComparer mNameComparer = new CaseInsensitiveComparer();

        public int Compare(ChildItem x, ChildItem y)
        {
            if (x == null && y == null) return 0;
            if (x == null) return -1;
            if (y == null) return 1;

            if (x.IsDirectory && !y.IsDirectory) return -1;
            if (!x.IsDirectory && y.IsDirectory) return 1;

            return mNameComparer.Compare(x.Name, y.Name);
        }
    }
}
