/*
 * Sorts child items by file item id, ascending, and places every xlink after all plain items. Two
 * xlinks are ordered by the GUID of their Xlink rather than by item id.
 */
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Differences
{
    public class ChildItemItemIdComparer : IComparer<ChildItem>
    {
        public int Compare(ChildItem x, ChildItem y)
        {
            bool isXlinkX = ChildXlink.IsChildXlinkInfo(x);
            bool isXlinkY = ChildXlink.IsChildXlinkInfo(y);
            if (isXlinkX)
            {
                if (!isXlinkY)
                    return 1;

                Xlink lx = ChildXlink.GetXlink(x);
                Xlink ry = ChildXlink.GetXlink(y);
                return lx.GUID.CompareTo(ry.GUID);
            }

            if (isXlinkY)
                return -1;

            if (x.FileItemId < y.FileItemId)
                return -1;

            return x.FileItemId == y.FileItemId ? 0 : 1;
        }
    }
}
