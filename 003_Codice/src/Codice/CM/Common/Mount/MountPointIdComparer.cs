/*
 * Orders mount ids so that roots come first, sorted by GUID among themselves. Other ids are
 * ordered by their parents first and then by their own GUID, so a parent always sorts before its
 * children.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Mount
{
    public sealed class MountPointIdComparer : IComparer<MountPointId>
    {
        public int Compare(
            MountPointId x,
            MountPointId y)
        {
            if (x == y)
                return 0;

            if (x.IsRoot)
                return y.IsRoot
                    ? x.Id.CompareTo(y.Id)
                    : -1;

            if (y.IsRoot)
                return 1;

            int parentCompareResult = Compare(x.Parent, y.Parent);
            if (parentCompareResult != 0)
                return parentCompareResult;

            return x.Id.CompareTo(y.Id);
        }
    }
}
